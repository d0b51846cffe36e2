using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.App.ViewModels;

/// <summary>
/// Pairs a detection value with the text shown for it.
/// </summary>
public sealed record SensitivityOption(DetectionSensitivity Value, string Label);

public sealed record MovementThresholdOption(int Value, string Label);

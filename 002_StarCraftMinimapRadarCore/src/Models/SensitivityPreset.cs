/*
 * Maps each DetectionSensitivity level to presence-filter bytes matching MinimapAnalyzer's
 * threshold, increment and decay parameters, plus a Korean UI label; values other than Sensitive
 * or Conservative get Standard.
 */
using StarCraftMinimapRadar.Core.Services;

namespace StarCraftMinimapRadar.Core.Models;

public readonly record struct SensitivityPreset(
    byte StaticThreshold,
    byte PresenceIncrement,
    byte PresenceDecay);

public static class DetectionSensitivityPresets
{
    /// <summary>
    /// Frames of steady red before a pixel turns static: Sensitive 23 (184≥180), Standard 7
    /// (112≥100), Conservative 3 (72≥60).
    /// </summary>
    public static SensitivityPreset Get(DetectionSensitivity s) => s switch
    {
        DetectionSensitivity.Sensitive    => new(180, 8, 8),
        DetectionSensitivity.Conservative => new(60, 24, 2),
        _                                  => new(MinimapAnalyzer.DefaultStaticThreshold,
                                                  MinimapAnalyzer.DefaultPresenceIncrement,
                                                  MinimapAnalyzer.DefaultPresenceDecay), // Standard
    };

    public static string ToKoreanLabel(DetectionSensitivity s) => s switch
    {
        DetectionSensitivity.Sensitive => "민감 (적극 검출)",
        DetectionSensitivity.Conservative => "보수적 (잔재 강력 차단)",
        _ => "표준 (권장)",
    };
}

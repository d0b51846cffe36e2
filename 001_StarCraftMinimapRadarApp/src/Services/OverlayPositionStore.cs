/*
 * Keeps the overlay's placement, language, minimap calibration and monitoring options in a JSON
 * file under the user's application data folder, falling back to defaults when that file is
 * missing or unreadable.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Runtime.Versioning;
using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.App.Services;

[SupportedOSPlatform("windows6.1")]
public sealed class OverlaySettings
{
    public AppLanguage Language { get; set; } = AppLanguage.Korean;
    public double Left { get; set; } = 40;
    public double Top { get; set; } = 40;
    public double Width { get; set; } = 380;
    public double Height { get; set; } = 240;
    public double Opacity { get; set; } = 0.85;
    public MinimapCalibration Minimap { get; set; } = new();
    public bool MinimapMonitorOn { get; set; }
    public int MovementThreshold { get; set; } = 4;
    public bool BaseMonitorEnabled { get; set; }
    public DetectionSensitivity Sensitivity { get; set; } = DetectionSensitivity.Balanced;
}

public sealed class OverlayPositionStore
{
    private readonly string _path;
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public OverlayPositionStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "StarCraftMinimapRadar");
        // The folder is created up front, so Save can write the file without checking for it.
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "settings.json");
    }

    public OverlaySettings Load()
    {
        if (!File.Exists(_path)) return new OverlaySettings();
        // Malformed JSON or a read error yields a fresh default settings object instead of an
        // exception.
        try
        {
            var s = JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(_path)) ?? new OverlaySettings();
            // Stored sizes below the defaults of 380 by 240 are raised to them.
            if (s.Width < 380) s.Width = 380;
            if (s.Height < 240) s.Height = 240;
            return s;
        }
        catch { return new OverlaySettings(); }
    }

    public void Save(OverlaySettings settings)
    {
        try { File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOpts)); }
        catch { /* 저장 실패는 무시 */ }
    }
}

/*
 * Polls a calibrated minimap area of the screen every 600 ms on the dispatcher thread, detects red
 * pixels and their changes, and reports a snapshot with any alerts. Each tick captures the region,
 * analyzes it against the previous tick's mask, feeds the result to the alert rule and raises
 * Updated. Three per-pixel byte masks persist between ticks: the previous and current masks, which
 * swap roles every tick, and a presence mask the analyzer updates using the sensitivity preset's
 * increment and decay. Configure and Start reset the rule and the presence mask, so the next tick
 * has no previous mask.
 */
using System;
using System.Collections.Generic;
using StarCraftMinimapRadar.Core.Models;
using StarCraftMinimapRadar.Core.Alerts;
using StarCraftMinimapRadar.Core.Services;
using System.Runtime.Versioning;

namespace StarCraftMinimapRadar.App.Services;

[SupportedOSPlatform("windows6.1")]
public sealed class MinimapMonitor : IDisposable
{
    private readonly ScreenCaptureService _capture;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private byte[]? _prevMask, _curMask, _presenceMask;
    private int _maskWidth = 0, _maskHeight = 0;
    private MinimapCalibration _calibration = new();
    private MinimapAlertRule _rule = new();
    /// <summary>
    /// While true, the analyzer gets no previous mask, so the first frame after a reset or resize
    /// is not compared against stale data.
    /// </summary>
    private bool _firstTick = true;
    public event Action<MinimapSnapshot, IReadOnlyList<MinimapAlert>>? Updated;
    public bool IsEnabled => _timer.IsEnabled;
    public DetectionSensitivity Sensitivity { get; set; } = DetectionSensitivity.Balanced;

    public MinimapMonitor(ScreenCaptureService capture)
    {
        _capture = capture;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _timer.Tick += (_, _) => Tick();
    }

    public void Configure(MinimapCalibration calibration, MinimapAlertRule rule)
    {
        _calibration = calibration;
        _rule = rule;
        _rule.Reset();
        if (_presenceMask is not null) Array.Clear(_presenceMask);
        _firstTick = true;
    }

    public void Start()
    {
        if (!_calibration.IsConfigured) return;
        // Monitoring does not start when the calibration marks the player as red.
        if (_calibration.PlayerIsRed) return;
        _rule.Reset();
        if (_presenceMask is not null) Array.Clear(_presenceMask);
        _firstTick = true;
        _timer.Start();
    }
    public void Stop() => _timer.Stop();

    private void Tick()
    {
        var capture = _capture.CaptureRegion(_calibration.Rect);
        // A failed or empty capture skips this tick, leaving the masks and the rule untouched.
        if (capture is null) return;
        EnsureMaskBuffers(capture.Width, capture.Height);
        // Base pixels are counted only when base alerts are on and a base rectangle has been
        // calibrated; otherwise null is passed.
        var baseRect = (_rule.BaseAlertEnabled && _calibration.BaseConfigured) ? _calibration.BaseRect : null;
        var preset = DetectionSensitivityPresets.Get(Sensitivity);
        var res = MinimapAnalyzer.AnalyzeDeltaBgra(
            capture.Bgra,
            previousMask: _firstTick ? null : _prevMask,
            outputMask: _curMask!,
            capture.Width, capture.Height, capture.Stride,
            baseRect,
            presenceMask: _presenceMask,
            minRed: MinimapAnalyzer.DefaultMinRed, minRedKeep: MinimapAnalyzer.DefaultMinRedKeep,
            maxGreen: MinimapAnalyzer.DefaultMaxGreen, maxBlue: MinimapAnalyzer.DefaultMaxBlue,
            cellSize: MinimapAnalyzer.DefaultClusterCellSize, maxClusters: MinimapAnalyzer.DefaultMaxClusters,
            minClusterWeight: MinimapAnalyzer.DefaultMinClusterWeight,
            staticThreshold: preset.StaticThreshold, presenceIncrement: preset.PresenceIncrement, presenceDecay: preset.PresenceDecay);

        // swap so current becomes previous for next tick (ping-pong buffer — no allocation per tick)
        (_prevMask, _curMask) = (_curMask, _prevMask);
        _firstTick = false;

        // The snapshot pairs the analyzer's counts with the area's pixel count, e.g. a 200 by 150
        // capture gives 30000.
        var snapshot = new MinimapSnapshot(
            res.Total,
            res.NewlyRed,
            res.BaseRedPixels,
            capture.Width * capture.Height,
            res.Movements,
            DateTime.UtcNow);

        var alerts = _rule.Evaluate(snapshot);
        Updated?.Invoke(snapshot, alerts);
    }

    private void EnsureMaskBuffers(int width, int height)
    {
        int needed = width * height;
        // Masks hold one byte per pixel, so a 200 by 150 capture needs 30000 bytes each; a size
        // change reallocates all three and marks the next analysis as a first tick, since the old
        // masks describe a different area.
        bool sizeChanged = _maskWidth != width || _maskHeight != height;
        if (_curMask is null || _curMask.Length < needed || sizeChanged)
        {
            _prevMask = new byte[needed];
            _curMask = new byte[needed];
            _presenceMask = new byte[needed];
            _maskWidth = width;
            _maskHeight = height;
            _firstTick = true;
        }
    }

    public void Dispose() => _timer.Stop();
}

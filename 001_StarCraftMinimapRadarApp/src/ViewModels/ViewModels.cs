/*
 * Supporting view-model types for the control panel and the overlay. They are option records for
 * combo boxes, a base class that raises PropertyChanged only on real changes, overlay and minimap
 * state that turns monitor snapshots into display text and alert flags, an editable rectangle, and
 * a command that delegates to WPF's requery mechanism. MinimapViewModel gets every snapshot
 * through Apply, which records new alerts and also expires old ones.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using StarCraftMinimapRadar.App.Services;
using StarCraftMinimapRadar.Core.Alerts;
using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.App.ViewModels;

/// <summary>
/// 운영 설정 콤보박스에 노출되는 옵션.
/// Record sealed:
/// - ToString() 이 클래스명(StarCraftMinimapRadar.App.ViewModels.SensitivityOption)을 돌려주지 않고 사람이 읽을 라벨을 돌려주도록 명시.
/// - 값 동등성 보장 — SelectedItem = ... 비교와 콤보 looking-up 이 단순해짐.
/// </summary>
public sealed record SensitivityOption(DetectionSensitivity Value, string Label)
{
    /// <summary>
    /// A combo box without a display template shows ToString, so the label is returned instead of
    /// the record's default member listing.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record MovementThresholdOption(int Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>UI 언어 콤보박스의 한 항목 — 값(<see cref="AppLanguage"/>) + 표시 라벨.</summary>
public sealed record LanguageOption(AppLanguage Value, string Label);

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Compares with the type's default equality comparer and returns true only when the field
    /// actually changed; callers use this to gate side effects such as reconfiguring the monitor.
    /// CallerMemberName supplies the property name when called from a setter.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

public sealed class OverlayViewModel : ObservableObject
{
    private bool _baseMonitorOn;

    public MinimapViewModel Minimap { get; } = new();

    public bool BaseMonitorOn
    {
        get => _baseMonitorOn;
        set => SetField(ref _baseMonitorOn, value);
    }
}

public sealed class MinimapViewModel : ObservableObject
{
    private string _enemyPixelsText = "—";
    private string _movementAlertText = string.Empty;
    private string _baseAlertText = string.Empty;
    private bool _hasMovementAlert;
    private bool _hasBaseAlert;
    private bool _isMonitoring;
    /// <summary>
    /// Each of these holds the capture time of the last snapshot that brought an alert of its kind;
    /// MinValue means no alert has arrived yet.
    /// </summary>
    private DateTime _lastMovementAt = DateTime.MinValue;
    private DateTime _lastBaseAt = DateTime.MinValue;

    /// <summary>가장 최근 6개의 알림 해설을 누적해 두는 목록 — 하단 칩에 바인딩됩니다.</summary>
    public ObservableCollection<string> AllAlerts { get; } = new();

    /// <summary>알림을 몇 초간 화면에 유지할지 (UI 디테일).</summary>
    public TimeSpan AlertDisplayDuration { get; set; } = TimeSpan.FromSeconds(6);

    public string EnemyPixelsText
    {
        get => _enemyPixelsText;
        set => SetField(ref _enemyPixelsText, value);
    }

    public string MovementAlertText
    {
        get => _movementAlertText;
        set => SetField(ref _movementAlertText, value);
    }

    public string BaseAlertText
    {
        get => _baseAlertText;
        set => SetField(ref _baseAlertText, value);
    }

    public bool HasMovementAlert
    {
        get => _hasMovementAlert;
        set => SetField(ref _hasMovementAlert, value);
    }

    public bool HasBaseAlert
    {
        get => _hasBaseAlert;
        set => SetField(ref _hasBaseAlert, value);
    }

    public bool IsMonitoring
    {
        get => _isMonitoring;
        set => SetField(ref _isMonitoring, value);
    }

    public void Apply(MinimapSnapshot snap, IReadOnlyList<MinimapAlert> alerts)
    {
        EnemyPixelsText = snap.EnemyPixels.ToString();

        // Each alert updates the banner text, flag and timestamp for its kind and is appended to
        // the rolling list; alerts of other kinds go only to the list.
        foreach (var a in alerts)
        {
            var formatted = FormatAlert(a);
            if (a.Kind == MinimapAlertKind.EnemyMovement)
            {
                MovementAlertText = formatted;
                HasMovementAlert = true;
                _lastMovementAt = snap.CapturedAt;
            }
            else if (a.Kind == MinimapAlertKind.BaseProximity)
            {
                BaseAlertText = formatted;
                HasBaseAlert = true;
                _lastBaseAt = snap.CapturedAt;
            }

            AllAlerts.Add(formatted);
            // Keeps the newest six entries: a seventh alert removes the oldest one at index 0.
            while (AllAlerts.Count > 6)
            {
                AllAlerts.RemoveAt(0);
            }
        }

        // 알림 자동 사라짐
        var now = DateTime.UtcNow;
        // Expiry runs only when Apply is called, with no timer. An alert captured at 10.0 s with a
        // 6 s duration hides on the first snapshot after 16.0 s. Only the flag clears; the text
        // remains. The check compares DateTime.UtcNow with the snapshot's capture time.
        if (HasMovementAlert && now - _lastMovementAt > AlertDisplayDuration)
        {
            HasMovementAlert = false;
        }

        if (HasBaseAlert && now - _lastBaseAt > AlertDisplayDuration)
        {
            HasBaseAlert = false;
        }
    }

    public void ClearReadings()
    {
        // Restores the placeholder shown before any snapshot and empties the list; the last-alert
        // timestamps are left unchanged.
        EnemyPixelsText = "—";
        MovementAlertText = string.Empty;
        BaseAlertText = string.Empty;
        HasMovementAlert = false;
        HasBaseAlert = false;
        AllAlerts.Clear();
    }

    /// <summary>알림 종류에 따른 사용자 향 해설을 만듭니다.</summary>
    private static string FormatAlert(MinimapAlert a) => a.Kind switch
    {
        MinimapAlertKind.EnemyMovement => LocalizationService.F("Alert.EnemyMovement", a.PixelCount),
        MinimapAlertKind.BaseProximity => LocalizationService.F("Alert.BaseProximity", a.PixelCount),
        _ => a.Message,
    };
}

public sealed class CalibrationViewModel : ObservableObject
{
    private int _x;
    private int _y;
    private int _w;
    private int _h;
    private string _label;

    public string Label
    {
        get => _label;
        set => SetField(ref _label, value);
    }

    public CalibrationViewModel(string label, HudRect initial)
    {
        _label = label;
        _x = initial.X;
        _y = initial.Y;
        _w = initial.Width;
        _h = initial.Height;
    }

    public int X
    {
        get => _x;
        set => SetField(ref _x, value);
    }

    public int Y
    {
        get => _y;
        set => SetField(ref _y, value);
    }

    public int W
    {
        get => _w;
        set => SetField(ref _w, value);
    }

    public int H
    {
        get => _h;
        set => SetField(ref _h, value);
    }

    /// <summary>
    /// Builds the rectangle from the current fields without validation, so zero or negative sizes
    /// pass through as entered.
    /// </summary>
    public HudRect ToRect() => new(X, Y, W, H);
}

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Handlers are forwarded to CommandManager.RequerySuggested, so RaiseCanExecuteChanged
    /// triggers a requery of all commands rather than notifying this one alone.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate the command can always run; both methods ignore the command parameter.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

/*
 * Binds the radar's control panel to a shared calibration object and a monitor. User edits to the
 * rectangles, threshold, side and base toggle are written back into the calibration and pushed to
 * the monitor through ApplyCalibration: rectangle edits always do this, and the other settings do
 * it while monitoring runs. Commands and hotkey methods raise events that the view handles, such
 * as overlay visibility and drag picking. The view hands picked screen rectangles back through
 * SetMinimapRect and SetBaseRectFromAbsolute, and both can start monitoring. Monitor updates go
 * into the overlay view model and are then re-raised as MonitorUpdated. The class subscribes to
 * the static language-change event at construction and releases it in Shutdown.
 */
using System.Collections.ObjectModel;
using System.Linq;
using StarCraftMinimapRadar.App.Services;
using StarCraftMinimapRadar.Core.Alerts;
using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.App.ViewModels;

public sealed class ControlPanelViewModel : ObservableObject
{
    private readonly MinimapMonitor _monitor;
    private readonly MinimapCalibration _calibration;

    private double _opacity = 0.85;

    private bool _editMode;
    private bool _monitorOn;
    private bool _baseMonitorEnabled;
    private int _movementThreshold;
    private bool _playerIsRed;
    private DetectionSensitivity _sensitivity = DetectionSensitivity.Balanced;
    /// <summary>
    /// The status text is looked up once, in the language current at construction;
    /// RefreshLocalizedStrings re-reads it later, but only while monitoring is off.
    /// </summary>
    private string _monitorStatus = LocalizationService.L("VM.Status.PickFirst");

    public OverlayViewModel Overlay { get; } = new();

    /// <summary>
    /// Labels are resolved when the instance is created; after a language switch
    /// RefreshLocalizedStrings replaces each record with a relabeled copy.
    /// </summary>
    public ObservableCollection<SensitivityOption> SensitivityOptions { get; } = new()
    {
        new SensitivityOption(DetectionSensitivity.Sensitive,    LocalizationService.L("Sensitivity.Sensitive")),
        new SensitivityOption(DetectionSensitivity.Balanced,     LocalizationService.L("Sensitivity.Balanced")),
        new SensitivityOption(DetectionSensitivity.Conservative, LocalizationService.L("Sensitivity.Conservative")),
    };

    /// <summary>옵션에 노출하는 이동 감지 임계 값 프리셋.</summary>
    public ObservableCollection<MovementThresholdOption> MovementThresholdOptions { get; } = new()
    {
        new MovementThresholdOption(2,  LocalizationService.L("Threshold.VerySensitive")),
        new MovementThresholdOption(4,  LocalizationService.L("Threshold.Standard")),
        new MovementThresholdOption(6,  LocalizationService.L("Threshold.Normal")),
        new MovementThresholdOption(10, LocalizationService.L("Threshold.SquadOnly")),
        new MovementThresholdOption(15, LocalizationService.L("Threshold.BigPushOnly")),
    };

    /// <summary>UI 언어 선택 — 한국어 / English.</summary>
    public ObservableCollection<LanguageOption> LanguageOptions { get; } = new()
    {
        new LanguageOption(AppLanguage.Korean,  "한국어"),
        new LanguageOption(AppLanguage.English, "English"),
    };

    /// <summary>
    /// Any property change on either editor, including its Label, reruns ApplyCalibration through
    /// the handlers wired in the constructor.
    /// </summary>
    public CalibrationViewModel MinimapRect { get; }
    public CalibrationViewModel BaseRect { get; }

    public RelayCommand ToggleMonitoringCommand { get; }
    public RelayCommand ToggleBaseMonitorCommand { get; }
    public RelayCommand PickMinimapRectCommand { get; }
    public RelayCommand PickBaseRectCommand { get; }

    public event Action<bool>? EditModeChanged;
    public event Action? ToggleOverlayVisibilityRequested;
    public event Action? PickMinimapRectRequested;
    public event Action? PickBaseRectRequested;
    /// <summary>
    /// Raised after the overlay has consumed an update, so outside listeners get the same snapshot
    /// and alert list.
    /// </summary>
    public event Action<MinimapSnapshot, IReadOnlyList<MinimapAlert>>? MonitorUpdated;

    public ControlPanelViewModel(
        MinimapCalibration calibration,
        MinimapMonitor monitor,
        int movementThreshold,
        bool baseMonitorEnabled,
        DetectionSensitivity sensitivity = DetectionSensitivity.Balanced)
    {
        _calibration = calibration;
        _monitor = monitor;
        _movementThreshold = movementThreshold;
        _baseMonitorEnabled = baseMonitorEnabled;
        _sensitivity = sensitivity;
        // The Sensitivity setter is bypassed here, so the monitor receives the initial value
        // directly.
        _monitor.Sensitivity = sensitivity;
        _playerIsRed = calibration.PlayerIsRed;

        _monitor.Updated += OnMonitorUpdated;

        MinimapRect = new CalibrationViewModel(LocalizationService.L("Minimap.RectLabel"), _calibration.Rect);
        BaseRect    = new CalibrationViewModel(LocalizationService.L("Base.RectLabel"), _calibration.BaseRect);

        // Subscribing to a static event keeps this instance reachable until Shutdown removes the
        // handler.
        LocalizationService.LanguageChanged += RefreshLocalizedStrings;

        ToggleMonitoringCommand = new RelayCommand(ToggleMonitoring);
        ToggleBaseMonitorCommand = new RelayCommand(() => BaseMonitorEnabled = !BaseMonitorEnabled);
        PickMinimapRectCommand = new RelayCommand(() => PickMinimapRectRequested?.Invoke());
        // The base picker can run only once a minimap rectangle is configured; ApplyCalibration
        // and SetMinimapRect call RaiseCanExecuteChanged so this predicate is evaluated again.
        PickBaseRectCommand    = new RelayCommand(
            () => PickBaseRectRequested?.Invoke(),
            () => _calibration.IsConfigured);

        // Every coordinate edit rewrites the calibration and reconfigures the monitor, even while
        // monitoring is off.
        MinimapRect.PropertyChanged += (_, _) => ApplyCalibration();
        BaseRect.PropertyChanged    += (_, _) => ApplyCalibration();

        Overlay.BaseMonitorOn = _baseMonitorEnabled;
    }

    public double Opacity
    {
        get => _opacity;
        // Out-of-range values are clamped instead of rejected: 1.5 is stored as 1.0 and 0.05 as
        // 0.2, and PropertyChanged fires only if the clamped value differs from the stored one.
        set => SetField(ref _opacity, Math.Clamp(value, 0.2, 1.0));
    }

    public bool EditMode
    {
        get => _editMode;
        set
        {
            // SetField returns false for an unchanged value, so EditModeChanged fires only on real
            // mode changes.
            if (SetField(ref _editMode, value))
            {
                EditModeChanged?.Invoke(value);
            }
        }
    }

    public bool MonitorOn
    {
        get => _monitorOn;
        private set
        {
            // The private setter means only ToggleMonitoring changes this flag; each real change
            // is mirrored into the overlay's minimap view model.
            if (SetField(ref _monitorOn, value))
            {
                Overlay.Minimap.IsMonitoring = value;
            }
        }
    }

    public bool BaseMonitorEnabled
    {
        get => _baseMonitorEnabled;
        set
        {
            if (!SetField(ref _baseMonitorEnabled, value))
            {
                return;
            }

            // The overlay is updated at once, but the monitor is reconfigured only while running;
            // otherwise ToggleMonitoring picks the new value up through its own ApplyCalibration
            // call.
            Overlay.BaseMonitorOn = value;
            if (MonitorOn)
            {
                ApplyCalibration();
            }
        }
    }

    public int MovementThreshold
    {
        get => _movementThreshold;
        set
        {
            // Values below 1 become 1, so 0 and -3 are both stored as 1.
            var clamped = Math.Max(1, value);
            if (!SetField(ref _movementThreshold, clamped))
            {
                return;
            }

            if (MonitorOn)
            {
                ApplyCalibration();
            }

            // 콤보박스가 옵션 라벨과 동기화되도록 합니다.
            OnPropertyChanged(nameof(SelectedMovementThreshold));
        }
    }

    public MovementThresholdOption SelectedMovementThreshold
    {
        // If the threshold is not a preset, the 4-pixel option is shown: a threshold of 7 displays
        // the Standard label while 7 stays the value in use.
        get => MovementThresholdOptions.FirstOrDefault(o => o.Value == _movementThreshold)
            ?? MovementThresholdOptions.First(o => o.Value == 4);
        set
        {
            if (value is not null)
            {
                MovementThreshold = value.Value;
            }
        }
    }

    public bool PlayerIsRed
    {
        get => _playerIsRed;
        set
        {
            if (!SetField(ref _playerIsRed, value))
            {
                return;
            }

            // calibration 본 인스턴스를 직접 미리 갱신 — ApplyCalibration 이 다시 PlayerIsRed 를
            // 읽어 monitor 에 전달하므로 여기서는 백엔드 객체만 동기화해 둡니다.
            _calibration.PlayerIsRed = value;
            if (MonitorOn)
            {
                ApplyCalibration();
            }
        }
    }

    public DetectionSensitivity Sensitivity
    {
        get => _sensitivity;
        set
        {
            if (!SetField(ref _sensitivity, value))
            {
                return;
            }

            // Sensitivity goes to the monitor directly instead of through ApplyCalibration, so it
            // takes effect whether or not monitoring is running.
            _monitor.Sensitivity = value;
            OnPropertyChanged(nameof(SelectedSensitivity));
        }
    }

    public SensitivityOption SelectedSensitivity
    {
        // First throws if the current sensitivity has no matching option; the list covers
        // Sensitive, Balanced and Conservative.
        get => SensitivityOptions.First(o => o.Value == _sensitivity);
        set
        {
            if (value is not null)
            {
                Sensitivity = value.Value;
            }
        }
    }

    public string MonitorStatus
    {
        get => _monitorStatus;
        set => SetField(ref _monitorStatus, value);
    }

    public MinimapCalibration Calibration => _calibration;

    public void ToggleOverlayVisibility() => ToggleOverlayVisibilityRequested?.Invoke();
    public void TogglePickMinimap()       => PickMinimapRectRequested?.Invoke();
    public void TogglePickBase()          => PickBaseRectRequested?.Invoke();
    public void ToggleMonitorHotkey()     => ToggleMonitoring();
    public void ToggleBaseMonitorHotkey() => BaseMonitorEnabled = !BaseMonitorEnabled;

    /// <summary>
    /// A running monitor is stopped and its readings cleared. Otherwise the current editor values
    /// are applied, and start is refused when no minimap is configured or the player is marked red;
    /// each outcome leaves its own status message.
    /// </summary>
    private void ToggleMonitoring()
    {
        if (MonitorOn)
        {
            _monitor.Stop();
            MonitorOn = false;
            Overlay.Minimap.ClearReadings();
            MonitorStatus = LocalizationService.L("VM.Status.MonitorOff");
            return;
        }

        // Calibration is applied before the IsConfigured check, so the check sees the values now
        // in the editors.
        ApplyCalibration();
        if (!_calibration.IsConfigured)
        {
            MonitorStatus = LocalizationService.L("VM.Status.NeedMinimapCoords");
            return;
        }

        if (_playerIsRed)
        {
            MonitorStatus = LocalizationService.L("VM.Status.PlayerIsRedBlocked");
            return;
        }

        _monitor.Start();
        // MonitorOn follows the monitor's IsEnabled after Start, so a start that did not enable it
        // leaves monitoring off and shows the failure status.
        MonitorOn = _monitor.IsEnabled;
        MonitorStatus = MonitorOn
            ? LocalizationService.F("VM.Status.MonitorOn", _movementThreshold, BaseMonitorEnabled ? LocalizationService.L("Status.On") : LocalizationService.L("Status.Off"))
            : LocalizationService.L("VM.Status.MonitorStartFailed");
    }

    /// <summary>
    /// Copies the editor rectangles and side into the shared calibration object, builds a fresh
    /// rule from the current threshold and base toggle, and passes both to the monitor.
    /// </summary>
    private void ApplyCalibration()
    {
        _calibration.Rect = MinimapRect.ToRect();
        _calibration.BaseRect = BaseRect.ToRect();
        _calibration.PlayerIsRed = _playerIsRed;

        // Base alerts are requested only when the toggle is on and the calibration reports a base
        // rectangle; turning the toggle on without a base rectangle still yields BaseAlertEnabled
        // false.
        var rule = new MinimapAlertRule
        {
            MovementThreshold = _movementThreshold,
            BaseAlertEnabled = _baseMonitorEnabled && _calibration.BaseConfigured,
        };
        _monitor.Configure(_calibration, rule);
        // The new rectangle may change IsConfigured, so the base picker's enabled state is queried
        // again.
        PickBaseRectCommand.RaiseCanExecuteChanged();
    }

    /// <summary>화면 좌표 드래그 선택으로 받은 minimap 사각형을 적용합니다.</summary>
    public void SetMinimapRect(HudRect rect)
    {
        // Each assignment that changes a coordinate already triggers ApplyCalibration through the
        // PropertyChanged handler; the explicit call below also covers a rectangle identical to
        // the current one.
        MinimapRect.X = rect.X;
        MinimapRect.Y = rect.Y;
        MinimapRect.W = rect.Width;
        MinimapRect.H = rect.Height;
        ApplyCalibration();

        MonitorStatus = LocalizationService.F("VM.Status.MinimapCoordsSet", rect.X, rect.Y, rect.Width, rect.Height);
        PickBaseRectCommand.RaiseCanExecuteChanged();

        // Picking a minimap starts monitoring by itself when it is off, the rectangle is
        // configured and the player is not marked red.
        if (!MonitorOn && _calibration.IsConfigured && !_playerIsRed)
        {
            ToggleMonitoring();
        }
    }

    /// <summary>화면 좌표 드래그로 받은 base 사각형을 minimap 기준 상대 좌표로 변환해 저장합니다.</summary>
    public void SetBaseRectFromAbsolute(HudRect absolute)
    {
        if (!_calibration.IsConfigured)
        {
            MonitorStatus = LocalizationService.L("VM.Status.NeedMinimapBeforeBase");
            return;
        }

        // Example: with the minimap at (100,500) sized 200x200, a drag at (80,520) sized 60x40
        // becomes relative (-20,20) and is clipped to x 0..40 and y 20..60, giving (0,20,40,40). A
        // drag lying wholly right of the minimap yields width 0.
        var minimap = _calibration.Rect;
        // 상대 좌표로 변환 + minimap 내부로 트림
        var rel = new HudRect(absolute.X - minimap.X, absolute.Y - minimap.Y, absolute.Width, absolute.Height);
        var minX = Math.Max(0, rel.X);
        var minY = Math.Max(0, rel.Y);
        var maxX = Math.Min(minimap.Width, rel.X + rel.Width);
        var maxY = Math.Min(minimap.Height, rel.Y + rel.Height);
        var trimmed = new HudRect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));

        BaseRect.X = trimmed.X;
        BaseRect.Y = trimmed.Y;
        BaseRect.W = trimmed.Width;
        BaseRect.H = trimmed.Height;
        ApplyCalibration();

        MonitorStatus = LocalizationService.F("VM.Status.BaseCoordsSet", trimmed.X, trimmed.Y, trimmed.Width, trimmed.Height);

        // Setting a base rectangle turns base monitoring on; while monitoring runs, that setter
        // reruns ApplyCalibration so the rule includes the new base at once.
        if (!BaseMonitorEnabled)
        {
            BaseMonitorEnabled = true;
        }

        // No IsConfigured check is needed here because the guard at the top already required it.
        if (!MonitorOn && !_playerIsRed)
        {
            ToggleMonitoring();
        }
    }

    /// <summary>
    /// Each update goes to the overlay first and is then re-raised to outside listeners.
    /// </summary>
    private void OnMonitorUpdated(MinimapSnapshot snap, IReadOnlyList<MinimapAlert> alerts)
    {
        Overlay.Minimap.Apply(snap, alerts);
        MonitorUpdated?.Invoke(snap, alerts);
    }

    /// <summary>
    /// Removes the static language handler, then stops and disposes the monitor.
    /// </summary>
    public void Shutdown()
    {
        LocalizationService.LanguageChanged -= RefreshLocalizedStrings;
        _monitor.Stop();
        _monitor.Dispose();
    }

    /// <summary>UI 언어 콤보박스 현재 선택 — 셋하면 LocalizationService.SetLanguage 를 호출해 즉시 적용.</summary>
    public LanguageOption SelectedLanguage
    {
        // The getter reads the static current language, and the setter stores nothing itself; the
        // change notification comes from RefreshLocalizedStrings through LanguageChanged.
        get => LanguageOptions.First(o => o.Value == LocalizationService.Current);
        set
        {
            if (value is not null)
            {
                LocalizationService.SetLanguage(value.Value);
            }
        }
    }

    /// <summary>
    /// Rebuilds all label-bearing state after a language switch. Keys are chosen from each option's
    /// value, and a threshold outside the presets falls back to the Standard key.
    /// </summary>
    private void RefreshLocalizedStrings()
    {
        // 옵션 라벨 재구성 — 정적 문자열이라 LocalizationService.L 만 다시 호출
        for (int i = 0; i < SensitivityOptions.Count; i++)
        {
            var key = SensitivityOptions[i].Value switch
            {
                DetectionSensitivity.Sensitive => "Sensitivity.Sensitive",
                DetectionSensitivity.Conservative => "Sensitivity.Conservative",
                _ => "Sensitivity.Balanced",
            };
            // Records are immutable, so each item is replaced by a relabeled copy; assigning
            // through the indexer raises a collection Replace that refreshes the bound item.
            SensitivityOptions[i] = SensitivityOptions[i] with { Label = LocalizationService.L(key) };
        }

        for (int i = 0; i < MovementThresholdOptions.Count; i++)
        {
            var key = MovementThresholdOptions[i].Value switch
            {
                2 => "Threshold.VerySensitive",
                4 => "Threshold.Standard",
                6 => "Threshold.Normal",
                10 => "Threshold.SquadOnly",
                15 => "Threshold.BigPushOnly",
                _ => "Threshold.Standard",
            };
            MovementThresholdOptions[i] = MovementThresholdOptions[i] with { Label = LocalizationService.L(key) };
        }

        // Setting Label also fires each editor's PropertyChanged, which reruns ApplyCalibration.
        MinimapRect.Label = LocalizationService.L("Minimap.RectLabel");
        BaseRect.Label = LocalizationService.L("Base.RectLabel");

        // The status is reset only while stopped, so a running monitor's status keeps the old
        // language until the next status change.
        if (!MonitorOn)
        {
            MonitorStatus = LocalizationService.L("VM.Status.PickFirst");
        }

        // The replacement records differ from the previously selected ones because their Label
        // changed, so the Selected properties are re-announced for the combos to pick the new
        // instances.
        OnPropertyChanged(nameof(SelectedSensitivity));
        OnPropertyChanged(nameof(SelectedMovementThreshold));
        OnPropertyChanged(nameof(SelectedLanguage));
    }
}

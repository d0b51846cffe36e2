/*
 * Hosts the main control panel and wires a view model to two extra windows: a movable overlay and
 * a highlight window that marks the minimap, movement and base areas. Saved settings are loaded
 * first and seed the view model and both windows. View model events drive them: edit mode, overlay
 * visibility, opacity, monitor state, picker requests and monitor updates that play a sound.
 * Global Ctrl+Alt hotkeys are registered once the window has loaded. On close, state is saved back
 * before the hotkeys, view model and child windows are shut down.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using StarCraftMinimapRadar.App.Interop;
using StarCraftMinimapRadar.App.Services;
using StarCraftMinimapRadar.App.ViewModels;
using StarCraftMinimapRadar.Core.Models;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;

namespace StarCraftMinimapRadar.App.Windows;

public partial class ControlPanelWindow : Window
{
    private readonly ControlPanelViewModel _vm;
    private readonly OverlayWindow _overlay;
    private readonly MinimapHighlightWindow _highlight;
    private readonly HotkeyManager _hotkeys;
    private readonly OverlayPositionStore _store = new();
    private readonly OverlaySettings _settings;
    private readonly AlertSoundService _sound = new();

    public ControlPanelWindow()
    {
        _settings = _store.Load();
        // The saved language is applied before InitializeComponent, so it is already current when
        // the window's content is created.
        if (_settings.Language != LocalizationService.Current)
            LocalizationService.SetLanguage(_settings.Language);

        InitializeComponent();

        // A resource reference rather than a fixed string, so the title follows the resource key
        // if the dictionary behind it changes.
        SetResourceReference(TitleProperty, "Win.ControlPanel.Title");

        var monitor = new MinimapMonitor(new ScreenCaptureService());
        _vm = new ControlPanelViewModel(_settings.Minimap, monitor, _settings.MovementThreshold, _settings.BaseMonitorEnabled, _settings.Sensitivity);
        DataContext = _vm;

        _overlay = new OverlayWindow(_vm.Overlay)
        {
            Left = _settings.Left,
            Top = _settings.Top,
            Width = _settings.Width,
            Height = _settings.Height,
            Opacity = _settings.Opacity
        };
        // This runs before the PropertyChanged handler below is attached, so it only seeds the
        // view model.
        _vm.Opacity = _settings.Opacity;
        _overlay.Show();

        _highlight = new MinimapHighlightWindow();
        _highlight.Show();
        _highlight.SetTargetRect(_settings.Minimap.Rect);
        // The highlight starts hidden and is enabled only when the monitor is switched on.
        _highlight.SetEnabled(false);

        _vm.EditModeChanged += edit => _overlay.SetEditMode(edit);
        _vm.ToggleOverlayVisibilityRequested += () =>
        {
            if (_overlay.IsVisible)
                _overlay.Hide();
            else
                _overlay.Show();
        };

        _vm.PickMinimapRectRequested += OpenMinimapPicker;
        _vm.PickBaseRectRequested += OpenBasePicker;

        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ControlPanelViewModel.Opacity))
                _overlay.Opacity = _vm.Opacity;
            else if (e.PropertyName == nameof(ControlPanelViewModel.MonitorOn))
            {
                // The target rect is refreshed from the calibration before enabling, so the
                // highlight marks the current minimap area.
                _highlight.SetTargetRect(_vm.Calibration.Rect);
                _highlight.SetEnabled(_vm.MonitorOn);
            }
        };

        _vm.MonitorUpdated += (snap, alerts) =>
        {
            if (snap.Movements.Count > 0)
            {
                _highlight.ShowMovementAt(snap.Movements);
            }
            foreach (var e in alerts)
            {
                // Only base-proximity alerts play the sound and flash the base rect. Other alert
                // kinds are ignored here.
                if (e.Kind == Core.Alerts.MinimapAlertKind.BaseProximity)
                {
                    _sound.PlayCritical();
                    _highlight.FlashBaseRect();
                }
            }
        };
        _vm.MinimapRect.PropertyChanged += (_, _) => _highlight.SetTargetRect(_vm.MinimapRect.ToRect());
        _vm.BaseRect.PropertyChanged += (_, _) => _highlight.SetBaseRect(_vm.BaseRect.ToRect());
        _highlight.SetBaseRect(_settings.Minimap.BaseRect);

        // Hotkeys are only created here; they are registered later, in the Loaded handler.
        _hotkeys = new HotkeyManager(this);

        Loaded += (_, _) =>
        {
            RegisterDefaultHotkeys();
            // The monitor auto-starts only if it was on when last saved, is not already running,
            // the minimap is calibrated and PlayerIsRed is false. The !MonitorOn check makes sure
            // the toggle turns it on.
            if (_settings.MinimapMonitorOn
                && !_vm.MonitorOn
                && _vm.Calibration.IsConfigured
                && !_vm.PlayerIsRed)
            {
                _vm.ToggleMonitorHotkey();
            }
        };
        Closed += OnClosed;
    }

    private void OpenMinimapPicker() =>
        RunPicker(LocalizationService.L("Picker.Minimap.Headline"),
            rect => _vm.SetMinimapRect(rect));

    private void OpenBasePicker()
    {
        // A base rect can only be picked after the minimap has been calibrated, so the user gets a
        // warning instead of the picker.
        if (!_vm.Calibration.IsConfigured)
        {
            System.Windows.MessageBox.Show(this,
                LocalizationService.L("MsgBox.BaseNeedsMinimap"),
                LocalizationService.L("MsgBox.BasePickTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RunPicker(LocalizationService.L("Picker.Base.Headline"),
            rect => _vm.SetBaseRectFromAbsolute(rect));
    }

    private void RunPicker(string headline, Action<HudRect> onSelected)
    {
        // The panel, overlay and highlight are hidden so they don't cover the screen being picked.
        // Only what was visible is restored, the highlight only while monitoring is still on, and
        // the finally block restores it even if the dialog throws.
        var wasOverlayVisible = _overlay.IsVisible;
        var wasHighlightVisible = _highlight.Visibility == Visibility.Visible;
        Hide();
        if (wasOverlayVisible) _overlay.Hide();
        if (wasHighlightVisible) _highlight.SetEnabled(false);

        try
        {
            var dlg = new MinimapCalibrationWindow { HeadlineMessage = headline };
            // Escape closes the dialog with false, and Enter closes it with true only once a rect
            // has been selected. Cancelling therefore leaves the current rect unchanged.
            if (dlg.ShowDialog() == true && dlg.Selected is { } rect)
                onSelected(rect);
        }
        finally
        {
            Show();
            Activate();
            if (wasOverlayVisible) _overlay.Show();
            // Uses the current MonitorOn value, so the highlight stays hidden if monitoring was
            // switched off while the picker was open.
            if (wasHighlightVisible) _highlight.SetEnabled(_vm.MonitorOn);
        }
    }

    private void RegisterDefaultHotkeys()
    {
        // Every default hotkey uses Ctrl+Alt, with the letters H, E, M, O, B and P.
        const ModifierKeys m = ModifierKeys.Control | ModifierKeys.Alt;
        _hotkeys.Register(new HotkeyManager.HotkeyBinding("hide", m, Key.H, () => _vm.ToggleOverlayVisibility()));
        _hotkeys.Register(new HotkeyManager.HotkeyBinding("edit", m, Key.E, () => _vm.EditMode = !_vm.EditMode));
        _hotkeys.Register(new HotkeyManager.HotkeyBinding("pickMinimap", m, Key.M, () => _vm.TogglePickMinimap()));
        _hotkeys.Register(new HotkeyManager.HotkeyBinding("monitor", m, Key.O, () => _vm.ToggleMonitorHotkey()));
        _hotkeys.Register(new HotkeyManager.HotkeyBinding("pickBase", m, Key.B, () => _vm.TogglePickBase()));
        _hotkeys.Register(new HotkeyManager.HotkeyBinding("baseMonitor", m, Key.P, () => _vm.ToggleBaseMonitorHotkey()));
    }

    private void OnHyperlinkNavigate(object? sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { /* ignore */ }
        // Marked handled whether or not the launch succeeded, so the hyperlink does not try to
        // navigate by itself.
        e.Handled = true;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Settings are copied while the overlay and view model are still alive; the teardown below
        // comes only after saving.
        _settings.Left = _overlay.Left;
        _settings.Top = _overlay.Top;
        _settings.Width = _overlay.Width;
        _settings.Height = _overlay.Height;
        _settings.Opacity = _vm.Opacity;
        _settings.Minimap = _vm.Calibration;
        _settings.MovementThreshold = _vm.MovementThreshold;
        _settings.MinimapMonitorOn = _vm.MonitorOn;
        _settings.BaseMonitorEnabled = _vm.BaseMonitorEnabled;
        _settings.Sensitivity = _vm.Sensitivity;
        _settings.Language = LocalizationService.Current;
        _store.Save(_settings);

        _hotkeys.Dispose();
        _vm.Shutdown();
        // The highlight and overlay are separate windows, so they are closed explicitly and do not
        // outlive the panel.
        _highlight.Close();
        _overlay.Close();
    }
}

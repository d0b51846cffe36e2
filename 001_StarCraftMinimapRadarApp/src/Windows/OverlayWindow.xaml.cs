/*
 * Hosts a view-model-bound overlay that switches between click-through and draggable edit mode. It
 * does this by rewriting the window's extended style on the native handle. The mode can be set
 * before the handle exists, and it is then applied in OnSourceInitialized.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using StarCraftMinimapRadar.App.Interop;
using StarCraftMinimapRadar.App.ViewModels;

namespace StarCraftMinimapRadar.App.Windows;

public partial class OverlayWindow : Window
{
    private bool _editMode;
    /// <summary>
    /// Zero until OnSourceInitialized; until then SetEditMode only records the flag.
    /// </summary>
    private IntPtr _hwnd = IntPtr.Zero;

    public OverlayWindow(OverlayViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        ApplyExStyle();
    }

    public void SetEditMode(bool editMode)
    {
        _editMode = editMode;
        if (_hwnd != IntPtr.Zero)
            ApplyExStyle();
    }

    private void ApplyExStyle()
    {
        var ex = NativeMethods.GetWindowLongAuto(_hwnd, NativeMethods.GWL_EXSTYLE).ToInt32();
        ex |= NativeMethods.WS_EX_TOOLWINDOW
            | NativeMethods.WS_EX_NOACTIVATE
            | NativeMethods.WS_EX_LAYERED;
        // Clearing transparency in edit mode lets the window receive mouse input so it can be
        // dragged. Otherwise, clicks fall through to whatever is beneath.
        if (_editMode)
        {
            ex &= ~NativeMethods.WS_EX_TRANSPARENT;
        }
        else
        {
            ex |= NativeMethods.WS_EX_TRANSPARENT;
        }
        NativeMethods.SetWindowLongAuto(_hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(ex));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_editMode && e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws when the left button is no longer down, so the exception is
            // swallowed and the click still reaches the base handler.
            try { DragMove(); } catch { }
        }
        base.OnMouseLeftButtonDown(e);
    }
}

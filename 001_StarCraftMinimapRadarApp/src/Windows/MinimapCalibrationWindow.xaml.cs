/*
 * Covers the whole virtual desktop with one window so the user can drag out a rectangle on any
 * monitor. The rectangle is then reported in physical device pixels. When the window gets its
 * presentation source, it adds one instruction band at the top of each monitor. Each band's
 * headline and info text blocks are kept in lists, so every monitor shows the same updates. Mouse
 * down, move and up draw a selection in window DIPs and convert it to physical pixels. Mouse up
 * stores a large enough result in Selected, which Enter requires before the dialog closes with
 * true. Escape closes it with false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StarCraftMinimapRadar.App.Interop;
using StarCraftMinimapRadar.App.Services;
using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.App.Windows;

/// <summary>
/// 미니맵(또는 베이스 RECT) 지정용 오버레이 — "디스코드 화면공유 지정" 방식
/// 오버레이의 모드(미니맵/베이스)는 <see cref="HeadlineMessage"/>로 표시한다.
/// 전체 가상 데스크톱을 덮으며, 모든 모니터 화면을 그대로 보여준 뒤
/// 드래그로 영역을 그리고 Enter로 확정하면 창이 닫힌다.
/// </summary>
public partial class MinimapCalibrationWindow : Window
{
    /// <summary>
    /// One entry per monitor band, filled by BuildBand, so headline and info changes reach every
    /// monitor.
    /// </summary>
    private readonly List<TextBlock> _headlineBlocks = new();
    private readonly List<TextBlock> _infoBlocks = new();
    private string _headlineMessage = LocalizationService.L("Picker.Minimap.Headline");

    /// <summary>각 모니터 상단에 크게 표시할 한 줄짜리 안내(미니맵/베이스 구분).</summary>
    public string HeadlineMessage
    {
        get => _headlineMessage;
        set
        {
            // Callers may set this before the bands exist, for example in an object initializer
            // before ShowDialog. Then the list is empty, and BuildBand later reads the stored
            // field.
            _headlineMessage = value;
            foreach (var block in _headlineBlocks)
            {
                block.Text = value;
            }
        }
    }

    private Point _startDip;
    private bool _dragging;
    /// <summary>
    /// Measured in physical pixels, because it is compared against the converted rect.
    /// </summary>
    private const int MinSize = 10;

    /// <summary>
    /// Null until a drag of at least MinSize on each side; a too-small drag or Escape resets it to
    /// null.
    /// </summary>
    public HudRect? Selected { get; private set; }

    public MinimapCalibrationWindow()
    {
        InitializeComponent();
        // The virtual screen may start at negative coordinates when a monitor sits left of or
        // above the primary one. Left and Top then become negative, and the conversions below add
        // them back.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    /// <summary>
    /// The presentation source, and with it the DPI transform, is available from this point, so the
    /// bands are built here rather than in the constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Focus();
        BuildBandsForEveryMonitor();
    }

    /// <summary>
    /// 물리(device) px 단위로 모니터 경계를 Win32에서 받아와,
    /// <b>각 모니터</b>마다 같은 안내 글을 한 줄씩 보여준다.
    /// 보조 모니터(예: 우측) 화면에서도 안내가 보이도록 한다.
    /// </summary>
    private void BuildBandsForEveryMonitor()
    {
        var source = PresentationSource.FromVisual(this);
        var toDevice = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        // A zero scale factor falls back to 1 so the divisions below cannot divide by zero.
        var scaleX = toDevice.M11 == 0 ? 1.0 : toDevice.M11;
        var scaleY = toDevice.M22 == 0 ? 1.0 : toDevice.M22;

        NativeMethods.EnumDisplayMonitors(
            IntPtr.Zero,
            IntPtr.Zero,
            (IntPtr _, IntPtr _, ref NativeMethods.RECT r, IntPtr _) =>
            {
                // Win32 gives monitor bounds in physical pixels; dividing by the scale and
                // subtracting the window's Left gives a canvas DIP offset. Example: a monitor at
                // 1920 px with scale 1.5 and Left 0 puts its band at 1280 DIP.
                var xDip = (r.Left / scaleX) - Left;
                var yDip = (r.Top / scaleY) - Top;
                var wDip = (r.Right - r.Left) / scaleX;
                var band = BuildBand();
                band.Width = wDip;
                Canvas.SetLeft(band, xDip);
                Canvas.SetTop(band, yDip);
                // A high ZIndex keeps the bands above canvas children that have a lower ZIndex.
                Panel.SetZIndex(band, 999);
                OverlayCanvas.Children.Add(band);
                // Returning true lets EnumDisplayMonitors continue with the next monitor.
                return true;
            },
            IntPtr.Zero);
    }

    private Border BuildBand()
    {
        var headline = new TextBlock
        {
            Text = _headlineMessage,
            Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)),
            FontSize = 30,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        _headlineBlocks.Add(headline);

        var sub = new TextBlock
        {
            Text = LocalizationService.L("Picker.SubInstruction"),
            Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)),
            FontSize = 24,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };

        var hint = new TextBlock
        {
            Text = LocalizationService.L("Picker.Hint"),
            Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
            FontSize = 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var infoText = new TextBlock
        {
            Text = LocalizationService.L("Picker.InfoEmpty"),
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)),
            FontSize = 13,
            FontFamily = new FontFamily("Consolas"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        _infoBlocks.Add(infoText);
        var info = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 8, 0, 0),
            Child = infoText
        };

        var stack = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        stack.Children.Add(headline);
        stack.Children.Add(sub);
        stack.Children.Add(hint);
        stack.Children.Add(info);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x95, 0x00)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)),
            BorderThickness = new Thickness(0, 0, 0, 3),
            Padding = new Thickness(20, 22, 20, 22),
            Child = stack,
            IsHitTestVisible = false // 마우스 이벤트는 Window가 받음
        };
    }

    /// <summary>
    /// Capturing the mouse keeps the following move and up events coming to this window until the
    /// capture is released.
    /// </summary>
    private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _startDip = e.GetPosition(this);
        _dragging = true;
        SelectionRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(SelectionRect, _startDip.X);
        Canvas.SetTop(SelectionRect, _startDip.Y);
        SelectionRect.Width = 0;
        SelectionRect.Height = 0;
        Mouse.Capture(this);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetPosition(this);
        // The start point and the pointer are normalized so dragging in any direction works.
        // Example: start (200,150) to pointer (50,100) gives x 50, y 100, w 150, h 50.
        var x = Math.Min(_startDip.X, p.X);
        var y = Math.Min(_startDip.Y, p.Y);
        var w = Math.Abs(p.X - _startDip.X);
        var h = Math.Abs(p.Y - _startDip.Y);
        Canvas.SetLeft(SelectionRect, x);
        Canvas.SetTop(SelectionRect, y);
        SelectionRect.Width = w;
        SelectionRect.Height = h;
        var rect = ToPhysicalRect(x, y, w, h);
        var infoText = LocalizationService.F("Picker.InfoDragging", rect.X, rect.Y, rect.Width, rect.Height);
        foreach (var block in _infoBlocks)
        {
            block.Text = infoText;
        }
    }

    private void OnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        Mouse.Capture(null);

        // The normalized values set by OnMouseMove are read back from SelectionRect, so OnMouseUp
        // needs no pointer position of its own.
        var x = Canvas.GetLeft(SelectionRect);
        var y = Canvas.GetTop(SelectionRect);
        var w = SelectionRect.Width;
        var h = SelectionRect.Height;
        var rect = ToPhysicalRect(x, y, w, h);

        // The check uses physical pixels. Example: at scale 1.5 a 6 DIP drag becomes 9 px, which
        // is under MinSize and gets rejected.
        if (rect.Width < MinSize || rect.Height < MinSize)
        {
            SelectionRect.Visibility = Visibility.Collapsed;
            Selected = null;
            foreach (var block in _infoBlocks)
            {
                block.Text = LocalizationService.L("Picker.InfoTooSmall");
            }
            return;
        }

        Selected = rect;
        var infoText = LocalizationService.F("Picker.InfoSelected", rect.X, rect.Y, rect.Width, rect.Height);
        foreach (var block in _infoBlocks)
        {
            block.Text = infoText;
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Selected = null;
            DialogResult = false;
            Close();
        }
        else if (e.Key == Key.Enter)
        {
            // Enter without a valid selection is ignored and the window stays open.
            if (Selected is null)
            {
                return;
            }
            DialogResult = true;
            Close();
        }
    }

    /// <summary>오버레이 DIP 좌표(+Left/Top 오프셋)를 가상 스크린 물리 픽셀(device px)로 원복.</summary>
    private HudRect ToPhysicalRect(double xDip, double yDip, double wDip, double hDip)
    {
        var source = PresentationSource.FromVisual(this);
        var toDevice = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var scaleX = toDevice.M11 == 0 ? 1.0 : toDevice.M11;
        var scaleY = toDevice.M22 == 0 ? 1.0 : toDevice.M22;

        // Adding the window's Left and Top turns canvas DIPs into virtual-desktop DIPs before
        // scaling. Example: with Left -1280, scale 1.5 and x 100, the result is X (-1280+100)*1.5
        // = -1770.
        var absoluteLeft = xDip + Left;
        var absoluteTop = yDip + Top;

        return new HudRect(
            (int)Math.Round(absoluteLeft * scaleX),
            (int)Math.Round(absoluteTop * scaleY),
            (int)Math.Round(wDip * scaleX),
            (int)Math.Round(hDip * scaleY));
    }
}

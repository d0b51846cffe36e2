/*
 * Draws a click-through overlay sized to a screen rectangle, on which expanding, fading rings mark
 * movement points and a base outline can be flashed. All incoming rectangles and points are in
 * device pixels, and each is divided by the DPI scale read from the window's presentation source.
 * SetTargetRect and SetBaseRect only store their values until the native handle exists. After
 * that, OnSourceInitialized applies whatever was stored. ShowMovementAt and FlashBaseRect do
 * nothing while the window is hidden, and SetEnabled shows it only once a target rect is set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using StarCraftMinimapRadar.App.Interop;
using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.App.Windows;

public partial class MinimapHighlightWindow : Window
{
    /// <summary>
    /// Ring stroke and glow colour; the fill below uses the same hue at alpha 0x70 so the ring's
    /// centre stays see-through.
    /// </summary>
    private static readonly Color RingColor = Color.FromRgb(0xFF, 0xC1, 0x07);
    private static readonly Color RingFillColor = Color.FromArgb(0x70, 0xFF, 0xC1, 0x07);
    /// <summary>
    /// Each ring grows from 0.6 to FinalScale over AnimMs, so its diameter goes from 10.8 to 43.2
    /// DIPs in 1.2 seconds.
    /// </summary>
    private const double BaseDiameter = 18.0;
    private const double FinalScale = 2.4;
    private const int AnimMs = 1200;

    private HudRect _targetRect = HudRect.Empty;
    private HudRect _baseRect = HudRect.Empty;
    /// <summary>
    /// Stays zero until OnSourceInitialized; the setters check it so they only touch layout once a
    /// presentation source exists.
    /// </summary>
    private IntPtr _hwnd = IntPtr.Zero;
    /// <summary>
    /// Device-pixel-per-DIP factors; they stay 1.0 until UpdateDpi reads a real transform.
    /// </summary>
    private double _scaleX = 1.0;
    private double _scaleY = 1.0;

    public MinimapHighlightWindow()
    {
        InitializeComponent();
        // Starts hidden so nothing appears before SetEnabled is called with a target rect.
        Visibility = Visibility.Hidden;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        var ex = NativeMethods.GetWindowLongAuto(_hwnd, NativeMethods.GWL_EXSTYLE).ToInt32();
        // Adding these bits to the existing style lets clicks pass through, keeps the window off
        // the taskbar and stops it taking focus.
        ex |= NativeMethods.WS_EX_TRANSPARENT
            | NativeMethods.WS_EX_TOOLWINDOW
            | NativeMethods.WS_EX_NOACTIVATE
            | NativeMethods.WS_EX_LAYERED;
        NativeMethods.SetWindowLongAuto(_hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(ex));
        // Applies rects that were set before the handle existed.
        UpdateDpi();
        ApplyPosition();
        ApplyBaseRect();
    }

    public void SetTargetRect(HudRect rect)
    {
        _targetRect = rect;
        if (_hwnd != IntPtr.Zero) ApplyPosition();
    }

    public void SetBaseRect(HudRect baseLocalRect)
    {
        _baseRect = baseLocalRect;
        if (_hwnd != IntPtr.Zero) ApplyBaseRect();
    }

    public void SetEnabled(bool enabled)
    {
        // Disabling also drops rings still mid-animation, so they do not reappear when the window
        // is shown again.
        if (enabled && !_targetRect.IsEmpty)
        {
            Visibility = Visibility.Visible;
        }
        else
        {
            Visibility = Visibility.Hidden;
            EffectCanvas.Children.Clear();
        }
    }

    public void ShowMovementAt(IReadOnlyList<MovementPoint> points)
    {
        if (!IsVisible || points.Count == 0) return;
        foreach (var p in points)
        {
            // Points are placed directly on the canvas, so they are window-local pixels; at 150%
            // scaling, pixel 300 becomes 200 DIPs.
            double dipX = p.X / _scaleX;
            double dipY = p.Y / _scaleY;
            EffectCanvas.Children.Add(BuildCircle(dipX, dipY));
        }
    }

    public void FlashBaseRect()
    {
        // The opacity keyframes flash twice, peaking at 80, 500 and 1100 ms, then fade to zero at
        // 1800 ms. Calling this again replaces a running flash.
        if (!IsVisible || _baseRect.IsEmpty) return;
        BaseFlash.Visibility = Visibility.Visible;
        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(800))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1100))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1800))));
        BaseFlash.BeginAnimation(OpacityProperty, anim);
    }

    private void UpdateDpi()
    {
        // Before a source exists this falls back to identity; the zero checks keep the divisions
        // below from producing infinity.
        var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        _scaleX = m.M11 == 0 ? 1.0 : m.M11;
        _scaleY = m.M22 == 0 ? 1.0 : m.M22;
    }

    private void ApplyPosition()
    {
        if (_targetRect.IsEmpty) { Visibility = Visibility.Hidden; return; }
        // Re-read each time, because the target may now lie on a monitor with a different scale.
        UpdateDpi();
        Left = _targetRect.X / _scaleX;
        Top = _targetRect.Y / _scaleY;
        Width = _targetRect.Width / _scaleX;
        Height = _targetRect.Height / _scaleY;
        ApplyBaseRect();
    }

    private void ApplyBaseRect()
    {
        // The flash is hidden with the outline so an empty base rect leaves no visible shape.
        if (_baseRect.IsEmpty) { BaseOutline.Visibility = Visibility.Hidden; BaseFlash.Visibility = Visibility.Hidden; return; }
        UpdateDpi();
        double x = _baseRect.X / _scaleX;
        double y = _baseRect.Y / _scaleY;
        double w = _baseRect.Width / _scaleX;
        double h = _baseRect.Height / _scaleY;
        // The margin offsets both shapes from the window's top-left, so the base rect is relative
        // to the target rect.
        BaseOutline.Margin = new Thickness(x, y, 0, 0);
        BaseOutline.Width = w;
        BaseOutline.Height = h;
        BaseOutline.Visibility = Visibility.Visible;
        BaseFlash.Margin = new Thickness(x, y, 0, 0);
        BaseFlash.Width = w;
        BaseFlash.Height = h;
    }

    private Ellipse BuildCircle(double centerDipX, double centerDipY)
    {
        var ellipse = new Ellipse
        {
            Width = BaseDiameter,
            Height = BaseDiameter,
            Stroke = new SolidColorBrush(RingColor),
            StrokeThickness = 2.0,
            Fill = new SolidColorBrush(RingFillColor),
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = RingColor,
                BlurRadius = 12,
                ShadowDepth = 0,
                Opacity = 0.9,
            },
        };
        // The centre origin makes the ring grow around the point instead of toward the lower
        // right.
        var scale = new ScaleTransform(0.6, 0.6);
        ellipse.RenderTransform = scale;
        // Shifting by half the unscaled diameter centres the ring; point (100, 50) gives Left 91
        // and Top 41.
        Canvas.SetLeft(ellipse, centerDipX - BaseDiameter / 2);
        Canvas.SetTop(ellipse, centerDipY - BaseDiameter / 2);

        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var dur = TimeSpan.FromMilliseconds(AnimMs);
        var growX = new DoubleAnimation(0.6, FinalScale, dur) { EasingFunction = ease };
        var growY = new DoubleAnimation(0.6, FinalScale, dur) { EasingFunction = ease };
        var fade = new DoubleAnimation(1.0, 0.0, dur) { EasingFunction = ease };
        // Removing the ring once faded keeps the canvas from accumulating finished rings.
        fade.Completed += (_, _) => EffectCanvas.Children.Remove(ellipse);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, growX);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, growY);
        ellipse.BeginAnimation(OpacityProperty, fade);
        return ellipse;
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// The glass shell every floating widget wears.
///
/// The backdrop is bent around the edge and light tracks the pointer.
/// One class, so every widget gets all of it and none of them
/// gets a different material.
/// </summary>
public sealed class WidgetCard
{
    public const double Radius = 26;
    public const double Band = 18;
    private static readonly Vector DefaultLight = new(-0.45, -0.89);   // upper-left

    public Border Card { get; }
    public Grid Body { get; } = new();
    public double CornerRadius { get; private set; } = Radius;

    private readonly Grid _layers;
    private readonly Border _tint, _scrim, _hover, _edge, _sheen, _rim;
    private readonly System.Windows.Shapes.Rectangle _backdrop;
    private readonly TranslateTransform _lightAt = new();
    private readonly System.Windows.Shapes.Ellipse _light;
    private readonly Canvas _lightHost;
    private readonly GlassEffect? _glass;

    private WidgetTheme _theme = WidgetThemes.All[0];
    private GlassKind _kind = GlassKind.Solid;
    private Vector _lightDir = DefaultLight, _lightTarget = DefaultLight;
    private bool _hovering, _lightMoving;

    public WidgetCard(double width = double.NaN, double height = double.NaN)
    {
        // The backdrop bleeds Band pixels past every edge, so the glass effect has pixels beyond
        // the card to bend inward. The _layers clip hides the overhang.
        _backdrop = new System.Windows.Shapes.Rectangle
        {
            Margin = new Thickness(-Band),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        RenderOptions.SetBitmapScalingMode(_backdrop, BitmapScalingMode.LowQuality);
        _glass = GlassEffect.TryCreate();
        _backdrop.Effect = _glass;
        _backdrop.CacheMode = new BitmapCache { SnapsToDevicePixels = true };
        _scrim = new Border { IsHitTestVisible = false };
        _tint = new Border();
        _hover = new Border { Background = Brushes.White, Opacity = 0, IsHitTestVisible = false };
        _edge = new Border { IsHitTestVisible = false };
        _sheen = new Border { IsHitTestVisible = false };
        _light = new System.Windows.Shapes.Ellipse
        {
            Width = 280,
            Height = 280,
            IsHitTestVisible = false,
            RenderTransform = _lightAt,
            Fill = new RadialGradientBrush(Color.FromArgb(38, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)),
        };
        _lightHost = new Canvas { IsHitTestVisible = false, Opacity = 0 };
        _lightHost.Children.Add(_light);
        _rim = new Border
        {
            CornerRadius = new CornerRadius(Radius),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };

        _layers = new Grid();
        // Children draw in this order, so the backdrop sits at the back and the highlight layers
        // sit over Body. Reordering changes what covers the widget's content.
        foreach (UIElement layer in new UIElement[] { _backdrop, _tint, _scrim, _hover, Body, _edge, _sheen, _lightHost, _rim })
            _layers.Children.Add(layer);
        _layers.SizeChanged += (_, e) =>
        {
            // The clip is rebuilt on every resize because a RectangleGeometry holds a fixed rect.
            // It and the glass use CornerRadius, not the constant, so SetCornerRadius survives
            // later resizes.
            _layers.Clip = new RectangleGeometry(new Rect(e.NewSize), CornerRadius, CornerRadius);
            if (_glass != null)
                _glass.Geometry = new System.Windows.Media.Media3D.Point4D(e.NewSize.Width + Band * 2, e.NewSize.Height + Band * 2, Band, CornerRadius);
        };

        Card = new Border { Width = width, Height = height, CornerRadius = new CornerRadius(Radius), Child = _layers, Background = Brushes.Transparent };
        TextElement.SetFontFamily(Card, new FontFamily("Segoe UI Variable Text, Segoe UI"));
        // A resource reference, so the foreground follows the "WFg" brush that Apply replaces on
        // each theme change.
        Card.SetResourceReference(TextElement.ForegroundProperty, "WFg");
        Card.MouseEnter += (_, e) => Hover(true, e.GetPosition(_layers));
        Card.MouseLeave += (_, _) => Hover(false, null);
        Card.MouseMove += (_, e) => Hover(true, e.GetPosition(_layers));
        Card.PreviewMouseLeftButtonDown += (_, _) => Flash(true);
        Card.PreviewMouseLeftButtonUp += (_, _) => Flash(false);

        // Starts solid, so the first Apply call sets every brush and the resource keys that Body
        // reads.
        Apply(_theme, GlassKind.Solid, 0.5);
    }

    public WidgetTheme Theme => _theme;
    public bool NoTextShadow { get; set; }
    public GlassKind Kind => _kind;

    public void SetCornerRadius(double r)
    {
        CornerRadius = r;
        Card.CornerRadius = _rim.CornerRadius = new CornerRadius(r);
        var size = new Size(_layers.ActualWidth, _layers.ActualHeight);
        // Before the first layout the size is zero. The clip is left for the SizeChanged handler
        // to build.
        if (size.Width > 0) _layers.Clip = new RectangleGeometry(new Rect(size), r, r);
    }

    public event Action<bool>? Hovered;

    public void Hover(bool on, Point? at)
    {
        if (on != _hovering)
        {
            _hovering = on;
            _hover.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(on ? 0.05 : 0, TimeSpan.FromMilliseconds(Motion.Reduced ? 1 : 200)));
            _lightHost.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(on ? 1.0 : 0, TimeSpan.FromMilliseconds(Motion.Reduced ? 1 : (on ? 220 : 420))));
            Hovered?.Invoke(on);
        }
        if (at is Point p)
        {
            // Offsets by half the 280-pixel ellipse, so the glow is centred on the pointer.
            _lightAt.X = p.X - 140; _lightAt.Y = p.Y - 140;
            var center = new Point(_layers.ActualWidth / 2, _layers.ActualHeight / 2);
            var dir = p - center;
            // Within one pixel of the centre the direction is undefined, so the previous light
            // direction is kept.
            if (dir.Length > 1) { dir.Normalize(); LightTo(dir); }
        }
        else if (!on) LightTo(DefaultLight);
    }

    private void LightTo(Vector target)
    {
        _lightTarget = target;
        if (_glass == null) return;
        // With reduced motion the light jumps straight to the target, so no per-frame handler is
        // left running.
        if (Motion.Reduced) { _lightDir = target; PushLight(); return; }
        // Only one Rendering handler is attached at a time, and the flag guards against adding it
        // twice. New targets while it runs only move _lightTarget.
        if (!_lightMoving) { _lightMoving = true; CompositionTarget.Rendering += StepLight; }
    }
    private void StepLight(object? sender, EventArgs e)
    {
        // Eases 12% of the remaining gap each frame. A gap of 1.0 falls below 0.01 after about 37
        // frames, then snaps to the target and detaches the handler.
        _lightDir += (_lightTarget - _lightDir) * 0.12;
        if ((_lightTarget - _lightDir).Length < 0.01)
        { _lightDir = _lightTarget; _lightMoving = false; CompositionTarget.Rendering -= StepLight; }
        PushLight();
    }
    private void PushLight()
    {
        if (_glass == null) return;
        // Keeps the Z that SetBackdrop last set and only swaps the direction.
        var z = _glass.Light.Z;
        _glass.Light = new System.Windows.Media.Media3D.Point4D(_lightDir.X, _lightDir.Y, z, 0);
    }

    /// <summary>The press flash, finished by hand.</summary>
    public void Unpress() => Flash(false);

    private void Flash(bool down)
    {
        var a = new DoubleAnimation
        {
            To = down ? 0.12 : _hovering ? 0.05 : 0,
            Duration = TimeSpan.FromMilliseconds(down ? 90 : 360),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        _hover.BeginAnimation(UIElement.OpacityProperty, a);
    }

    public void Apply(WidgetTheme t, GlassKind kind, double strength = 0.5)
    {
        _theme = t;
        _kind = kind;
        bool glassed = kind != GlassKind.Solid;
        static Color Mul(Color e, double f) => Color.FromArgb(
            (byte)Math.Clamp(e.A * f, 6, 250), e.R, e.G, e.B);
        // Maps strength 0..1 to a 0.30..1.70 alpha multiplier. Out-of-range input is clamped
        // first.
        double s = 0.30 + Math.Clamp(strength, 0, 1) * 1.40;
        _tint.Background = glassed
            ? new LinearGradientBrush(Mul(t.A, s), Mul(t.B, s), 90)
            : new LinearGradientBrush(Opaque(t.Fallback), Opaque(Mix(t.Fallback, t.B)), 90);
        _backdrop.Visibility = kind == GlassKind.Image ? Visibility.Visible : Visibility.Collapsed;
        if (kind != GlassKind.Image) _scrim.Background = null;
        var r = Card.Resources;
        r["WFg"] = new SolidColorBrush(t.Fg);
        r["WDim"] = new SolidColorBrush(t.Dim);
        r["WFill"] = new SolidColorBrush(t.Fill);
        r["WTrack"] = new SolidColorBrush(t.Track);
        // Edge highlight alpha is kept low on solid cards and lower on light-text themes than on
        // dark-text ones.
        byte refract = (byte)(kind == GlassKind.Solid ? 16 : t.LightText ? 38 : 80);
        _edge.Background = new RadialGradientBrush
        {
            RadiusX = 0.72, RadiusY = 0.72,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.62),
                new GradientStop(Color.FromArgb(refract, 255, 255, 255), 1.00),
            },
        };
        _sheen.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(34, 255, 255, 255), 0.00),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.42),
            },
        };
        byte h = (byte)(kind == GlassKind.Solid ? 112 : 180);
        _rim.BorderBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(h, 255, 255, 255), 0.00),
                new GradientStop(Color.FromArgb(34, 255, 255, 255), 0.40),
                new GradientStop(Color.FromArgb(18, 255, 255, 255), 0.62),
                new GradientStop(Color.FromArgb(96, 255, 255, 255), 1.00),
            },
        };
        Body.Effect = (t.LightText && glassed && !NoTextShadow)
            ? new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 6,
                ShadowDepth = 0,
                Opacity = 0.30,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance,
            }
            : null;
    }

    private static Color Opaque(Color c) => Color.FromRgb(c.R, c.G, c.B);
    /// <summary>
    /// Weighted 3:1 toward a, keeping a's alpha. For R values 200 and 100 the result is (600 + 100)
    /// / 4 = 175.
    /// </summary>
    private static Color Mix(Color a, Color b) => Color.FromArgb(a.A,
        (byte)((a.R * 3 + b.R) / 4), (byte)((a.G * 3 + b.G) / 4), (byte)((a.B * 3 + b.B) / 4));

    public void SetBackdrop(System.Windows.Media.Imaging.BitmapSource? picture,
        System.Windows.Media.Imaging.BitmapSource? clear,
        Rect sourcePx, double refraction, Color scrim)
    {
        if (picture == null || _kind != GlassKind.Image) { _backdrop.Fill = null; return; }
        // When the source bitmap is unchanged, only the viewbox moves. This reuses the brush
        // instead of allocating one on every update.
        if (_backdrop.Fill is ImageBrush prev && Equals(prev.ImageSource, picture))
            prev.Viewbox = sourcePx;
        else
            _backdrop.Fill = new ImageBrush(picture) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = sourcePx, Stretch = Stretch.Fill };
        if (_glass != null)
        {
            if (_glass.Clear is ImageBrush c && Equals(c.ImageSource, clear))
                c.Viewbox = sourcePx;
            else if (clear != null)
                _glass.Clear = new ImageBrush(clear) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = sourcePx, Stretch = Stretch.Fill };
            double refr = Math.Clamp(refraction, 0, 1);
            // Refraction is clamped to 0..1. At 1 the lens is (18, 14, 1.6, 1.3), and at 0 it is
            // (10, 0, 0, 1.3).
            _glass.Lens = new System.Windows.Media.Media3D.Point4D(10 + 8 * refr, 14 * refr, 1.6 * refr, 1.3);
            _glass.Light = new System.Windows.Media.Media3D.Point4D(_lightDir.X, _lightDir.Y, 0.62, 0);
        }
        // A fully transparent scrim colour removes the scrim. Otherwise alpha runs from 94% to
        // 108% of the input, capped at 240.
        _scrim.Background = scrim.A == 0 ? null : new LinearGradientBrush(
            Color.FromArgb((byte)(scrim.A * 0.94), scrim.R, scrim.G, scrim.B),
            Color.FromArgb((byte)Math.Min(240, scrim.A * 1.08), scrim.R, scrim.G, scrim.B), 90);
    }

    public void Glow(bool on)
    {
        if (on && !Motion.Reduced)
            _rim.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(700))
                { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        else
        {
            // Clearing the animation first is required. Otherwise the running animation would keep
            // overriding the local Opacity of 1.
            _rim.BeginAnimation(UIElement.OpacityProperty, null);
            _rim.Opacity = 1;
        }
        _rim.BorderThickness = new Thickness(on ? 2 : 1);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>
/// One round toggle with a handful of round siblings that pop out along a fan
/// above it when it's opened. Each sibling has an action; dragging a sibling
/// pulls it along with the pointer and snaps it home with a little wobble.
///
/// Where a bubble meets the toggle the two are joined by a goo neck, and the
/// toggle itself can stretch into a pill that shows a short message.
/// </summary>
public sealed class GooMenu : FrameworkElement
{
    /// <summary>The springs the bubbles fly out and back in with.</summary>
    private static readonly (double K, double C) Out = (230, 15), In = (520, 34);
    /// <summary>The spring a dragged bubble snaps back home with.</summary>
    private static readonly (double K, double C) Back = (300, 12);
    /// <summary>The spring the pill widens with for a message.</summary>
    private static readonly (double K, double C) Toasting = (260, 17);
    private const double Stagger = 0.045, ToastSeconds = 2.6;

    /// The diameter of the toggle, and of each bubble.
    private readonly double _size, _bubble;
    /// How far out the fan flies.
    private readonly double _radius;
    private readonly Bubble[] _bubbles;
    /// The pill's width. It sits at one diameter and springs out to hold a message.
    private readonly Spring _width;

    private bool _open, _ticking;
    /// The message the pill shows while <see cref="_toastLeft"/> is running.
    private FormattedText? _toastText;
    private double _toastLeft = -1;
    private string _toastGlyph = "";
    private TimeSpan _lastFrame;
    public FrameworkElement? Bounds { get; set; }
    public event Action<int>? Picked;

    /// The toggle's press spring and its turn.
    private readonly Spring _scale = new(1, 520, 16),
                       _turn = new(0, 320, 20);
    public GooMenu(double size, IReadOnlyList<(string Glyph, string Name)> actions)
    {
        _size = size;
        _bubble = Math.Round(size * 0.9);
        _radius = Math.Round(size * 2.2);
        _width = new(size, 300, 20);
        // Four actions get a fixed fan; any other count is spread evenly over the same arc.
        double[] fan = actions.Count == 4
            ? [-160, -117, -63, -20]
            : Enumerable.Range(0, actions.Count).Select(i => -160 + 140.0 * i / Math.Max(1, actions.Count - 1)).ToArray();
        _bubbles = actions.Select((a, i) => new Bubble(a.Glyph, a.Name) { Angle = fan[i] }).ToArray();
        Aim(fan);

        Width = size;
        Height = size;
        Cursor = Cursors.Hand;
        // Closes and stops animating when hidden; a running message resumes when shown again.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                Close(instant: true);
                Stop();
            }
            else if (_toastLeft > 0) Start();
        };
    }

    /// <summary>The centre of the toggle. Every bubble position is an offset from here.</summary>
    private Point Center => new(_size / 2, _size / 2);

    /// Each bubble's place on the open fan: <see cref="_radius"/> out along its
    /// own angle.
    private void Aim(double[] angles)
    {
        for (int a = 0; a < _bubbles.Length; a++)
        {
            double theta = angles[Math.Min(a, angles.Length - 1)] * Math.PI / 180;
            _bubbles[a].Home = new(Math.Cos(theta) * _radius, Math.Sin(theta) * _radius);
        }
    }

    /// Bends the fan inward when the toggle sits near an edge of <see cref="Bounds"/>,
    /// so every bubble lands inside it.
    private void AimInside()
    {
        int n = _bubbles.Length;
        double[] fan = _bubbles.Select(b => b.Angle).ToArray();
        var area = Bounds;
        if (area is not null && area.ActualWidth > 0 && IsDescendantOf(area))
        {
            double[] Fan(double from, double to) =>
                Enumerable.Range(0, n).Select(i => from + (to - from) * i / Math.Max(1, n - 1)).ToArray();
            var at = TranslatePoint(Center, area);
            double reach = _radius + _bubble / 2 + 4;
            if (at.X < reach) fan = Fan(-100, -10);                      // toggle near a wall:
            else if (area.ActualWidth - at.X < reach) fan = Fan(-170, -80); // the fan turns
        }                                                                // inward, not over it
        Aim(fan);
    }

    public bool IsOpen => _open;

    public void Toggle() => SetOpen(!_open);

    /// Opens or closes the fan: the toggle turns and gets a press, and every
    /// bubble flies out (or back in) with a stagger.
    private void SetOpen(bool open)
    {
        if (open == _open) return;
        _open = open;
        if (open) AimInside();
        _turn.T = open ? 135 : 0; // the plus turns into a cross when open
        _scale.V -= open ? 3 : 1.6;
        int n = _bubbles.Length;
        for (int i = 0; i < n; i++)
        {
            var b = _bubbles[i];
            b.Hover = b.Pressed = b.Dragging = false;
            if (open)
            {
                b.Wait = i * Stagger;
                b.Goal = b.Home;
                b.Spring = Out;
                b.Scale.T = 1;
                b.Scale.Tune(300, 14);
            }
            else
            {
                b.Wait = (n - 1 - i) * Stagger * 0.66;
                b.Goal = new(0, 0);
                b.Spring = In;
                b.Scale.T = 0.5;
                b.Scale.Tune(420, 30);
            }
        }
        // Presses anywhere else in the window close the menu, also ones already handled.
        var popup = Window.GetWindow(this);
        if (open) popup?.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OutsidePress), true);
        else popup?.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OutsidePress));
        Start();
    }

    /// Closes the menu; with <paramref name="instant"/> the bubbles are put away
    /// at once instead of flying back in.
    private void Close(bool instant)
    {
        if (!_open) return;
        SetOpen(false);
        if (!instant) return;
        foreach (var b in _bubbles)
        {
            b.Wait = -1;
            b.X.X = b.X.T = b.Y.X = b.Y.T = b.X.V = b.Y.V = 0;
            b.Scale.X = b.Scale.T = 0.5;
        }
    }

    private void OutsidePress(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject d &&
            (Equals(d, this) || IsAncestorOf(d))) return;
        if (Hit(e.GetPosition(this)) >= -1) return;   // presses on the menu itself are handled there
        Close(instant: false);
    }

    /// The pill's own message: a glyph and a line, for a while. It does not open
    /// this menu; the pill widens to hold it even while the fan is closed.
    public void Toast(string glyph, string text)
    {
        var face = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
        _toastText = new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, 13,
            Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = 260, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis
        };
        _toastGlyph = glyph;
        _width.Tune(Toasting.K, Toasting.C);
        _width.T = _toastText.WidthIncludingTrailingWhitespace + 18 + 34; // a round frame each side
        _scale.V -= 2;
        _toastLeft = ToastSeconds;
        Start();
    }
    private void EndToast()
    {
        _toastLeft = -1;
        _width.Tune(320, 22);
        _width.T = _size;
        _scale.V -= 1.5;
        Start();
    }

    /// <summary>Which bubble (or the toggle) is under <paramref name="p"/>: -1 for
    /// the toggle or pill, -2 for empty canvas.</summary>
    private int Hit(Point p)
    {
        if (_open)
            for (int i = 0; i < _bubbles.Length; i++)
            {
                var b = _bubbles[i];
                var at = new Point(Center.X + b.X.X, Center.Y + b.Y.X);
                if ((p - at).Length <= _bubble / 2 * Math.Max(b.Scale.X, 0.6)) return i;
            }
        return new Rect(0, 0, _width.X, _size).Contains(p) ? -1 : -2;
    }

    protected override HitTestResult? HitTestCore(PointHitTestParameters p)
    {
        var target = Hit(p.HitPoint);
        return target < -1 ? null : new PointHitTestResult(this, p.HitPoint);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        var hit = Hit(p);
        for (int i = 0; i < _bubbles.Length; i++)
        {
            var b = _bubbles[i];
            if (b.Pressed)
            {
                var delta = p - b.PressAt;
                if (!b.Dragging && delta.Length > 4)
                {
                    b.Dragging = true;
                    b.Scale.T = 1.08; // a little more present while being pulled away
                    b.Hover = false;
                }
                if (b.Dragging)
                {
                    // Follows the drag with rubber-banding that flattens out
                    // the further the bubble is pulled.
                    double dist = delta.Length;
                    double scale = dist > 0 ? 70.0 * (1 - 1 / (dist * 0.55 / 70.0 + 1)) / dist : 0;
                    b.Wait = -1;     // taking it over from the opening spring
                    b.X.Tune(900, 50); b.X.T = b.Home.X + delta.X * scale;
                    b.Y.Tune(900, 50); b.Y.T = b.Home.Y + delta.Y * scale;
                    Start();
                }
            }
            else
            {
                bool over = _open && hit == i;
                if (over != b.Hover)
                {
                    b.Hover = over;
                    b.Scale.T = over ? 1.14 : 1;
                    if (over) b.Scale.Tune(500, 18);
                    Start();
                }
            }
        }
    }

    /// Entering repaints, so the closed toggle shows its hover fill.
    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        Start();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        foreach (var b in _bubbles)
            if (b.Hover && !b.Pressed)
            {
                b.Hover = false;
                if (_open) b.Scale.T = 1;
            }
        Start();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var hit = Hit(e.GetPosition(this));
        if (hit < -1) return;
        e.Handled = true;
        if (hit == -1)
        {
            if (_toastLeft > 0) EndToast(); // tapping the toggle dismisses it too
            SetOpen(!_open);
            return;
        }
        var b = _bubbles[hit];
        b.Pressed = true;
        b.Dragging = false;
        b.PressAt = e.GetPosition(this);
        b.Scale.T = 0.92;                  // pushed down under the pointer
        CaptureMouse();                    // to see the drag while it leaves the toggle
        Start();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        var b = _bubbles.FirstOrDefault(x => x.Pressed);
        if (b is null) return;
        e.Handled = true;
        bool dragged = b.Dragging;
        b.Pressed = b.Dragging = false;
        ReleaseMouseCapture();
        if (dragged)
        {
            // Snap the bubble home with a little wobble. No action when let
            // go after a drag.
            b.X.Tune(Back.K, Back.C); b.X.T = b.Home.X;
            b.Y.Tune(Back.K, Back.C); b.Y.T = b.Home.Y;
            b.Scale.T = 1;
            Start();
        }
        else Pick(Array.IndexOf(_bubbles, b));
    }

    /// The picked bubble gets one last push, then the menu closes before its
    /// action is raised.
    private async void Pick(int i)
    {
        var b = _bubbles[i];
        b.Scale.T = 1; b.Scale.V += 4;
        Start();
        await Task.Delay(80);
        SetOpen(false);
        await Task.Delay(240);
        Picked?.Invoke(i);
    }

    internal void TestPick(int i) => Pick(i);
    internal (bool open, double angle, double width, double far, bool ticking) TestState
        => (_open, _turn.X, _width.X, _bubbles.Max(b => Math.Sqrt(b.X.X * b.X.X + b.Y.X * b.Y.X)), _ticking);

    private void Start()
    {
        if (_ticking || !IsVisible) { InvalidateVisual(); return; }
        _ticking = true;
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }
    private void Stop()
    {
        if (!_ticking) return;
        _ticking = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    // Four small sub-steps per frame keep the stiff springs stable.
    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        if (now == _lastFrame) return;
        double dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = now;
        // The message's timer ticks with everything else.
        if (_toastLeft > 0 && (_toastLeft -= dt) <= 0) EndToast();

        foreach (var b in _bubbles)
        {
            if (b.Wait >= 0)
            {
                b.Wait -= dt;
                if (b.Wait < 0)
                {
                    b.X.Tune(b.Spring.K, b.Spring.C); b.Y.Tune(b.Spring.K, b.Spring.C);
                    b.X.T = b.Goal.X; b.Y.T = b.Goal.Y;
                }
            }
        }
        for (int k = 0; k < 4; k++)
        {
            _scale.Step(dt / 4); _width.Step(dt / 4); _turn.Step(dt / 4);
            foreach (var b in _bubbles)
            {
                b.X.Step(dt / 4); b.Y.Step(dt / 4); b.Scale.Step(dt / 4);
            }
        }
        InvalidateVisual();
        if (_toastLeft <= 0 && _scale.Still(0.002) && _width.Still(0.2) && _turn.Still(0.2)
            && _bubbles.All(b => b.Wait < 0 && !b.Pressed && b.X.Still(0.2) && b.Y.Still(0.2) && b.Scale.Still(0.002))) Stop();
    }

    /// A theme brush, looked up on every render so a theme change repaints.
    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    /// A theme fill blended onto the island background, so it is drawn opaque.
    private Brush Solid(string key)
    {
        var t = (TryFindResource(key) as SolidColorBrush)?.Color ?? Color.FromArgb(38, 255, 255, 255);
        var bg = (TryFindResource("IslandBg") as SolidColorBrush)?.Color ?? Colors.Black;
        double a = t.A / 255.0;
        byte Mix(byte c, byte b) => (byte)Math.Round(c * a + b * (1 - a));
        return new SolidColorBrush(Color.FromRgb(Mix(t.R, bg.R), Mix(t.G, bg.G), Mix(t.B, bg.B)));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var fill = Solid(IsMouseOver && !_open && _toastLeft <= 0 ? "TileBgHover" : "ChipBg");
        var fg = Res("Fg", Brushes.White);
        var c = Center;
        double scale = _scale.X;
        double rBase = _size / 2;
        var icon = new Typeface(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        static FormattedText GlyphText(string g, double size, Brush fg, Typeface icon, double dpi)
            => new FormattedText(g, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, icon, size, fg, dpi);

        // The bubbles: each joined to the toggle by a goo neck while close, and
        // stretched along its direction of flight.
        foreach (var bb in _bubbles)
        {
            var p = new Point(c.X + bb.X.X, c.Y + bb.Y.X);
            double r = _bubble / 2 * bb.Scale.X;        // this bubble's own radius
            double d = (p - c).Length;                  // toggle centre → bubble centre
            if (r < 1) continue;
            if (d < 1 && bb.Scale.X <= 0.51) continue;  // put away inside the toggle
            var goo = Goo.Neck(c, rBase * scale, p, r);
            if (goo is not null) dc.DrawGeometry(fill, null, goo);
            double v = Math.Sqrt(bb.X.V * bb.X.V + bb.Y.V * bb.Y.V);
            double sq = 1 + Math.Min(v / 2600, 0.32);   // faster flight, more elongated
            double ang = Math.Atan2(bb.Y.V, bb.X.V) * 180 / Math.PI;
            dc.PushTransform(new RotateTransform(ang, p.X, p.Y));
            dc.DrawEllipse(fill, null, p, r * sq, r / sq);
            dc.Pop();
            // The glyph (and the hover label) fade in with distance from the toggle.
            double seam = Math.Clamp((d - 18) / 40, 0, 1);
            if (seam <= 0.01) continue;
            dc.PushOpacity(seam);
            var go = GlyphText(bb.Glyph, 15 * bb.Scale.X, fg, icon, dpi);
            dc.DrawText(go, new(p.X - go.Width / 2, p.Y - go.Height / 2));
            if (bb.Hover && !bb.Dragging)
                Tip(dc, bb.Name, new(p.X, p.Y - r - 8), fg);
            dc.Pop();
        }

        // The toggle, as a pill that grows to the right to hold a message.
        double w = Math.Max(_size, _width.X), h = _size;
        var pill = new Rect(c.X - _size / 2, c.Y - _size / 2, w, h);
        dc.PushTransform(new ScaleTransform(scale, scale, c.X, c.Y));
        dc.DrawRoundedRectangle(fill, null, pill, _size / 2, _size / 2);

        // The toggle's glyph fades out as the pill grows, and the message fades in.
        double reveal = Math.Clamp((_width.X - _size) / 24, 0, 1);
        if (reveal < 0.99)
        {
            dc.PushOpacity(1 - reveal);
            dc.PushTransform(new RotateTransform(_turn.X, c.X, c.Y));
            var go = GlyphText("\uE710", 15, Res("Fg2", fg), icon, dpi);
            dc.DrawText(go, new(c.X - go.Width / 2, c.Y - go.Height / 2));
            dc.Pop();
            dc.Pop();
        }
        if (reveal > 0.01 && _toastText is not null)
        {
            dc.PushOpacity(reveal);
            var go = GlyphText(_toastGlyph, 14, fg, icon, dpi);
            dc.DrawText(go, new(pill.X + 14, c.Y - go.Height / 2));
            _toastText.SetForegroundBrush(fg);          // per-render: theme change, accent
            dc.PushClip(new RectangleGeometry(new(pill.X + 14 + go.Width + 8, pill.Y,
                Math.Max(0, w - 36 - go.Width), _size)));
            dc.DrawText(_toastText, new(pill.X + 14 + go.Width + 8, c.Y - _toastText.Height / 2));
            dc.Pop();
            dc.Pop();
        }
        dc.Pop();
    }

    /// A name above its bubble, in a rounded label.
    private void Tip(DrawingContext dc, string text, Point bottomCentre, Brush fg)
    {
        var face = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
        var t = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            face, 11.5, fg, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var r = new Rect(bottomCentre.X - t.Width / 2 - 9, bottomCentre.Y - t.Height - 10, t.Width + 18, t.Height + 10);
        dc.DrawRoundedRectangle(Res("IslandBg", Brushes.Black), new(Res("TileStroke", Brushes.Gray), 1),
                                r, r.Height / 2, r.Height / 2);
        dc.DrawText(t, new(r.X + 9, r.Y + 5));
    }

    /// A unit-mass spring with stiffness K and damping C; with reduced motion
    /// it is tuned critically damped.
    private sealed class Spring
    {
        public double X, V, T, K, C;
        public Spring(double x, double k = 400, double c = 30)
        { X = x; T = x; K = k; C = c; }
        public void Tune(double k, double c) { K = k; C = DynamicIsland.Services.Motion.Reduced ? 2 * Math.Sqrt(k) : c; }
        public void Step(double dt)
        {
            double a = -K * (X - T) - C * V;
            V += a * dt; X += V * dt;
        }
        public bool Still(double eps) => Math.Abs(X - T) < eps && Math.Abs(V) < eps * 20;
    }

    private sealed class Bubble
    {
        public readonly string Glyph;
        public readonly string Name;
        public readonly Spring X, Y, Scale;
        public double Wait = -1;
        public Point Goal;
        public (double K, double C) Spring;
        public bool Hover, Pressed, Dragging;
        public Point PressAt;
        public Point Home;
        public double Angle;
        public Bubble(string glyph, string name)
        {
            Glyph = glyph; Name = name;
            X = new(0, 400, 30); Y = new(0, 400, 30); Scale = new(0.5, 420, 22); Wait = -1;
        }
    }
}

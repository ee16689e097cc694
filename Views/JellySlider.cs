/*
 * Draws a slider thumb and a trailing value "drop" itself in OnRender, driven by five damped
 * springs. Mouse, keyboard and external Value changes set spring targets and the Value. Start
 * subscribes OnFrame to CompositionTarget.Rendering, which steps the springs and redraws until all
 * of them settle; then Stop unsubscribes. SetFromX raises _setting around its Value write so
 * OnValueChanged does not call Place for the slider's own changes. _dragging and _lifted hold the
 * drop raised, showing its label.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>Continuous droplet cursor on a rail: follows, squishes, and separates from an anchor spring.</summary>
public sealed class JellySlider : Slider
{
    /// <summary>
    /// R is the thumb radius and the inset at both rail ends. D is the full drop radius. RestDrop
    /// is the drop's scale when lowered. Rail and ScaleHeight add up to the measured height.
    /// </summary>
    private const double R = 10, D = 15, Rail = 24, Rise = -32, RestDrop = 0.5, ScaleHeight = 30;
    /// <summary>
    /// _x is the thumb centre. _dx is the drop's x, which trails _x. _dy is the drop's centre y.
    /// _ds is the drop's scale. _ps is the press scale of the thumb.
    /// </summary>
    private readonly Spring _x, _dx, _dy, _ds, _ps;
    private bool _dragging, _hover, _lifted, _ticking, _setting;
    private TimeSpan _lastFrame;

    public bool ShowScale { get; set; }
    public Func<double, string>? Format { get; set; }
    public Func<bool>? CanDrag { get; set; }

    public bool IsDragging => _dragging;

    public event Action<double>? Released;

    /// <summary>Optional local palette. Leaving these null preserves the app's current brushes.</summary>
    public Brush? JellyBrush { get; set; }
    public Brush? TrackBrush { get; set; }
    public Brush? LabelBrush { get; set; }
    private static readonly (double k, double c) Follow = (900, 50);
    private static readonly (double k, double c) Bubble = (420, 22);
    private static readonly (double k, double c) Rebound = (300, 14);
    private static readonly (double k, double c) Glide = (420, 34);

    public JellySlider()
    {
        // With no template there are no template parts; everything visible comes from OnRender.
        Template = null;
        Focusable = false;
        FocusVisualStyle = null;
        Cursor = Cursors.Hand;
        Minimum = 0;
        Maximum = 1;
        _x = new(R, Follow.k, Follow.c);
        _dx = new(R, 620, 36);
        _dy = new(12, Bubble.k, Bubble.c);
        _ds = new(RestDrop, Bubble.k, Bubble.c);
        _ps = new(1, 520, 16);
        SizeChanged += (_, e) =>
        {
            // Width-only size changes easily exceed a fractional threshold every frame
            // while their layout is converging at high DWM cadence. A half-pixel change
            // is visually identical and keeps this path O(1) when the value is unchanged.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5 && !_dragging) Place(true);
        };
        // Snaps to the current Value once layout has given the control its real width.
        Loaded += (_, _) => Place(true);
        // Hiding the control unsubscribes the per-frame hook. Start leaves it off while the
        // control is invisible.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Stop(); };
    }

    /// <summary>
    /// Keeps a minimum width of 2R+1, so Span never falls below 1 and ToRatio never divides by
    /// zero.
    /// </summary>
    private double W => Math.Max(ActualWidth, 2 * R + 1);
    private double Span => Math.Max(W - 2 * R, 1);
    /// <summary>
    /// An empty or inverted range maps to ratio 0 rather than dividing by zero.
    /// </summary>
    private double Ratio => Maximum > Minimum ? Math.Clamp((Value - Minimum) / (Maximum - Minimum), 0, 1) : 0;
    private double ToX(double ratio) => R + ratio * Span;
    private double ToRatio(double x) => Math.Clamp((x - R) / Span, 0, 1);
    /// <summary>
    /// Inside [min, max] x passes through unchanged. Outside, the overshoot approaches d but never
    /// reaches it. For x = -10, min = 10, d = 18: 20*0.55/18+1 ≈ 1.61, so the result is 10 -
    /// 0.38*18 ≈ 3.2.
    /// </summary>
    private static double Rubber(double x, double min, double max, double d = 18)
        => x < min ? min - (1 - 1 / ((min - x) * 0.55 / d + 1)) * d
         : x > max ? max + (1 - 1 / ((x - max) * 0.55 / d + 1)) * d : x;
    /// <summary>
    /// Without Format, a range of about 1 or less shows a rounded percentage (0.374 on 0..1 gives
    /// "37"); wider ranges show the rounded value.
    /// </summary>
    private string Text(double value)
        => Format?.Invoke(value) ?? ((Maximum - Minimum) <= 1.0001
            ? Math.Round((value - Minimum) / Math.Max(1e-9, Maximum - Minimum) * 100).ToString(CultureInfo.CurrentCulture)
            : Math.Round(value).ToString(CultureInfo.CurrentCulture));

    protected override Size MeasureOverride(Size available)
        => new(double.IsInfinity(available.Width) ? 160 : available.Width, Rail + (ShowScale ? ScaleHeight : 0));
    protected override Size ArrangeOverride(Size final) => final;

    private void Place(bool snap)
    {
        var x = ToX(Ratio);
        // Animates only if the element is loaded and visible and the jump is at least 3 px, or a
        // frame loop is already running. Smaller idle changes jump straight there.
        bool animate = IsLoaded && IsVisible && (Math.Abs(x - _x.X) >= 3 || _ticking);
        if (!snap && animate) _x.Tune(Glide);
        if (snap || !animate)
        {
            // Snapping puts both thumb and drop at rest on the new centre, so no motion carries
            // over.
            _x.X = _x.T = _dx.X = _dx.T = x;
            _x.V = _dx.V = 0;
            InvalidateVisual();
        }
        else
        {
            _x.T = x; // geometry change only: glide to the new center without a pulse
            Start();
        }
    }

    /// <summary>External bindings recompute Value monotonically (for example device volume while volume+3 is held).</summary>
    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        // Skips the slider's own writes from SetFromX and any change during a drag, where the
        // pointer owns the thumb.
        if (!_setting && !_dragging) Place(false);
    }

    private void SetFromX(double x)
    {
        var v = Minimum + ToRatio(x) * (Maximum - Minimum);
        if (IsSnapToTickEnabled && TickFrequency > 0)
            v = Minimum + Math.Round((v - Minimum) / TickFrequency) * TickFrequency;
        _setting = true;
        try { Value = Math.Clamp(v, Minimum, Maximum); }
        finally { _setting = false; }
    }

    protected override void OnMouseEnter(MouseEventArgs e) { base.OnMouseEnter(e); _hover = true; Sync(); }
    protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); _hover = false; Sync(); }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // A CanDrag that returns false blocks the press; a null CanDrag allows it.
        if (CanDrag?.Invoke() == false || !IsEnabled) return;
        e.Handled = true;
        // Capture keeps mouse moves and the release coming here when the pointer leaves the
        // control.
        CaptureMouse();
        Press(e.GetPosition(this).X);
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (_dragging) Drag(e.GetPosition(this).X); }

    private void Press(double x)
    {
        _dragging = true;
        _x.Tune(Follow);
        _x.T = Rubber(x, R, W - R);
        // A press more than 28 px away teleports thumb and drop, so a tap on the rail does not
        // sweep across it.
        if (Math.Abs(_x.T - _x.X) > 28) { _x.X = _x.T; _dx.X = _dx.T = _x.T; }
        SetFromX(_x.T);
        Sync();
    }
    private void Drag(double x) { _x.T = Rubber(x, R, W - R); SetFromX(_x.T); Start(); }
    private void Release()
    {
        if (!_dragging) return;
        _dragging = false;
        _x.Tune(Rebound);
        // Rubber lets the target overshoot the ends while dragging; on release it is clamped back,
        // so the Rebound spring pulls the thumb onto the rail.
        _x.T = Math.Clamp(_x.T, R, W - R);
        SetFromX(_x.T);
        Sync();
        // Released is raised on each completed drag, with the clamped, tick-snapped Value.
        Released?.Invoke(Value);
    }
    /// <summary>Exercises the real state machine before the input device boundary without synthesizing device input in tests.</summary>
    internal void TestPress(double x) => Press(x);
    internal void TestDrag(double x) => Drag(x);
    internal void TestRelease() => Release();
    /// <summary>
    /// Bubble is how far the drop sits above its resting y of 12. Label is the drop scale.
    /// NeckStart is the drop's lag behind the thumb, scaled and limited to ±28.
    /// </summary>
    internal (double X, double Target, double Scale, double Bubble, double Label, double NeckStart, bool Ticking) TestState
        => (_x.X, _x.T, 1 + Math.Min(Math.Abs(_x.V) / 2400, 0.4), 12 - _dy.X, _ds.X,
            Math.Clamp((_dx.X - _x.X) * 0.9, -28, 28), _ticking);

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        e.Handled = true;
        // While the mouse is captured, releasing capture raises OnLostMouseCapture, which calls
        // Release; calling Release directly as well would be redundant, so only the uncaptured
        // case calls it.
        if (IsMouseCaptured) ReleaseMouseCapture(); else Release();
    }
    protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); Release(); }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Steps are fractions of the range, not of TickFrequency. Arrows move 0.05 and
        // PageUp/PageDown move 0.1.
        double? d = e.Key is Key.Right or Key.Up ? 0.05 : e.Key is Key.Left or Key.Down ? -0.05
            : e.Key == Key.PageUp ? 0.1 : e.Key == Key.PageDown ? -0.1 : null;
        double? to = e.Key == Key.End ? 1 : e.Key == Key.Home ? 0 : null;
        if (d == null && to == null) { base.OnKeyDown(e); return; }
        e.Handled = true;
        // Moves from the current target, rounded onto a 20-step grid. From 0.37, Right gives
        // round(7.4 + 1)/20 = 0.4.
        var target = to ?? Math.Clamp(Math.Round(ToRatio(_x.T) * 20 + d!.Value * 20) / 20, 0, 1);
        _x.Tune(Glide);
        _x.T = ToX(target);
        SetFromX(_x.T);
        // Keeps the drop and its label raised after a key step until keyboard focus leaves.
        _lifted = true;
        Sync();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        _lifted = false;
        Sync();
    }

    private void Sync()
    {
        bool up = _dragging || _lifted;
        // Raised, the drop centres at y = -20 above the thumb at full size, which shows its label.
        // Lowered, it rests at y = 12 (the rail line) at RestDrop.
        _dy.T = up ? -20 : 12;
        _ds.T = up ? 1 : RestDrop;
        _ps.T = _dragging ? 1.16 : _hover ? 1.08 : 1;
        foreach (var s in new[] { _dy, _ds }) s.Tune(Bubble);
        _dx.Tune((620, 36));
        if (Motion.Reduced) _ps.Tune((520, 16));
        Start();
    }

    private void Start()
    {
        if (_ticking || !IsVisible) { InvalidateVisual(); return; }
        _ticking = true;
        // A zero _lastFrame tells OnFrame to use a nominal 1/60 s for the first step.
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private void Stop()
    {
        if (!_ticking) return;
        _ticking = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same RenderingTime; repeats are skipped so
        // time is not stepped twice.
        if (now == _lastFrame) return;
        // dt is capped at 1/30 s, so a stall does not throw the springs far past their targets.
        double dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = now;
        // Each frame the drop is retargeted to where the thumb is now, so it trails behind.
        _dx.T = _x.X;
        for (int i = 0; i < 4; i++)
        {
            // Four substeps per frame keep the stiff Follow spring (k = 900) steady at the
            // explicit Euler step.
            foreach (var s in new[] { _x, _dx, _dy, _ds, _ps }) s.Step(dt / 4);
            double lag = _dx.X - _x.X;
            // The drop is held within 12 px of the thumb.
            if (Math.Abs(lag) > 12) _dx.X = _x.X + Math.Sign(lag) * 12;
        }
        InvalidateVisual();
        if (!_dragging && _x.Still(0.05) && _dx.Still(0.05) && _dy.Still(0.05) && _ds.Still(0.002) && _ps.Still(0.002))
        {
            // Once everything is still and no drag is held, each spring is set exactly on target
            // before the hook stops.
            foreach (var s in new[] { _x, _dx, _dy, _ds, _ps }) { s.X = s.T; s.V = 0; }
            Stop();
        }
    }

    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(DrawingContext dc)
    {
        double w = W, cy = 12, x = _x.X;
        var fill = JellyBrush ?? Res("Fg", Brushes.White);
        var track = TrackBrush ?? Res("TrackBg", new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)));
        // The transparent fill makes the whole area hit-testable, not just the drawn shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));
        dc.DrawRoundedRectangle(track, null, new Rect(0, cy - 3, w, 6), 3, 3);
        // The fill length grows from 0 to full as the thumb moves from R to 2R. At x = 15 it is 15
        // * 0.5 = 7.5.
        double filled = Math.Clamp(x, 0, w) * Math.Clamp((x - R) / R, 0, 1);
        if (filled > 0.5) dc.DrawRoundedRectangle(fill, null, new Rect(0, cy - 3, filled, 6), 3, 3);

        // Speed stretches the thumb up to 32% wider and shorter. At |V| = 1400 that is 1.32, since
        // 0.5 is capped.
        double stretch = 1 + Math.Min(Math.Abs(_x.V) / 2800, 0.32);
        double press = _ps.X;
        double rx = R * stretch * press, ry = R * press / stretch;
        var center = new Point(x, cy);
        // The label tilts by the drop's lag, limited to -24..Rail degrees.
        double tilt = Math.Clamp((_dx.X - x) * 0.9, -24, Rail);
        double r = D * _ds.X;
        var drop = new Point(_dx.X, _dy.X);
        if (r > 0.5)
        {
            // A Goo.Neck result is drawn only when it is not null. The drop itself is drawn
            // whenever its radius is over 0.5.
            var neck = Goo.Neck(center, ry, drop, r);
            if (neck != null) dc.DrawGeometry(fill, null, neck);
            dc.DrawEllipse(fill, null, drop, r, r);
        }
        dc.DrawEllipse(fill, null, center, rx, ry);

        // The label fades in as the drop scale goes from 0.7 to 0.95. At RestDrop 0.5 it is
        // hidden.
        double labelOpacity = Math.Clamp((_ds.X - 0.7) / 0.25, 0, 1);
        // The label shows the value at the thumb's drawn position, so it moves with the animation
        // rather than jumping to Value.
        double value = Minimum + ToRatio(x) * (Maximum - Minimum);
        if (labelOpacity > 0.01)
        {
            var label = Formatted(Text(value), 11, FontWeights.SemiBold, LabelBrush ?? Res("IslandBg", Brushes.Black));
            dc.PushOpacity(labelOpacity);
            dc.PushTransform(new RotateTransform(tilt, drop.X, drop.Y));
            dc.PushTransform(new ScaleTransform(_ds.X, _ds.X, drop.X, drop.Y));
            dc.DrawText(label, new Point(drop.X - label.Width / 2, drop.Y - label.Height / 2));
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
        if (ShowScale) DrawScale(dc, w, ToRatio(x));
    }

    private void DrawScale(DrawingContext dc, double w, double ratio)
    {
        const double top = 28;
        var offMinor = Res("TrackBg", Brushes.Gray);
        var onMinor = Res("Fg2", Brushes.LightGray);
        var onMajor = Res("Fg", Brushes.White);
        var offMajor = Res("Fg3", Brushes.Gray);
        // Draws 21 ticks at steps of 1/20. Every fifth tick (0, 5, 10, 15, 20) is major and gets a
        // value label.
        for (int i = 0; i <= 20; i++)
        {
            double t = i / 20.0;
            double x = R + t * (w - 2 * R);
            bool major = i % 5 == 0;
            // Ticks at or left of the ratio are lit. At ratio 0 none are lit, not even the first.
            bool on = t <= ratio + 1e-9 && ratio > 0;
            var brush = on ? (major ? onMajor : onMinor) : (major ? offMajor : offMinor);
            dc.DrawRoundedRectangle(brush, null, new Rect(x - 0.75, top, 1.5, major ? 8 : 4), 0.75, 0.75);
            if (major)
            {
                var label = Formatted(Text(Minimum + t * (Maximum - Minimum)), 10, FontWeights.Medium, on ? onMinor : offMajor);
                dc.DrawText(label, new Point(x - label.Width / 2, top + 12));
            }
        }
    }

    private FormattedText Formatted(string text, double size, FontWeight weight, Brush brush)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyles.Normal, weight, FontStretches.Normal), size, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>A damped spring: position X, velocity V, target T, stiffness K and damping C.</summary>
    private sealed class Spring
    {
        public double X, V, T, K, C;

        public Spring(double x, double k, double c)
        {
            X = x;
            T = x;
            K = k;
            C = c;
        }

        public void Tune((double k, double c) s)
        {
            K = s.k;
            // Under Motion.Reduced the damping becomes 2√k, critical damping with no overshoot,
            // whatever damping was passed in.
            C = Motion.Reduced ? 2 * Math.Sqrt(s.k) : s.c;
        }

        public void Step(double dt)
        {
            // Spring force toward T minus damping, integrated by semi-implicit Euler: V first,
            // then X with the new V.
            double a = -K * (X - T) - C * V;
            V += a * dt;
            X += V * dt;
        }

        /// <summary>
        /// Velocity may be up to R times the position tolerance. For eps = 0.05: distance under
        /// 0.05, speed under 0.5.
        /// </summary>
        public bool Still(double eps) => Math.Abs(X - T) < eps && Math.Abs(V) < eps * R;
    }
}

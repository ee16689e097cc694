/*
 * Draws a circular progress ring whose arc eases toward the latest Value instead of jumping. A
 * Value change sets a target, and while the control is visible it hooks the per-frame rendering
 * event to move a displayed fraction toward that target, unhooking once the two are close. Hidden
 * rings snap straight to the target, and becoming visible restarts the animation only if a gap
 * remains. OnRender draws a faint track, then a clockwise arc from 12 o'clock with a light dot on
 * its moving end.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Views;

public sealed class ActivityRingView : FrameworkElement
{
    /// <summary>
    /// Value has no AffectsRender flag because redraws come from the animation loop or from the
    /// hidden-ring snap in OnValueChanged.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(ActivityRingView),
            new PropertyMetadata(0.0, OnValueChanged));

    public static readonly DependencyProperty RingColorProperty =
        DependencyProperty.Register(nameof(RingColor), typeof(Color), typeof(ActivityRingView),
            new FrameworkPropertyMetadata(Color.FromRgb(10, 132, 255),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RingThicknessProperty =
        DependencyProperty.Register(nameof(RingThickness), typeof(double), typeof(ActivityRingView),
            new FrameworkPropertyMetadata(4.5,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// _display is the fraction actually drawn, and _target is the clamped Value it is approaching.
    /// </summary>
    double _display, _target;
    bool _running;
    TimeSpan _lastFrame;

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        // Bindings and direct SetValue calls skip this setter, so OnValueChanged clamps the value
        // again.
        set => SetValue(ValueProperty, Math.Clamp(value, 0, 1));
    }

    public Color RingColor
    {
        get => (Color)GetValue(RingColorProperty);
        set => SetValue(RingColorProperty, value);
    }

    public double RingThickness
    {
        get => (double)GetValue(RingThicknessProperty);
        set => SetValue(RingThicknessProperty, value);
    }

    public ActivityRingView()
    {
        IsHitTestVisible = false;
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) Stop();
            else if (Math.Abs(_display - _target) > 0.002) Start();
        };
    }

    static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ring = (ActivityRingView)d;
        ring._target = Math.Clamp((double)e.NewValue, 0, 1);
        if (!ring.IsVisible)
        {
            ring._display = ring._target;   // off-screen rings settle for free
            ring.InvalidateVisual();
            return;
        }
        ring.Start();
    }

    void Start()
    {
        if (_running) return;
        _running = true;
        // Zero means no previous frame, so the first tick uses a nominal 1/60 s step.
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    void Stop()
    {
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    void OnFrame(object? sender, EventArgs e)
    {
        var t = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once with the same RenderingTime, and skipping repeats
        // keeps the ring from advancing twice in one frame.
        if (t == _lastFrame) return;
        // The step is capped at 0.05 s so that a stalled frame does not make the arc leap.
        double dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60.0 : Math.Min((t - _lastFrame).TotalSeconds, 0.05);
        _lastFrame = t;
        // At dt = 1/60, k = 1 - e^(-0.158) ≈ 0.146, so each frame closes about 15% of the
        // remaining gap.
        double k = 1 - Math.Exp(-dt * 9.5);
        _display += (_target - _display) * k;
        // This 0.002 threshold matches the one that restarts the animation when the ring becomes
        // visible again.
        if (Math.Abs(_target - _display) < 0.002)
        {
            _display = _target;
            Stop();
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 8 || h < 8) return;

        // The stroke is centred on the path, so subtracting th keeps it inside the bounds: a 40×40
        // ring with thickness 4.5 gets r = 17.75.
        double th = Math.Clamp(RingThickness, 2, Math.Min(w, h) / 4);
        double r = (Math.Min(w, h) - th) / 2;
        var center = new Point(w / 2, h / 2);
        var color = RingColor;

        // Faint track — a dim ring says "here" before the meter earns it.
        var track = new SolidColorBrush(Color.FromArgb(42, color.R, color.G, color.B));
        track.Freeze();
        var trackPen = new Pen(track, th);
        trackPen.Freeze();
        dc.DrawEllipse(null, trackPen, center, r, r);

        double v = Math.Clamp(_display, 0, 1);
        if (v <= 0.004) return;

        var fill = new SolidColorBrush(color);
        fill.Freeze();
        var fillPen = new Pen(fill, th) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        fillPen.Freeze();

        // A full sweep would end at its own start point, so an ArcTo would draw nothing and a
        // plain ellipse is used instead.
        if (v >= 0.996)
        {
            dc.DrawEllipse(null, fillPen, center, r, r);
            return;
        }

        double start = -Math.PI / 2;                 // 12 o'clock
        double sweep = v * Math.PI * 2;
        double end = start + sweep;
        var from = new Point(center.X + r * Math.Cos(start), center.Y + r * Math.Sin(start));
        var to = new Point(center.X + r * Math.Cos(end), center.Y + r * Math.Sin(end));
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(from, false, false);
            // isLargeArc must turn true past half a turn, or ArcTo would take the shorter arc
            // between the same two points.
            g.ArcTo(to, new Size(r, r), 0, sweep > Math.PI, SweepDirection.Clockwise, true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, fillPen, geo);

        // Moving end cap — a specular vertex that glides with the arc.
        var capBrush = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255));
        capBrush.Freeze();
        dc.DrawEllipse(capBrush, null, to, th * 0.24, th * 0.24);
    }
}

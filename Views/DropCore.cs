/*
 * Draws a 48-DIP download indicator whose chip lift, pop, ring, arrow, percent, green fill and
 * check are each driven by their own damped spring. Begin, SetProgress, Finish, Reset, Near and
 * Gulp only set spring targets or flags and call Start, which hooks CompositionTarget.Rendering
 * while the element is visible. OnFrame advances the displayed percentage, runs the completion
 * hand-off once it reaches full, sub-steps every spring and invalidates. OnRender reads only
 * spring positions and the shown percentage. The frame hook is dropped once nothing is held,
 * working, finishing or moving.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>The download drop indicator: chip with a ring and an
/// arrow/percent inside. One surface, drawn, every channel sprung.</summary>
public sealed class DropCore : FrameworkElement
{
    // One spring channel: position, velocity, target.
    private sealed class Spring
    {
        /// <summary>
        /// X is the current value, V its velocity and T the target X is pulled toward; callers set
        /// T to animate or poke X directly for a kick.
        /// </summary>
        public double X, V, T;
        public readonly double K, C;

        public Spring(double x, double k, double c)
        {
            X = x;
            T = x;
            K = k;
            // When Motion.Reduced is set, damping becomes 2·sqrt(K), the critical value for unit
            // mass, so the channel settles without overshoot; otherwise C applies, e.g. the scale
            // spring's 14 against a critical 41 gives a visible bounce.
            C = Motion.Reduced ? 2 * Math.Sqrt(k) : c;
        }

        public void Step(double dt)
        {
            // Semi-implicit Euler: velocity is updated first and position then moves with the new
            // velocity, which stays stable at these stiffnesses with the quarter-frame steps
            // OnFrame uses.
            var a = -K * (X - T) - C * V;
            V += a * dt;
            X += V * dt;
        }

        /// <summary>
        /// Both distance and speed must be small; a spring passing through its target at speed is
        /// not still.
        /// </summary>
        public bool Still => Math.Abs(X - T) < .002 && Math.Abs(V) < .02;
    }

    readonly Spring _near = new(0, 300, 26); // how close the pointer is (lifts the chip)
    readonly Spring _scale = new(1, 420, 14);
    readonly Spring _arrow = new(1, 420, 30);
    readonly Spring _pct = new(0, 420, 30);
    readonly Spring _ring = new(0, 300, 30);
    readonly Spring _green = new(0, 260, 21);
    readonly Spring _check = new(0, 200, 26);

    double _progress, _shown, _clock;
    bool _working, _finishing, _ticking;
    TimeSpan _lastFrame;
    Action? _whenFull;

    /// <summary>
    /// Default glyph rendered in the icon fonts chosen in OnRender; setting Glyph redraws
    /// immediately.
    /// </summary>
    string _glyph = "\uE898";
    public string Glyph
    {
        get => _glyph;
        set
        {
            _glyph = value;
            InvalidateVisual();
        }
    }

    /// <summary>Pointer within reach — the chip lifts and the glyph bobs. A spring,
    /// read by nothing but this element: it cannot desync.</summary>
    public void Near(bool near)
    {
        _near.T = near ? 1 : 0;
        Start();
    }

    public DropCore()
    {
        Width = Height = 48;
        IsHitTestVisible = false; // the edge window owns the mouse
        // Showing the element resumes animation and hiding it unhooks the frame handler, so a
        // hidden indicator costs nothing per frame.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Start(); else Stop();
        };
    }

    public void Gulp()
    {
        _near.T = 0; // the pointer left with the drop
        // Kicks the position rather than the target, so the spring springs back from 1.2 to its
        // target of 1 as a pop.
        if (!Motion.Reduced) _scale.X = 1.2;
        Start();
    }

    /// <summary>Transfer started: grow in at the target state.</summary>
    public void Begin()
    {
        _working = true;
        _finishing = false;
        // Both the real and the displayed progress restart from zero so the percent counts up from
        // 0 rather than down from a previous transfer.
        _progress = _shown = 0;
        _arrow.T = 0;
        _pct.T = 1;
        _ring.T = 1;
        _green.T = 0;
        _check.T = 0;
        if (!Motion.Reduced) _scale.X = 1.2;
        Start();
    }

    public void SetProgress(double p)
    {
        // Out-of-range input is clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0.
        _progress = Math.Clamp(p, 0, 1);
        Start();
    }

    public void Finish(Action? then = null)
    {
        // Forcing progress to 1 lets the displayed value slew to full; the actual switch to the
        // finished look happens in OnFrame once it gets there.
        _progress = 1;
        _finishing = true;
        // Only one callback is kept; a second Finish before completion replaces the first.
        _whenFull = then;
        Start();
    }

    public void Reset()
    {
        _working = _finishing = false;
        _whenFull = null;
        _progress = _shown = 0;
        _arrow.T = 1;
        _pct.T = 0;
        _ring.T = 0;
        _green.T = 0;
        _check.T = 0;
        _near.T = 0;
        Start();
    }

    /// <summary>
    /// Exposes internal animation state for inspection without touching the rendering path.
    /// </summary>
    internal (double shown, double green, double check, bool ticking) TestState =>
        (_shown, _green.X, _check.X, _ticking);

    void Start()
    {
        // Already running or not on screen: just redraw once; the visibility handler restarts
        // ticking when the element appears.
        if (_ticking || !IsVisible)
        {
            InvalidateVisual();
            return;
        }

        _ticking = true;
        // Zero marks the next frame as the first, so OnFrame uses a nominal 1/60 s step instead of
        // the time since an earlier run.
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    void Stop()
    {
        if (!_ticking) return;

        _ticking = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    void OnFrame(object? sender, EventArgs e)
    {
        var t = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same frame time; repeats are skipped so
        // springs don't advance twice.
        if (t == _lastFrame) return;

        // The step is capped at 1/30 s, so after a stall the springs move at most one long step
        // instead of jumping.
        var dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((t - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = t;
        _clock += dt;

        // The progress number slews toward the truth at a readable pace — it
        // never jumps, and it keeps counting after data stops.
        if (_working)
            _shown = Motion.Reduced ? _progress : Math.Min(_progress, _shown + dt / 0.6);

        // Runs once per Finish: clearing _finishing here stops it firing on later frames, and the
        // callback is detached before it is invoked so a Begin or Finish from inside it isn't
        // wiped out.
        if (_finishing && _shown >= .999)
        {
            _finishing = false;
            _working = false;
            _pct.T = 0;
            _ring.T = 0;
            _green.T = 1;
            _check.T = 1;
            // Kicks the chip down to 0.84 so it springs back up to 1 as the check draws in.
            if (!Motion.Reduced) _scale.X = .84;
            var then = _whenFull;
            _whenFull = null;
            then?.Invoke();
        }

        var all = new[] { _near, _scale, _arrow, _pct, _ring, _green, _check };
        // Four sub-steps of a quarter frame each keep the stiff springs stable even at the 1/30 s
        // cap.
        for (var sub = 0; sub < 4; sub++)
            foreach (var ch in all) ch.Step(dt / 4);

        InvalidateVisual();
        // While the pointer is near, ticking continues so the glyph bob keeps animating even when
        // every spring is at rest.
        var held = _near.T > .5 && !Motion.Reduced; // hovering or dropping onto it: stay on glass
        if (!held && !_working && !_finishing && all.All(s => s.Still)) Stop();
    }

    Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(DrawingContext dc)
    {
        var side = Math.Min(ActualWidth, ActualHeight);
        var r = side / 2;
        // At rest the chip sits centred; the pointer's nearness lifts it a little.
        var near = Math.Clamp(_near.X, 0, 1);
        // The lift is proportional to size: at 48 DIPs full nearness raises the centre by 5·48/72
        // ≈ 3.3 DIPs.
        var c = new Point(ActualWidth / 2, ActualHeight / 2 - 5 * near * side / 72);
        var fg = Res("Fg", Brushes.White);

        // One scale about the centre covers every layer drawn below; it is popped at the very end.
        dc.PushTransform(new ScaleTransform(_scale.X, _scale.X, c.X, c.Y));

        dc.DrawEllipse(Res("ChipBg", Brushes.DimGray), null, c, r, r);
        if (near > .01)
        {
            dc.PushOpacity(near);
            // A second copy of the chip brush at opacity near deepens the chip only insofar as
            // ChipBg is translucent.
            dc.DrawEllipse(Res("ChipBg", Brushes.DimGray), null, c, r, r);
            dc.Pop();
        }

        var green = new SolidColorBrush(Color.FromRgb(0x34, 0xD1, 0x7A));
        if (_green.X > .005)
            dc.DrawEllipse(green, null, c, r * Math.Max(0, _green.X), r * Math.Max(0, _green.X));

        // The ring is the transfer's truth: nothing until bytes flow, then a
        // true arc from 12 o'clock.
        var rp = Math.Clamp(_ring.X, 0, 1);
        // Two DIPs inside the edge keeps the 3-DIP pen within the chip's outline.
        var rr = r - 2;
        if (rp > .01)
        {
            dc.PushOpacity(rp);
            dc.DrawEllipse(null, new Pen(Res("TrackBg", Brushes.Gray), 3), c, rr, rr);
            if (_shown > .002)
            {
                var pen = new Pen(fg, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                // A complete circle is drawn as an ellipse because an arc whose end meets its
                // start draws nothing.
                if (_shown >= .999) dc.DrawEllipse(null, pen, c, rr, rr);
                else
                {
                    // Angle measured clockwise from 12 o'clock: shown 0.25 gives π/2, placing the
                    // end at (c.X + rr, c.Y), i.e. 3 o'clock.
                    var a = _shown * 2 * Math.PI;
                    var g = new StreamGeometry();
                    using (var ctx = g.Open())
                    {
                        ctx.BeginFigure(new Point(c.X, c.Y - rr), false, false);
                        // The large-arc flag must be set past half way, otherwise WPF would choose
                        // the short arc between the same two points.
                        ctx.ArcTo(new Point(c.X + rr * Math.Sin(a), c.Y - rr * Math.Cos(a)),
                            new Size(rr, rr), 0, _shown > .5, SweepDirection.Clockwise, true, false);
                    }

                    dc.DrawGeometry(null, pen, g);
                }
            }

            dc.Pop();
        }

        // Content: cross-fade between arrow and percent with a tiny scale.
        var px = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var arrow = Math.Clamp(_arrow.X, 0, 1);
        if (arrow > .01)
        {
            // Bob swings between 0 and −3.5·near DIPs at 7 rad/s, roughly once per second, and
            // vanishes when the pointer is away.
            var bob = -3.5 * near * (0.5 + 0.5 * Math.Sin(_clock * 7));
            var tf = new FormattedText(_glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontStyles.Normal,
                    FontWeights.Normal, FontStretches.Normal), side * .36, fg, px);
            // Scale and the 12-DIP upward offset use the unclamped spring value, so overshoot
            // above 1 shows as a slight extra grow.
            var s = .6 + .4 * _arrow.X;
            dc.PushOpacity(arrow);
            dc.PushTransform(new TranslateTransform(0, bob + (1 - _arrow.X) * -12));
            dc.PushTransform(new ScaleTransform(s, s, c.X, c.Y));
            dc.DrawText(tf, new Point(c.X - tf.Width / 2, c.Y - tf.Height / 2));
            dc.Pop();
            // Three pops balance the opacity, translate and scale pushed above.
            dc.Pop();
            dc.Pop();
        }

        var pct = Math.Clamp(_pct.X, 0, 1);
        if (pct > .01)
        {
            // The figure is the rounded displayed value, e.g. 0.456 shows as 46, so it counts
            // smoothly with _shown rather than jumping with raw progress.
            var tf = new FormattedText(Math.Round(_shown * 100).ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Bold,
                    FontStretches.Normal), side * .27, fg, px);
            var s = .7 + .3 * _pct.X;
            dc.PushOpacity(pct);
            dc.PushTransform(new ScaleTransform(s, s, c.X, c.Y));
            dc.DrawText(tf, new Point(c.X - tf.Width / 2, c.Y - tf.Height / 2));
            dc.Pop();
            dc.Pop();
        }

        // The check is drawn like the others — stroked, dark, drawing in.
        var ck = Math.Clamp(_check.X, 0, 1);
        if (ck > .01)
        {
            // Maps 24-unit icon coordinates to the chip; at 48 DIPs k is 1.24.
            var k = side / 24 * 0.62; // the icon's geometry, scaled
            var a = new Point(c.X + -7 * k, c.Y + .5 * k);
            var b = new Point(c.X + -2.5 * k, c.Y + 5 * k);
            var e = new Point(c.X + 7 * k, c.Y + -4.5 * k);
            var first = (b - a).Length;
            // The first leg is about 6.4k and the second about 13.4k, so the short stroke is drawn
            // during the first third of the check spring and the long one after.
            var total = first + (e - b).Length;
            var drawn = total * ck;
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x0B, 0x0B, 0x0C)), 2.4 * k)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
            };
            // Opacity reaches full at a quarter of the way, so the stroke fades in quickly then
            // keeps drawing.
            dc.PushOpacity(Math.Clamp(ck * 4, 0, 1));
            if (drawn <= first)
                dc.DrawLine(pen, a, a + (b - a) * (drawn / first));
            else
            {
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    ctx.BeginFigure(a, false, false);
                    ctx.LineTo(b, true, true);
                    ctx.LineTo(b + (e - b) * ((drawn - first) / (total - first)), true, true);
                }

                dc.DrawGeometry(null, pen, g);
            }

            dc.Pop();
        }

        dc.Pop(); // the scale
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DynamicIsland.Views;

/// <summary>
/// A checklist with a done/total counter. Completed rows settle at 65% and
/// their check draws in; the running row shows a moving streak. Rows keep the
/// order they are given in.
///
/// The spring runs on its own frame loop, rooted on
/// CompositionTarget.Rendering and stopped the frame every row is still.
/// </summary>
public sealed class TaskListView : StackPanel
{
    // A spring that listens to Reduce Motion: position and opacity jump, the
    // streak stays hidden, and the frame loop never starts.
    private const double SpringK = 631.65;
    private const double SpringC = 45.24;

    // Highlight ramps in the box are timed CSS ease at 200ms. The check draws
    // at ease-out — it is a gesture, so it answers at once and then settles.
    private const double BoxSeconds = 0.2, DrawSeconds = 0.2;

    // Completed rows rest at 65%, not 100%.
    private const double DoneOpacity = .65;

    public enum State { Pending, Running, Done }

    /// <summary>key is the stable identity — text alone would collide on
    /// duplicate headings when the set is rebuilt.</summary>
    public sealed record Step(string Key, string Text, State State);

    // ── list ──────────────────────────────────────────────────────────────────

    public void Set(IReadOnlyList<Step> steps)
    {
        // Insert or move each row to its new index, keeping the rest in order.
        for (int i = 0; i < steps.Count; i++)
        {
            var s = steps[i];
            var row = _list.FirstOrDefault(r => r.Key == s.Key);
            if (row == null)
            {
                row = MakeRow(s);
                // The index is clamped because rows later in the list may not exist yet on the
                // first build.
                _list.Insert(Math.Min(i, _list.Count), row);
                _rows.Children.Insert(Math.Min(i, _rows.Children.Count), row.Root);
                row.State = s.State;
                // A new row starts at its resting opacity and offset, so it appears already
                // settled with no spring.
                row.O = s.State == State.Done ? DoneOpacity : 1;     // an insert has no move to spring
                row.Y = s.State == State.Done && !Services.Motion.Reduced ? 1 : 0;
                row.Box.Snap(s.State == State.Done);
            }
            else
            {
                int from = _list.IndexOf(row);
                // Moving only rows whose index differs keeps _list and _rows.Children in the same
                // order. The removal below relies on that, since both collections are changed
                // together.
                if (from != i)
                {
                    _list.RemoveAt(from);
                    _list.Insert(i, row);
                    _rows.Children.Remove(row.Root);
                    _rows.Children.Insert(i, row.Root);
                }
                // Only a real state change restarts the box ramp and the loop. Calling Set again
                // with the same steps leaves running animations untouched.
                if (row.State != s.State)
                {
                    row.State = s.State;
                    row.Box.Go(s.State == State.Done);
                    Start();   // the spring + highlight ride the existing frame loop
                }
            }
            row.Label.Text = s.Text;
            // This is called for every row, new or moved, because a state change can switch the
            // streak on or off.
            Streak(row);
        }
        // The list is copied with ToList before the loop because the loop removes from _list. Any
        // key no longer given is dropped. If the step list is empty, every row is removed and the
        // counter reads 0/0.
        foreach (var row in _list.Where(r => steps.All(s => s.Key != r.Key)).ToList())
        {
            _list.Remove(row);
            _rows.Children.Remove(row.Root);
        }

        // The counter comes from the given steps, not from _list. For example, 2 done out of 5
        // steps reads "2/5".
        _count.Text = $"{steps.Count(s => s.State == State.Done)}/{steps.Count}";
        // This applies the current O and Y once, so inserted rows show correctly even if the loop
        // never starts.
        Apply();
    }

    /// <summary>The header's label.</summary>
    public string Title { get => _title.Text; set => _title.Text = value; }

    // ── layout ────────────────────────────────────────────────────────────────

    private static readonly CubicBezierEase DrawEase = new(.23, 1.0, .32, 1.0);
    private static readonly CubicBezierEase StreakEase = new(.645, .045, .355, 1);
    private static readonly Color Green = Color.FromRgb(0x30, 0xD1, 0x58);

    private sealed class Row
    {
        public required string Key;
        public State State;
        public double Y;        // offset down by 1 when done
        public double V;
        public double OV;
        public readonly TranslateTransform Move = new();
        public double O = 1;    // opacity — 0.65 when done
        public required Grid Root;
        public required TaskBox Box;
        public required TextBlock Label;
        public required Rectangle Streak;
    }

    private readonly TextBlock _title = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _count = new() { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 1) };
    private readonly StackPanel _rows = new();
    private readonly List<Row> _list = new();

    public TaskListView()
    {
        _count.SetResourceReference(TextBlock.ForegroundProperty, "Fg3");
        Typography.SetNumeralAlignment(_count, FontNumeralAlignment.Tabular);

        var header = new DockPanel { Margin = new(0, 0, 0, 6) };
        DockPanel.SetDock(_count, Dock.Right);
        header.Children.Add(_count);
        header.Children.Add(_title);
        Children.Add(header);
        Children.Add(_rows);

        // Streaks run only while the list is visible.
        IsVisibleChanged += (_, _) =>
        {
            // Visibility can change without a call to Set, so each row's streak is checked again
            // against IsVisible.
            foreach (var r in _list)
                Streak(r);
        };
    }

    private Row MakeRow(Step s)
    {
        var box = new TaskBox { Margin = new(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        var label = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 17 };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Fg");

        // The sweep brush's gradient moves along its own axis via
        // RelativeTransform.
        var sweep = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
        sweep.RelativeTransform = new TranslateTransform();
        sweep.GradientStops.Add(new(Colors.Transparent, 0));
        sweep.GradientStops.Add(new(Colors.White, .25));   // tint filled later
        sweep.GradientStops.Add(new(Colors.Transparent, .5));
        var streak = new Rectangle { Height = 1, Fill = sweep, Opacity = .5, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed, IsHitTestVisible = false };

        var inner = new DockPanel { Margin = new(0, 4, 0, 4) };
        DockPanel.SetDock(box, Dock.Left);
        inner.Children.Add(box);
        inner.Children.Add(label);
        var row = new Row { Key = s.Key, Root = new Grid { Children = { inner, streak } }, Box = box, Label = label, Streak = streak };
        row.Root.RenderTransform = row.Move;
        return row;
    }

    private void Streak(Row r)
    {
        bool on = r.State == State.Running && IsVisible && !Services.Motion.Reduced;
        // Returning early when nothing changed avoids restarting the repeating animation, which
        // would jump the streak back to its start.
        if (on == (r.Streak.Visibility == Visibility.Visible)) return;
        r.Streak.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        var xf = (TranslateTransform)((LinearGradientBrush)r.Streak.Fill).RelativeTransform;
        // Passing null clears the animation, so a hidden row no longer keeps a clock running
        // forever.
        if (!on) { xf.BeginAnimation(TranslateTransform.XProperty, null); return; }
        ((LinearGradientBrush)r.Streak.Fill).GradientStops[1].Color =
            (r.Label.Foreground as SolidColorBrush)?.Color ?? Colors.White;
        // The brush's relative transform moves by 1, which is one full brush width. The bright
        // stop at 0.25 sweeps across the row and then repeats.
        xf.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.4)) { EasingFunction = StreakEase, RepeatBehavior = RepeatBehavior.Forever });
    }

    private void Apply()
    {
        foreach (var r in _list)
        {
            r.Root.Opacity = Math.Clamp(r.O, 0, 1);
            r.Move.Y = r.Y;
        }
    }

    // Starts the frame loop that drives the spring, the highlight ramps and
    // the check's draw — or snaps everything under Reduce Motion.
    private void Start()
    {
        if (Services.Motion.Reduced)
        {
            foreach (var r in _list)
            {
                r.Y = r.V = r.OV = 0;
                r.O = r.State == State.Done ? DoneOpacity : 1;
            }
            foreach (var r in _list)
                r.Box.Finish();
            Apply();
            return;
        }
        // A second Start while the loop runs would attach OnFrame twice and step every spring
        // twice per frame.
        if (_ticking) return;
        _ticking = true;
        _last = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private bool _ticking;
    private TimeSpan _last;

    private void OnFrame(object? sender, EventArgs e)
    {
        var t = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same render time. Skipping a repeat keeps dt
        // from being zero and stops a frame from being counted twice.
        if (t == _last) return;
        // The first frame after Start has no previous time, so it assumes one 60 Hz frame. Later
        // gaps are capped at 1/30 s, so a stall of half a second advances the spring by only 33 ms
        // and cannot fling it.
        double dt = _last == TimeSpan.Zero ? 1.0 / 60.0 : Math.Min((t - _last).TotalSeconds, 1.0 / 30.0);
        _last = t;

        bool alive = false;
        foreach (var r in _list)
        {
            double ty = r.State == State.Done ? 1 : 0;
            double to = r.State == State.Done ? DoneOpacity : 1;
            // Four sub-steps per frame keep the stiff spring stable.
            for (int k = 0; k < 4; k++)
            {
                // With four sub-steps a 60 Hz frame gives h ≈ 4.2 ms. That keeps the explicit
                // Euler step small against a spring with k = 631.65.
                double h = dt / 4;
                r.V += (-SpringK * (r.Y - ty) - SpringC * r.V) * h;
                r.Y += r.V * h;
                r.OV += (-SpringK * (r.O - to) - SpringC * r.OV) * h;
                r.O += r.OV * h;
            }
            // Close enough to rest: snap to the target and stop.
            if (Math.Abs(r.Y - ty) < .01 && Math.Abs(r.V) < .1 && Math.Abs(r.O - to) < .002 && Math.Abs(r.OV) < .02)
            {
                r.Y = ty;
                r.O = to;
                r.V = r.OV = 0;
            }
            else
                alive = true;
            // The box's tint and check ramps share the frame loop. The loop only stops once every
            // spring and every box ramp reports rest.
            alive |= r.Box.Step(dt);
        }
        Apply();
        // Unsubscribing here lets the next Start hook the handler again. _ticking stops it from
        // being added twice.
        if (!alive)
        {
            _ticking = false;
            CompositionTarget.Rendering -= OnFrame;
        }
    }

    // Snapshot of the counter and every row, for tests.
    internal (string, (string, State, double, double, double, double, bool)[]) TestState =>
        (_count.Text, _list.Select(r => (r.Label.Text, r.State, r.Root.Opacity, r.Y, r.Box.Tint, r.Box.Check, r.Streak.Visibility == Visibility.Visible)).ToArray());

    /// <summary>The task checkbox. A FrameworkElement that draws everything in
    /// OnRender.</summary>
    private sealed class TaskBox : FrameworkElement
    {
        private double _tint;
        public double Tint => _tint;
        // The drawn fraction of the check; 0 while not done.
        public double Check => _done ? _check : 0;
        private double _tintFrom = 0;
        private double _tintTime = -1; // CSS ease for bg/border
        private double _check = 1;     // 0→1 over the draw
        private double _drawTime = -1; // ease-out for check path
        private bool _done;

        public TaskBox() => Width = Height = 14;

        public void Snap(bool done) { _done = done; _tint = done ? 1 : 0; _check = 1; InvalidateVisual(); }
        public void Go(bool done)
        {
            if (done == _done) return;
            // Starting the tint from its current value lets a reversal part way through blend
            // smoothly instead of jumping. The check only redraws when the box becomes done, and
            // undoing shows it fully at once.
            _done = done; _tintFrom = _tint; _tintTime = 0; _check = done ? 0 : 1; _drawTime = done ? 0 : -1;
            InvalidateVisual();
        }
        public void Finish() { _tint = _done ? 1 : 0; _tintTime = -1; _check = 1; _drawTime = -1; InvalidateVisual(); }
        public bool Step(double dt)
        {
            bool alive = false;
            // The box is redrawn only while a ramp was active during this step, so idle boxes are
            // not invalidated every frame.
            bool was = _tintTime >= 0 || _drawTime >= 0;
            if (_tintTime >= 0)
            {
                _tintTime += dt;
                double p = Math.Clamp(_tintTime / BoxSeconds, 0, 1), to = _done ? 1.0 : 0.0;
                _tint = _tintFrom + (to - _tintFrom) * CssEase.Ease(p);
                if (p >= 1) _tintTime = -1; else alive = true;
            }
            if (_drawTime >= 0)
            {
                _drawTime += dt;
                double p = Math.Clamp(_drawTime / DrawSeconds, 0, 1);
                _check = DrawEase.Ease(p);
                if (p >= 1) _drawTime = -1; else alive = true;
            }
            // Checking this flag, not alive, means the final frame of a ramp is still painted when
            // it reaches p = 1.
            if (was) InvalidateVisual();
            return alive;
        }
        private static Color Mix(Color a, Color b, double t) =>
            Color.FromArgb((byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        protected override void OnRender(DrawingContext dc)
        {
            // Border: Fg3 (static) vs #30D158 — mix by _tint.
            var col = (TryFindResource("Fg3") as SolidColorBrush)?.Color ?? Colors.Gray;
            var border = Mix(col, Green, _tint);
            var pen = new Pen(new SolidColorBrush(border), 1.4);
            // The fill alpha follows the tint. At full tint it is 255 × 0.12 ≈ 30, which gives a
            // faint green.
            var fill = new SolidColorBrush(Color.FromArgb((byte)(255 * .12 * _tint), Green.R, Green.G, Green.B));
            dc.DrawRoundedRectangle(fill, pen, new Rect(1, 1, 12, 12), 3.5, 3.5);

            // Nothing is drawn at zero length, because a point figure with round caps would leave
            // a dot.
            if (!_done || _check <= 0) return;
            var a = new Point(3.5, 7.5);
            var b = new Point(6.0, 10.0);
            var c = new Point(10.5, 4.5);
            // Draw the leading fraction of the two-segment check path.
            double len1 = (b - a).Length;
            double len2 = (c - b).Length;
            // The drawn length is a fraction of the whole path. The first segment is about 3.54
            // and the second about 7.11, so a check at 0.5 ends about 5.3 along, partway into the
            // second segment.
            double total = (len1 + len2) * Math.Clamp(_check, 0, 1);
            var checkPen = new Pen(new SolidColorBrush(Green), 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(a, false, false);
                if (total <= len1)
                    ctx.LineTo(a + (b - a) * (total / len1), true, true);
                else
                {
                    ctx.LineTo(b, true, true);
                    ctx.LineTo(b + (c - b) * ((total - len1) / len2), true, true);
                }
            }
            dc.DrawGeometry(null, checkPen, g);
        }

        private static readonly CubicBezierEase CssEase = new(.25, .1, .25, 1);
    }
}

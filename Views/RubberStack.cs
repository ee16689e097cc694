using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// A StackPanel of ToggleButtons whose pill follows the checked one. Each edge of the pill rides its
/// own spring, so a cross-over reads as a stretch and a settle rather than a fade.
/// </summary>
public sealed class RubberStack : StackPanel
{
    /// <summary>Whether the pill draws its gradient rim.</summary>
    public bool Rim { get; set; }

    public bool Reorderable { get; set; }

    public event Action<List<ToggleButton>>? Reordered
    {
        add { }
        remove { }
    }

    /// <summary>The stack's own axis.</summary>
    private bool Horizontal => Orientation == Orientation.Horizontal;

    private ToggleButton? _chosen;
    private Rect _target;
    private bool _placed, _ticking;
    private static readonly (double k, double c) Lead = (540, 32);
    private static readonly (double k, double c) Trail = (140, 14);
    private static readonly (double k, double c) Even = (540, 38);
    private static readonly (double k, double c) Pop = (520, 16);
    private TimeSpan _lastFrame;
    private readonly Pen _rimPen;

    private sealed class Spring
    {
        public double X, V, T, K, C;
        public Spring(double x, double k, double c) { X = x; T = x; K = k; C = c; }
        public void Tune((double k, double c) s) { K = s.k; C = s.c; }
        public void Step(double dt)
        {
            // Damped spring toward T. V is updated before X, so X moves with this step's new
            // velocity.
            double a = -K * (X - T) - C * V;
            V += a * dt;
            X += V * dt;
        }
        /// <summary>
        /// Settled only when both the distance and the speed are tiny, so a fast pass through T
        /// does not count.
        /// </summary>
        public bool Still => Math.Abs(X - T) < 0.05 && Math.Abs(V) < 0.5;
    }

    private readonly Spring _start = new(0, Lead.k, Lead.c), _end = new(0, Lead.k, Lead.c);
    private readonly Dictionary<ToggleButton, (Spring s, ScaleTransform t)> _pops = new();
    private readonly SolidColorBrush _fill = new();
    private readonly LinearGradientBrush _rim = new()
    {
        StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
    };
    private readonly ScaleTransform _scale = new();

    /// <summary>Corner radius of the pill.</summary>
    public double PillRadius { get; set; } = 16;

    public RubberStack()
    {
        // A null background would let clicks in the gaps fall through the strip.
        Background = Brushes.Transparent;   // hit-testable holes between the tiles
        _rim.GradientStops.Add(new GradientStop(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF), 0));
        _rim.GradientStops.Add(new GradientStop(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF), 0.5));
        _rim.GradientStops.Add(new GradientStop(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF), 1));
        _rimPen = new Pen(_rim, 1);

        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is ToggleButton t && ReferenceEquals(t.Parent, this)) Choose(t);
        }));
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, e) =>
        {
            // Deferred to Render priority so that a Checked on another tile from the same click
            // runs Choose first. By then _chosen has moved on and this only finds a re-check or an
            // empty strip.
            if (e.OriginalSource is ToggleButton t && ReferenceEquals(t, _chosen))
                Dispatcher.BeginInvoke(() =>
                {
                    if (_chosen is null) return;
                    if (_chosen.IsChecked == true) return;   // re-checked meanwhile: the same tile holds
                    _chosen = Children.OfType<ToggleButton>().FirstOrDefault(x => x.IsChecked == true);
                    if (_chosen is null) { _placed = false; Stop(); }   // nothing to follow, back to the first layout
                    InvalidateVisual();
                }, System.Windows.Threading.DispatcherPriority.Render);
        }));

        Loaded += (_, _) =>
        {
            // This can run after OnVisualChildrenChanged has already adopted these tiles. The
            // _pops guard keeps that from doubling anything.
            foreach (var t in Children.OfType<ToggleButton>()) Adopt(t);
            _chosen ??= Children.OfType<ToggleButton>().FirstOrDefault(t => t.IsChecked == true);
            Retarget(snap: true);
        };
        IsVisibleChanged += (_, _) =>
        {
            // Hiding freezes the pill. Showing again snaps to wherever the chosen tile now sits.
            if (!IsVisible) Stop();
            else Dispatcher.BeginInvoke(() => Retarget(snap: true),
                System.Windows.Threading.DispatcherPriority.Render);
        };

        IsHitTestVisibleChanged += (_, _) => InvalidateVisual();
    }

    protected override void OnVisualChildrenChanged(DependencyObject added, DependencyObject removed)
    {
        base.OnVisualChildrenChanged(added, removed);
        if (added is ToggleButton a)
        {
            Adopt(a);
            // Only _chosen is set here. The opacity and scale bindings follow on the tile's first
            // Checked event.
            if (a.IsChecked == true) _chosen = a;
        }
        if (removed is ToggleButton r) _pops.Remove(r);
    }

    private void Adopt(ToggleButton t)
    {
        if (t.IsLoaded) Wire();
        else t.Loaded += (_, _) => Wire();

        void Wire()
        {
            // The template is applied first so that FindName can reach its "Sel" part before the
            // tile first draws.
            t.ApplyTemplate();
            if (t.Template?.FindName("Sel", t) is UIElement sel)
                sel.Visibility = Visibility.Collapsed;   // the pill IS the wash

            // The guard comes after the Sel collapse, so a tile that loads again still has its
            // wash hidden, but it never gets a second spring.
            if (_pops.ContainsKey(t)) return;   // already adopted
            if (FindIcon(t) is not { } icon) return;
            var s = new ScaleTransform(1, 1);
            icon.RenderTransformOrigin = new Point(.5, .5);
            icon.RenderTransform = s;
            _pops[t] = (new Spring(1, Pop.k, Pop.c), s);
        }
    }

    /// <summary>The glyph TextBlock a mode tile's template draws, past its control chrome.</summary>
    private static TextBlock? FindIcon(DependencyObject d)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            // A glyph, one character.
            if (c is TextBlock tb && tb.Text is { Length: 1 }) return tb;
            if (FindIcon(c) is { } deep) return deep;
        }
        return null;
    }

    private void Choose(ToggleButton t)
    {
        _chosen = t;
        // Bound to the tile's own Opacity, which is what the user actually sees come up.
        BindingOperations.SetBinding(_fill, Brush.OpacityProperty,
            new System.Windows.Data.Binding(nameof(Opacity)) { Source = t });
        BindingOperations.SetBinding(_rim, Brush.OpacityProperty,
            new System.Windows.Data.Binding(nameof(Opacity)) { Source = t });
        // FallbackValue 1 keeps the pill at full size when the tile's RenderTransform has no
        // ScaleX or ScaleY.
        BindingOperations.SetBinding(_scale, ScaleTransform.ScaleXProperty, new System.Windows.Data.Binding("RenderTransform.ScaleX") { Source = t, FallbackValue = 1.0 });
        BindingOperations.SetBinding(_scale, ScaleTransform.ScaleYProperty, new System.Windows.Data.Binding("RenderTransform.ScaleY") { Source = t, FallbackValue = 1.0 });

        if (_pops.TryGetValue(t, out var pop) && !Motion.Reduced)
            pop.s.V -= 3.2;   // press down, spring back up
        Retarget(snap: !_placed || !IsVisible);   // a hidden panel does no rendering, so it snaps instead of riding
    }

    /// <summary>Where a child sits along its own measure axis — its offset and its arranged extent.</summary>
    private Rect BoundsOf(FrameworkElement el)
    {
        // A tile that is unarranged or zero-sized gives Empty, and Retarget then leaves the pill
        // where it is.
        if (!el.IsArrangeValid || el.ActualWidth <= 0 || el.ActualHeight <= 0) return Rect.Empty;
        var o = VisualTreeHelper.GetOffset(el);
        return new Rect(o.X, o.Y, el.ActualWidth, el.ActualHeight);
    }

    private double Center(Rect r) => Horizontal ? r.X + r.Width / 2 : r.Y + r.Height / 2;
    private double Length(Rect r) => Horizontal ? r.Width : r.Height;

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var size = base.ArrangeOverride(arrangeSize);
        // Deferred until this arrange pass finishes, so that GetOffset reads the final positions.
        // The pill snaps only before its first placement. After that, arrange changes ride the
        // springs.
        Dispatcher.BeginInvoke(() => Retarget(snap: !_placed),
            System.Windows.Threading.DispatcherPriority.Render);
        return size;
    }

    /// <summary>Derives both edges' targets from the chosen tile's arrangement, and starts or keeps the ride.</summary>
    private void Retarget(bool snap)
    {
        if (_chosen is null) return;
        var r = BoundsOf(_chosen);
        if (r.IsEmpty) return;
        double from = Horizontal ? r.X : r.Y, to = from + Length(r);
        // Movement under half a pixel counts as no move, so layout jitter does not restart the
        // ride.
        bool moved = Math.Abs(_start.T - from) > 0.5 || Math.Abs(_end.T - to) > 0.5 || _target != r;
        _target = r;
        if (snap || !_placed)
        {
            _start.X = _start.T = from; _end.X = _end.T = to; _start.V = _end.V = 0;
            _placed = true;
            InvalidateVisual();
        }
        else if (moved)
            MoveTo(from, to, Math.Sign((from + to) / 2 - (_start.X + _end.X) / 2));
    }

    /// <summary>The edge leading the move takes the quick spring, the other the slow one.</summary>
    private void MoveTo(double from, double to, double dir)
    {
        // A positive dir means the pill heads toward higher coordinates. The far edge (_end) then
        // takes the stiff Lead spring and the near edge (_start) lags on Trail, which stretches the
        // pill. Dir 0 keeps both edges on one spring, so the pill keeps its shape.
        if (dir == 0) { _start.Tune(Even); _end.Tune(Even); }
        else if (dir > 0) { _start.Tune(Trail); _end.Tune(Lead); }
        else { _start.Tune(Lead); _end.Tune(Trail); }
        _start.T = from;
        _end.T = to;
        Start();
    }

    internal (double, double, double, double, bool) TestState => (_start.X, _end.X, _start.V, _end.V, _ticking);

    private void Start()
    {
        // While hidden, no ticking starts, and targets are only recorded. The next show snaps to
        // them.
        if (_ticking || !IsVisible) { InvalidateVisual(); return; }
        _ticking = true; _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }
    private void Stop()
    {
        if (!_ticking) return;
        _ticking = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>Advances both edges by the render clock's own tick, not a guessed frame length.</summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        if (now == _lastFrame) return;   // Rendering can re-fire at the same instant — nothing to step
        // Substepped, and a long frame is capped, so a dropped frame doesn't become one big spring tick.
        double dt = _lastFrame == TimeSpan.Zero
            ? 1 / 60.0   // a modest step, then let the spring settle
            : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30.0);
        _lastFrame = now;
        const int substeps = 4;
        for (int i = 0; i < substeps; i++) { _start.Step(dt / substeps); _end.Step(dt / substeps); foreach (var (s, _) in _pops.Values) s.Step(dt / substeps); }
        foreach (var (s, t) in _pops.Values) { t.ScaleX = t.ScaleY = s.X; }
        InvalidateVisual();
        // The ride stops only when both edges and every icon have settled. The values then snap
        // exactly to rest, so no residual drift stays on screen.
        if (_start.Still && _end.Still)
        {
            if (_pops.Values.All(p => Math.Abs(p.s.X - 1) < 0.002 && Math.Abs(p.s.V) < 0.02))
            { _start.X = _start.T; _end.X = _end.T; _start.V = _end.V = 0;
              foreach (var (s, t) in _pops.Values) { s.X = 1; s.V = 0; t.ScaleX = t.ScaleY = 1; }
              Stop(); }
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Nothing is drawn while the strip ignores hit tests, when no checked tile exists, or when
        // the tile is nearly transparent.
        if (!IsHitTestVisible || _chosen is not { IsChecked: true } || _target.IsEmpty || _chosen.Opacity < .05) return;
        // The span is at least 24, so a crossing edge pair never collapses the pill to nothing.
        double lo = Math.Min(_start.X, _end.X), span = Math.Max(Math.Max(_start.X, _end.X) - lo, 24);
        double len = Length(_target);
        // The pill thins as it stretches past the chosen tile's length.
        double thick = (Horizontal ? _target.Height : _target.Width) * Math.Clamp(1 / Math.Sqrt(span / Math.Max(1, len)), Horizontal ? .78 : .94, 1),
               mid = Horizontal ? _target.Y + _target.Height / 2 : _target.X + _target.Width / 2;
        var r = Horizontal
            ? new Rect(lo, mid - thick / 2, span, thick)
            : new Rect(mid - thick / 2, lo, thick, span);
        // Inflating only when the rect is more than 2 px wide and high keeps the shrink from
        // producing a negative size.
        if (Rim && r.Width > 2 && r.Height > 2) r.Inflate(-.5, -.5);   // keeps the centred 1 px rim pen inside the edge
        double rad = Math.Min(PillRadius, r.Height / 2);
        _fill.Color = TryFindResource("RubberPillColor") is Color pill ? pill : (Horizontal
            ? Color.FromArgb(0xEE, 0x3A, 0x3A, 0x42)
            : Color.FromArgb(0xDC, 0x30, 0x30, 0x38));
        // The scale is centred on the chosen tile, so the pill grows and shrinks with the tile's
        // own transform.
        _scale.CenterX = _target.X + _target.Width / 2;
        _scale.CenterY = _target.Y + _target.Height / 2;
        dc.PushTransform(_scale);
        dc.DrawRoundedRectangle(_fill, Rim ? _rimPen : null, r, rad, rad);
        if (Horizontal && r.Width > 10 && r.Height > 8 && _chosen!.Opacity > .05)
        {
            var stripe = new LinearGradientBrush(
                Color.FromArgb((byte)Math.Clamp(0x28 * _chosen.Opacity, 0, 0x28), 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255),
                new Point(0, 0), new Point(0, 1));
            // The brush is rebuilt each frame because its alpha follows the tile's opacity.
            // Freezing it lets the render thread use it without change tracking.
            stripe.Freeze();
            var band = new Rect(r.X + 1, r.Y + 1, r.Width - 2, Math.Max(2, r.Height * .48));
            dc.DrawRoundedRectangle(stripe, null, band, Math.Max(1, rad - 1), Math.Max(1, rad - 1));
        }
        dc.Pop();
    }
}

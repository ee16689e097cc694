using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DynamicIsland.Services;
using Point = System.Windows.Point;

namespace DynamicIsland.Views;

/// <summary>Grows a context menu out of a small pill at the corner it was summoned from. The popup
/// window already has its final size, so the motion is made by animating the window region with
/// hand-stepped springs, while the items fade and slide in one after another.</summary>
public static class MenuMorph
{
    /// <summary>
    /// The last region that was shaped, with the final size, the first item's opacity and the
    /// growth corner. Shape keeps the previous Op value.
    /// </summary>
    internal static (double W, double H, double R, double FW, double FH, double Op, bool Right, bool Bottom) Last;

    // The pill that the menu grows out of.
    private const double PillW = 150, PillH = 46;
    private const double Radius = 12;

    /// <summary>Animates the newly opened <paramref name="menu"/>. When motion is reduced, or the menu is
    /// no bigger than the pill, it only shapes the final region and adds the blur if asked.</summary>
    public static void Open(ContextMenu menu, bool glass)
    {
        if (PresentationSource.FromVisual(menu) is not HwndSource src
            || src.RootVisual is not FrameworkElement root)
            return;

        // The items must be laid out before the final size can be read.
        root.UpdateLayout();
        double fw = root.ActualWidth, fh = root.ActualHeight;
        if (fw <= 0 || fh <= 0) return;

        // A menu the size of the pill has nothing to grow from, so it only gets its final shape.
        if (Motion.Reduced || (fw <= PillW + 1 && fh <= PillH + 1))
        {
            LiveGlass.Shape(src.Handle, root, 0, 0, fw, fh, Radius); if (glass) LiveGlass.Blur(src.Handle, true);
            return;
        }

        // The corner it grows from is the one nearest the placement target's centre, or nearest the
        // mouse when there is no visible target.
        bool fromRight, fromBottom;
        if (menu.Placement != PlacementMode.MousePoint && menu.PlacementTarget is FrameworkElement target && target.IsVisible)
        {
            var point = target.TranslatePoint(new Point(target.ActualWidth / 2, target.ActualHeight / 2), root);
            fromRight  = point.X > fw / 2;
            fromBottom = point.Y > fh / 2;
        }
        else
        {
            var point = Mouse.GetPosition(root);
            fromRight  = point.X > fw / 2;
            fromBottom = point.Y > fh / 2;
        }

        // Springs for width, height, and a 0 to 1 factor that shrinks the extra corner radius.
        // Each starts at pill size, or at the menu size if that is smaller.
        var Sw = new Spring(Math.Min(PillW, fw), 320, 26);
        var Sh = new Spring(Math.Min(PillH, fh), 240, 22);
        var Sr = new Spring(0, 380, 24);

        Sw.T = fw; Sh.T = fh; Sr.T = 1;
        // Shapes the pill right away so the full window is never shown before the first frame.
        Shape();
        if (glass) LiveGlass.Blur(src.Handle, true);

        var items = new List<(FrameworkElement visual, TranslateTransform shift, Spring state, double delay)>();
        for (int x = 0; x < menu.Items.Count; x++)
        {
            if (menu.ItemContainerGenerator.ContainerFromIndex(x) is not FrameworkElement container) continue;
            if (container.Visibility != Visibility.Visible) continue;
            var shift = new TranslateTransform(0, 18);
            container.RenderTransform = shift;
            container.Opacity = 0;
            // Each visible item waits 80 ms, plus 50 ms for each item before it. Example: the
            // third waits 0.18 s.
            items.Add((container, shift, new Spring(0, 260, 22), 0.08 + items.Count * 0.05));
        }

        TimeSpan last = TimeSpan.Zero;
        double clock = 0;
        EventHandler? frame = null;
        RoutedEventHandler? closed = null;

        void Shape()
        {
            // The clamps let the width and height overshoot by up to 40 past the final size but
            // never fall below 1. The radius starts at 22 (12 + 10) and eases to 12, and is never
            // more than half the height.
            double w = Math.Clamp(Sw.X, 1, fw + 40), h = Math.Clamp(Sh.X, 1, fh + 40);
            double r = Math.Min(h / 2, Radius + (1 - Math.Clamp(Sr.X, 0, 1)) * 10);
            LiveGlass.Shape(src.Handle, root,
                fromRight  ? fw - w : 0,
                fromBottom ? fh - h : 0, w, h, r);
            Last = (w, h, r, fw, fh, Last.Op, fromRight, fromBottom);
        }
        void Tear()   // Stops the frames and puts the items back to their resting state.
        {
            if (frame != null) CompositionTarget.Rendering -= frame;
            foreach (var (visual, _, _, _) in items)
            { visual.Opacity = 1; visual.RenderTransform = null; }
        }

        // Closing mid-animation stops the frames and restores the items. The handler removes
        // itself.
        closed = (_, _) => { menu.Closed -= closed; Tear(); };
        menu.Closed += closed;

        frame = (_, e) =>
        {
            var now = ((RenderingEventArgs)e).RenderingTime;
            // Rendering can fire more than once with the same time. Those repeats are skipped.
            if (now == last) return;
            // The first frame assumes 1/60 s. Gaps are capped at 1/30 s so a stall cannot make the
            // springs jump.
            double dt = last == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - last).TotalSeconds, 1.0 / 30);
            last = now;
            clock += dt;

            const int Sub = 4;   // Substeps keep the stiff springs stable at low frame rates.
            for (int i = 0; i < Sub; i++) { Sw.Step(dt / Sub); Sh.Step(dt / Sub); Sr.Step(dt / Sub); }
            Shape();

            foreach (var (visual, shift, state, delay) in items)
            {
                // An item's spring only starts moving once its delay has passed.
                if (clock < delay) continue;
                state.T = 1;
                for (int i = 0; i < Sub; i++) state.Step(dt / Sub);
                visual.Opacity = Math.Clamp(state.X, 0, 1);
                shift.Y = (1 - state.X) * 18;
            }

            if (items.Count > 0) Last.Op = items[0].visual.Opacity;
            bool resting = Sw.Still(0.3) && Sh.Still(0.3) && Sr.Still(0.002);
            // Finishes only when every spring has settled. It then sets the exact final shape,
            // because the springs only came within the tolerance.
            if (resting && items.All(i => i.state.T == 1 && i.state.Still(0.002)))
            {
                menu.Closed -= closed;
                LiveGlass.Shape(src.Handle, root, 0, 0, fw, fh, Radius);
                Last = (fw, fh, Radius, fw, fh, 1, fromRight, fromBottom);
                Tear();
            }
        };
        CompositionTarget.Rendering += frame;
    }

    /// <summary>A damped spring, stepped by hand on each frame.</summary>
    private sealed class Spring(double start, double stiffness, double damping)
    {
        public double X = start, V, T = start;
        public readonly double K = stiffness;
        /// <summary>
        /// When motion is reduced, the damping is set to the critical value 2√K, so the spring does
        /// not overshoot.
        /// </summary>
        public readonly double C = Motion.Reduced ? 2 * Math.Sqrt(stiffness) : damping;

        public void Step(double dt)
        {
            double a = -K * (X - T) - C * V;
            V += a * dt;
            X += V * dt;
        }

        /// <summary>
        /// The speed limit is ten times the distance limit.
        /// </summary>
        public bool Still(double eps) => Math.Abs(X - T) < eps && Math.Abs(V) < eps * 10;
    }

}

/// <summary>The icon of a menu row's toggle. On a spring, it turns from two horizontal bars into a
/// cross and back again.</summary>
public sealed class MenuToggleIcon : FrameworkElement
{
    // One state, animated in both directions, so turning it back off reverses rather than jumping.
    private double _x, _v, _t;
    private bool _ticking;
    private TimeSpan _last;

    public MenuToggleIcon() { Width = Height = 16; IsHitTestVisible = false; }

    public bool Open
    {
        get => _t > 0.5;
        set
        {
            _t = value ? 1 : 0;
            if (Motion.Reduced) { _x = _t; _v = 0; InvalidateVisual(); return; }
            // A second frame handler would step the spring twice per frame.
            if (_ticking) return;   // Already animating; the running frames pick up the new target.
            _ticking = true;
            // Resets the clock so the first frame uses 1/60 s instead of the time since the last
            // run.
            _last = TimeSpan.Zero;
            CompositionTarget.Rendering += Frame;
        }
    }

    private void Frame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        if (now == _last) return;
        double dt = _last == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _last).TotalSeconds, 1.0 / 30);
        _last = now;

        for (int i = 0; i < 4; i++)
        {
            // Stiffness 380, damping 24: a small overshoot.
            double a = -380 * (_x - _t) - 24 * _v;
            _v += a * dt / 4;
            _x += _v * dt / 4;
        }
        InvalidateVisual();
        // Snaps exactly onto the target and unhooks, so an idle icon costs nothing per frame.
        if (Math.Abs(_x - _t) < 0.002 && Math.Abs(_v) < 0.02)
        {
            _x = _t;
            _ticking = false;
            CompositionTarget.Rendering -= Frame;
        }
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Both strokes rotate about the middle, so the crossing point never moves. At rest they are two
        // bars 3.5 above and below the middle; when open they meet and turn by ±45°.
        double t = Math.Clamp(_x, -0.1, 1.1);
        var ink = TryFindResource("Fg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var pen = new System.Windows.Media.Pen(ink, 1.8) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
        foreach (var (rest, spin) in new[] { (-3.5, 45.0), (3.5, -45.0) })
        {
            dc.PushTransform(new System.Windows.Media.TranslateTransform(0, rest * (1 - t)));
            dc.PushTransform(new System.Windows.Media.RotateTransform(spin * t, w / 2, h / 2));
            dc.DrawLine(pen, new Point(2, h / 2), new Point(w - 2, h / 2));
            dc.Pop(); dc.Pop();
        }
    }
}

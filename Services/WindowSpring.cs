/*
 * Animates a window's bounds toward a target rectangle with a damped spring, taking one
 * semi-implicit Euler step per render frame. On a cold start, To seeds the state from the current
 * window; while the spring is running it only retargets, so velocity carries over. Tick steps all
 * four coordinates and writes them through Apply. Once settled, it unhooks itself and runs the
 * completion callback. Under reduced motion, To jumps straight to the target.
 */
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Services;

// Spring resize: a damped spring (a = k·(to - x) - damping·v) stepped on every
// rendered frame and applied through Window.Left/Top/Width/Height directly.
public sealed class WindowSpring
{
    private readonly Window _w;
    /// <summary>
    /// The spring tracks an inner rectangle; the window is that rectangle grown by _pad on every
    /// side, which To strips off and Apply adds back.
    /// </summary>
    private readonly double _pad;
    private double[] _x = new double[4], _v = new double[4], _to = new double[4];
    private bool _running;
    private Action? _done;
    private TimeSpan _last;

    public double Stiffness = 260;
    public double Damping = 26;

    public WindowSpring(Window w, double pad = 0) { _w = w; _pad = pad; }

    // Fires with each window rect before it is applied.
    public event Action<Rect>? Resizing;
    public event Action<Rect>? Step;
    public bool Running => _running;

    /// <summary>
    /// Cancels without calling the pending completion callback.
    /// </summary>
    public void Stop()
    {
        _running = false;
        _done = null;
        CompositionTargetHook(false);
    }

    public void To(Rect target, Action? done = null)
    {
        if (!_running)
        {
            _x = new[] { _w.Left + _pad, _w.Top + _pad,
                         _w.Width - 2 * _pad, _w.Height - 2 * _pad };
            _v = new double[4];
            _running = true;
            _last = TimeSpan.Zero;
            CompositionTargetHook(true);
        }
        _to = new[] { target.X, target.Y, target.Width, target.Height };
        _done = done;

        if (Motion.Reduced)
        {
            _x = (double[])_to.Clone();
            _v = new double[4];
            Apply();
            Step?.Invoke(target);
            _running = false;
            CompositionTargetHook(false);
            var d = _done; _done = null; d?.Invoke();
        }
    }

    private void Apply()
    {
        var r = new Rect(_x[0] - _pad, _x[1] - _pad,
                         Math.Max(20, _x[2]) + 2 * _pad, Math.Max(20, _x[3]) + 2 * _pad);
        Resizing?.Invoke(r);
        _w.Left = r.X;
        _w.Top = r.Y;
        _w.Width = r.Width;
        _w.Height = r.Height;
    }

    private void CompositionTargetHook(bool on)
    {
        if (on) CompositionTarget.Rendering += Tick;
        else CompositionTarget.Rendering -= Tick;
    }

    private void Tick(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // The first frame assumes 1/60 s, and later gaps are clamped to 1 ms–1/30 s. Example with
        // default settings: x = 0, target 100, v = 0 gives a = 26000, v = 433.3, x = 7.22 after
        // one frame.
        double dt = _last == TimeSpan.Zero ? 1.0 / 60 : Math.Clamp((now - _last).TotalSeconds, 0.001, 1.0 / 30);
        if (now == _last) return;
        _last = now;
        bool settled = true;
        for (int i = 0; i < 4; i++)
        {
            double a = (_to[i] - _x[i]) * Stiffness - _v[i] * Damping;
            _v[i] += a * dt;
            _x[i] += _v[i] * dt;
            // Every coordinate must be within 0.4 of its target and moving slower than 4 per
            // second before the spring snaps onto the target.
            if (Math.Abs(_to[i] - _x[i]) > 0.4 || Math.Abs(_v[i]) > 4) settled = false;
        }
        if (settled) _x = (double[])_to.Clone();
        Apply();
        Step?.Invoke(new Rect(_x[0], _x[1], _x[2], _x[3]));
        if (settled)
        {
            _running = false;
            CompositionTargetHook(false);
            // _done is cleared before the call, so a callback that starts another To keeps its own
            // callback.
            var d = _done; _done = null; d?.Invoke();
        }
    }
}

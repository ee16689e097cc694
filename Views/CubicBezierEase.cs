using System.Windows;
using System.Windows.Media.Animation;

namespace DynamicIsland.Views;

/// <summary>
/// CSS cubic-bezier(x1, y1, x2, y2): the curve from (0,0) to (1,1) through two control points.
/// It runs in EaseIn mode, because EasingFunctionBase's default EaseOut would mirror the curve; so
/// Ease(t) is the curve itself, for animations and for views that step their own frames alike.
/// </summary>
public sealed class CubicBezierEase : EasingFunctionBase
{
    private readonly double _x1, _y1, _x2, _y2;

    public CubicBezierEase(double x1, double y1, double x2, double y2)
    {
        (_x1, _y1, _x2, _y2) = (x1, y1, x2, y2);
        EasingMode = EasingMode.EaseIn;
    }

    /// <summary>Progress in time (0..1) to progress of the value.</summary>
    protected override double EaseInCore(double t)
    {
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        // x(s) rises monotonically for control x in 0..1: Newton's steps first, then halving
        // where the slope is too flat to trust.
        double s = t;
        for (int i = 0; i < 8; i++)
        {
            double dx = Bezier(s, _x1, _x2) - t, slope = Slope(s, _x1, _x2);
            if (Math.Abs(dx) < 1e-7) return Bezier(s, _y1, _y2);
            if (Math.Abs(slope) < 1e-6) break;
            s -= dx / slope;
        }
        double lo = 0, hi = 1;
        s = t;
        for (int i = 0; i < 40 && hi - lo > 1e-7; i++)
        {
            if (Bezier(s, _x1, _x2) < t) lo = s; else hi = s;
            s = (lo + hi) / 2;
        }
        return Bezier(s, _y1, _y2);
    }

    // One coordinate of the curve with end points 0 and 1: 3(1-s)²s·p1 + 3(1-s)s²·p2 + s³.
    private static double Bezier(double s, double p1, double p2) =>
        3 * (1 - s) * (1 - s) * s * p1 + 3 * (1 - s) * s * s * p2 + s * s * s;

    private static double Slope(double s, double p1, double p2) =>
        3 * (1 - s) * (1 - s) * p1 + 6 * (1 - s) * s * (p2 - p1) + 3 * s * s * (1 - p2);

    protected override Freezable CreateInstanceCore() => new CubicBezierEase(_x1, _y1, _x2, _y2);
}

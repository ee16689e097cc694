using System.Windows;
using System.Windows.Media.Animation;

namespace DynamicIsland.Services;

/// <summary>A spring you drive by hand: set <see cref="Target"/>, call <see cref="Step"/>, read <see cref="Value"/>.</summary>
public sealed class Spring
{
    public double Value, Velocity, Target;
    public double Stiffness = 300, Damping = 26;

    public Spring(double value) => Value = Target = value;

    /// <summary>
    /// Both position and speed must be small, so a spring swinging through its target isn't
    /// settled.
    /// </summary>
    public bool IsSettled => System.Math.Abs(Target - Value) < 0.15 && System.Math.Abs(Velocity) < 0.5;

    public void Step(double dt)
    {
        // Semi-implicit Euler is unstable past dt == 2/Stiffness, so an ordinary 16 ms frame can
        // diverge. Split long steps into ≤ 4 ms sub-steps instead of starting from tiny ones.
        int n = System.Math.Max(1, (int)System.Math.Ceiling(dt / 0.004));
        double h = dt / n;
        for (int s = 0; s < n; s++)
        {
            double a = Stiffness * (Target - Value) - Damping * Velocity;
            Velocity += a * h;
            Value += Velocity * h;
        }
        // Snapping once settled stops the tiny residual motion and makes Value exactly Target.
        if (IsSettled) { Value = Target; Velocity = 0; }
    }

    public void Snap(double value) { Value = Target = value; Velocity = 0; }
}

/// <summary>Damped-oscillation easing for keyframes, so a morph overshoots a touch and settles.</summary>
public sealed class SpringEase : EasingFunctionBase
{
    public double DampingRatio { get; set; } = 0.72;

    /// <summary>
    /// EaseIn makes WPF hand t straight to EaseInCore, so the curve below is used as written.
    /// </summary>
    public SpringEase() => EasingMode = EasingMode.EaseIn;

    protected override double EaseInCore(double t)
    {
        // Clamped below 1 so wd stays real and nonzero; ratio 1 or more would divide by zero.
        double zeta = System.Math.Clamp(DampingRatio, 0.05, 0.99);
        double omega = 11;  // low stiffness → the dip is a few percent, not a wild bounce
        double wd = omega * System.Math.Sqrt(1 - zeta * zeta);
        double v = 1 - System.Math.Exp(-zeta * omega * t) * (System.Math.Cos(wd * t) + (zeta * omega / wd) * System.Math.Sin(wd * t));
        // The oscillation hasn't fully died at t = 1, so the end is forced to 1 to land exactly on
        // the keyframe.
        return t >= 1 ? 1 : v;
    }

    /// <summary>
    /// Freezable clones need a fresh instance of this type; DampingRatio is a plain property, which
    /// the clone copying only dependency properties would lose, so it is handed over here.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new SpringEase { DampingRatio = DampingRatio };
}

namespace SolbeZa;

public sealed class GhostPetView : System.Windows.FrameworkElement
{
    /// <summary>
    /// Frozen brushes and pens cannot change afterwards, so these static instances can be shared by
    /// every ghost and reused on every frame.
    /// </summary>
    static T Freeze<T>(T f) where T : System.Windows.Freezable { f.Freeze(); return f; }
    static System.Windows.Media.Pen FreezePen(System.Windows.Media.Pen p) { p.Freeze(); return p; }

    static readonly System.Windows.Media.Brush GhostBody = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF6, 0xF8, 0xFF)));
    static readonly System.Windows.Media.Brush GhostShade = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(42, 0xA7, 0x8B, 0xFA)));
    static readonly System.Windows.Media.Brush EyeBrush = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x16, 0x28)));
    static readonly System.Windows.Media.Brush CheekBrush = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 0xF4, 0x72, 0xB6)));
    static readonly System.Windows.Media.Brush TearBrush = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(216, 0x38, 0xBD, 0xF8)));
    static readonly System.Windows.Media.Brush ShadowBrush = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 0, 0, 0)));
    static readonly System.Windows.Media.Pen RimPen = FreezePen(new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 0xC4, 0xB5, 0xFD)), 1));
    static readonly System.Windows.Media.Pen MouthPen = FreezePen(new System.Windows.Media.Pen(EyeBrush, 1.5) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round });

    public GhostMood Mood { get; set; }
    public double LookX { get; set; }
    public double LookY { get; set; }

    /// <summary>
    /// The first blink starts 2.6 seconds after creation.
    /// </summary>
    double _time, _blinkTimer = 2.6, _blinkPhase, _lookCurX, _lookCurY, _hopPhase, _hopBoost;

    /// <summary>
    /// Sets the boost rather than adding to it, so repeated cheers never lift higher than one. It
    /// decays at 1.8 per second and is gone after about 0.56 seconds.
    /// </summary>
    public void Cheer() { _hopBoost = 1.0; }

    /// <summary>
    /// Nothing moves unless the owner calls this every frame with the elapsed seconds.
    /// </summary>
    public void Tick(double dt)
    {
        _time += dt;
        // Exponential smoothing that does not depend on frame rate. At 60 fps, dt = 1/60 gives k ≈
        // 0.21 of the remaining gap per frame.
        double k = 1 - Math.Exp(-14 * dt);
        _lookCurX += (LookX - _lookCurX) * k;
        _lookCurY += (LookY - _lookCurY) * k;
        _hopBoost = Math.Max(0, _hopBoost - dt * 1.8);
        double hopSpeed = Mood switch
        {
            GhostMood.Celebrate => 5.4, GhostMood.Excited => 4.6, GhostMood.Happy => 3.1,
            GhostMood.Curious => 2.2, GhostMood.Sad => 1.3, GhostMood.Scared => 6.0, _ => 3.0,
        };
        _hopPhase += dt * hopSpeed;
        _blinkTimer -= dt;
        // A blink runs the phase from 0 to 2 in 0.2 seconds, and the eye is fully shut at phase 1.
        // The next wait falls between 2.4 and 4.2 seconds.
        if (_blinkTimer <= 0)
        {
            _blinkPhase += dt * 10;
            if (_blinkPhase >= 2) { _blinkPhase = 0; _blinkTimer = 2.4 + Math.Sin(_time * 1.7) * 0.9 + 0.9; }
        }
        InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        // Falls back to 46 before layout has given the control a size.
        double w = ActualWidth > 0 ? ActualWidth : 46;
        double h = ActualHeight > 0 ? ActualHeight : 46;
        double cx = w / 2;
        double bounce = Math.Sin(_hopPhase);
        // Sad lifts only on the upper half of the cycle, and Scared hovers at a fixed 1.5. The
        // 0.72 power widens the top of the hop. With a cheer the peak is 11.5 + 6 = 17.5.
        double hopLift = Mood == GhostMood.Sad ? Math.Max(0, bounce) * 2.2
                       : Mood == GhostMood.Scared ? 1.5
                       : Math.Pow(Math.Max(0, bounce), 0.72) * (Mood is GhostMood.Excited or GhostMood.Celebrate ? 11.5 : 7.8) + _hopBoost * 6;
        double shakeX = Mood == GhostMood.Scared ? Math.Sin(_time * 42) * 1.6 : 0;
        // Squash applies only while the bounce is below zero, so the ghost flattens on landing.
        double squash = bounce < 0 && Mood != GhostMood.Sad && Mood != GhostMood.Scared ? Math.Abs(bounce) * 0.09 : 0;
        // Stretch caps at 0.08, reached near a lift of 11.4.
        double stretch = hopLift > 3 ? Math.Min(0.08, hopLift * 0.007) : 0;
        double scaleX = 1 + squash - stretch * 0.6, scaleY = 1 - squash + stretch;

        // The shadow shrinks as the ghost rises, bottoming out at 0.55 from a lift of about 11.7.
        double size = Math.Clamp(1 - hopLift / 26, 0.55, 1);
        dc.DrawEllipse(ShadowBrush, null, new System.Windows.Point(cx, h - 4), 12 * size, 3.2 * size);
        // Built per frame because its colour depends on the mood.
        var halo = new System.Windows.Media.RadialGradientBrush(
            Mood is GhostMood.Sad or GhostMood.Scared ? System.Windows.Media.Color.FromArgb(68, 0xF4, 0x72, 0xB6)
            : Mood == GhostMood.Celebrate ? System.Windows.Media.Color.FromArgb(80, 0x34, 0xD3, 0x99)
            : System.Windows.Media.Color.FromArgb(72, 0x8B, 0x5C, 0xF6),
            System.Windows.Media.Colors.Transparent);
        dc.DrawEllipse(halo, null, new System.Windows.Point(cx + shakeX, h - 18 - hopLift), 20, 20);
        // Translate first, then scale, so squash and stretch pivot on the ghost's base. The two
        // pops at the end must match these two pushes.
        dc.PushTransform(new System.Windows.Media.TranslateTransform(cx + shakeX, h - 6 - hopLift));
        dc.PushTransform(new System.Windows.Media.ScaleTransform(scaleX, scaleY));

        // Drawing coordinates are relative to that base point. The dome's centre sits at -14.5.
        double r = 13.5, top = -28, baseY = -2;
        double waver = Math.Sin(_time * 7.5) * 1.6;
        var fig = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(-r, top + r), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new System.Windows.Media.ArcSegment(new System.Windows.Point(r, top + r), new System.Windows.Size(r, r), 0, false, System.Windows.Media.SweepDirection.Clockwise, true));
        fig.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(r, baseY - 2), true));
        // Waver has opposite signs on alternate scallops, so the hem ripples.
        fig.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(new System.Windows.Point(r * 0.66, baseY + 3 + waver), new System.Windows.Point(r * 0.33, baseY - 1.5), true));
        fig.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(new System.Windows.Point(0, baseY + 3.5 - waver), new System.Windows.Point(-r * 0.33, baseY - 1.5), true));
        fig.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(new System.Windows.Point(-r * 0.66, baseY + 3 + waver), new System.Windows.Point(-r, baseY - 2), true));
        var geo = new System.Windows.Media.PathGeometry(new[] { fig });
        dc.DrawGeometry(GhostBody, RimPen, geo);
        dc.DrawGeometry(GhostShade, null, geo);

        double look = _lookCurX * 2.8;
        double eyeBob = _lookCurY * 2.2;
        double eyeY = top + r + 1 + eyeBob;
        // Never below 0.12, so a blinking eye keeps a thin slit.
        double blink = _blinkPhase > 0 ? Math.Max(0.12, Math.Abs(1 - _blinkPhase)) : 1;
        dc.DrawEllipse(CheekBrush, null, new System.Windows.Point(-7.5 + look * 0.6, eyeY + 4.2), 2.7, 1.6);
        dc.DrawEllipse(CheekBrush, null, new System.Windows.Point(7.5 + look * 0.6, eyeY + 4.2), 2.7, 1.6);
        // Celebrate draws arc eyes instead, so these radii are not used for it.
        double eyeRX = 2.4, eyeRY = (Mood == GhostMood.Celebrate ? 2.1 : 3.0) * blink;
        if (Mood == GhostMood.Celebrate)
        {
            DrawArcEye(dc, -4.6 + look, eyeY);
            DrawArcEye(dc, 4.6 + look, eyeY);
        }
        else
        {
            dc.DrawEllipse(EyeBrush, null, new System.Windows.Point(-4.6 + look, eyeY), eyeRX, eyeRY);
            dc.DrawEllipse(EyeBrush, null, new System.Windows.Point(4.6 + look, eyeY), eyeRX, eyeRY);
            // Highlights are hidden while the eye is more than half shut.
            if (blink > 0.5)
            {
                dc.DrawEllipse(System.Windows.Media.Brushes.White, null, new System.Windows.Point(-4.6 + look - .7, eyeY - 1), .95, .95);
                dc.DrawEllipse(System.Windows.Media.Brushes.White, null, new System.Windows.Point(4.6 + look - .7, eyeY - 1), .95, .95);
            }
        }
        if (Mood is GhostMood.Sad or GhostMood.Scared)
        {
            // The control point sits above the ends, giving a frown. The smile below puts it
            // beneath them.
            var mouth = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(-2.4 + look * 0.7, eyeY + 5.6), IsClosed = false };
            mouth.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(new System.Windows.Point(look * 0.7, eyeY + 3.4), new System.Windows.Point(2.4 + look * 0.7, eyeY + 5.6), true));
            dc.DrawGeometry(null, MouthPen, new System.Windows.Media.PathGeometry(new[] { mouth }));
            // The tear falls 4.5 units and restarts about every 0.71 seconds.
            double tearT = (_time * 1.4) % 1;
            dc.DrawEllipse(TearBrush, null, new System.Windows.Point(7.2 + look, eyeY + 2.5 + tearT * 4.5), 1.3, 1.8);
        }
        else if (Mood is GhostMood.Happy or GhostMood.Excited or GhostMood.Celebrate)
        {
            var mouth = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(-2.6 + look * 0.7, eyeY + 4.2), IsClosed = false };
            mouth.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(new System.Windows.Point(look * 0.7, eyeY + 6.8), new System.Windows.Point(2.6 + look * 0.7, eyeY + 4.2), true));
            dc.DrawGeometry(null, MouthPen, new System.Windows.Media.PathGeometry(new[] { mouth }));
        }
        dc.Pop();
        dc.Pop();
    }

    static void DrawArcEye(System.Windows.Media.DrawingContext dc, double x, double y)
    {
        var fig = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(x - 2.6, y + 0.8), IsClosed = false };
        fig.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(new System.Windows.Point(x, y - 2.6), new System.Windows.Point(x + 2.6, y + 0.8), true));
        dc.DrawGeometry(null, MouthPen, new System.Windows.Media.PathGeometry(new[] { fig }));
    }
}

/*
 * Animates a small decorative scene picked by name, such as falling petals, leaves or snow, stars
 * with meteors, rain with lightning, rising bubbles or embers, fireflies or a neon grid. The host
 * sets Kind, which refills the particle list, then calls Step each tick and lets WPF call
 * OnRender, which runs the matching Draw method. Step moves the particles and runs the per-scene
 * timers for the umbrella gust, meteors and lightning; the Draw methods only read that state,
 * apart from the umbrella position they record. Petal, leaf and snow scenes keep particle y in
 * pixels, while the scenes handled by StepNormalizedScene keep both coordinates in 0..1. Compact
 * lowers the particle counts and drops most of the scenery.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>
/// Ambient “live wallpaper” scenes for the island background. A handful of cheap vector
/// particles advanced by <see cref="Step"/> and drawn in <see cref="OnRender"/>.
/// Particle x is normalized (0..1) everywhere, and y too in most scenes, so a scene reads
/// the same whatever size the island has.
/// </summary>
public sealed class SeasonView : FrameworkElement
{
    /// <summary>
    /// Names of the particle scenes. OnRender also handles "liquid", which is not in this list;
    /// Reset gives that scene and "summer" no particles.
    /// </summary>
    public static readonly string[] Kinds = { "spring", "summer", "autumn", "winter", "space",
                                              "aurora", "rain", "matrix", "ocean", "ember", "fireflies", "synthwave" };

    /// <summary>
    /// Empty means no scene: Step and OnRender both return at once.
    /// </summary>
    private string _kind = "";
    /// <summary>compact = the small collapsed glimpse (lighter particles, baked ground only).</summary>
    public bool Compact { get; set; }
    /// <summary>Optional outline for the liquid scene. Null = rounded-rect rim.</summary>
    public Geometry? Outline { get; set; }

    /// <summary>
    /// Setting a new name clears and reseeds the particles through Reset and asks for a repaint.
    /// Setting the same name again does nothing, so the running animation is not restarted.
    /// </summary>
    public string Kind
    {
        get => _kind;
        set { if (_kind == value) return; _kind = value; Reset(); InvalidateVisual(); }
    }

    /// <summary>
    /// Live particles of the current scene. Bit is a class, so the step loops change entries in
    /// place and only assign into the list when they respawn a particle.
    /// </summary>
    private readonly List<Bit> _bits = new();
    /// <summary>
    /// The fixed seed makes each new instance draw the same random sequence, so particle layouts
    /// and timer delays repeat from one run to the next.
    /// </summary>
    private readonly Random _rnd = new(7);
    /// <summary>
    /// Scene clock in seconds. Step advances it, Reset sets it back to zero, and every sway,
    /// twinkle and wave phase is computed from it.
    /// </summary>
    private double _t;
    /// <summary>
    /// Written by DrawUmbrella on each summer frame with the pose it just drew.
    /// </summary>
    private double _umbX, _umbY, _umbAngle;          // where the shared umbrella currently is
    /// <summary>
    /// Scene time at which the next umbrella gust starts; it is compared with _t.
    /// </summary>
    private double _gustAt = 7;                      // next gust timer
    /// <summary>
    /// Seconds since the current gust began. DrawUmbrella maps this value onto its tilt, fly,
    /// hidden and drop phases.
    /// </summary>
    private double _umbFly = -1;                     // < 0 = resting

    // space-only animation state: an occasional meteor streak across the night
    private double _meteorAt = 3.5;                  // next meteor
    /// <summary>
    /// Age of the current meteor in seconds. It runs from 0 to 0.78 and then goes back to -1.
    /// </summary>
    private double _meteorT = -1;                    // < 0 = none
    /// <summary>
    /// The start point is normalized to the view, while Dx and Dy are pixel offsets covered over
    /// the meteor's whole life. A meteor therefore crosses the same number of pixels at any view
    /// size.
    /// </summary>
    private double _meteorX0 = 0.2, _meteorY0 = 0.15, _meteorDx = 110, _meteorDy = 42;
    // rain-scene state: rare lightning flashes
    private double _flashAt = 6;
    /// <summary>
    /// Age of the current lightning strike. DrawRain turns its 0..0.38 s span into a flicker curve.
    /// </summary>
    private double _flashT = -1;                     // < 0 = no strike in progress

    /// <summary>
    /// Restarts the scene from nothing: it clears the particles, zeroes the clock and sets fresh
    /// random delays for the first gust (6–10 s), meteor (2.5–6 s) and flash (5–10 s). It then
    /// creates the scene's particle count with anywhere set, so the view starts already filled
    /// instead of with every particle entering from an edge.
    /// </summary>
    private void Reset()
    {
        _bits.Clear(); _t = 0; _gustAt = 6 + _rnd.NextDouble() * 4; _umbFly = -1;
        _meteorAt = 2.5 + _rnd.NextDouble() * 3.5; _meteorT = -1;
        _flashAt = 5 + _rnd.NextDouble() * 5; _flashT = -1;
        // Particle count for each scene. Any other name, including "summer" and "liquid", gets 0
        // and is drawn without particles.
        int n = _kind switch { "winter" => 46, "spring" => 18, "autumn" => 16, "space" => 48,
                               "aurora" => 30, "rain" => 42, "matrix" => 26, "ocean" => 28, "ember" => 34,
                               "fireflies" => 22, "synthwave" => 22, _ => 0 };
        for (int i = 0; i < n; i++) _bits.Add(NewBit(anywhere: true));
    }

    /// <summary>
    /// Creates one particle for the current scene. The shared fields are set first and the switch
    /// then overrides size, speed and usually Y. For the pixel scenes, anywhere=true places it at a
    /// random height and false places it 8–28 px above the top edge, so it falls in. The normalized
    /// scenes set their own Y; ocean, ember, rain and matrix give the off-screen start when
    /// anywhere is false.
    /// </summary>
    private Bit NewBit(bool anywhere)
    {
        // Before layout ActualHeight is 0, so a 36 px minimum keeps particles made in Reset spread
        // over a sensible band instead of all at y = 0.
        double h = Math.Max(ActualHeight, 36);
        // x is normalized (0..1); the renderer maps it by width.
        var b = new Bit {
            X = _rnd.NextDouble(), Y = anywhere ? _rnd.NextDouble() * h : -8 - _rnd.NextDouble() * 20,
            Phase = _rnd.NextDouble() * 6.28, Angle = _rnd.NextDouble() * 360, Spin = (_rnd.NextDouble() - .5) * 160,
            Hue = _rnd.NextDouble()
        };
        switch (_kind)
        {
            // Snow: larger flakes fall faster. A 2 px flake falls at 9 + 2·9 = 27 px/s and drifts
            // left 3–7 px/s.
            case "winter": b.Size = .8 + _rnd.NextDouble() * 1.9; b.Vy = 9 + b.Size * 9; b.Vx = -3 - _rnd.NextDouble() * 4; break;
            // Petals always drift right at 8–18 px/s while falling at 11–20 px/s.
            case "spring": b.Size = 3 + _rnd.NextDouble() * 2.5; b.Vy = 11 + _rnd.NextDouble() * 9; b.Vx = 8 + _rnd.NextDouble() * 10; break;
            // Leaves fall at 10–20 px/s and drift either way by up to 4 px/s.
            case "autumn": b.Size = 4.5 + _rnd.NextDouble() * 3.5; b.Vy = 10 + _rnd.NextDouble() * 10; b.Vx = -4 + _rnd.NextDouble() * 8; break;
            // Stars sit at a random normalized height and drift left only, faster for bigger
            // stars: size 2 gives 1.2 + 4.4 = 5.6 px/s. Vx is in pixels and is divided by width in
            // StepNormalizedScene.
            case "space": b.Y = _rnd.NextDouble(); b.Size = .65 + _rnd.NextDouble() * 1.35; b.Vx = -(1.2 + b.Size * 2.2); b.Vy = 0; break;
            // the scenes below keep y normalized (0..1) as well; the renderer maps it by height
            case "aurora":
                // Aurora stars stay in the upper 72 % of the view and drift left very slowly.
                b.Y = _rnd.NextDouble() * 0.72; b.Size = .6 + _rnd.NextDouble() * 1.1;
                b.Vx = -(.5 + _rnd.NextDouble() * .8); b.Vy = 0; break;
            case "rain":
                // With anywhere false, drops start 0.15–0.4 of the height above the top edge.
                b.Y = anywhere ? _rnd.NextDouble() : -0.15 - _rnd.NextDouble() * 0.25;
                b.Size = .7 + _rnd.NextDouble() * .9;
                // Rain speeds are fractions of the view per second, not pixels. A size 1 drop
                // falls 2.5 heights a second and slides left about 0.2 widths a second.
                b.Vy = 1.45 + b.Size * 1.05; b.Vx = -0.18 - _rnd.NextDouble() * 0.08; break;
            case "matrix":
                // Matrix heads restart 0.25–0.6 heights above the top, so their trailing cells
                // also start off-screen.
                b.Y = anywhere ? _rnd.NextDouble() : -0.25 - _rnd.NextDouble() * 0.35;
                b.Size = 2.2 + _rnd.NextDouble() * 2.0; b.Vy = 0.28 + _rnd.NextDouble() * 0.42; b.Vx = 0; break;
            case "ocean":
                // Bubbles respawn just below the bottom edge (1.08–1.3) and rise, since Vy is
                // negative.
                b.Y = anywhere ? _rnd.NextDouble() : 1.08 + _rnd.NextDouble() * 0.22;
                b.Size = 1.4 + _rnd.NextDouble() * 3.2; b.Vy = -(0.14 + _rnd.NextDouble() * 0.22);
                // Vx here is in pixels per second, a slight random sideways drift within ±3 px/s.
                b.Vx = (_rnd.NextDouble() - .5) * 6; break;
            case "ember":
                // Embers respawn just below the bottom and rise 0.18–0.52 heights per second.
                b.Y = anywhere ? _rnd.NextDouble() : 1.02 + _rnd.NextDouble() * 0.12;
                b.Size = .9 + _rnd.NextDouble() * 1.9; b.Vy = -(0.18 + _rnd.NextDouble() * 0.34);
                b.Vx = (_rnd.NextDouble() - .5) * 14; break;
            case "fireflies":
                // Fireflies start between 0.1 and 0.92 of the height. Their small Vy is a slow
                // vertical drift that Step keeps inside 0.06..0.94.
                b.Y = 0.1 + _rnd.NextDouble() * 0.82; b.Size = 1.4 + _rnd.NextDouble() * 1.6;
                b.Vx = (_rnd.NextDouble() - .5) * 10; b.Vy = (_rnd.NextDouble() - .5) * .08; break;
            case "synthwave":
                // Sparks start in the top 65 % and drift left and slightly upward.
                b.Y = _rnd.NextDouble() * 0.65; b.Size = .9 + _rnd.NextDouble() * 1.4;
                b.Vx = -(3 + _rnd.NextDouble() * 6); b.Vy = -(0.04 + _rnd.NextDouble() * 0.08); break;
        }
        return b;
    }

    /// <summary>Advances the scene; called ~30 Hz while visible.</summary>
    public void Step(double dt)
    {
        // Nothing to advance when no scene is set.
        if (_kind.Length == 0) return;
        // Caps a long gap between ticks at 0.1 s, so particles never jump far after a pause or
        // stall.
        dt = Math.Min(dt, 0.1);
        _t += dt;
        // Width turns the pixel velocities into normalized x; height sets where falling
        // pixel-space particles leave the view.
        double w = ActualWidth, h = ActualHeight;
        // Skips stepping until the element has a real size, because w is used as a divisor.
        if (w < 2 || h < 2) return;
        // Ground line used for leaves coming to rest: 4 px above the bottom, or 1 px in compact
        // mode.
        double sandTop = h - (Compact ? 1 : 4);

        // normalized scenes live on a 0..1 canvas exactly like `space`
        if (_kind is "space" or "ocean" or "ember" or "aurora" or "matrix" or "rain"
            or "fireflies" or "synthwave") { StepNormalizedScene(dt, w); InvalidateVisual(); return; }

        // Pixel-space scenes: spring, autumn and winter. Summer has no particles, so only the gust
        // timer below does anything for it.
        for (int i = 0; i < _bits.Count; i++)
        {
            Bit bit = _bits[i];
            // Resting leaves reuse Phase as a rest timer, which was set to 0 when they landed.
            // After 9 s they are swapped for a new leaf entering from the top.
            if (bit.Resting)            // leaves lying on the ground are replaced after a while
            {
                bit.Phase += dt;
                if (bit.Phase > 9) _bits[i] = NewBit(anywhere: false);
                continue;
            }
            // Shared side-to-side sway in -1..1. Snow sways slower (1.3 rad/s) than petals and
            // leaves (1.8 rad/s), and each particle's Phase keeps them out of step.
            double sway = Math.Sin(_t * (_kind == "winter" ? 1.3 : 1.8) + bit.Phase);
            // The pixel velocity plus sway is divided by width to move normalized x. Winter, w =
            // 300, Vx = -5 and sway 0 at dt = 1/30 give an x change of about -0.00056.
            bit.X += (bit.Vx + sway * (_kind == "winter" ? 6 : 14)) * dt / w;
            // Autumn leaves fall at 75–110 % of Vy depending on the sway, so they seem to flutter;
            // other scenes fall at a steady Vy.
            bit.Y += bit.Vy * dt * (_kind == "autumn" ? 0.75 + 0.35 * Math.Abs(sway) : 1);
            // Spin is scaled by 0.2–1.0 following the sway, so rotation rises and falls with the
            // side motion.
            bit.Angle += bit.Spin * dt * (0.6 + 0.4 * sway);
            // Near the ground a full-size autumn leaf has a 50 % chance each step to settle just
            // above sandTop and start resting. A leaf that misses every roll falls past the bottom
            // and is respawned like the others.
            if (_kind == "autumn" && !Compact && bit.Y > sandTop - 3 && _rnd.NextDouble() < 0.5)
            { bit.Y = sandTop - 2 - _rnd.NextDouble() * 3; bit.Resting = true; bit.Phase = 0; }
            else if (bit.Y > h + 8 || bit.X is < -0.06 or > 1.06) _bits[i] = NewBit(anywhere: false);
        }

        // The umbrella only exists in the full summer scene, so the gust cycle runs only there.
        if (_kind == "summer" && !Compact)
        {
            // A gust starts once the clock passes _gustAt while the umbrella is resting.
            if (_umbFly < 0 && _t > _gustAt) _umbFly = 0;
            // A gust lasts 6.5 s, and the next one is set 9–15 s later.
            if (_umbFly >= 0) { _umbFly += dt; if (_umbFly > 6.5) { _umbFly = -1; _gustAt = _t + 9 + _rnd.NextDouble() * 6; } }
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Makes a frozen solid brush. Freezing lets WPF share it between renders and makes it
    /// read-only.
    /// </summary>
    private static SolidColorBrush B(byte a, byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromArgb(a, r, g, b)); x.Freeze(); return x; }
    /// <summary>
    /// Makes a frozen pen with round caps, so short strokes such as stems, drops and glints end
    /// softly.
    /// </summary>
    private static Pen P(Brush b, double t) { var p = new Pen(b, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); return p; }

    /// <summary>
    /// Petal colours picked by each particle's Hue.
    /// </summary>
    private static readonly SolidColorBrush[] PetalColors =
    { B(230, 255, 183, 213), B(230, 255, 214, 231), B(221, 255, 143, 191), B(230, 255, 255, 255) };
    private static readonly SolidColorBrush[] FlowerColors =
    { B(255, 255, 126, 182), B(255, 255, 209, 92), B(255, 179, 157, 255), B(255, 255, 255, 255), B(255, 255, 159, 107) };
    private static readonly Pen Stem = P(B(255, 95, 184, 106), 1.6);
    private static readonly SolidColorBrush Leaf = B(255, 76, 168, 90);
    private static readonly SolidColorBrush FlowerHeart = B(255, 255, 216, 77);
    /// <summary>
    /// FreezeLg runs at 90°, so every brush made this way fades from the first colour at the top to
    /// the second at the bottom.
    /// </summary>
    private static readonly LinearGradientBrush MeadowBrush = FreezeLg(Color.FromArgb(0, 64, 160, 80), Color.FromArgb(85, 64, 160, 80));
    private static readonly LinearGradientBrush SeaBrush0 = FreezeLg(Color.FromArgb(224, 46, 168, 216), Color.FromArgb(240, 11, 79, 134));
    private static readonly LinearGradientBrush SeaBrush1 = FreezeLg(Color.FromArgb(240, 22, 127, 184), Color.FromArgb(240, 11, 79, 134));
    /// <summary>
    /// FreezeRg brushes are bright at the centre and fade to transparent at the rim; the glows and
    /// halos are drawn with these.
    /// </summary>
    private static readonly RadialGradientBrush SummerSunGlow = FreezeRg(Color.FromArgb(112, 255, 200, 90), Color.FromArgb(0, 255, 200, 90));
    private static readonly RadialGradientBrush AutumnWarmBrush = FreezeRg(Color.FromArgb(85, 255, 138, 61), Color.FromArgb(0, 255, 138, 61));
    private static readonly RadialGradientBrush WinterFrostBrush = FreezeRg(Color.FromArgb(54, 232, 244, 255), Color.FromArgb(0, 232, 244, 255));
    private static readonly SolidColorBrush Sand = B(255, 232, 201, 138);
    private static readonly SolidColorBrush SandDark = B(255, 212, 174, 106);
    private static readonly SolidColorBrush Foam = B(208, 255, 255, 255);
    private static readonly SolidColorBrush UmbRed = B(255, 255, 77, 77);
    private static readonly SolidColorBrush UmbWhite = B(255, 255, 244, 232);
    private static readonly Pen Pole = P(B(255, 242, 230, 208), 1.4);
    private static readonly SolidColorBrush[] LeafColors =
    { B(240, 255, 138, 61), B(240, 232, 69, 44), B(240, 255, 193, 59), B(240, 184, 107, 46), B(240, 217, 93, 30) };
    private static readonly Pen LeafVein = P(B(112, 90, 42, 16), 0.6);
    private static readonly SolidColorBrush Cup = B(255, 244, 233, 218);
    private static readonly SolidColorBrush Tea = B(255, 154, 78, 28);
    private static readonly Pen CupHandle = P(Cup, 1.4);
    private static readonly Pen Steam = P(B(128, 255, 255, 255), 1.1);
    private static readonly Pen WindowFrame = P(B(85, 160, 116, 72), 4);
    private static readonly SolidColorBrush Flake = B(240, 255, 255, 255);
    private static readonly SolidColorBrush Drift = B(245, 244, 248, 255);
    private static readonly SolidColorBrush Wax = B(255, 255, 241, 220);
    private static readonly SolidColorBrush FlameOuter = B(255, 255, 168, 58);
    private static readonly SolidColorBrush FlameInner = B(255, 255, 242, 184);

    private static readonly RadialGradientBrush NebulaViolet = FreezeRg(Color.FromArgb(82, 124, 58, 237), Color.FromArgb(0, 124, 58, 237));
    private static readonly RadialGradientBrush NebulaCyan = FreezeRg(Color.FromArgb(64, 6, 182, 212), Color.FromArgb(0, 6, 182, 212));
    private static readonly RadialGradientBrush NebulaPink = FreezeRg(Color.FromArgb(54, 236, 72, 153), Color.FromArgb(0, 236, 72, 153));
    private static readonly SolidColorBrush[] StarColors =
    { B(255, 255, 255, 255), B(255, 199, 226, 255), B(255, 233, 213, 255), B(255, 254, 243, 199) };
    private static readonly LinearGradientBrush PlanetBody = FreezeLg(Color.FromRgb(196, 181, 253), Color.FromRgb(76, 29, 149));
    private static readonly LinearGradientBrush MoonBody = FreezeLg(Color.FromRgb(103, 232, 249), Color.FromRgb(29, 78, 216));
    private static readonly Pen PlanetRing = P(B(200, 233, 213, 255), 1.8);
    private static readonly Pen PlanetRingSoft = P(B(72, 167, 139, 250), 3.6);
    private static readonly Pen StarGlint = P(B(184, 255, 255, 255), 0.7);
    private static readonly SolidColorBrush MeteorHead = B(255, 255, 255, 255);

    private static readonly LinearGradientBrush AuroraRibbon1 = FreezeLg(Color.FromArgb(0, 52, 211, 153), Color.FromArgb(104, 16, 185, 129));
    private static readonly LinearGradientBrush AuroraRibbon2 = FreezeLg(Color.FromArgb(0, 56, 189, 248), Color.FromArgb(86, 139, 92, 246));
    private static readonly SolidColorBrush PineSilhouette = B(216, 4, 12, 18);
    private static readonly Pen RainDropNear = P(B(154, 186, 230, 253), 1.15);
    private static readonly Pen RainDropFar = P(B(82, 125, 211, 252), 0.75);
    private static readonly RadialGradientBrush BokehCyan = FreezeRg(Color.FromArgb(70, 56, 189, 248), Color.FromArgb(0, 56, 189, 248));
    private static readonly RadialGradientBrush BokehPink = FreezeRg(Color.FromArgb(64, 244, 63, 94), Color.FromArgb(0, 244, 63, 94));
    private static readonly RadialGradientBrush BokehAmber = FreezeRg(Color.FromArgb(56, 251, 191, 36), Color.FromArgb(0, 251, 191, 36));
    private static readonly SolidColorBrush LightningFlash = B(255, 224, 242, 254);
    private static readonly SolidColorBrush MatrixHead = B(232, 187, 247, 208);
    private static readonly SolidColorBrush MatrixMid = B(152, 34, 197, 94);
    private static readonly SolidColorBrush MatrixTail = B(60, 22, 163, 74);
    private static readonly RadialGradientBrush MatrixGlow = FreezeRg(Color.FromArgb(52, 34, 197, 94), Color.FromArgb(0, 34, 197, 94));
    private static readonly LinearGradientBrush OceanRay = FreezeLg(Color.FromArgb(48, 103, 232, 249), Color.FromArgb(0, 6, 182, 212));
    private static readonly SolidColorBrush BubbleFill = B(36, 165, 243, 252);
    private static readonly Pen BubbleRim = P(B(136, 207, 250, 254), 0.9);
    private static readonly SolidColorBrush BubbleSpec = B(204, 255, 255, 255);
    private static readonly Pen KelpPen = P(B(136, 16, 185, 129), 2.4);
    private static readonly SolidColorBrush[] EmberColors =
    { B(255, 255, 214, 10), B(255, 255, 159, 10), B(255, 255, 94, 58), B(255, 251, 113, 133) };
    private static readonly RadialGradientBrush EmberGlowA = FreezeRg(Color.FromArgb(100, 255, 107, 43), Color.FromArgb(0, 255, 107, 43));
    private static readonly RadialGradientBrush EmberGlowB = FreezeRg(Color.FromArgb(70, 255, 179, 71), Color.FromArgb(0, 255, 179, 71));
    private static readonly RadialGradientBrush ForestMist = FreezeRg(Color.FromArgb(64, 16, 185, 129), Color.FromArgb(0, 16, 185, 129));
    private static readonly RadialGradientBrush FireflyHalo = FreezeRg(Color.FromArgb(144, 253, 224, 71), Color.FromArgb(0, 253, 224, 71));
    private static readonly SolidColorBrush FireflyCore = B(255, 254, 249, 195);
    private static readonly LinearGradientBrush SynthSun = FreezeLg(Color.FromRgb(255, 214, 10), Color.FromRgb(255, 46, 147));
    private static readonly RadialGradientBrush SynthHorizonGlow = FreezeRg(Color.FromArgb(90, 236, 72, 153), Color.FromArgb(0, 236, 72, 153));
    private static readonly Pen SynthGridPink = P(B(92, 244, 114, 182), 0.9);
    private static readonly Pen SynthGridCyan = P(B(82, 34, 211, 238), 0.9);
    private static readonly SolidColorBrush SynthCut = B(232, 20, 8, 36);
    private static readonly SolidColorBrush SynthSparkPink = B(221, 244, 114, 182);
    private static readonly SolidColorBrush SynthSparkCyan = B(221, 34, 211, 238);

    /// <summary>
    /// Draws the current scene. Summer and liquid have no particles and are left out of the refill
    /// check, because Reset also zeroes the clock, and calling it on every render would freeze
    /// their animation.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // With no size or no scene there is nothing to draw.
        if (w < 2 || h < 2 || _kind.Length == 0) return;
        if (_bits.Count == 0 && _kind is "winter" or "spring" or "autumn" or "aurora" or "matrix" or "space"
            or "ocean" or "ember" or "rain" or "fireflies" or "synthwave") Reset();

        switch (_kind)
        {
            case "spring": DrawSpring(dc, w, h); break;
            case "summer": DrawSummer(dc, w, h); break;
            case "autumn": DrawAutumn(dc, w, h); break;
            case "winter": DrawWinter(dc, w, h); break;
            case "space": DrawSpace(dc, w, h); break;
            case "aurora": DrawAurora(dc, w, h); break;
            case "rain": DrawRain(dc, w, h); break;
            case "matrix": DrawMatrix(dc, w, h); break;
            case "ocean": DrawOcean(dc, w, h); break;
            case "ember": DrawEmber(dc, w, h); break;
            case "fireflies": DrawFireflies(dc, w, h); break;
            case "synthwave": DrawSynthwave(dc, w, h); break;
            case "liquid": DrawLiquid(dc, w, h); break;
        }
    }

    /// <summary>
    /// Freezes a vertical two-colour gradient. Angle 90 runs it top to bottom across each shape's
    /// own bounds.
    /// </summary>
    private static LinearGradientBrush FreezeLg(Color top, Color bot)
    { var b = new LinearGradientBrush(top, bot, 90); b.Freeze(); return b; }

    /// <summary>
    /// Freezes a centre-to-edge radial gradient, sized to the bounds of the shape it fills.
    /// </summary>
    private static RadialGradientBrush FreezeRg(Color inner, Color outer)
    { var b = new RadialGradientBrush(inner, outer); b.Freeze(); return b; }

    // ------------------------------------------------------------------ 🌸 spring

    private void DrawSpring(DrawingContext dc, double w, double h)
    {
        // Top of the meadow band: 78 % down normally, or 55 % in compact mode so the green is
        // still visible in the short glimpse.
        double topC = h * (Compact ? 0.55 : 0.78);
        // The rectangle extends 8 px past each side and 16 px past the bottom so its edges never
        // show.
        dc.DrawRectangle(MeadowBrush, null, new Rect(-8, topC, w + 16, h - topC + 16));
        if (!Compact)
        {
            // flowers rooted along the meadow line at both ends
            double[] rootAt = { .035, .075, .115, .16, .84, .885, .925, .965 };
            // Eight fixed flowers, four at each end, so the middle of the island stays clear.
            for (int i = 0; i < rootAt.Length; i++)
            {
                // Stem height comes from i·7 mod 5, which cycles 0, 2, 4, 1, 3. For i = 1 that is
                // 2, so the rise is 13 + 6.4 = 19.4 px.
                double cx = rootAt[i] * w, rise = 13 + (i * 7 % 5) * 3.2, cy = h - rise;
                // Each flower head sways ±2.2 px with its own phase.
                double sway = Math.Sin(_t * 1.6 + i * 1.3) * 2.2;
                // The stem starts below the bottom edge so its base is hidden.
                dc.DrawLine(Stem, new Point(cx, h + 2), new Point(cx + sway, cy));
                // leaf
                var leaf = new EllipseGeometry(new Point(cx + (i % 2 == 0 ? 3 : -3) + sway * .4, h - rise * .4), 3.2, 1.5);
                // Leaves on even flowers tilt one way and odd ones the other, rotated around their
                // own centre.
                dc.PushTransform(new RotateTransform(i % 2 == 0 ? -35 : 35, cx, h - rise * .4));
                dc.DrawGeometry(Leaf, null, leaf); dc.Pop();
                var flower = FlowerColors[i % FlowerColors.Length];
                double pr = 3.2 + (i % 3) * .6;
                // Five petals at 72° steps circle slowly (0.15 rad/s), each flower offset by its
                // index.
                for (int k = 0; k < 5; k++)
                {
                    double ang = k * Math.PI * 2 / 5 + _t * 0.15 + i;
                    dc.DrawEllipse(flower, null, new Point(cx + sway + Math.Cos(ang) * pr, cy + Math.Sin(ang) * pr), pr * 0.85, pr * 0.85);
                }
                dc.DrawEllipse(FlowerHeart, null, new Point(cx + sway, cy), pr * .6, pr * .6);
            }
        }
        // Compact mode draws only the first 7 petals; the bound on the count keeps this safe if
        // the list is shorter.
        int n = Compact ? 7 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            // Petal x is normalized and mapped by the current width; y is already in pixels.
            Bit p = _bits[i]; double x = p.X * w;
            dc.PushTransform(new RotateTransform(p.Angle, x, p.Y));
            // Hue 0..1 times the palette length picks a colour; the modulo keeps the index in
            // range.
            dc.DrawEllipse(PetalColors[(int)(p.Hue * PetalColors.Length) % PetalColors.Length], null,
                           new Point(x, p.Y), p.Size, p.Size * .55);
            dc.Pop();
        }
    }

    // ------------------------------------------------------------------ ☀️ summer

    private void DrawSummer(DrawingContext dc, double w, double h)
    {
        // Water surface is 26 px above the bottom, or 7 px in compact mode; the sand line sits
        // lower.
        double waterTop = h - (Compact ? 7 : 26);
        double sandTop = h - (Compact ? 2.5 : 11);

        if (!Compact)
        {   // sun glow behind it all
            // Sun glow and a small sun disc on the water line, 20 % across.
            dc.DrawEllipse(SummerSunGlow, null, new Point(w * 0.2, waterTop - 4), 46, 30);
            dc.DrawEllipse(B(255, 255, 210, 107), null, new Point(w * 0.2, waterTop - 3), 9, 9);
        }
        // two layered waves
        for (int layer = 0; layer < 2; layer++)
        {
            // The back wave (layer 0) has the larger swell, 2.2 px against 1.6 px for the front
            // one.
            double amp = Compact ? 1.2 : (2.2 - layer * 0.6);
            double baseY = waterTop + layer * (Compact ? 2 : 6);
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                // Each wave is closed 16 px below the view and filled, so only its wavy top edge
                // shows.
                gc.BeginFigure(new Point(-10, h + 16), true, true);
                // The top edge is sampled every 6 px across the width plus margins.
                for (double x = -10; x <= w + 16; x += 6)
                    gc.LineTo(new Point(x, baseY + Math.Sin(x * 0.045 + _t * (1.6 + layer * 0.7) + layer * 2) * amp), true, true);
                gc.LineTo(new Point(w + 16, h + 16), true, true);
            }
            geo.Freeze();
            dc.DrawGeometry(layer == 0 ? SeaBrush0 : SeaBrush1, null, geo);

            if (!Compact && layer == 1)   // foam sparkles
                for (int i = 0; i < 7; i++)
                {
                    // Seven foam marks scroll right by 3 % of the width per second and wrap at the
                    // right edge through the modulo.
                    double x = ((i * 0.17 + _t * 0.03) % 1.0) * w;
                    // Foam follows the front wave's surface but on a faster phase, so it seems to
                    // slide along it.
                    dc.DrawEllipse(Foam, null, new Point(x, baseY + Math.Sin(x * 0.045 + _t * 2.3 + 2) * amp - 0.5), 5, 0.9);
                }
        }

        if (!Compact)
        {   // sand bank
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                // The sand bank is a Bezier curve from mid-bottom rising to the right edge, closed
                // along the bottom.
                gc.BeginFigure(new Point(w * 0.5, h + 2), true, true);
                gc.BezierTo(new Point(w * 0.62, sandTop + 2), new Point(w * 0.75, sandTop - 3), new Point(w + 2, sandTop - 4), true, true);
                gc.LineTo(new Point(w + 2, h + 2), true, true);
            }
            geo.Freeze();
            dc.DrawGeometry(Sand, null, geo);
            // Tiny shells in a row from 66 % across, staggered over three heights.
            for (int i = 0; i < 9; i++)  // tiny shells
                dc.DrawEllipse(SandDark, null, new Point(w * (.66 + i * .035), h - 3 - (i % 3) * 2), .9, .9);
            // The umbrella sits on this bank, so it is drawn only in the full scene.
            DrawUmbrella(dc, w, h, sandTop);
        }
        else
        {
            // Compact mode shows a flat strip of sand over the right 30 %.
            dc.DrawRectangle(Sand, null, new Rect(w * 0.7, sandTop, w * 0.3 + 16, h - sandTop + 16));
        }
    }

    /// <summary>Beach umbrella on the sand; a rare gust blows it away and it drops back in.</summary>
    private void DrawUmbrella(DrawingContext dc, double w, double h, double sandTop)
    {
        // Resting base at 86 % of the width. The breeze always sways it a few degrees.
        double restX = w * 0.86, restY = sandTop + 2;
        double breeze = Math.Sin(_t * 1.7) * 4 + Math.Sin(_t * 3.1) * 1.5;
        double x = restX, y = restY, angle = breeze, opacity = 1;

        // Gust timeline over _umbFly seconds: 0–0.8 tilts and shakes, 0.8–3.8 flies left, 3.8–4.6
        // is hidden, 4.6–5.3 drops back in, and it then stands still until Step ends the gust at
        // 6.5.
        if (_umbFly >= 0)
        {
            double p = _umbFly;
            if (p < 0.8) { angle = breeze - 22 * (p / 0.8) + Math.Sin(p * 30) * 3; }
            else if (p < 3.8)
            {
                // Flight progress 0..1. At f = 0.5 the umbrella is 47.5 % of the width left of
                // rest, about 29 px up, and has turned a further 170°.
                double f = (p - 0.8) / 3.0;
                x = restX - f * w * 0.95;
                y = restY - Math.Sin(f * Math.PI) * 26 - f * 6;
                angle = -22 - f * 340;
                // Fades out over the last 20 % of the flight; at f = 0.9 opacity is 0.5.
                opacity = f > 0.8 ? (1 - f) / 0.2 : 1;
            }
            else if (p < 4.6) { opacity = 0; }
            else
            {
                // Drop-in progress: it falls from 40 px above rest with a damped wobble. Opacity
                // f·1.5 reaches full at f = 2/3 and is capped at 1 below.
                double f = Math.Min(1, (p - 4.6) / 0.7);
                y = restY - (1 - f) * 40;
                angle = Math.Sin(f * 12) * (1 - f) * 18;
                opacity = f * 1.5;
            }
        }
        // Stores the pose after the phase logic, including when the umbrella is hidden.
        _umbX = x; _umbY = y; _umbAngle = angle;
        // Skips drawing while the umbrella is invisible.
        if (opacity <= 0.01) return;

        // Opacity and rotation are pushed before drawing, so every part below turns and fades
        // together around the base of the pole.
        dc.PushOpacity(Math.Min(1, opacity));
        dc.PushTransform(new RotateTransform(angle, x, y));
        double r = 30;
        dc.DrawLine(Pole, new Point(x, y), new Point(x, y - r));
        // The canopy radius is 15, squashed to 0.75 vertically.
        double capR = 15, baseY = y - r + 1;
        // Four 45° wedges from angle π to 2π. With y pointing down, these form the upper half of
        // an ellipse squashed by 0.75, in alternating red and white.
        for (int q = 0; q < 4; q++)
        {
            double a0 = Math.PI + q * Math.PI / 4, a1 = Math.PI + (q + 1) * Math.PI / 4;
            var seg = new StreamGeometry();
            using (var gc = seg.Open())
            {
                gc.BeginFigure(new Point(x, baseY), true, true);
                gc.LineTo(new Point(x + Math.Cos(a0) * capR, baseY + Math.Sin(a0) * capR * 0.75), true, true);
                // Sweeping clockwise from each wedge's left point follows the top of the canopy.
                gc.ArcTo(new Point(x + Math.Cos(a1) * capR, baseY + Math.Sin(a1) * capR * 0.75),
                         new Size(capR, capR * 0.75), 0, false, SweepDirection.Clockwise, true, true);
            }
            seg.Freeze();
            dc.DrawGeometry(q % 2 == 0 ? UmbRed : UmbWhite, null, seg);
        }
        // The bead sits at the top of the canopy.
        dc.DrawEllipse(UmbRed, null, new Point(x, baseY - capR * .75), 1.4, 1.4);  // top bead
        // Pops the transform and the opacity pushed above.
        dc.Pop(); dc.Pop();
    }

    /// <summary>
    /// Unit leaf outline built once on first use and then shared.
    /// </summary>
    private static Geometry? _leaf;
    /// <summary>
    /// Builds a leaf of two mirrored Bezier curves from (-1, 0) to (1, 0), about ±0.5 wide.
    /// DrawLeaf scales it up to pixel size.
    /// </summary>
    private static Geometry LeafShape()
    {
        if (_leaf is not null) return _leaf;
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            gc.BeginFigure(new Point(-1, 0), true, true);
            gc.BezierTo(new Point(-0.4, -0.75), new Point(0.5, -0.6), new Point(1, 0), true, true);
            gc.BezierTo(new Point(0.5, 0.6), new Point(-0.4, 0.75), new Point(-1, 0), true, true);
        }
        g.Freeze();
        _leaf = g;
        return g;
    }

    /// <summary>
    /// Draws one leaf: move to (x, y), rotate, then scale the unit shape.
    /// </summary>
    private void DrawLeaf(DrawingContext dc, double x, double y, double size, double angle, double hue)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(angle));
        // Height scales between 75 % and 100 % of size as the angle changes, so a spinning leaf
        // seems to tilt edge-on.
        dc.PushTransform(new ScaleTransform(size, size * (0.75 + 0.25 * Math.Abs(Math.Cos(angle * 0.05)))));
        dc.DrawGeometry(LeafColors[(int)(hue * LeafColors.Length) % LeafColors.Length], null, LeafShape());
        // The scale is popped before the vein is drawn, so the vein pen keeps its 0.6 px width
        // instead of being scaled by size.
        dc.Pop();
        // The vein runs along the leaf's length in the rotated and translated space, from
        // -0.8·size to +0.8·size.
        dc.DrawLine(LeafVein, new Point(-size * 0.8 * Math.Cos(0), 0), new Point(size * 0.8, 0));
        dc.Pop(); dc.Pop();
    }

    // ------------------------------------------------------------------ 🍁 autumn

    private void DrawAutumn(DrawingContext dc, double w, double h)
    {
        // A warm glow centred just below the bottom edge. In compact mode it is taller so it still
        // fills the short view.
        dc.DrawEllipse(AutumnWarmBrush, null, new Point(w * 0.5, h * 1.05), w * 0.65, h * (Compact ? 1.15 : 0.55));
        if (!Compact)
        {
            // tea cup in the lower right, with a wisp of steam
            double cx = w - 26, cy = h - 6;
            dc.DrawRoundedRectangle(Cup, null, new Rect(cx - 7, cy - 10, 14, 10), 2.5, 2.5);
            dc.DrawRectangle(Tea, null, new Rect(cx - 5.5, cy - 9, 11, 2.0));
            dc.DrawEllipse(null, CupHandle, new Point(cx + 8, cy - 5.5), 2.6, 3);
            // Two wisps of steam from the cup, each a six-step zigzag rising 13.2 px, with offset
            // phases.
            for (int s = 0; s < 2; s++)
            {
                var steam = new StreamGeometry();
                double ph = _t * 1.4 + s * 1.7;
                double ox = cx - 2 + s * 4;
                using (var gc = steam.Open())
                {
                    gc.BeginFigure(new Point(ox, cy - 12), false, false);
                    for (int k = 1; k <= 6; k++)
                        gc.LineTo(new Point(ox + Math.Sin(ph + k * 0.9) * 1.8, cy - 12 - k * 2.2), true, true);
                }
                steam.Freeze();
                // Each wisp's opacity breathes between 0.2 and 0.8 with its phase.
                dc.PushOpacity(0.5 + 0.3 * Math.Sin(ph));
                dc.DrawGeometry(null, Steam, steam);
                dc.Pop();
            }
        }
        // Compact mode draws only the first 6 leaves, at 70 % size.
        int n = Compact ? 6 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit p = _bits[i];
            DrawLeaf(dc, p.X * w, p.Y, Compact ? p.Size * 0.7 : p.Size, p.Angle, p.Hue);
        }
    }

    // ------------------------------------------------------------------ ❄️ winter

    private void DrawWinter(DrawingContext dc, double w, double h)
    {
        // warm candle bloom pushing back the cold
        double flick = 0.8 + 0.12 * Math.Sin(_t * 9.1) + 0.08 * Math.Sin(_t * 23.7 + 1);
        // This brush is built each frame because its alpha follows the flicker: 128 × (0.6..1.0)
        // gives about 76..128.
        var bloom = new RadialGradientBrush(Color.FromArgb((byte)(128 * flick), 255, 168, 74), Color.FromArgb(0, 255, 168, 74));
        // The candle bloom is centred at the bottom-left corner.
        dc.DrawEllipse(bloom, null, new Point(w * 0.08, h * 1), w * (Compact ? 0.36 : 0.45), h * (Compact ? 1.4 : 0.85));
        // Cold glows in the top-left, top-right and bottom-right corners.
        foreach (var (cx, cy) in new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0) })   // cold frost corners
            dc.DrawEllipse(WinterFrostBrush, null, new Point(w * cx, h * cy), w * (Compact ? 0.16 : 0.22), h * (Compact ? 0.85 : 0.4));

        // Compact mode draws at most 16 flakes, at 80 % size.
        int n = Compact ? 16 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit f = _bits[i];
            dc.DrawEllipse(Flake, null, new Point(f.X * w, f.Y), f.Size * (Compact ? 0.8 : 1), f.Size * (Compact ? 0.8 : 1));
        }

        if (!Compact)
        {
            // Window frame inset 2.5 px on each side, with 26 px corners.
            dc.DrawRoundedRectangle(null, WindowFrame, new Rect(2.5, 2.5, w - 5, h - 5), 26, 26);
            var drift = new StreamGeometry();            // snow pile
            using (var gc = drift.Open())
            {
                gc.BeginFigure(new Point(0, h + 1), true, true);
                // The snow pile's top is sampled every 8 px; two slow sine waves give an uneven
                // crest 4.5 ± about 3 px above the bottom.
                for (double x = 0; x <= w + 8; x += 8)
                    gc.LineTo(new Point(x, h - 4.5 - Math.Sin(x * 0.07) * 1.6 - Math.Sin(x * 0.023 + 1) * 1.4), true, true);
                gc.LineTo(new Point(w + 8, h + 1), true, true);
            }
            drift.Freeze();
            dc.DrawGeometry(Drift, null, drift);

            // tiny candle by the window
            double ccx = 30, ccy = h - 4;
            dc.DrawRoundedRectangle(Wax, null, new Rect(ccx - 4.5, ccy - 17, 9, 17), 2, 2);
            // Flame wobble in -0.9..0.9, shifting and stretching the flame slightly.
            double fl = Math.Sin(_t * 11) * 0.9;
            // Glow alpha follows the same flicker as the bloom.
            var glow = new RadialGradientBrush(Color.FromArgb((byte)(144 * flick), 255, 192, 96), Color.FromArgb(0, 255, 192, 96));
            dc.DrawEllipse(glow, null, new Point(ccx, ccy - 22), 14, 16);
            dc.DrawEllipse(FlameOuter, null, new Point(ccx + fl * 0.4, ccy - 22), 3, 5.4 + fl * 0.5);
            dc.DrawEllipse(FlameInner, null, new Point(ccx + fl * 0.3, ccy - 21), 1.4, 2.8);
        }
        else
        {   // compact: just a small flame at the edge
            // Compact mode keeps only a small flame 12 px from the left edge.
            double ccy = h - 6;
            dc.DrawEllipse(FlameOuter, null, new Point(12, ccy), 1.6, 2.8 + Math.Sin(_t * 11) * 0.3);
        }
    }

    // ------------------------------------------------------------------ 🌌 space

    private void DrawSpace(DrawingContext dc, double w, double h)
    {
        // The nebulae drift ±12 px in slow, opposed offsets.
        double drift = Math.Sin(_t * 0.35) * 12;
        // nebula clouds
        dc.DrawEllipse(NebulaViolet, null, new Point(w * 0.18 + drift, h * (Compact ? 0.65 : 0.78)), w * 0.42, h * (Compact ? 1.15 : 0.68));
        dc.DrawEllipse(NebulaCyan,   null, new Point(w * 0.82 - drift * 0.8, h * (Compact ? 0.35 : 0.25)), w * 0.38, h * (Compact ? 1.05 : 0.62));
        // The pink nebula is only drawn in the full scene.
        if (!Compact) dc.DrawEllipse(NebulaPink,  null, new Point(w * 0.52 + drift * 0.5, h * 0.92), w * 0.36, h * 0.45);

        // starfield, twinkling with phase (capped in compact mode so the idle glimpse stays light)
        int n = Compact ? 20 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit s = _bits[i];
            // Stars use normalized x and y, mapped by the current size.
            double x = s.X * w, y = s.Y * h;
            // Twinkle opacity ranges 0.38..1, at a rate of 1.8–4.4 rad/s set by Hue.
            double twinkle = 0.38 + 0.62 * (0.5 + 0.5 * Math.Sin(_t * (1.8 + s.Hue * 2.6) + s.Phase));
            var color = StarColors[(int)(s.Hue * StarColors.Length) % StarColors.Length];
            double r = s.Size * (Compact ? 0.8 : 1);
            dc.PushOpacity(twinkle);
            dc.DrawEllipse(color, null, new Point(x, y), r, r);
            // A cross glint appears only on larger stars (size > 1.45) while they are bright
            // (twinkle > 0.72), in the full scene.
            if (!Compact && s.Size > 1.45 && twinkle > 0.72)
            {
                double glintHalfPx = r * 2.4;
                dc.DrawLine(StarGlint, new Point(x - glintHalfPx, y), new Point(x + glintHalfPx, y));
                dc.DrawLine(StarGlint, new Point(x, y - glintHalfPx), new Point(x, y + glintHalfPx));
            }
            dc.Pop();
        }

        // a single meteor streak across the night sky
        if (_meteorT >= 0 && _meteorT <= 0.78)
        {
            double f = _meteorT / 0.78;
            // Alpha rises over the first 18 % of the meteor's life, holds at 1, and fades over the
            // last 28 %; at f = 0.9 it is about 0.36.
            double alpha = f < 0.18 ? f / 0.18 : f > 0.72 ? (1 - f) / 0.28 : 1;
            // The head moves from its normalized start by the pixel offsets Dx and Dy.
            double x = _meteorX0 * w + _meteorDx * f;
            double y = _meteorY0 * h + _meteorDy * f;
            double tail = Compact ? 0.18 : 0.26;
            // The tail points back along the path for 26 % of the total travel, or 18 % in compact
            // mode.
            double tx = x - _meteorDx * tail, ty = y - _meteorDy * tail;
            // Absolute mapping ties the gradient to the head and tail points, so the streak is
            // bright at the head and fades to clear at the tail.
            var grad = new LinearGradientBrush(
                Color.FromArgb((byte)(alpha * 230), 224, 242, 254), Color.FromArgb(0, 167, 139, 250),
                new Point(x, y), new Point(tx, ty)) { MappingMode = BrushMappingMode.Absolute };
            dc.DrawLine(new Pen(grad, 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new Point(x, y), new Point(tx, ty));
            dc.PushOpacity(alpha);
            dc.DrawEllipse(MeteorHead, null, new Point(x, y), 1.6, 1.6);
            dc.Pop();
        }

        if (!Compact)
        {   // ringed planet (lower right) + a small moon
            // The planet bobs 1.4 px, 34 px from the right edge.
            double px = w - 34, py = h - 22 + Math.Sin(_t * 0.9) * 1.4;
            double pr = 9.5;
            // The ring is tilted -22°; the soft wide pen gives a glow under the sharp ring line.
            dc.PushTransform(new RotateTransform(-22, px, py));
            dc.DrawEllipse(null, PlanetRingSoft, new Point(px, py), pr * 2.05, pr * 0.56);
            dc.DrawEllipse(null, PlanetRing, new Point(px, py), pr * 2.05, pr * 0.56);
            dc.Pop();
            dc.DrawEllipse(PlanetBody, null, new Point(px, py), pr, pr);
            // The full ring was drawn before the planet body, so the body hides its back half.
            // This arc redraws the front half over the body.
            dc.PushTransform(new RotateTransform(-22, px, py));   // redraw half of the ring over the planet
            var ring = new StreamGeometry();
            using (var gc = ring.Open())
            {
                gc.BeginFigure(new Point(px - pr * 2.05, py), false, false);
                // Sweeping counterclockwise from the left end to the right end passes below the
                // centre, which is the front half of the ring.
                gc.ArcTo(new Point(px + pr * 2.05, py), new Size(pr * 2.05, pr * 0.56), 0, false, SweepDirection.Counterclockwise, true, false);
            }
            ring.Freeze();
            dc.DrawGeometry(null, PlanetRing, ring);
            dc.Pop();

            double mx = 24, my = h - 18 + Math.Cos(_t * 1.1) * 1.2;
            // The moon's halo reuses the cyan nebula brush at a small size.
            dc.DrawEllipse(NebulaCyan, null, new Point(mx, my), 13, 13);   // halo
            dc.DrawEllipse(MoonBody, null, new Point(mx, my), 4.8, 4.8);
        }
    }

    // ------------------------------------------------------------------

    /// <summary>Advances the scenes that live on a normalized 0..1 canvas
    /// (space, aurora, rain, matrix, ocean, ember, fireflies, synthwave).</summary>
    private void StepNormalizedScene(double dt, double w)
    {
        // Horizontal pixel speeds are divided by the width, but never by less than 120. Below 120
        // px, stars move as if the view were 120 px wide.
        double invW = 1.0 / Math.Max(w, 120);
        switch (_kind)
        {
            case "space":   // stars drift left; an occasional meteor
                // Stars that leave past -0.02 wrap to 1.02 at a new random height, so the star
                // count never changes.
                for (var s = 0; s < _bits.Count; s++) { var bit = _bits[s]; bit.X += bit.Vx*dt*invW; if (bit.X < -0.02) { bit.X = 1.02; bit.Y = _rnd.NextDouble(); } } {
                    // A meteor starts once the clock passes _meteorAt: it begins 18–73 % across
                    // and 8–33 % down, travels 95–160 px sideways (rightward with a 65 % chance)
                    // and 22–52 px down.
                    if (_meteorT < 0 && _t > _meteorAt) { _meteorT = 0; _meteorX0 = 0.18 + _rnd.NextDouble()*0.55; _meteorY0 = 0.08 + _rnd.NextDouble()*0.25; var rightward = _rnd.NextDouble() > 0.35; _meteorDx = (rightward ? 1 : -1)*(95 + _rnd.NextDouble()*65); _meteorDy = 22 + _rnd.NextDouble()*30; }
                    // After 0.78 s the meteor ends and the next one is set 4.5–9.5 s later.
                    if (_meteorT >= 0) { _meteorT += dt; if (_meteorT > 0.78) { _meteorT = -1; _meteorAt = _t + 4.5 + _rnd.NextDouble()*5; } }
                } break;
            case "aurora":  // stars drift slowly left
                // Wrapped aurora stars reappear only within the upper 72 %.
                for (var s = 0; s < _bits.Count; s++) { var bit = _bits[s]; bit.X += bit.Vx*dt*invW; if (bit.X < -0.02) { bit.X = 1.02; bit.Y = _rnd.NextDouble()*0.72; } } break;
            case "rain":    // falling drops · rare lightning flashes
                // Rain speeds are normalized, so invW is not used here. Drops below 1.2 heights or
                // past -0.15 widths are replaced with drops above the top.
                for (var s = 0; s < _bits.Count; s++) { var bit = _bits[s]; bit.X += bit.Vx*dt; bit.Y += bit.Vy*dt; if (bit.Y > 1.2 || bit.X < -0.15) _bits[s] = NewBit(false); } {
                    // A flash starts once the clock passes _flashAt.
                    if (_flashT < 0 && _t > _flashAt) _flashT = 0;
                    // A strike lasts 0.38 s, and the next one is set 6.5–14.5 s later.
                    if (_flashT >= 0) { _flashT += dt; if (_flashT > 0.38) { _flashT = -1; _flashAt = _t + 6.5 + _rnd.NextDouble()*8; } }
                } break;
            case "matrix":  // falling green rain
                // Heads are respawned only after 1.38 heights, which lets the trail above each
                // head also clear the bottom edge.
                for (var s = 0; s < _bits.Count; s++) { var bit = _bits[s]; bit.Y += bit.Vy*dt; if (bit.Y > 1.38) _bits[s] = NewBit(false); } break;
            case "ocean":   // bubbles rising with a sideways wobble
                // Bubbles wobble ±9 px/s around their drift and are replaced once above -0.12.
                for (var s = 0; s < _bits.Count; s++) { var bit = _bits[s]; bit.Y += bit.Vy*dt; bit.X += (bit.Vx + Math.Sin(_t*2.1 + bit.Phase)*9)*dt*invW; if (bit.Y < -0.12) _bits[s] = NewBit(false); } break;
            case "ember":   // embers drift upward and wobble
                // Embers wobble ±18 px/s and are replaced after leaving past the top or either
                // side.
                for (var s = 0; s < _bits.Count; s++) { var bit = _bits[s]; bit.Y += bit.Vy*dt; bit.X += (bit.Vx + Math.Sin(_t*3 + bit.Phase)*18)*dt*invW; if (bit.Y < -0.1 || bit.X < -0.05 || bit.X > 1.05) _bits[s] = NewBit(false); } break;
            case "fireflies":   // slow meander, wrapped sideways and kept inside vertically
                // Fireflies wrap around sideways between -0.04 and 1.04 but are clamped between
                // 0.06 and 0.94 vertically, so they never leave through the top or bottom.
                for (var s = 0; s < _bits.Count; s++) { var bit = _bits[s]; bit.X += (bit.Vx + Math.Sin(_t*0.9 + bit.Phase)*12)*dt*invW; bit.Y += (bit.Vy + Math.Cos(_t*1.1 + bit.Phase*1.3)*0.06)*dt; if (bit.X<-0.04) bit.X=1.04; if (bit.X>1.04) bit.X=-0.04; if (bit.Y<0.06) bit.Y=0.06; if (bit.Y>0.94) bit.Y=0.94; } break;
            case "synthwave":   // pink/cyan sparkles drifting left and upward
                // Sparks leaving at the left or top are moved to a random x in the 0.65–0.77
                // height band near the horizon.
                for (var s = 0; s < _bits.Count; s++) { var bit = _bits[s]; bit.X += bit.Vx*dt*invW; bit.Y += bit.Vy*dt; if (bit.X < -0.04 || bit.Y < -0.08) { bit.X = _rnd.NextDouble(); bit.Y = 0.65 + _rnd.NextDouble()*0.12; } } break;
        }
    }

    private void DrawAurora(DrawingContext dc, double w, double h)
    {
        for (int ribbon = 0; ribbon < 2; ribbon++)
        {
            // Ribbon baselines sit at 30 % and 44 % of the height, or lower (55 % and 72 %) in
            // compact mode.
            double baseY = h * (Compact ? (ribbon == 0 ? 0.55 : 0.72) : (ribbon == 0 ? 0.30 : 0.44));
            double amp = Compact ? 5.5 : (14 - ribbon * 2.5);
            // The two ribbons move in opposite directions.
            double speed = ribbon == 0 ? 0.75 : -0.55;
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                // Each ribbon is filled from above the top edge down to its wavy line, so the
                // gradient's coloured bottom lands on the curve.
                gc.BeginFigure(new Point(-10, -8), true, true);
                for (double x = -10; x <= w + 12; x += 12)
                {
                    // Two waves at different scales and opposite motion give an irregular edge,
                    // sampled every 12 px.
                    double y = baseY + Math.Sin(x * 0.016 + _t * speed + ribbon * 2.1) * amp
                               + Math.Cos(x * 0.032 - _t * speed * 1.4) * (amp * 0.45);
                    gc.LineTo(new Point(x, y), true, true);
                }
                gc.LineTo(new Point(w + 12, -8), true, true);
            }
            geo.Freeze();
            dc.DrawGeometry(ribbon == 0 ? AuroraRibbon1 : AuroraRibbon2, null, geo);
        }

        int n = Compact ? 14 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit s = _bits[i];
            // Twinkle 0.3..1, further scaled by 0.85 in the opacity.
            double twinkle = 0.3 + 0.7 * (0.5 + 0.5 * Math.Sin(_t * 2.0 + s.Phase));
            dc.PushOpacity(twinkle * 0.85);
            // Star colour is picked by index, not by Hue.
            dc.DrawEllipse(StarColors[i % StarColors.Length], null, new Point(s.X * w, s.Y * h), s.Size, s.Size);
            dc.Pop();
        }

        if (!Compact)
        {   // boreal pine silhouettes along the horizon
            // Pine positions, three at each end, as fractions of the width.
            double[] pinePct = { .0300, .0750, .1200, .8800, .9250, .9700 };
            for (int i = 0; i < pinePct.Length; i++)
            {
                double cx = pinePct[i] * w;
                // Tree height is 18, 25 or 32 px, cycling by index, with a base 72 % of the height
                // wide.
                double halfW = 18 + (i % 3) * 7;
                var tree = new StreamGeometry();
                using (var gc = tree.Open())
                {
                    gc.BeginFigure(new Point(cx, h - halfW), true, true);
                    // The base sits 2 px below the bottom edge so no gap shows under it.
                    gc.LineTo(new Point(cx - halfW * 0.36, h + 2), true, true);   // silhouette ground clip
                    gc.LineTo(new Point(cx + halfW * 0.36, h + 2), true, true);
                }
                tree.Freeze();
                dc.DrawGeometry(PineSilhouette, null, tree);
            }
        }
    }

    private void DrawRain(DrawingContext dc, double w, double h)
    {
        // Background glows pulse between 70 % and 100 % opacity.
        double bokehAlpha = 0.85 + 0.15 * Math.Sin(_t * 1.4);
        dc.PushOpacity(bokehAlpha);
        dc.DrawEllipse(BokehCyan, null, new Point(w * 0.15, h * 0.95), w * 0.25, h * (Compact ? 0.95 : 0.42));
        dc.DrawEllipse(BokehPink, null, new Point(w * 0.84, h * 0.95), w * 0.24, h * (Compact ? 0.95 : 0.42));
        if (!Compact) dc.DrawEllipse(BokehAmber, null, new Point(w * 0.5, h * 1.02), w * 0.22, h * 0.34);
        dc.Pop();

        if (_flashT >= 0 && _flashT <= 0.38)
        {   // flicker: quick rise, a dip, a second flash, then a fade
            // Flicker brightness over the strike: it rises to 0.22 by 0.08 s, dips to 0.04 until
            // 0.16 s, flashes at 0.18 until 0.22 s, then fades linearly from 0.16 to 0 at 0.38 s.
            // At 0.3 s that gives 0.08.
            double flash = _flashT < 0.08 ? _flashT / 0.08 * 0.22
                : _flashT < 0.16 ? 0.04
                : _flashT < 0.22 ? 0.18
                : (0.38 - _flashT) / 0.16 * 0.16;
            dc.PushOpacity(Math.Max(0, flash));
            dc.DrawRectangle(LightningFlash, null, new Rect(0, 0, w, h));   // only a brief 'wash' of light
            dc.Pop();
        }

        // Compact mode draws at most 18 drops, with shorter streaks.
        int n = Compact ? 18 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit d = _bits[i];
            double x = d.X * w, y = d.Y * h;
            // Streak length is 13 px times size; a size 1.5 drop gives 19.5 px.
            double len = (Compact ? 7 : 13) * d.Size;
            // Bigger drops (size > 1.15) use the brighter, thicker pen, so they read as nearer.
            dc.DrawLine(d.Size > 1.15 ? RainDropNear : RainDropFar,
                        new Point(x, y), new Point(x - len * .22, y + len));
        }
    }

    private void DrawMatrix(DrawingContext dc, double w, double h)
    {
        // A green glow rises from below the bottom centre.
        dc.DrawEllipse(MatrixGlow, null, new Point(w * 0.5, h * 0.95), w * 0.6, h * (Compact ? 1 : 0.48));
        int n = Compact ? 14 : _bits.Count;
        int trail = Compact ? 4 : 7;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit f = _bits[i];
            double x = f.X * w;
            // Columns near the centre are dimmer: x = 0.5 gives 0.35, x = 0.7 gives about 0.69,
            // and from |x − 0.5| ≥ 0.385 it is fully opaque. Compact mode uses a flat 0.85.
            double colAlpha = Compact ? 0.85 : 0.35 + 0.65 * Math.Min(1, Math.Abs(f.X - 0.5) * 2.6);
            double head = f.Y * h;                      // y is normalized (see NewBit)
            // Cell spacing is 1.9 × size; the trail goes upward from the head.
            double gap = f.Size * 1.9;
            dc.PushOpacity(colAlpha);
            for (int k = 0; k < trail; k++)
            {
                double y = head - k * gap;
                // Skips cells more than 6 px outside the view.
                if (y < -6 || y > h + 6) continue;
                // The head cell is brightest, the next two are mid green, and the rest form a
                // faint tail.
                var color = k == 0 ? MatrixHead : (k <= 2 ? MatrixMid : MatrixTail);
                double cw = f.Size * (k == 0 ? 1.05 : 0.9);
                double ch = f.Size * 1.25;
                dc.DrawRoundedRectangle(color, null,
                    new Rect(x - cw / 2, y - ch / 2, cw, ch), 1, 1);
            }
            dc.Pop();
        }
    }

    private void DrawOcean(DrawingContext dc, double w, double h)
    {
        for (int ray = 0; ray < 3; ray++)
        {
            // Three light shafts at 20 %, 50 % and 80 % of the width, each swaying ±14 px.
            double cx = w * (0.2 + ray * 0.3) + Math.Sin(_t * 0.5 + ray * 1.7) * 14;
            double half = w * 0.14;
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                // Each shaft is a trapezoid narrow at the top and widening and leaning right
                // toward the bottom, faded by the vertical gradient.
                gc.BeginFigure(new Point(cx - half * 0.4, -4), true, true);
                gc.LineTo(new Point(cx + half * 0.4, -4), true, true);
                gc.LineTo(new Point(cx + half * 1.15, h + 4), true, true);
                gc.LineTo(new Point(cx - half * 0.15, h + 4), true, true);
            }
            geo.Freeze();
            dc.DrawGeometry(OceanRay, null, geo);
        }

        if (!Compact)
        {   // seaweed at the ground
            // Kelp grows from both ends only.
            double[] kelpX = { 0.04, 0.08, 0.92, 0.96 };
            for (int i = 0; i < kelpX.Length; i++)
            {
                double cx = kelpX[i] * w;
                // Blades alternate between 24 px and 34 px tall.
                double bh = 24 + (i % 2) * 10;
                var blade = new StreamGeometry();
                using (var gc = blade.Open())
                {
                    gc.BeginFigure(new Point(cx, h + 2), false, false);
                    for (int k = 1; k <= 6; k++)
                    {
                        double f = k / 6.0;
                        // Sway grows with height: zero at the root and up to ±5 px at the tip.
                        double dx = Math.Sin(_t * 1.6 + i * 1.5 + f * 2.4) * 5 * f;
                        gc.LineTo(new Point(cx + dx, h + 2 - bh * f), true, true);
                    }
                }
                blade.Freeze();
                dc.DrawGeometry(null, KelpPen, blade);
            }
        }

        int n = Compact ? 12 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit j = _bits[i];
            double x = j.X * w, y = j.Y * h;
            // Bubbles are drawn at 65 % size in compact mode.
            double rad = j.Size * (Compact ? .65 : 1);
            dc.DrawEllipse(BubbleFill, BubbleRim, new Point(x, y), rad, rad);
            // The highlight sits up and to the left of the bubble's centre.
            dc.DrawEllipse(BubbleSpec, null, new Point(x - rad * 0.32, y - rad * 0.32), rad * 0.26, rad * 0.26);
        }
    }

    private void DrawEmber(DrawingContext dc, double w, double h)
    {
        // Flicker of the fire glow, about 0.68..1.0.
        var flare = 0.84 + 0.1 * Math.Sin(_t * 6.5) + 0.06 * Math.Sin(_t * 14.3 + 1.1);
        dc.PushOpacity(flare);
        dc.DrawEllipse(EmberGlowA, null, new Point(w * 0.5, h * 1.08), w * 0.62, h * (Compact ? 1.25 : 0.56));
        // The smaller inner glow also drifts ±18 px sideways.
        dc.DrawEllipse(EmberGlowB, null, new Point(w * 0.5 + Math.Sin(_t * 2.1) * 18, h * 1.04), w * 0.34, h * (Compact ? 0.95 : 0.38));
        dc.Pop();

        int n = Compact ? 14 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit ash = _bits[i];
            // Brightness falls as an ember rises: from 0.77 of the height down it is full, and at
            // 0.5 it is 0.65. Life also shrinks the radius to as little as 55 %.
            double life = Math.Clamp(ash.Y * 1.3, 0, 1);
            double flick = 0.65 + 0.35 * Math.Sin(_t * 7 + ash.Phase);
            // Hue picks the ember colour from the palette.
            var color = EmberColors[(int)(ash.Hue * EmberColors.Length) % EmberColors.Length];
            double rad = ash.Size * (Compact ? .78 : 1) * (0.55 + 0.45 * life);
            dc.PushOpacity(life * flick);
            dc.DrawEllipse(color, null, new Point(ash.X * w, ash.Y * h), rad, rad);
            dc.Pop();
        }
    }

    private void DrawFireflies(DrawingContext dc, double w, double h)
    {
        // Green mist rises from below the bottom centre.
        dc.DrawEllipse(ForestMist, null, new Point(w * 0.5, h * 1.02), w * 0.68, h * (Compact ? 1.15 : 0.52));
        int shown = Compact ? 9 : _bits.Count;
        for (int x = 0; x < shown && x < _bits.Count; x++)
        {
            Bit bug = _bits[x];
            // sharp pulse: dark most of the cycle, then a soft glow
            double pulse = Math.Pow(0.5 + 0.5 * Math.Sin(_t * (1.2 + bug.Hue * 1.5) + bug.Phase), 2.2);
            // Skips invisible fireflies instead of drawing them at near-zero opacity.
            if (pulse < 0.05) continue;
            double px = bug.X * w, py = bug.Y * h;
            double rad = bug.Size * (Compact ? .75 : 1);
            dc.PushOpacity(pulse);
            // A halo 4.2 times the radius around a small bright core.
            dc.DrawEllipse(FireflyHalo, null, new Point(px, py), rad * 4.2, rad * 4.2);
            dc.DrawEllipse(FireflyCore, null, new Point(px, py), rad * 0.85, rad * 0.85);
            dc.Pop();
        }
    }

    private void DrawSynthwave(DrawingContext dc, double w, double h)
    {
        // Horizon at 76 % of the height, or 66 % in compact mode.
        double hor = h * (Compact ? 0.66 : 0.76);
        dc.DrawEllipse(SynthHorizonGlow, null, new Point(w * 0.5, hor), w * 0.55, h * (Compact ? 0.85 : 0.42));

        if (!Compact)
        {
            // Sun radius is at most 22 px, or 14 % of the height if that is smaller. Its centre
            // sits a little above the horizon.
            double sunR = Math.Min(22, h * 0.14);
            double sunCx = w * 0.5, sunCy = hor - sunR * 0.35;
            dc.PushOpacity(0.75);
            dc.DrawEllipse(SynthSun, null, new Point(sunCx, sunCy), sunR, sunR);
            for (int s = 0; s < 4; s++)                    // the sun's horizontal slices
            {
                // Four dark bands across the lower half of the sun, each thicker than the one
                // above (1.2, 1.7, 2.2 and 2.7 px).
                double sliceY = sunCy + sunR * (0.12 + s * 0.22);
                dc.DrawRectangle(SynthCut, null, new Rect(sunCx - sunR - 1, sliceY, sunR * 2 + 2, 1.2 + s * 0.5));
            }
            dc.Pop();
        }

        double groundH = h - hor;
        // Below 4 px of ground there is no room for the grid, so it is skipped.
        if (groundH > 4)
        {
            dc.DrawLine(SynthGridPink, new Point(0, hor), new Point(w, hor));
            int lines = Compact ? 7 : 11;               // perspective stripes
            // Eleven stripes (seven in compact mode) fan from ±28 % of the width at the horizon to
            // ±72 % at the bottom; dir runs from -1 to 1.
            for (int k = -lines / 2; k <= lines / 2; k++)
            {
                double dir = k / (double)(lines / 2);
                dc.DrawLine(SynthGridPink, new Point(w * 0.5 + dir * w * 0.28, hor),
                            new Point(w * 0.5 + dir * w * 0.72, h + 4));
            }
            int rows = Compact ? 3 : 5;
            // Row offset cycles 0..1 every 1⅓ s, so the rows seem to move toward the viewer.
            double fall = (_t * 0.75) % 1.0;
            for (int k = 0; k < rows; k++)
            {
                double raw = (k + fall) / rows;
                // Squaring the position packs the lines near the horizon for perspective. For
                // example rows = 5 and fall = 0.5 give raw 0.1 for k = 0, which is 1 % of the ground
                // height.
                double yH = hor + raw * raw * groundH;
                dc.DrawLine(SynthGridCyan, new Point(0, yH), new Point(w, yH));
            }
        }

        int n = Compact ? 10 : _bits.Count;
        for (int i = 0; i < n && i < _bits.Count; i++)
        {
            Bit sk = _bits[i];
            // Sparkle opacity follows a sine at 2.4 rad/s, offset per particle.
            double a = 0.45 + 0.55 * Math.Sin(_t * 2.4 + sk.Phase);
            dc.PushOpacity(a);
            // Hue above 0.5 makes a cyan sparkle, otherwise pink.
            dc.DrawEllipse(sk.Hue > 0.5 ? SynthSparkCyan : SynthSparkPink,
                           null, new Point(sk.X * w, sk.Y * h), sk.Size, sk.Size);
            dc.Pop();
        }
    }

    /// <summary>
    /// Converts hue in degrees with saturation and value in 0..1 into a colour, using the six 60°
    /// sectors of the HSV hexcone. C is the chroma, xx the second-largest channel, and mShade is
    /// added to all three channels.
    /// </summary>
    private static System.Windows.Media.Color Hsv(double hue, double sat, double val, byte alpha)
    {
        // Wraps any hue, including negatives, into 0..360: -30 becomes 330.
        hue = (hue % 360 + 360) % 360;            // wrap into 0..360
        double c = val * sat;
        double xx = c * (1 - Math.Abs((hue / 60.0) % 2 - 1));
        double mShade = val - c;
        var (r1, g1, b1) = hue < 60 ? (c, xx, 0d)
                        : hue < 120 ? (xx, c, 0d)
                        : hue < 180 ? (0d, c, xx)
                        : hue < 240 ? (0d, xx, c)
                        : hue < 300 ? (xx, 0d, c) : (c, 0d, xx);
        // The byte casts truncate, so value 1 with saturation 0 gives 255 on every channel.
        return System.Windows.Media.Color.FromArgb(alpha, (byte)((r1 + mShade) * 255), (byte)((g1 + mShade) * 255), (byte)((b1 + mShade) * 255));
    }

    /// <summary>
    /// Hues in degrees.
    /// </summary>
    private static readonly double[] LiquidHues = { 335, 300, 265, 225, 192 };

    /// <summary>
    /// Draws a glassy rim: a white gradient stroke that is bright at the top, clear in the middle
    /// and faint at the bottom, plus a soft top sheen. Outline, if set, gives the rim shape;
    /// otherwise a rounded rectangle is used.
    /// </summary>
    private void DrawLiquid(DrawingContext dc, double w, double h)
    {
        // Corner radius is half the height, capped at 28; a 36 px tall view gets 18.
        double cornerR = Math.Min(h / 2, 28);
        // Compact mode moves the gradient stops lower (0.5 and 0.75 instead of 0.22 and 0.5), so
        // the bright band covers more of the short glimpse.
        var fill = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0.5, 0), EndPoint = new System.Windows.Point(0.5, 1),
            GradientStops = { new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(224, 255, 255, 255), 0),
                              new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(48, 255, 255, 255), Compact ? .5 : .22),
                              new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), Compact ? .75 : .5),
                              new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(80, 255, 255, 255), 1) }
        };
        var lens = new LinearGradientBrush(System.Windows.Media.Color.FromArgb(28, 255, 255, 255), System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 90);
        if (Outline is not null)
        {
            // With an outline, compact mode fills the shape with the sheen; the full view strokes
            // it only and adds the sheen band below.
            dc.DrawGeometry(Compact ? lens : null, new Pen(fill, 2.4), Outline);
            // The sheen covers at most the top 60 px.
            if (!Compact) dc.DrawRectangle(lens, null, new Rect(0, 0, w, Math.Min(h, 60)));
        }
        else
        {   // no outline: a rounded-rect rim
            // The rim is inset by 0.8 px, half of the 1.2 px pen plus a little, with the radius
            // reduced to match, so the stroke stays inside the bounds.
            dc.DrawRoundedRectangle(null, new Pen(fill, 1.2), new Rect(.8, .8, w - 1.6, h - 1.6), cornerR - .8, cornerR - .8);
            // Compact mode spreads the sheen over the whole height; the full view limits it to 60
            // px.
            dc.DrawRoundedRectangle(lens, null, new Rect(0, 0, w, Math.Min(h, Compact ? h : 60)), cornerR, cornerR);
        }
    }

    /// <summary>
    /// One particle. X is always normalized. Y is in pixels for spring, autumn and winter, and
    /// normalized in the other scenes. Velocities are per second in each scene's own units.
    /// </summary>
    private sealed class Bit
    {
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
        public double Size;
        public double Angle;
        public double Spin;
        /// <summary>
        /// Offsets animation phases; resting autumn leaves use it as a seconds counter.
        /// </summary>
        public double Phase;
        /// <summary>
        /// Random 0..1 value used to pick colours and vary twinkle rates.
        /// </summary>
        public double Hue;
        /// <summary>
        /// Set only for autumn leaves lying on the ground.
        /// </summary>
        public bool Resting;
    }
}

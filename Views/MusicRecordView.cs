/*
 * Draws an album cover as a spinning vinyl record on a 96-unit stage that a Viewbox scales to the
 * control's size, with a progress ring around the disc and a play/pause pad in its middle. The
 * caller drives it: SetCover swaps the artwork, SetProgress moves the ring, and SetPlaying swaps
 * the two glyphs and starts or stops the spin. The pad only raises Toggled, so the caller must
 * answer with SetPlaying. Rotation comes either from a looping ten-second animation started by
 * Spin or from per-frame StepSpin calls, which cancel that loop first. AppleArtworkMode turns the
 * record into a still rounded square and makes both spin paths return early.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// The album as a vinyl record. The design is drawn at 96 units and scaled
/// with a Viewbox.
///
/// The play and pause glyphs share the centre pad and swap in place with a
/// turn, fade and scale.
/// </summary>
public sealed class MusicRecordView : Grid
{
    // ---- Design space --------------------------------------------------

    private const double Design = 96;
    /// <summary>
    /// In design units the disc is 76.8 across, with radius 38.4. The ring's 3.84-wide stroke is
    /// centred at 44.16, so it spans 42.24 to 46.08. That leaves a 3.84 gap outside the disc and
    /// keeps the ring inside the stage's 48-unit half.
    /// </summary>
    private const double DiscDiameter = 76.80000000000001;
    private const double DiscRadius = DiscDiameter / 2;
    private const double RingRadius = 44.160000000000004;
    private const double RingThickness = 3.84;
    private const double CenterDiameter = 23.04;
    private const double CenterRadius = CenterDiameter / 2;

    // ---- Parts ----------------------------------------------------------

    private readonly Border _disc;
    /// <summary>
    /// Shared by the looping animation in Spin and the manual stepping in StepSpin. Both write its
    /// Angle, and Angle reads the animated value while the loop runs.
    /// </summary>
    private readonly RotateTransform _spin = new();
    private readonly Ring _ring = new();

    /// <summary>
    /// The two stacked images let SetCover crossfade: the back one holds the previous art while the
    /// front one fades and scales in over it.
    /// </summary>
    private readonly Image _coverBack;
    private readonly Image _coverFront;
    private readonly ScaleTransform _coverFrontScale = new(1, 1);
    /// <summary>
    /// Last art passed to SetCover. It is compared by reference to skip rebuilds and serves as the
    /// outgoing image in a crossfade.
    /// </summary>
    private ImageSource? _currentArt;
    private readonly UIElement _appleNotePlaceholder;

    /// <summary>
    /// Each glyph keeps its own scale and rotate transforms so Show can animate them separately.
    /// Both glyphs sit in the same cell, so opacity alone decides which one is seen.
    /// </summary>
    private readonly (TextBlock Glyph, ScaleTransform Scale, RotateTransform Rotate) _play;
    private readonly (TextBlock Glyph, ScaleTransform Scale, RotateTransform Rotate) _pause;
    private readonly Border _center;

    private static readonly Duration Swap = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// _playing is the state last passed to SetPlaying. _spinning records whether Spin's forever
    /// animation is attached, so Spin and StepSpin know when to start or cancel it.
    /// </summary>
    private bool _playing;
    private bool _spinning;
    private bool _appleArtworkMode;
    public bool AppleArtworkMode
    {
        get => _appleArtworkMode;
        set
        {
            _appleArtworkMode = value;
            // Setting true flattens the record into a 96-unit rounded square: the ring and pad
            // collapse, the clip becomes a rounded rectangle and rotation resets to 0. Setting
            // false only stores the flag, and nothing below is undone.
            if (!value)
                return;

            _ring.Visibility = Visibility.Collapsed;
            _center.Visibility = Visibility.Collapsed;
            _disc.Width = Design;
            _disc.Height = Design;
            _disc.CornerRadius = new CornerRadius(16);
            _disc.BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
            _disc.Clip = new RectangleGeometry(new Rect(0, 0, Design, Design), 16, 16);
            // The animation is cleared first because, while attached, it overrides the local Angle
            // set on the next line.
            _spin.BeginAnimation(RotateTransform.AngleProperty, null);
            _spin.Angle = 0;
            // SetCover(null) shows the note placeholder and the dark gradient, because the mode
            // flag is already set above. The background is cleared first, or SetCover would take
            // the constructor's accent gradient as nothing changed and skip.
            _disc.Background = null;
            SetCover(null);
        }
    }
    /// <summary>
    /// Manual spin rate in degrees per second, which StepSpin eases toward 38 while playing and
    /// toward 0 otherwise.
    /// </summary>
    private double _spinSpeed;

    /// <summary>
    /// Turns the record by hand for a caller that ticks it with dt in seconds. Each call closes
    /// min(1, dt*6) of the gap to the target speed. At dt = 1/60 that fraction is 0.1, so from rest
    /// the first frame reaches 3.8 deg/s. Below .15 deg/s the angle is left alone, so a stopping
    /// record settles instead of creeping.
    /// </summary>
    public void StepSpin(double dt, bool playing)
    {
        if (_appleArtworkMode)
            return;

        // Any forever animation is dropped here, or it would keep overwriting the angle this
        // method sets. If Spin reattaches it later, the next call drops it again.
        if (_spinning)
        {
            _spinning = false;
            _spin.BeginAnimation(RotateTransform.AngleProperty, null);
        }
        var target = playing ? 38 : 0;
        _spinSpeed += (target - _spinSpeed) * Math.Min(1, dt * 6);
        if (_spinSpeed > .15)
            _spin.Angle = (_spin.Angle + _spinSpeed * dt) % 360;
    }

    public double Angle => _spin.Angle;

    public event Action? Toggled;

    /// <summary>
    /// Assigning a brush replaces the IslandBg resource reference from the constructor, so the pad
    /// stops following theme changes after that.
    /// </summary>
    public Brush CenterBrush { set => _center.Background = value; }
    /// <summary>
    /// Colour of both play/pause glyphs. Defaults to the theme's
    /// <c>Fg</c>.
    /// </summary>
    public Brush GlyphBrush { set => _play.Glyph.Foreground = _pause.Glyph.Foreground = value; }

    /// <summary>
    /// Colour of the unplayed circle behind the progress arc. Defaults
    /// to the theme's <c>Fg</c> at low opacity so the track reads faint
    /// regardless of theme.
    /// </summary>
    public Brush? TrackBrush { set { _ring.Track = value; _ring.InvalidateVisual(); } }

    /// <summary>
    /// Colour of the played portion of the progress arc. The ring
    /// draws the portion up to <see cref="SetProgress"/> using this
    /// brush; the unplayed rest uses <see cref="TrackBrush"/>. Defaults
    /// to the theme's <c>Accent</c>.
    /// </summary>
    public Brush? ProgressBrush { set { _ring.Fill = value; _ring.InvalidateVisual(); } }

    /// <summary>
    /// Whether the round play/pause pad in the middle of the disc is shown.
    /// </summary>
    public bool ShowCenterButton
    {
        // Reports shown only when Visible. AppleArtworkMode also collapses the pad, and setting
        // true here brings it back.
        get => _center.Visibility == Visibility.Visible;
        set => _center.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Progress ring --------------------------------------------------

    /// <summary>
    /// The arc that hugs the outside of the record, showing how far
    /// through the track playback is.
    /// </summary>
    private sealed class Ring : FrameworkElement
    {
        /// <summary>
        /// Registered with AffectsRender so every animated step of Value triggers OnRender. Track
        /// and Fill are plain properties, which is why the outer setters call InvalidateVisual
        /// themselves.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value), typeof(double), typeof(Ring),
                new FrameworkPropertyMetadata(0d,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public Brush? Track { get; set; }
        public Brush? Fill { get; set; }

        /// <summary>
        /// Starts at -1 so the first MoveTo always passes the change check, because any clamped
        /// value differs from it by at least 1.
        /// </summary>
        private double _target = -1;

        public Ring()
        {
            Width = Height = Design;
            IsHitTestVisible = false;
        }

        public void MoveTo(double v)
        {
            // Changes under .0005 are ignored, so frequent progress updates with nearly the same
            // value do not restart the 250 ms animation each time.
            if (Math.Abs(v - _target) < .0005) return;
            _target = v;
            if (Motion.Reduced)
            {
                // The animation is removed before the value is set, since an attached one would
                // override the local value.
                BeginAnimation(ValueProperty, null);
                Value = v;
                return;
            }
            // The animation has only a To value, so it starts from wherever the ring currently is,
            // even mid-animation.
            BeginAnimation(ValueProperty, new DoubleAnimation(v, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicBezierEase(.645, .045, .355, 1),
            });
        }

        protected override void OnRender(DrawingContext dc)
        {
            var c = new Point(Design / 2, Design / 2);
            // With no Track brush, the theme's Fg is drawn at 10% opacity. An explicit Track brush
            // is drawn at full opacity, so any fading must be built into the brush.
            var track = Track ?? TryFindResource("Fg") as Brush ?? Brushes.White;

            dc.PushOpacity(Track is null ? .1 : 1);
            dc.DrawEllipse(null,
                new Pen(track, RingThickness), c, RingRadius, RingRadius);
            dc.Pop();

            // Values at or below .001 leave only the track. Values from .999 up draw a whole
            // circle, because an arc whose end equals its start would draw nothing.
            var v = Math.Clamp(Value, 0, 1);
            if (v <= .001) return;

            var fill = new Pen(Fill ?? TryFindResource("Accent") as Brush ?? Brushes.White, RingThickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };

            if (v >= .999)
            {
                dc.DrawEllipse(null, fill, c, RingRadius, RingRadius);
                return;
            }

            // The end point is found by turning a clockwise from the top. For v = .25, a = π/2, so
            // the end lands at (92.16, 48) on the ring's right side. The large-arc flag is set
            // once more than half is played, so v = .75 sweeps the long way round.
            var a = v * Math.PI * 2;
            var start = new Point(c.X, c.Y - RingRadius);
            var end = new Point(
                c.X + RingRadius * Math.Sin(a),
                c.Y - RingRadius * Math.Cos(a));
            var g = new StreamGeometry();
            using (var s = g.Open())
            {
                s.BeginFigure(start, false, false);
                s.ArcTo(end, new Size(RingRadius, RingRadius), 0,
                    v > .5, SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            dc.DrawGeometry(null, fill, g);
        }
    }

    public MusicRecordView()
    {
        // The stage uses design units, and the Viewbox added at the end scales it uniformly.
        // Children are added back to front: ring under the disc, pad on top.
        var stage = new Grid { Width = Design, Height = Design };
        stage.Children.Add(_ring);

        // ---- The disc --------------------------------------------------

        _disc = new Border
        {
            Width = DiscDiameter, Height = DiscDiameter,
            CornerRadius = new CornerRadius(DiscRadius),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = _spin,
        };
        _disc.SetResourceReference(Border.BorderBrushProperty, "TileStroke");
        // The clip is in the disc's own coordinates and crops the square cover images to a circle.
        // It turns with the disc's render transform.
        _disc.Clip = new EllipseGeometry(
            new Point(DiscRadius, DiscRadius), DiscRadius, DiscRadius);

        // ---- Apple Note artwork ----------------------------------------

        _appleNotePlaceholder = new Viewbox
        {
            Width = 34, Height = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Child = new Canvas { Width = 24, Height = 24, Children =
            {
                new System.Windows.Shapes.Path
                {
                    // SetCover makes this placeholder visible only when no art is set and
                    // AppleArtworkMode is on.
                    Fill = new SolidColorBrush(Color.FromRgb(99, 99, 102)),
                    Data = Geometry.Parse("M19,3.2 L9.5,5.2 C8.9,5.3 8.5,5.8 8.5,6.4 L8.5,16.1 C7.8,15.7 7,15.5 6.1,15.7 C4.4,16 3.2,17.4 3.4,19 C3.6,20.5 5.1,21.5 6.9,21.2 C8.5,20.9 9.7,19.7 9.7,18.2 L9.7,10.2 L18.3,8.4 L18.3,14.1 C17.6,13.7 16.8,13.5 15.9,13.7 C14.2,14 13,15.4 13.2,17 C13.4,18.5 14.9,19.5 16.7,19.2 C18.3,18.9 19.5,17.7 19.5,16.2 L19.5,4.1 C19.5,3.5 19.5,3.1 19,3.2 Z"),
                }
            }},
        };
        // UniformToFill covers the whole disc and lets the overflow spill out, which the disc's
        // clip then trims.
        _coverBack = new Image { Stretch = Stretch.UniformToFill };
        _coverFront = new Image
        {
            Stretch = Stretch.UniformToFill,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = _coverFrontScale,
        };
        RenderOptions.SetBitmapScalingMode(_coverBack, BitmapScalingMode.HighQuality);
        RenderOptions.SetBitmapScalingMode(_coverFront, BitmapScalingMode.HighQuality);

        // The order sets the z-order: outgoing art at the back, incoming art above it, placeholder
        // on top.
        _disc.Child = new Grid { Children = { _coverBack, _coverFront, _appleNotePlaceholder } };
        stage.Children.Add(_disc);

        // ---- Play / pause, both present -------------------------------

        _play = Glyph("\uE768", -.125);
        _pause = Glyph("\uE769", .125);

        _center = new Border
        {
            Width = CenterDiameter, Height = CenterDiameter,
            CornerRadius = new CornerRadius(CenterRadius),
            Child = new Grid { Children = { _play.Glyph, _pause.Glyph } },
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect
            {
                BlurRadius = 6, ShadowDepth = 1.5, Direction = 270, Opacity = .35,
            },
        };
        _center.SetResourceReference(Border.BackgroundProperty, "IslandBg");

        // Marking the event handled keeps the click from reaching the controls around the record.
        // The view does not change its own state here, so whoever handles Toggled must call
        // SetPlaying.
        _center.MouseLeftButtonUp += (_, e) => { e.Handled = true; Toggled?.Invoke(); };
        stage.Children.Add(_center);

        Children.Add(new Viewbox { Child = stage, Stretch = Stretch.Uniform });
        AutomationProperties.SetName(this, Services.Loc.T("Пауза или воспроизведение"));

        // Puts the glyphs in the stopped pose, without animation, to match _playing starting
        // false.
        Show(_pause, false, instant: true);
        Show(_play, true, instant: true);
        // At this point _currentArt and the disc background are both null, so SetCover's skip
        // check passes and builds the accent gradient.
        SetCover(null);

        // Showing or hiding the control starts or stops the loop, since Spin runs it only while
        // visible.
        IsVisibleChanged += (_, _) => Spin();
    }

    /// <summary>
    /// Builds one glyph that scales and then rotates around its centre. fromTurn is in whole turns,
    /// so ±.125 becomes ±45 degrees.
    /// </summary>
    private (TextBlock Glyph, ScaleTransform Scale, RotateTransform Rotate) Glyph(
        string text, double fromTurn)
    {
        var scale = new ScaleTransform(1, 1);
        var rotate = new RotateTransform(fromTurn * 360);
        var g = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = new TransformGroup { Children = { scale, rotate } },
        };
        // The resource reference keeps the glyph colour following the theme until GlyphBrush
        // assigns a brush.
        g.SetResourceReference(TextBlock.ForegroundProperty, "Fg");
        return (g, scale, rotate);
    }

    // ---- Cover -----------------------------------------------------------

    public void SetCover(ImageSource? art)
    {
        // Skip the rebuild when nothing that feeds the background
        // actually moved.
        if (ReferenceEquals(art, _currentArt)
            && (art is not null
                || _disc.Background is not null))
            return;

        // The old art is captured before the field changes, because the crossfade needs the
        // outgoing image.
        var oldArt = _currentArt;
        _currentArt = art;

        if (art is not null)
        {
            _appleNotePlaceholder.Visibility = Visibility.Collapsed;
            _disc.Background = new SolidColorBrush(
                Color.FromRgb(28, 28, 32));

            // Crossfade from the previous art to the new one with a
            // subtle ~7% zoom-out on the incoming image. Skipped when
            // Reduce motion is on or when nothing's on screen.
            if (oldArt is not null && IsVisible && !Motion.Reduced)
            {
                // The back image shows the old art at full opacity, so the new one fades in over a
                // picture rather than the dark background. It keeps that source afterwards, hidden
                // under the opaque front image.
                _coverBack.Source = oldArt;
                _coverBack.Opacity = 1;

                _coverFront.Source = art;
                var fadeDur = TimeSpan.FromMilliseconds(480);
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                _coverFront.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, fadeDur) { EasingFunction = ease });
                _coverFrontScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1.07, 1, fadeDur) { EasingFunction = ease });
                _coverFrontScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1.07, 1, fadeDur) { EasingFunction = ease });
            }
            else
            {
                // Every animation is removed before values are set, since an attached animation
                // would mask the local opacity and scale written here.
                _coverBack.Source = null;
                _coverFront.BeginAnimation(UIElement.OpacityProperty, null);
                _coverFront.Opacity = 1;
                _coverFrontScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                _coverFrontScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                _coverFrontScale.ScaleX = _coverFrontScale.ScaleY = 1;
                _coverFront.Source = art;
            }
        }
        else
        {
            // With no art, the front fade is stopped and both images are emptied, so the
            // background alone carries the look.
            _coverBack.Source = null;
            _coverFront.BeginAnimation(UIElement.OpacityProperty, null);
            _coverFront.Source = null;
            if (_appleArtworkMode)
            {
                _appleNotePlaceholder.Visibility = Visibility.Visible;
                _disc.Background = new LinearGradientBrush(
                    Color.FromRgb(40, 40, 45), Color.FromRgb(26, 26, 30), 45);
            }
            else
            {
                _appleNotePlaceholder.Visibility = Visibility.Collapsed;
                // Falls back to a fixed colour when Accent is missing or is not a SolidColorBrush.
                // Alphas 102 and 26 give roughly 40% and 10% of that colour across a 45-degree
                // gradient.
                var accent = TryFindResource("Accent") as SolidColorBrush;
                var c = accent?.Color ?? Color.FromRgb(48, 209, 88);
                _disc.Background = new LinearGradientBrush(
                    Color.FromArgb(102, c.R, c.G, c.B),
                    Color.FromArgb(26, c.R, c.G, c.B), 45);
            }
        }
    }

    // ---- Progress and playing --------------------------------------------

    /// <summary>
    /// Fraction of the current track played, driving the ring from
    /// the top clockwise.
    /// </summary>
    public void SetProgress(double progress)
        => _ring.MoveTo(Math.Clamp(progress, 0, 1));

    public void SetPlaying(bool playing)
    {
        // A call with the current state returns at once, so callers may repeat it on every update.
        if (playing == _playing) return;
        _playing = playing;

        (TextBlock Glyph, ScaleTransform Scale, RotateTransform Rotate) comes, goes;
        // When playback starts, the play glyph leaves and pause arrives; when it stops, the
        // reverse.
        if (playing) { goes = _play; comes = _pause; }
        else         { goes = _pause; comes = _play; }

        if (Motion.Reduced)
        {
            Show(goes, false, instant: true);
            Show(comes, true, instant: true);
        }
        else
        {
            Show(goes, false, instant: false, then: () =>
            {
                // The incoming glyph appears only after the outgoing fade completes, and only if
                // no later call flipped the state within those 250 ms. Otherwise a late callback
                // would bring in the wrong glyph.
                if (_playing == playing) Show(comes, true, instant: false);
            });
        }

        // Spin then starts or stops the looping rotation to match the new state.
        Spin();
    }

    /// <summary>
    /// Moves one glyph to its shown or hidden pose. Shown is rotation 0, opacity 1 and scale 1.
    /// Hidden is opacity 0, scale .6 and a 45-degree turn. An animated entry first snaps to the
    /// opposite angle, so play enters from -45 and leaves to 45, while pause enters from 45 and
    /// leaves to -45.
    /// </summary>
    private static void Show(
        (TextBlock Glyph, ScaleTransform Scale, RotateTransform Rotate) g,
        bool shown, bool instant, Action? then = null)
    {
        var from = g.Glyph.Text == "\uE768" ? 45.0 : -45;
        if (shown && !instant)
            g.Rotate.Angle = g.Glyph.Text == "\uE768" ? -45 : 45;
        var to = shown ? 0 : from;
        // In both branches below, op is written to the scale and sc to the opacity.
        var op = shown ? 1.0 : .6;
        var sc = shown ? 1.0 : 0.0;

        if (instant)
        {
            g.Glyph.BeginAnimation(UIElement.OpacityProperty, null);
            g.Glyph.Opacity = sc;
            g.Rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            g.Rotate.Angle = to;
            g.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            g.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            g.Scale.ScaleX = g.Scale.ScaleY = op;
            // The instant path runs the continuation immediately, so callers get it on either
            // path.
            then?.Invoke();
            return;
        }

        // Each animation has only a To value, so an interrupted swap continues from wherever it
        // left the glyph.
        DoubleAnimation A(double value)
            => new(value, Swap)
            {
                EasingFunction = new SpringEase { DampingRatio = .9 }
            };

        var fade = A(sc);
        // Only the fade carries the continuation, so it runs when the opacity animation completes.
        if (then != null)
            fade.Completed += (_, _) => then();
        g.Glyph.BeginAnimation(UIElement.OpacityProperty, fade);
        g.Rotate.BeginAnimation(RotateTransform.AngleProperty, A(to));
        g.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, A(op));
        g.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, A(op));
    }

    // ---- Spin ------------------------------------------------------------

    private void Spin()
    {
        if (_appleArtworkMode)
            return;

        // The loop runs only while playing, visible and with Motion.Reduced false. Nothing happens
        // unless that answer changes, so repeated calls do not restart it.
        var should = _playing && IsVisible && !Motion.Reduced;
        if (should == _spinning) return;
        _spinning = should;

        // While the loop runs, Angle returns the animated value. Stopping therefore freezes the
        // record where it is, and starting continues from there within one turn.
        var from = _spin.Angle % 360;
        if (!should)
        {
            _spin.BeginAnimation(RotateTransform.AngleProperty, null);
            _spin.Angle = from;
            return;
        }
        // One turn every 10 seconds is 36 degrees per second, close to the 38 that StepSpin eases
        // toward.
        var anim = new DoubleAnimation(from, from + 360, TimeSpan.FromSeconds(10))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // Caps this loop at 60 frames per second.
        Timeline.SetDesiredFrameRate(anim, 60);
        _spin.BeginAnimation(RotateTransform.AngleProperty, anim);
    }
}

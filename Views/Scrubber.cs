using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// Seek / scrub control: a 36pt horizontal fill track with a label and a value readout.
/// </summary>
/// <remarks>
/// <para>
/// <b>Drawing.</b> Track is <c>Fg</c> at 0.12 opacity unless a <c>TrackBg</c> resource exists;
/// fill is <see cref="FillBrush"/> or <c>Fg</c> at 0.14; nine tick marks sit evenly across the
/// track at <c>Fg</c> 0.25 alpha; the thumb is a capsule at the fill edge.
/// </para>
/// <para>
/// <b>Dragging and hover.</b> Value follows the cursor while dragging. The thumb grows and
/// brightens while hovered or dragged; that size rides a spring. Value changes outside a drag
/// ease over 150 ms unless reduced motion is on.
/// </para>
/// <para>
/// <b>Keyboard.</b> Arrows step by <see cref="Step"/> (or <see cref="RangeBase.SmallChange"/>),
/// Home/End go to the extremes.
/// </para>
/// </remarks>
public sealed class Scrubber : RangeBase
{
    public string Label
    {
        get => _label;
        set { _label = value; InvalidateVisual(); }
    }

    public Func<double, string> Format
    {
        get => _format;
        set { _format = value; InvalidateVisual(); }
    }

    /// <summary>Value step for snapping and arrow keys. Zero means no snapping and arrow keys use <see cref="RangeBase.SmallChange"/>.</summary>
    public double Step { get; set; }

    /// <summary>
    /// The fill colour. Leave null for <c>Fg</c> at 0.14.
    /// </summary>
    public Brush? FillBrush { get; set; }

    private const double BarHeight = 36;
    private const double Radius = 10;
    private const double Ticks = 9;
    private const double EaseSeconds = 0.15;

    private const double SpringK = 631.65, SpringC = 45.24;
    private static readonly CubicBezierEase EaseOut = new(0.23, 1.00, 0.32, 1.00);

    private double _shown;     // the bar's visible value, eased
    private double _from, _easeTime = -1;
    private double _wake, _wakeV;      // thumb width latch: 0 = thin, 1 = awake
    private bool _dragging, _ticking;
    private TimeSpan _last;
    private string _label = "", _text = "";
    private Func<double, string> _format = v => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    static Scrubber()
    {
        FocusableProperty.OverrideMetadata(typeof(Scrubber),
            new FrameworkPropertyMetadata(true));
        MaximumProperty.OverrideMetadata(typeof(Scrubber),
            new FrameworkPropertyMetadata(100.0));
    }

    public Scrubber()
    {
        Height = BarHeight;
        Cursor = Cursors.Hand;
        FocusVisualStyle = null;
        // On load the bar jumps to the current value with the thumb thin, so no ease plays on
        // first show.
        Loaded += (_, _) => { _shown = Fraction(Value); _wake = 0; InvalidateVisual(); };
        MouseEnter += (_, _) => Start();
        MouseLeave += (_, _) => Start();
    }

    /// <summary>
    /// Returns 0 when the range is empty or inverted, avoiding a division by zero.
    /// </summary>
    private double Fraction(double v) =>
        Maximum > Minimum ? Math.Clamp((v - Minimum) / (Maximum - Minimum), 0, 1) : 0;

    private double Snap(double v)
    {
        // Snapping counts steps from Minimum, so a Minimum that is not a multiple of Step still
        // lands on the grid; the clamp keeps a rounded-up step within Maximum.
        if (Step > 0) v = Math.Round((v - Minimum) / Step) * Step + Minimum;
        return Math.Clamp(v, Minimum, Maximum);
    }

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        // Before load there is nothing to animate; drags and reduced motion jump straight
        // to the new value; otherwise ease from what is on screen.
        if (!IsLoaded) { _shown = Fraction(newValue); return; }
        if (_dragging || Motion.Reduced) { _shown = Fraction(newValue); _easeTime = -1; InvalidateVisual(); return; }
        // Easing starts from the value currently on screen, so a change mid-ease continues
        // smoothly rather than restarting from the old target.
        _from = _shown; _easeTime = 0; Start();
    }

    private bool Awake => _dragging || IsMouseOver;

    // --- pointer ---

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        e.Handled = true;
        Focus();
        _dragging = true;
        CaptureMouse();
        ValueFrom(e.GetPosition(this).X);
        Start();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging) ValueFrom(e.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        e.Handled = true;
        ReleaseMouseCapture();
    }

    /// <summary>
    /// Clearing the drag here rather than on button-up also covers capture lost to another window
    /// or control.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        _dragging = false;
        Start();   // the thumb falls back to thin unless the pointer is still over it
        base.OnLostMouseCapture(e);
    }

    private void ValueFrom(double x)
    {
        double w = ActualWidth;
        // Before layout the width is zero and a position cannot map to a value.
        if (w <= 0) return;
        // x is clamped to the control's width, so a captured drag past either edge pins to Minimum
        // or Maximum.
        Value = Snap(Minimum + Math.Clamp(x / w, 0, 1) * (Maximum - Minimum));
    }

    // --- keyboard ---

    protected override void OnKeyDown(KeyEventArgs e)
    {
        double step = Step > 0 ? Step : SmallChange;
        double? v = e.Key switch
        {
            Key.Right or Key.Up => Value + step,
            Key.Left or Key.Down => Value - step,
            Key.Home => Minimum,
            Key.End => Maximum,
            _ => null,
        };
        // Unhandled keys pass to the base so focus navigation keeps working.
        if (v is not { } target) { base.OnKeyDown(e); return; }
        e.Handled = true;
        Value = Snap(target);
    }

    // --- per-frame ---

    private void Start()
    {
        if (Motion.Reduced)
        {
            // With reduced motion the thumb snaps to its final size and no frame loop runs.
            _wake = Awake ? 1 : 0; _wakeV = 0; InvalidateVisual(); return;
        }
        // Guards against attaching OnFrame twice, which would advance every animation twice per
        // frame.
        if (_ticking) return;
        // Zero marks the first frame so OnFrame uses a default dt instead of the time since an
        // earlier run.
        _ticking = true; _last = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same frame time; those calls are skipped so dt
        // is never zero.
        if (now == _last) return;
        // The first frame after Start has no previous time, so it assumes one 60 Hz frame; later
        // gaps are capped at 1/30 s so a stall cannot make the spring or ease jump.
        double dt = _last == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _last).TotalSeconds, 1.0 / 30);
        _last = now;
        bool busy = false;

        if (_easeTime >= 0)
        {
            _easeTime += dt;
            double p = Math.Clamp(_easeTime / EaseSeconds, 0, 1);
            // The target is read each frame, so the ease follows Value even if it moves again
            // during the 150 ms.
            _shown = _from + (Fraction(Value) - _from) * EaseOut.Ease(p);
            if (p >= 1) _easeTime = -1; else busy = true;
        }

        // The thumb's size rides a spring toward 0 (resting) or 1 (awake).
        double target = Awake ? 1 : 0;
        // Four sub-steps per frame keep the stiff spring stable; with dt = 1/60 each sub-step is
        // about 4 ms.
        for (int i = 0; i < 4; i++)
        {
            _wakeV += (-SpringK * (_wake - target) - SpringC * _wakeV) * dt / 4;
            _wake += _wakeV * dt / 4;
        }
        // Settling snaps to the target and lets the loop stop; without the thresholds the spring
        // would tick forever on tiny residues.
        if (Math.Abs(_wake - target) < 0.002 && Math.Abs(_wakeV) < 0.02)
        {
            _wake = target; _wakeV = 0;
        }
        else busy = true;

        InvalidateVisual();
        // The Rendering handler is removed only when neither the ease nor the spring has work
        // left, so Start can re-attach it later.
        if (!busy) { _ticking = false; CompositionTarget.Rendering -= OnFrame; }
    }

    // --- render ---

    private static Color Alpha(Brush b, double a)
    {
        Color c = (b as SolidColorBrush)?.Color ?? Colors.White;
        // Scales the brush's own alpha; non-solid brushes fall back to white.
        return Color.FromArgb((byte)Math.Clamp(c.A * a, 0, 255), c.R, c.G, c.B);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0) return;
        Brush fg = TryFindResource("Fg") as Brush ?? Brushes.White;

        var track = new Rect(0, 0, w, h);
        dc.PushClip(new RectangleGeometry(track, Radius, Radius));

        dc.DrawRectangle(
            TryFindResource("TrackBg") as Brush ?? new SolidColorBrush(Alpha(fg, 0.12)),
            null, track);

        double fillX = w * Math.Clamp(_shown, 0, 1);
        if (fillX > 0)
        {
            dc.DrawRoundedRectangle(
                FillBrush ?? new SolidColorBrush(Alpha(fg, 0.14)),
                null,
                new Rect(0, 0, fillX, h),
                Radius, Radius);
        }

        // Tick marks: nine at even intervals across the track.
        var tick = new SolidColorBrush(Alpha(fg, 0.25));
        for (int i = 1; i <= Ticks; i++)
        {
            // Snap to whole pixels, then centre the 1-pt mark on that pixel.
            double x = Math.Round(w * i / (Ticks + 1)) - 0.5;
            dc.DrawRoundedRectangle(tick, null, new Rect(x, h / 2 - 3, 1, 6), 0.5, 0.5);
        }

        // Thumb: a capsule at the fill edge. Its size and opacity follow the spring-driven
        // wake value, from resting (0) to awake (1).
        double g = Math.Clamp(_wake, -0.1, 1.1);
        // At rest the thumb is 70% size (2.8 by 15.4), awake it is full size (4 by 22).
        double thumbW = 4 * (0.7 + 0.3 * g), thumbH = 22 * (0.7 + 0.3 * g);
        // Keeps the thumb 6 from each edge so the rounded clip does not cut it; Max guards widths
        // under 12.
        double cx = Math.Clamp(fillX, 6, Math.Max(6, w - 6));
        dc.DrawRoundedRectangle(
            new SolidColorBrush(Alpha(fg, 0.9 * Math.Clamp(0.15 + 0.65 * g, 0, 1))),
            null,
            new Rect(cx - thumbW / 2, h / 2 - thumbH / 2, thumbW, thumbH),
            thumbW / 2, thumbW / 2);

        dc.Pop();

        // Labels, over the track, inset by the corners so the radius never eats a digit.
        double px = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var type = new Typeface(FontFamily, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
        var time = new FormattedText(Format(Value), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, type, 13, fg, px);
        var name = new FormattedText(Label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, type, 13, fg, px)
        {
            MaxTextWidth = Math.Max(1, w - Radius * 2 - time.Width - 14),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        dc.DrawText(name, new Point(Radius + 2, (h - name.Height) / 2));
        dc.DrawText(time, new Point(w - Radius - time.Width, (h - time.Height) / 2));
    }

    // --- tests ---

    internal (double shown, double wake, bool dragging, bool ticking) TestState =>
        (_shown, _wake, _dragging, _ticking);
    internal void TestPress(double x) { _dragging = true; ValueFrom(x); Start(); }
    internal void TestDrag(double x) => ValueFrom(x);
    internal void TestRelease() { _dragging = false; Start(); }
}

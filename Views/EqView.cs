/*
 * Draws and edits one gain per equalizer band: a column and thumb per band, guide lines, frequency
 * labels and a curve sampled from EqualizerApo.ResponseAt. Gains live only in _gains; SetGains
 * loads them from outside without raising Changed, while mouse and wheel edits go through Set,
 * which clamps, skips unchanged values and raises Changed with a copy. Y and Db convert between
 * decibels and vertical position, and BandAt maps a horizontal position to a column. Dragging
 * captures the mouse so the grabbed band keeps following vertical movement until release or loss
 * of capture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>The band editor: thumb columns, a bar per band from the 0 dB
/// line, hairline guides, and the combined response curve.</summary>
public sealed class EqView : FrameworkElement
{
    /// <summary>
    /// One gain per entry of EqualizerApo.Bands, in decibels; index i always refers to Bands[i].
    /// </summary>
    readonly double[] _gains = new double[EqualizerApo.Bands.Length];
    /// <summary>
    /// Index of the band being dragged or hovered; −1 means none.
    /// </summary>
    int _drag = -1;
    int _hover = -1;
    Color _accent = Colors.White;

    /// <summary>True while the equalizer is bypassed; everything draws dimmed.</summary>
    public bool Bypassed
    {
        get => _bypassed;
        set
        {
            _bypassed = value;
            InvalidateVisual();
        }
    }
    bool _bypassed;

    /// <summary>Fires on every change made here (drag, click, wheel, double-click
    /// reset) with a copy of the gains.</summary>
    public event Action<double[]>? Changed;
    /// <summary>
    /// Checked before every click, double-click and wheel edit; when it returns false those are
    /// ignored, though hover highlighting still follows the mouse.
    /// </summary>
    public Func<bool> Interactive { get; set; } = () => true;

    public EqView()
    {
        Cursor = Cursors.Hand;
        Focusable = false;
    }

    /// <summary>
    /// Returns a copy so callers can't alter the gains behind the view's back.
    /// </summary>
    public double[] Gains => (double[])_gains.Clone();

    public void SetGains(IReadOnlyList<double> g)
    {
        for (var i = 0; i < _gains.Length; i++)
            _gains[i] = i < g.Count ? Math.Clamp(g[i], -EqualizerApo.MaxGain, EqualizerApo.MaxGain) : 0;
        InvalidateVisual();
    }

    public void SetAccent(Color c)
    {
        _accent = c;
        InvalidateVisual();
    }

    // Column width, value area on top, label area below — in DIPs.
    double ColW => ActualWidth / _gains.Length;
    /// <summary>
    /// Leaves room above the columns for the value label drawn at y = 0.
    /// </summary>
    double Top => 18;
    double Bottom => ActualHeight - LabelH - 4;
    const double LabelH = 16, ValueH = 14;

    /// <summary>
    /// The vertical scale is a fixed ±12 dB: +12 maps to Top, −12 to Bottom and 0 to the midpoint.
    /// </summary>
    double Y(double db) => Top + (Bottom - Top) * (1 - (db + 12) / 24);

    double Db(double y)
    {
        // Inverse of Y, with the height floored at 1 to avoid dividing by zero; with Top 18 and
        // Bottom 118, y = 43 gives (1 − 0.25)·24 − 12 = 6 dB before clamping and rounding.
        var db = (1 - (y - Top) / Math.Max(1, Bottom - Top)) * 2 * 12 - 12;
        return Math.Round(Math.Clamp(db, -EqualizerApo.MaxGain, EqualizerApo.MaxGain) * 2) / 2; // 0.5dB steps
    }

    /// <summary>
    /// Truncating division picks the column, clamped so positions past either edge land on the
    /// first or last band; with 20-DIP columns, x = 45 gives band 2.
    /// </summary>
    int BandAt(double x) => Math.Clamp((int)(x / Math.Max(1, ColW)), 0, _gains.Length - 1);

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var cw = ColW;
        if (w <= 0 || Bottom <= Top) return;

        // A transparent fill makes the whole area hit-testable, so clicks between columns still
        // reach the mouse handlers.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));

        // When bypassed, every brush's alpha is scaled to 45% so the whole editor reads as dimmed.
        var full =
            new SolidColorBrush(Color.FromArgb((byte)(255 * (Bypassed ? .45 : 1)), _accent.R, _accent.G, _accent.B));
        var off = new SolidColorBrush(Color.FromArgb((byte)(48 * (Bypassed ? .45 : 1)), 255, 255, 255));
        var label = new SolidColorBrush(Color.FromArgb((byte)(160 * (Bypassed ? .45 : 1)), 255, 255, 255));
        // The 0dB guide is a DASHED line, the ±6 guides are SOLID — drawn in
        // that order, beneath the columns.
        var dashed = new Pen(
            new SolidColorBrush(Color.FromArgb((byte)(69 * (Bypassed ? .45 : 1)), 255, 255, 255)), 1)
        { DashStyle = new DashStyle(new[] { 2d, 3d }, 0) };
        dc.DrawLine(dashed, new Point(0, Y(0)), new Point(w, Y(0)));
        var faint = new Pen(new SolidColorBrush(Color.FromArgb((byte)(38 * (Bypassed ? .45 : 1)), 255, 255, 255)), 1);
        foreach (var db in new[] { -6.0, 6.0 })
            dc.DrawLine(faint, new Point(0, Y(db)), new Point(w, Y(db)));
        var px = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        for (var i = 0; i < _gains.Length; i++)
        {
            var cx = cw * (i + .5);
            dc.DrawRoundedRectangle(off, null, new Rect(cx - 2, Top, 4, Bottom - Top), 2, 2);
            var y0 = Y(0);
            var yv = Y(_gains[i]);
            // The bar runs from the 0 dB line to the gain, upward for boosts and downward for
            // cuts.
            dc.DrawRoundedRectangle(full, null, new Rect(cx - 2, Math.Min(yv, y0), 4, Math.Abs(yv - y0)), 2, 2);

            // White thumb with a dark edge and value label; frequency below.
            var d = i == _drag ? 8 : i == _hover ? 7 : 6;
            dc.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)), 1),
                new Point(cx, yv), d, d);

            // Frequencies of 1000 and up are shown in thousands with a k suffix.
            var ftf = new FormattedText(
                EqualizerApo.Bands[i] >= 1000
                    ? $"{EqualizerApo.Bands[i] / 1000}k"
                    : EqualizerApo.Bands[i].ToString(CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Variable Text"), 10,
                label, px);
            dc.DrawText(ftf, new Point(cx - ftf.Width / 2, ActualHeight - LabelH + 2));

            if (i == _drag || i == _hover)
            {
                var vtf = new FormattedText(
                    (_gains[i] > 0 ? "+" : "") + _gains[i].ToString("0.#", CultureInfo.CurrentCulture),
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI Variable Text"), FontStyles.Normal, FontWeights.SemiBold,
                        FontStretches.Normal), 10.5, Brushes.White, px);
                // Clamped so the value label never paints past the widget's edges.
                dc.DrawText(vtf, new Point(Math.Clamp(cx - vtf.Width / 2, 0, w - vtf.Width), 0));
            }
        }

        // The combined response curve in log-frequency, sampled at 80 steps.
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // The curve spans from the first column's centre to the last one's, with frequency
            // spaced logarithmically between the first and last band.
            var left = cw * .5;
            var right = w - cw * .5;
            var logMin = Math.Log(EqualizerApo.Bands[0]);
            var logMax = Math.Log(EqualizerApo.Bands[^1]);
            var span = Math.Log(1000.0);
            for (var s = 0; s <= 80; s++)
            {
                double k = s / 80.0;
                var f = Math.Exp(logMin + (logMax - logMin) * k);
                // The argument maps frequency onto a 0–1 log scale: 20 Hz gives 0, 20 kHz gives
                // log(1000)/log(1000) = 1.
                var db = EqualizerApo.ResponseAt(_gains, Math.Log(f / 20.0) / span);
                var pt = new Point(left + (right - left) * k, Y(db));
                if (s == 0) ctx.BeginFigure(pt, false, false);
                else ctx.LineTo(pt, true, false);
            }
        }

        // Freezing the geometry makes it immutable, letting WPF skip change tracking for it.
        geom.Freeze();
        dc.DrawGeometry(null,
            new Pen(new SolidColorBrush(Color.FromArgb((byte)(208 * (Bypassed ? .45 : 1)), _accent.R, _accent.G,
                _accent.B)), 2) { LineJoin = PenLineJoin.Round }, geom);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (!Interactive()) return;
        e.Handled = true;

        var p = e.GetPosition(this);
        var i = BandAt(p.X);
        // On a double-click the first click has already set a value; the second resets the band to
        // 0 dB without starting a drag.
        if (e.ClickCount == 2) { Set(i, 0); return; }
        _drag = i;
        // Capture keeps moves and the release coming here even when the pointer leaves the control
        // mid-drag.
        CaptureMouse();
        Set(i, Db(p.Y));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // While dragging, only vertical position matters: the band stays the one grabbed, however
        // far the pointer drifts sideways.
        if (_drag >= 0 && IsMouseCaptured) { Set(_drag, Db(p.Y)); return; }
        var h = BandAt(p.X);
        if (h != _hover) { _hover = h; InvalidateVisual(); }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_drag < 0) return;
        e.Handled = true;
        _drag = -1;
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Capture can be taken away without a button-up; clearing the drag here keeps the thumb
        // from staying enlarged.
        _drag = -1;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hover = -1;
        InvalidateVisual();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (!Interactive()) return;
        e.Handled = true;
        var i = BandAt(e.GetPosition(this).X);
        // Each wheel event moves the band by 0.5 dB in the wheel's direction, regardless of how
        // large Delta is.
        Set(i, _gains[i] + (e.Delta > 0 ? .5 : -.5));
    }

    void Set(int i, double db)
    {
        db = Math.Clamp(db, -EqualizerApo.MaxGain, EqualizerApo.MaxGain);
        // Repeated identical values, such as dragging within one 0.5 dB step, raise no Changed
        // event.
        if (_gains[i] == db) return;
        _gains[i] = db;
        InvalidateVisual();
        Changed?.Invoke(Gains);
    }
}

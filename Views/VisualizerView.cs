/*
 * Draws the most recently pushed array of band levels as bars, a radial ring or layered waves,
 * redrawing on every Push or Clear. Push copies the levels into a private buffer and invalidates
 * the element, and OnRender reads that buffer for whichever style Kind selects. Levels are used as
 * fractions of the element's height or of the ring's spare radius without clamping, so 1.0 reaches
 * the full extent. The element ignores hit testing, so it never takes mouse input.
 */
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>
/// Визуализатор звука для dynamic island: живые столбики по полосам FFT.
/// </summary>
public sealed class VisualizerView : FrameworkElement
{
    /// <summary>
    /// Bars and Ring have their own branches, and every other value draws the wave.
    /// </summary>
    public VizStyle Kind { get; set; }
    public Color Color { get; set; } = Colors.White;
    /// <summary>
    /// Only the Ring style reads this.
    /// </summary>
    public double InnerRadius { get; set; } = 60;

    /// <summary>
    /// Reallocated only when the band count changes, so repeated pushes of the same size reuse the
    /// buffer.
    /// </summary>
    private float[] _bands = Array.Empty<float>();

    public VisualizerView()
    {
        // Декоративный слой: не должен перехватывать клики/наведение под плеером.
        IsHitTestVisible = false;
    }

    /// <summary>
    /// The levels are copied, so the caller may reuse its array after the call.
    /// </summary>
    public void Push(float[] bands)
    {
        if (_bands.Length != bands.Length) _bands = new float[bands.Length];
        Array.Copy(bands, _bands, bands.Length);
        InvalidateVisual();
    }

    public void Clear()
    {
        // Keeps the band count and zeroes every level, so bars still draw at their 2 px minimum.
        Array.Clear(_bands);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn before the first Push or before layout gives the element a size.
        if (_bands.Length == 0 || w <= 0 || h <= 0) return;

        switch (Kind)
        {
            case VizStyle.Bars:
            {
                int n = _bands.Length;
                double slot = w / n;
                // Each bar takes 58 % of its slot, with a minimum of 1.5. Example: w 120 and 20
                // bands give slot 6 and bar 3.48.
                double barW = Math.Max(1.5, slot * 0.58);
                // столбики поднимаются от нижнего края
                var brush = new LinearGradientBrush(Color.FromArgb(240, Color.R, Color.G, Color.B),
                                                    Color.FromArgb(112, Color.R, Color.G, Color.B), 90);
                brush.Freeze();
                for (int i = 0; i < n; i++)
                {
                    // The 2 px minimum keeps silent bands visible. A corner radius of half the
                    // width makes each bar a pill rising from the bottom edge.
                    double bh = Math.Max(2.0, _bands[i] * h);
                    dc.DrawRoundedRectangle(brush, null,
                        new Rect(i * slot + (slot - barW) / 2, h - bh, barW, bh), barW / 2, barW / 2);
                }
            }
            break;

            case VizStyle.Ring:
            {
                int n = _bands.Length;
                var center = new Point(w / 2, h / 2);
                // At least 4 units remain for the spokes even when InnerRadius nearly fills the
                // element.
                double maxLen = Math.Max(4, Math.Min(w, h) / 2 - InnerRadius);
                var pen = new Pen(new SolidColorBrush(Color.FromArgb(208, Color.R, Color.G, Color.B)), 2.6)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                pen.Freeze();
                // Draws 2n spokes clockwise from the top, mirroring the bands so the ring is
                // symmetric. For n = 4, s = 0..7 maps to bands 0,1,2,3,3,2,1,0.
                for (int s = 0; s < n * 2; s++)
                {
                    int k = s < n ? s : (2 * n - 1 - s);
                    double a = -Math.PI / 2 + 2 * Math.PI * s / (n * 2);
                    double len = 2 + _bands[k] * maxLen;
                    var dir = new Vector(Math.Cos(a), Math.Sin(a));
                    dc.DrawLine(pen, center + dir * InnerRadius, center + dir * (InnerRadius + len));
                }
            }
            break;

            default: // Wave
            {
                // три слоя на разной прозрачности + сплайн — «стена волн»
                (double amp, byte alpha)[] layers = { (0.55, 64), (0.8, 96), (1.0, 168) };
                foreach (var (amp, alpha) in layers)
                {
                    var g = new StreamGeometry();
                    using (var ctx = g.Open())
                    {
                        ctx.BeginFigure(new Point(0, h), true, true);
                        // n + 2 points: the band centres plus endpoints at x = 0 and x = w that
                        // repeat the first and last levels. For n = 4 and w = 100, x is 0, 12.5,
                        // 37.5, 62.5, 87.5 and 100.
                        var pts = new Point[_bands.Length + 2];
                        pts[0] = new Point(0, h - _bands[0] * h * amp);
                        for (int i = 0; i < _bands.Length; i++)
                            pts[i + 1] = new Point((i + 0.5) / _bands.Length * w, h - _bands[i] * h * amp);
                        pts[^1] = new Point(w, h - _bands[^1] * h * amp);
                        // The closed figure starts at the bottom-left corner and rises to the
                        // first point.
                        ctx.LineTo(pts[0], true, false);
                        for (int i = 0; i < pts.Length - 1; i++)
                        {
                            // Catmull-Rom-to-Bezier conversion, with neighbours clamped at the
                            // ends, so the curve passes through every point smoothly.
                            var p0 = pts[Math.Max(0, i - 1)];
                            var p1 = pts[i];
                            var p2 = pts[i + 1];
                            var p3 = pts[Math.Min(pts.Length - 1, i + 2)];
                            var c1 = p1 + (p2 - p0) / 6.0;
                            var c2 = p2 - (p3 - p1) / 6.0;
                            ctx.BezierTo(c1, c2, p2, true, false);
                        }
                        // Dropping to the bottom-right corner lets the closed figure fill
                        // everything under the curve.
                        ctx.LineTo(new Point(w, h), true, false);
                    }
                    g.Freeze();
                    // The fill fades from the layer's alpha at the top to a quarter of it at the
                    // bottom.
                    var brush = new LinearGradientBrush(
                        Color.FromArgb(alpha, Color.R, Color.G, Color.B),
                        Color.FromArgb((byte)(alpha / 4), Color.R, Color.G, Color.B), 90);
                    brush.Freeze();
                    dc.DrawGeometry(brush, null, g);
                }
            }
            break;
        }
    }
}

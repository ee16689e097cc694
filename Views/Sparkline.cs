using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>
/// Biểu đồ xu hướng tài nguyên mini: vẽ mảng mẫu (cũ→mới, giá trị 0..max)
/// thành đường và vùng tô gradient, căn phải trên lưới cố định 60 điểm,
/// trên nền mờ bo góc.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    private double[] _values = System.Array.Empty<double>();
    private double _max = 100;
    private Color _color = Colors.White;

    public void Show(double[] values, double max, Color color)
    {
        _values = values;
        // A max of zero or less becomes 1, so the division in P never divides by zero.
        _max = max <= 0 ? 1 : max;
        _color = color;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        // Nền mờ bo góc 4px.
        dc.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
            null, new Rect(0, 0, w, h), 4, 4);
        // A line needs at least two points. With fewer, only the background is drawn.
        if (_values.Length < 2) return;

        var n = 60; // lưới cố định 60 điểm
        var step = w / (n - 1);          // bước điểm
        // The newest sample always lands at x = w. For example, w = 118 gives step 2, and 30
        // samples start at x0 = 60. With more than 60 samples, x0 goes negative and the oldest
        // points fall outside the clip.
        var x0 = w - step * (_values.Length - 1); // điểm mẫu đầu (căn phải)
        Point P(int k) => new(x0 + k * step,
            h - 1 - System.Math.Clamp(_values[k] / _max, 0, 1) * (h - 3));

        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var c = line.Open())
        {
            c.BeginFigure(P(0), false, false);
            for (var k = 1; k < _values.Length; k++) c.LineTo(P(k), true, true);
        }
        using (var c = area.Open())
        {
            // The area starts on the baseline under the first sample, follows the line, and ends
            // on the baseline at the right edge.
            c.BeginFigure(new Point(x0, h), true, true);
            for (var k = 0; k < _values.Length; k++) c.LineTo(P(k), true, false);
            c.LineTo(new Point(w, h), true, false);
        }
        line.Freeze();
        area.Freeze();

        // Cắt theo khung bo góc.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), 4, 4));
        dc.DrawGeometry(new LinearGradientBrush(
                Color.FromArgb(0x60, _color.R, _color.G, _color.B),
                Color.FromArgb(0x08, _color.R, _color.G, _color.B), 90), null, area);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(_color), 1.5)
        {
            LineJoin = PenLineJoin.Round
        }, line);
        dc.Pop(); // clip
    }
}

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>
/// Mặt sóng của chế độ nghe/nói: BA dải lấp hình sine (tần số, tốc độ pha,
/// độ lệch và tỉ lệ riêng) đối xứng quanh trục TÂM, thu nhỏ về hai đầu theo
/// sin²(πx), cộng một đường lõi mảnh. Biên độ được làm mượt mỗi frame
/// (CompositionTarget.Rendering): khi nghe theo Level (tối thiểu 0.24),
/// khi nói theo nhịp dao động tổng hợp. Bảng màu riêng cho nghe và nói.
/// </summary>
public sealed class SiriWaveView : FrameworkElement
{
    /// <summary>
    /// Points per edge. Each band uses 28 segments along the top edge and 28 back along the bottom
    /// edge.
    /// </summary>
    private const int Segments = 28;

    private readonly Stopwatch _clock = new();
    private double _lastSec;
    private double _phase;
    private double _smoothAmp;
    private bool _active;
    private bool _speaking;
    /// <summary>
    /// Only read while listening. The Level setter clamps it to 0..1.
    /// </summary>
    private double _level = 0.55;

    public SiriWaveView()
    {
        IsHitTestVisible = false;
        // Rendering is a static event that holds this view through OnFrame, so the handler is
        // detached on unload while animating, and attached again when the view is loaded again
        // (taken off first, so a view made active before its first load holds it once).
        Unloaded += (_, _) =>
        {
            if (_active) CompositionTarget.Rendering -= OnFrame;
        };
        Loaded += (_, _) =>
        {
            if (_active) { CompositionTarget.Rendering -= OnFrame; CompositionTarget.Rendering += OnFrame; }
        };
    }

    public bool Active
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            if (_active)
            {
                _clock.Restart();
                _lastSec = 0;
                CompositionTarget.Rendering += OnFrame;
                return;
            }
            CompositionTarget.Rendering -= OnFrame;
            // A zero amplitude makes OnRender draw nothing on the next pass, which clears the last
            // wave.
            _smoothAmp = 0;
            InvalidateVisual();
        }
    }

    public bool Speaking
    {
        get => _speaking;
        set => _speaking = value;
    }

    public double Level
    {
        get => _level;
        set => _level = Math.Clamp(value, 0, 1);
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // While hidden, the handler stays attached but does no work. _lastSec is not advanced, so
        // the first visible frame gets the capped 0.05 s step.
        if (!_active || Visibility != Visibility.Visible) return;

        var now = _clock.Elapsed.TotalSeconds;
        // Capping dt at 50 ms keeps phase and amplitude from jumping after a stall.
        var dt = Math.Clamp(now - _lastSec, 0, 0.05);
        _lastSec = now;
        _phase += dt * (_speaking ? 7.4 : 5.6);

        // The speaking target mixes two pulse rates and ranges 0.42..0.98. Listening never drops
        // below 0.24, so the wave stays visible in silence.
        var target = _speaking
            ? 0.42 + 0.34 * Math.Abs(Math.Sin(now * 5.2)) + 0.22 * Math.Abs(Math.Sin(now * 11.7 + 1.1))
            : Math.Max(0.24, _level);
        // At 60 fps this closes dt*14 ≈ 0.23 of the gap per frame. The factor stays below 1, so
        // the value never passes the target.
        _smoothAmp += (target - _smoothAmp) * Math.Min(1, dt * 14);
        InvalidateVisual();
    }

    /// <summary>
    /// sin²(πt) is 0 at t = 0 and t = 1 and peaks at 1 when t = 0.5, so every band pinches to the
    /// centre line at both ends.
    /// </summary>
    private static double Taper(double t)
    {
        var s = Math.Sin(Math.PI * t);
        return s * s;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w < 8 || h < 6 || _smoothAmp < 0.01) return;

        var mid = h * 0.5;
        // The peak offset is 0.46·h. Since Taper and Scale are at most 1 and targets at most 0.98,
        // the wave stays inside the element height.
        var amp = h * 0.46 * _smoothAmp;
        // fills[b] must line up with bands[b]. Both hold three entries in the same order.
        var fills = _speaking ? SpeakFills : ListenFills;
        (double Freq, double Speed, double Offset, double Scale)[] bands =
        [
            (2.2, 1, 0, 1),
            (3.1, -0.82, 1.85, 0.78),
            (1.7, 1.35, 3.6, 0.62),
        ];

        for (var b = 0; b < bands.Length; b++)
        {
            var (freq, speed, offset, scale) = bands[b];
            var band = new StreamGeometry();
            using (var ctx = band.Open())
            {
                // The figure is filled and closed. The last bottom point (t = 0) lies on mid
                // again, so closing adds no seam.
                ctx.BeginFigure(new Point(0, mid), true, true);
                // mép trên: trái → phải
                for (var i = 1; i <= Segments; i++)
                {
                    var t = i / (double)Segments;
                    var y = mid - Math.Sin(t * Math.PI * freq + _phase * speed + offset) * amp * scale * Taper(t);
                    ctx.LineTo(new Point(t * w, y), false, true);
                }
                // mép dưới: phải → trái, lệch pha nhẹ
                for (var i = Segments - 1; i >= 0; i--)
                {
                    var t = i / (double)Segments;
                    // The 0.55 phase shift and 0.88 height keep the lower edge from mirroring the
                    // upper one, which gives the band uneven thickness.
                    var y = mid + Math.Sin(t * Math.PI * freq + _phase * speed + offset + 0.55) * amp * scale * 0.88 * Taper(t);
                    ctx.LineTo(new Point(t * w, y), false, true);
                }
            }
            band.Freeze();
            dc.DrawGeometry(fills[b], null, band);
        }

        var core = new StreamGeometry();
        using (var ctx = core.Open())
        {
            ctx.BeginFigure(new Point(0, mid), false, false);
            for (var i = 1; i <= Segments; i++)
            {
                var t = i / (double)Segments;
                var y = mid - Math.Sin(t * Math.PI * 2.5 + _phase * 1.15) * amp * 0.45 * Taper(t);
                ctx.LineTo(new Point(t * w, y), true, true);
            }
        }
        core.Freeze();
        dc.DrawGeometry(null, _speaking ? SpeakCorePen : ListenCorePen, core);
    }

    private static LinearGradientBrush FreezeFill(Color a, Color b)
    {
        var fb = new LinearGradientBrush(a, b, 0.0); // góc 0° ⇒ trái → phải
        fb.Freeze();
        return fb;
    }

    private static Pen FreezePen(Color c, double thickness)
    {
        var sb = new SolidColorBrush(c);
        sb.Freeze();
        var pen = new Pen(sb, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        return pen;
    }

    // Bảng màu/nét đã Freeze, dùng chung cho mọi frame của OnRender.
    private static readonly Brush[] ListenFills =
    [
        // dải (2.2,1,0): LIGHTBLUE → BLUE
        FreezeFill(Color.FromArgb(0xB8, 0x38, 0xBD, 0xF8), Color.FromArgb(0x88, 0x3B, 0x82, 0xF6)),
        // dải (3.1,-0.82,1.85): INDIGO → VIOLET
        FreezeFill(Color.FromArgb(0xB0, 0x81, 0x8C, 0xF8), Color.FromArgb(0x85, 0xA8, 0x55, 0xF7)),
        // dải (1.7,1.35,3.6): CYAN → BLUE
        FreezeFill(Color.FromArgb(0x95, 0x22, 0xD3, 0xEE), Color.FromArgb(0x70, 0x60, 0xA5, 0xFA)),
    ];

    private static readonly Brush[] SpeakFills =
    [
        // (2.2,1,0): VIOLET → ROSE
        FreezeFill(Color.FromArgb(0xC4, 0xC0, 0x84, 0xFC), Color.FromArgb(0x90, 0xEC, 0x48, 0x99)),
        // (3.1,-0.82,1.85): LIGHTBLUE → VIOLET
        FreezeFill(Color.FromArgb(0xB5, 0x38, 0xBD, 0xF8), Color.FromArgb(0x85, 0x8B, 0x5C, 0xF6)),
        // (1.7,1.35,3.6): PINK → GREEN
        FreezeFill(Color.FromArgb(0x9A, 0xF4, 0x72, 0xB6), Color.FromArgb(0x78, 0x34, 0xD3, 0x99)),
    ];

    private static readonly Pen ListenCorePen = FreezePen(Color.FromArgb(0xE8, 0xE0, 0xF2, 0xFE), 1.25);
    private static readonly Pen SpeakCorePen = FreezePen(Color.FromArgb(0xEC, 0xFD, 0xF2, 0xF8), 1.3);
}

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>A lyric line with clock-driven word emphasis and a soft per-character sweep.</summary>
public sealed class KaraokeView : FrameworkElement
{
    private string _text = "";
    private FormattedText? _line, _old;
    private double _scale = 1, _oldScale = 1;
    public Color? Tint { get; set; }
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _changedAt = -10;
    private TimeSpan _start, _position, _length = TimeSpan.FromSeconds(3);
    private double _positionAt;
    private bool _playing;
    private bool _ticking;
    private double[] _weights = Array.Empty<double>();
    /// <summary>
    /// _prefix[i] is the drawn width of the first i characters, so it has Length + 1 entries and
    /// _prefix[0] is 0.
    /// </summary>
    private double[] _prefix = new double[1]; // width of weights[..i): measured once per line, interpolated per frame
    /// <summary>Reports "phase: activity" costs: the frame hook fires only while a line is animating and idles otherwise.</summary>
    public Action<string, long>? Spent { get; set; }

    public KaraokeView()
    {
        Height = 20;
        ClipToBounds = true;
        IsHitTestVisible = false;
        IsVisibleChanged += (_, _) => Hook();
    }

    /// <summary>The displayed line. Not a dependency property, by choice: binding would measure a full-width
    /// text at full size on every lyric change, only for this renderer to rebuild the line at a narrower
    /// size an instant later. SetLine builds it once, at the size it will be drawn.</summary>
    public string Text => _text;
    public double MaxLineWidth { get; set; } = 620;

    /// <summary>Starts a line timed, at most, to run until the next one starts. The pacing comes from the
    /// line's own weight; the crossfade from the time since the change.</summary>
    public void SetLine(string text, TimeSpan start, TimeSpan next)
    {
        // Repeating the same text leaves the timing and crossfade untouched, so per-tick calls do
        // not restart the line.
        if (text == _text) return;
        // The outgoing line is kept only for the crossfade in Draw.
        _old = _line;
        _oldScale = _scale;
        _text = text;
        _line = Format(text, out _scale);
        _weights = KaraokeTiming.Weights(text);
        _prefix = new double[text.Length + 1];
        for (int i = 1; i <= text.Length; i++)
            _prefix[i] = Format(text[..i], out _, _scale).WidthIncludingTrailingWhitespace;
        _changedAt = _clock.Elapsed.TotalSeconds;
        _start = start;
        // If next is not after start by more than 0.3 s, the line gets its natural pacing;
        // otherwise it may take up to 90% of the gap, but no more than Slowest.
        _length = TimeSpan.FromSeconds(KaraokeTiming.Duration(text, (next - start).TotalSeconds));
        InvalidateMeasure();
        InvalidateVisual();
        Hook();
    }

    public void Sync(TimeSpan position, bool playing)
    {
        _position = position;
        // Remember when the position was sampled, so Progress can extrapolate from the local clock
        // between syncs.
        _positionAt = _clock.Elapsed.TotalSeconds;
        _playing = playing;
        Hook();
    }

    /// <summary>A line is sized once, to whatever width it can have.
    /// SetLine formats the real line first and measures each prefix at that scale, so every
    /// weighted position indexes the drawn layout.
    /// When fixedScale is given the line is formatted at that size and never shrunk to fit: used for the
    /// prefix measurements, which have to match the real line.</summary>
    private FormattedText Format(string text, out double scale, double? fixedScale = null)
    {
        var typeface = new Typeface(TextElement.GetFontFamily(this),
            FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (fixedScale is double fs)
        {
            scale = fs;
            return new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                typeface, 13 * fs, Brushes.White, ppd);
        }
        var line = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, 13, Brushes.White, ppd);
        scale = 1;
        if (line.Width > MaxLineWidth)
        {
            // Shrinking stops at 80%; text still too wide is trimmed with an ellipsis instead.
            scale = Math.Max(0.8, MaxLineWidth / line.Width);
            line = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                typeface, 13 * scale, Brushes.White, ppd)
            {
                MaxTextWidth = MaxLineWidth, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis,
            };
        }
        return line;
    }

    protected override Size MeasureOverride(Size availableSize)
        => new(_line == null ? 0 : Math.Ceiling(Math.Min(_line.Width, MaxLineWidth)) + 2, 20);

    /// <summary>Settled: the crossfade is over, and the sweep has finished (or there is nothing to sweep).
    /// Until both, a frame hook drives the redraws — so a song at rest animates nothing.</summary>
    private bool Still => _clock.Elapsed.TotalSeconds - _changedAt > 0.8
        && (!_playing || Progress() >= 1);

    private void Hook()
    {
        // The hook runs only while visible and not settled; comparing with _ticking keeps exactly
        // one Rendering subscription.
        bool on = IsVisible && !Still;
        if (on == _ticking) return;
        _ticking = on;
        if (on) CompositionTarget.Rendering += OnFrame; else CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        long t = Stopwatch.GetTimestamp();
        Step();
        Spent?.Invoke("frame: karaoke", Stopwatch.GetTimestamp() - t);
    }

    private void Step()
    {
        InvalidateVisual();
        // Once settled, the hook removes itself from inside the frame callback.
        if (Still) Hook();
    }

    /// <summary>Fraction of the line's sweep elapsed, extrapolated from the last synced position while playing.</summary>
    private double Progress()
        => Math.Clamp((_position.TotalSeconds + (_playing ? _clock.Elapsed.TotalSeconds - _positionAt : 0)
            - _start.TotalSeconds) / Math.Max(0.3, _length.TotalSeconds), 0, 1);

    protected override void OnRender(DrawingContext dc)
    {
        long t = Stopwatch.GetTimestamp();
        Draw(dc);
        Spent?.Invoke("karaoke draw", Stopwatch.GetTimestamp() - t);
    }

    private void Draw(DrawingContext dc)
    {
        if (_line == null) return;
        double w = ActualWidth, h = ActualHeight;
        double c = _clock.Elapsed.TotalSeconds - _changedAt;
        var fg = (TryFindResource("Fg") as SolidColorBrush)?.Color ?? Colors.White;
        // The tint when one is set, otherwise the accent resource.
        var accent = Tint ?? (TryFindResource("Accent") as SolidColorBrush)?.Color ?? fg;

        // New line: the old one quietly leaves as the new one rises from underneath.
        if (_old != null && c < 0.22)
        {
            // Ease-out over 0.22 s: the old line fades from 55% alpha and rises 11 px.
            double p = c / 0.22, e = 1 - (1 - p) * (1 - p);
            _old.SetForegroundBrush(new SolidColorBrush(Color.FromArgb((byte)(fg.A * 0.55 * (1 - p)), fg.R, fg.G, fg.B)));
            dc.DrawText(_old, new Point((w - _old.Width) / 2, (h - _old.Height) / 2 - 11 * e));
        }

        // The sweep: the gradient walks across the weighted measure, so pauses open gaps, mapped
        // through each prefix's measured width.
        double progress = Progress();
        if (progress < 1 && _prefix.Length > 1 && _line.Width > 0)
        {
            double chars = KaraokeTiming.CharAt(_weights, progress);
            // Converts the weighted character position into pixels by interpolating between the
            // neighbouring prefix widths, then into a fraction of the line width.
            int a = Math.Clamp((int)chars, 0, _prefix.Length - 1);
            int b = Math.Min(a + 1, _prefix.Length - 1);
            progress = Math.Clamp((_prefix[a] + (_prefix[b] - _prefix[a]) * (chars - a)) / _line.Width, 0, 1);
        }
        var dim = Color.FromArgb((byte)(fg.A * 0.42), fg.R, fg.G, fg.B);
        double x = (w - _line.Width) / 2, y = (h - _line.Height) / 2;
        Brush brush;
        if (progress >= 1) brush = new SolidColorBrush(fg);
        else
        {
            var g = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(x, 0), EndPoint = new Point(x + Math.Max(1, _line.Width), 0) };
            g.GradientStops.Add(new GradientStop(fg, 0));
            // The soft edge is ±5% of the line width around the sweep point, with the accent blend
            // at its centre.
            g.GradientStops.Add(new GradientStop(fg, Math.Max(0, progress - 0.05)));
            g.GradientStops.Add(new GradientStop(Blend(fg, accent, 0.75), progress));   // leading edge wears the palette
            g.GradientStops.Add(new GradientStop(dim, Math.Min(1, progress + 0.05)));
            g.GradientStops.Add(new GradientStop(dim, 1));
            g.Freeze();
            brush = g;
        }
        _line.SetForegroundBrush(brush);

        // Entrance overshoot + tiny settle.
        double off = 13 * Math.Exp(-8.5 * c) * Math.Cos(13 * c);
        double settle = 1.0 - 0.07 * Math.Exp(-9 * c);
        double opacity = Math.Clamp(c / 0.16, 0, 1);
        dc.PushOpacity(opacity);
        dc.PushTransform(new ScaleTransform(settle, settle, w / 2, h / 2));
        dc.DrawText(_line, new Point(x, y + off));
        dc.Pop();
        dc.Pop();
    }

    private static Color Blend(Color a, Color b, double t)
        => Color.FromArgb(255,
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
}

using DynamicIsland.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;

namespace DynamicIsland.Views;

/// <summary>The lyrics panel.
///
/// Every line is present and the list slides inside one clip, with an opacity mask dimming the top and
/// bottom edges. On synced lyrics the current line is at full strength and grows a little, while the
/// rest stay dim. Unsynced text doesn't scroll line by line. It drifts as the song plays.</summary>
public sealed class LyricsView : Grid
{
    /// <summary>
    /// Dimmed is the opacity of every line that is not current, and Larger is the scale of the
    /// current one. Unsynced lines rest at 0.8 instead and never change.
    /// </summary>
    private const double Dimmed = 0.42, Larger = 1.07;

    private readonly StackPanel _panel = new();
    private readonly Canvas _canvas = new();
    private readonly TranslateTransform _shift = new();
    private readonly TextBlock _message = new()
    {
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(176, 255, 255, 255)),
        TextWrapping = TextWrapping.Wrap,
        TextAlignment    = TextAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
    };
    private Lyrics? _shown;
    /// <summary>
    /// int.MinValue means no line has been tracked yet, so the first Follow always differs from it
    /// and lights a line. Light ignores it because it is out of range.
    /// </summary>
    private int _index = int.MinValue;
    /// <summary>
    /// -1 means no drift fraction yet, so the first unsynced Follow always scrolls. Scroll treats
    /// it as 0.
    /// </summary>
    private double _fraction = -1;

    /// <summary>Asked when a line is pressed; a press only seeks while this returns true.</summary>
    public Func<bool> Clickable { get; set; } = () => true;

    public double LineSize    { get; init; }    = 14;

    public event Action<TimeSpan>? LineClicked;

    public LyricsView()
    {
        ClipToBounds = true;
        _panel.RenderTransform = _shift;
        _canvas.Children.Add(_panel);
        Children.Add(_canvas);
        Children.Add(_message);

        // Absolute mapping lets the stops be scaled by the height. The resize handler sets
        // EndPoint to the height so the stops cover the whole view: the top 16% fades in and the
        // bottom 18% fades out.
        var fade = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint  = new Point(0, 0),
            EndPoint    = new Point(0, 1),
            MappingMode = BrushMappingMode.Absolute,
        };
        fade.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Transparent, 0));
        fade.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Black, 0.16));
        fade.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Black, 0.82));
        fade.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Transparent, 1));
        OpacityMask = fade;

        SizeChanged += (_, _) =>
        {
            fade.EndPoint = new Point(0, ActualHeight);
            _panel.Width = ActualWidth;
            // A resize moves the 30% mark and changes how lines wrap, so the position is set again
            // without animation.
            Scroll(false);
        };
    }

    public void ShowMessage(string text)
    {
        // The view is cleared and the text set to null so that a later Show with the same Lyrics
        // object builds the lines again and is not skipped by the reference check.
        if (_shown is not null || _panel.Children.Count > 0) { _panel.Children.Clear(); _shown = null; }
        _message.Text       = text;
        _message.Visibility = Visibility.Visible;
    }

    /// <summary>Draws <paramref name="lyrics"/>. The same object again does nothing.</summary>
    public void Show(Lyrics lyrics)
    {
        if (ReferenceEquals(_shown, lyrics)) return;
        _shown = lyrics;
        _index = int.MinValue;
        _fraction = -1;
        _message.Visibility = Visibility.Collapsed;
        _panel.Children.Clear();
        // A running slide would otherwise keep writing Y after the reset to 0.
        _shift.BeginAnimation(TranslateTransform.YProperty, null);
        _shift.Y = 0;

        foreach (var line in lyrics.Lines)
        {
            var box = new TextBlock
            {
                Text = line.Text.Length > 0 ? line.Text : "♪",
                FontSize = LineSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 7),
                // The scale transform is set here so Light can animate it. The transparent background
                // makes the whole row clickable, not only the glyphs.
                Opacity    = lyrics.Synced ? Dimmed : 0.8, RenderTransformOrigin = new Point(0, 0.5),
                RenderTransform   = new ScaleTransform(1, 1), Background = System.Windows.Media.Brushes.Transparent,
            };
            // The time is copied into a local so each line's handler seeks to its own line.
            var at = line.Time;
            if (lyrics.Synced)
            {
                box.Cursor = System.Windows.Input.Cursors.Hand;
                box.MouseLeftButtonUp += (_, e) =>
                {
                    if (Clickable()) { e.Handled = true; LineClicked?.Invoke(at); }
                };
            }
            _panel.Children.Add(box);
        }
    }

    /// <summary>Time-synced lines are tracked against <paramref name="at"/>. Unsynced text drifts with
    /// <paramref name="at"/> as a fraction of <paramref name="duration"/>.</summary>
    public void Follow(TimeSpan at, TimeSpan duration)
    {
        var lyrics = _shown;
        if (lyrics is null || lyrics.Lines.Count == 0) return;

        if (lyrics.Synced)
        {
            // Looks 200 ms ahead so the highlight lands slightly before the line is sung.
            int index = LyricsService.LineAt(lyrics.Lines, at + TimeSpan.FromMilliseconds(200));
            // Returns early while the same line is current, so animations are not restarted on
            // every tick.
            if (index == _index) return;
            Light(_index, false);
            _index = index;
            Light(index, true);
            Scroll(animate: true);
            return;
        }

        // A zero or unknown duration pins the drift at the top. Example: 90 s into a 180 s song
        // gives 0.5.
        double fraction = duration > TimeSpan.Zero ? Math.Clamp(at / duration, 0, 1) : 0;
        // Changes under 0.2% are skipped to save layout passes. The first call always passes
        // because _fraction starts at -1.
        if (Math.Abs(fraction - _fraction) < 0.002) return;
        _fraction = fraction;
        Scroll(animate: false);
    }

    private void Light(int i, bool on)
    {
        // Accepts int.MinValue, -1, or an index from an older list, and does nothing for them.
        if (i < 0 || i >= _panel.Children.Count || _panel.Children[i] is not TextBlock box) return;
        var ms     = Motion.Reduced ? 1 : 280;
        var timing = TimeSpan.FromMilliseconds(ms);
        var ease   = new CubicEase { EasingMode = EasingMode.EaseOut };
        box.BeginAnimation(OpacityProperty,
            new DoubleAnimation(on ? 1 : Dimmed, timing) { EasingFunction = ease });
        var scale = (ScaleTransform)box.RenderTransform;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(on ? Larger : 1, timing) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(on ? Larger : 1, timing) { EasingFunction = ease });
    }

    /// <summary>Synced text is placed so the current line sits 30% of the way down the viewport.
    /// Unsynced text is moved by how far through the song we are, from end to end.</summary>
    private void Scroll(bool animate)
    {
        var lyrics = _shown;
        if (lyrics is null || ActualHeight <= 0 || _panel.Children.Count == 0) return;
        // Forces layout so the line positions and panel height read below are current, even right
        // after Show.
        _panel.UpdateLayout();

        double target;
        if (lyrics.Synced)
        {
            // Before the first line starts, the top of the list sits at the 30% mark.
            if (_index < 0) target = ActualHeight * 0.30;
            else
            {
                var current = (FrameworkElement)_panel.Children[_index];
                var point   = current.TranslatePoint(new Point(0, 0), _panel);
                target = ActualHeight * 0.30 - point.Y;
            }
        }
        else
        {
            // room is how far the list must move over the whole song so that its end stops at 70%
            // of the viewport. Example: a 600-high panel in a 200-high view gives 600 - 140 = 460.
            double room = Math.Max(0, _panel.ActualHeight - ActualHeight * 0.70);
            // 0.15 keeps the first line a little below the top edge.
            target = -room * Math.Max(0, _fraction) + ActualHeight * 0.15;
        }

        if (!animate || Motion.Reduced)
        {
            // Clears any running slide so it does not override the value set directly.
            _shift.BeginAnimation(TranslateTransform.YProperty, null);
            _shift.Y = target;
        }
        else
        {
            _shift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(target, TimeSpan.FromMilliseconds(520))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
        }
    }
}

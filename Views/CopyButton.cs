/*
 * Copies text from the Text callback to the clipboard on click, then plays a confirmation
 * animation. A two-line text stack scrolls from the label to the done label, the copy icon
 * shrinks, turns and fades, and a checkmark grows in. Three damped springs drive the roll, the
 * icon swap, and the text area's width. Done sets their targets and a return time. OnFrame is
 * attached to CompositionTarget.Rendering only while something moves; it steps the springs, sends
 * them back to 0 once the return time passes, and writes the results into transforms and
 * opacities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DynamicIsland.Views;

/// <summary>
/// Button that rolls its label up off and a checkmark up on.
/// </summary>
public sealed class CopyButton : Button
{
    readonly TextBlock _copyIcon;
    readonly TextBlock _okIcon;
    readonly ScaleTransform _copyScale = new(), _okScale = new();
    readonly RotateTransform _copyTurn = new();
    readonly TranslateTransform _rollMove = new();
    readonly TextBlock _word, _done;
    readonly Canvas _rollBox;
    /// <summary>
    /// Damped spring pulling X toward target T, with stiffness K and damping C. Under reduced
    /// motion C becomes 2√K, critical damping, so it settles without overshoot. For _roll that
    /// replaces 20 with about 32.2.
    /// </summary>
    sealed class Spring
    {
        public double X, V, T;
        public readonly double K, C;
        public Spring(double x, double k, double c) { X = T = x; K = k; C = Services.Motion.Reduced ? 2 * Math.Sqrt(k) : c; }
        public void Step(double dt)
        {
            // Velocity is updated before position, so position moves with the new velocity.
            double a = -K * (X - T) - C * V;
            V += a * dt;
            X += V * dt;
        }
        /// <summary>
        /// Velocity may be up to ten times the position tolerance and still count as settled.
        /// </summary>
        public bool Still(double eps) => Math.Abs(X - T) < eps && Math.Abs(V) < eps * 10;
    }
    /// <summary>
    /// Roll and icon run from 0 to 1, while width runs in pixels; that is why OnFrame gives width a
    /// looser stillness threshold.
    /// </summary>
    readonly Spring _roll = new(0, 260, 20), _icon = new(0, 420, 18), _width = new(0, 300, 24);

    /// <summary>Supplies the text to copy on click.</summary>
    public Func<string>? Text { get; set; }

    public CopyButton() : this(null, null) { }

    public CopyButton(string? label, string? doneLabel = null)
    {
        var icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        _copyIcon = new TextBlock
        {
            Text = "\uE8C8", FontFamily = icons,
            FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = new TransformGroup { Children = { _copyScale, _copyTurn } }
        };
        _okIcon = new TextBlock
        {
            Text = "\uE73E", FontFamily = icons,
            FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = _okScale, Opacity = 0
        };
        var iconBox = new Grid { Width = 16, Height = 16, Children = { _copyIcon, _okIcon } };
        _word = new TextBlock { Text = label ?? "" };
        _done = new TextBlock { Text = doneLabel ?? Services.Loc.T("Скопировано") };
        var stack = new StackPanel();
        stack.RenderTransform = _rollMove;
        stack.Children.Add(_word);
        stack.Children.Add(_done);
        _rollBox = new Canvas { ClipToBounds = true, Margin = new Thickness(7, 0, 0, 0) };   // clip crops the rolling text
        _rollBox.Children.Add(stack);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(iconBox);
        // With a null label only the icon shows. The Label setter can add or remove the text area
        // later.
        if (label is not null) row.Children.Add(_rollBox);
        Content = row;
        Loaded += (_, _) => { Paint(); Fit(snap: true); };   // FontSize arrives after construction, and with it _rollBox.Height
        Click += (_, _) => OnCopyClick();
    }

    void OnCopyClick()
    {
        // With no callback or an empty string, nothing is copied and no animation plays.
        if (Text is null) return;
        string txt = Text();
        if (string.IsNullOrEmpty(txt)) return;
        try { Clipboard.SetText(txt); }                    // a clipboard failure must not take the clicking view down
        catch (Exception ex) { Services.Log.Write("copy button: " + ex.Message); return; }
        Done();
    }

    /// <summary>Public so a site that copies somewhere other than the clipboard
    /// gets the same roll-up without going through <see cref="Clipboard"/>.</summary>
    public void Done()
    {
        // _on is set before Fit so Fit measures the done label, and the width spring animates
        // toward it instead of snapping.
        _on = true;
        _roll.T = 1;
        _icon.T = 1;
        Fit(snap: false);
        _backAt = DateTime.UtcNow.AddSeconds(1.8);
        Start();
        Copied?.Invoke();
    }

    public event Action? Copied;

    /// <summary>Brush for the checkmark and the done label; green when unset.</summary>
    public Brush? DoneBrush { get; set; }

    void Paint()
    {
        // Paint runs only on Loaded, so DoneBrush must be set before the button loads to take
        // effect.
        var brush = DoneBrush ?? new SolidColorBrush(Color.FromRgb(0x34, 0xD1, 0x7A));
        _okIcon.Foreground = _done.Foreground = brush;
    }

    public string Label
    {
        get => _word.Text;
        set
        {
            _word.Text = value ?? "";
            // Relies on Content still being the row panel built in the constructor.
            var row = (StackPanel)Content;
            bool shown = row.Children.Contains(_rollBox);
            if (!string.IsNullOrEmpty(value) && !shown) row.Children.Add(_rollBox);
            if (string.IsNullOrEmpty(value) && shown) row.Children.Remove(_rollBox);
            // Before load, the Loaded handler does the sizing instead.
            if (IsLoaded) Fit(snap: true);
        }
    }

    double LineHeight => Math.Ceiling(FontSize * 1.34);      // 11 → 14.74 → 15

    double WordWidth(TextBlock t)
    {
        // Ceiling the measured width so the last glyph isn't clipped.
        var ft = new FormattedText(t.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Brushes.White,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return Math.Ceiling(ft.WidthIncludingTrailingWhitespace);
    }

    void Fit(bool snap)
    {
        _rollBox.Height = LineHeight;
        _word.Height = _done.Height = LineHeight;
        // Measures whichever line is currently meant to be visible.
        double w = WordWidth(_on ? _done : _word);
        _width.T = w;
        // Snapping jumps straight to the new width with zero velocity.
        if (snap) { _width.X = w; _width.V = 0; _rollBox.Width = w; }
    }

    internal (double roll, double icon, double width, bool ticking) TestState =>
        (_roll.X, _icon.X, _width.X, _ticking);

    bool _on, _ticking;
    TimeSpan _lastFrame;
    DateTime _backAt;

    void Start()
    {
        if (_ticking) return;
        _ticking = true;
        // A zero _lastFrame marks the first frame, which OnFrame steps as 1/60 s.
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        if (now == _lastFrame) return;                       // same frame replayed; don't double-step the springs
        // Gaps are capped at 1/30 s. For example, a 100 ms stall steps only about 33 ms, so the
        // springs don't leap.
        double dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60.0 : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30.0);
        _lastFrame = now;
        // At the return time, targets go back to 0 and the width re-fits to the label.
        if (_on && DateTime.UtcNow >= _backAt) { _on = false; _roll.T = 0; _icon.T = 0; Fit(snap: false); }
        for (int i = 0; i < 4; i++) { _roll.Step(dt / 4); _icon.Step(dt / 4); _width.Step(dt / 4); }   // stability over one Euler step
        _rollBox.Width = Math.Max(0, _width.X);
        // Roll 1 lifts the stack by exactly one line, showing the done label.
        _rollMove.Y = -LineHeight * _roll.X;
        // k allows spring overshoot between −0.2 and 1.2, and f limits scale and rotation to 0..1.
        // For example, at k = 0.5 the copy icon's opacity is 0.2, scale 0.75 and angle −20°, while
        // the checkmark's opacity is 0.4 and scale 0.7.
        double k = Math.Clamp(_icon.X, -0.2, 1.2), f = Math.Clamp(k, 0, 1);
        _copyIcon.Opacity = Math.Clamp(1 - k * 1.6, 0, 1);
        _copyScale.ScaleX = _copyScale.ScaleY = 1 - .5 * f;
        _copyTurn.Angle = -40 * f;
        _okIcon.Opacity = Math.Clamp(k * 1.6 - .4, 0, 1);
        _okScale.ScaleX = _okScale.ScaleY = Math.Max(0, .4 + .6 * k);
        // Ticking stops only after the return has started and every spring has settled; width uses
        // a 0.2 px tolerance.
        if (!_on && _roll.Still(.002) && _icon.Still(.002) && _width.Still(.2))
        { _ticking = false; CompositionTarget.Rendering -= OnFrame; }
    }
}

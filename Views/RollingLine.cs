using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// A one-line text that ROLLS to a new value (slot-machine style): the new line
/// slides in from below while the old one slides out the TOP. Two stacked
/// TextBlocks clipped to the box, one spring, and no storyboards — every frame
/// is a property set on the TranslateTransforms.
/// </summary>
public sealed class RollingLine : Grid
{
    readonly TextBlock _a = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _b = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TranslateTransform _curMove = new();
    readonly TranslateTransform _oldMove = new();
    TextBlock _cur, _old;
    /// <summary>
    /// _x runs 0→1 per roll; 1 means settled on the current line.
    /// </summary>
    double _x = 1, _v;
    bool _ticking;
    TimeSpan _lastFrame;

    public RollingLine()
    {
        ClipToBounds = true;
        _cur = _a;
        _old = _b;
        _a.RenderTransform = _curMove;
        _b.RenderTransform = _oldMove;
        // Only the current line is visible at rest; the other stays hidden until a flip.
        _b.Opacity = 0; // start settled on the first line
        // _a is added last so it sits above _b at the start.
        Children.Add(_b);
        Children.Add(_a);
    }

    /// <summary>The displayed text. Setting a NEW value rolls to it; setting the
    /// same value again (re-binds) is free.</summary>
    public string? Text
    {
        get => _cur.Text;
        set
        {
            if (value == _cur.Text) return;

            // Without a visible, loaded control there are no frames to animate, and reduced motion
            // wants an instant change, so the text is set in place.
            if (!IsLoaded || !IsVisible || Motion.Reduced)
            {
                _cur.Text = value;
                _old.Opacity = 0;
                _cur.Opacity = 1;
                _curMove.Y = 0;
                // The speed goes too, so frames still running from a roll leave the line at rest.
                _x = 1;
                _v = 0;
                return;
            }

            // Flip the two lines: the incoming one starts BELOW and rises; the
            // outgoing one exits TOP and stays there while the next flip uses
            // the other line.
            (_cur, _old) = (_old, _cur);
            _cur.Text = value;
            // Transforms are swapped along with the lines so _curMove always moves the incoming
            // line.
            _cur.RenderTransform = _curMove;
            _old.RenderTransform = _oldMove;
            // Restarting from 0 during a roll cuts it short and rolls again from the bottom.
            _x = 0;
            _v = 0;

            if (!_ticking)
            {
                _ticking = true;
                _lastFrame = TimeSpan.Zero;
                CompositionTarget.Rendering += OnFrame;
            }
        }
    }

    // Semi-implicit steps, capped at 30 fps, four sub-steps each:
    // K 360 / C 30, settling at x == 1.
    void OnFrame(object? sender, EventArgs e)
    {
        var t = ((RenderingEventArgs)e).RenderingTime;
        if (t == _lastFrame) return;

        var dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((t - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = t;

        for (var s = 0; s < 4; s++)
        {
            // Stiffness 360 and damping 30 is under critical (≈38), giving a slight overshoot.
            var a = -360 * (_x - 1) - 30 * _v;
            _v += a * dt / 4;
            _x += _v * dt / 4;
        }

        var c = Math.Clamp(_x, 0, 1);
        // The minimum travel of 16 keeps the roll visible before layout has given the line a
        // height.
        var travel = Math.Max(ActualHeight, 16);

        // The incoming line stays hidden until 35% of the roll, then fades in.
        _cur.Opacity = Math.Clamp((c - .35) / .65, 0, 1);
        _curMove.Y = (1 - _x) * travel;

        // The outgoing line is gone by about 56% of the roll (1/1.8).
        _old.Opacity = Math.Clamp(1 - c * 1.8, 0, 1);
        _oldMove.Y = -_x * travel;

        // Snapping to exact rest values removes the last tiny offset before frames stop.
        if (Math.Abs(_x - 1) < .002 && Math.Abs(_v) < .02)
        {
            _x = 1;
            _cur.Opacity = 1;
            _curMove.Y = 0;
            _old.Opacity = 0;
            _ticking = false;
            CompositionTarget.Rendering -= OnFrame;
        }
    }
}

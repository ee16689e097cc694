/*
 * A WPF panel that shows notification cards either as a collapsed pile or as an expanded list,
 * with a header bar that counts them and holds expand and clear buttons. Add, Forget, Clear and
 * Refresh change the newest-first _cards list, and every change ends in Relayout. Relayout turns
 * each card's place, scale, opacity and dimming into tweens, sizes the inner grid and starts a
 * per-frame loop. OnFrame advances those tweens on the shared _clock, runs the spring return and
 * the exit flight, and removes finished cards, while Apply writes the results into transforms and
 * opacity. Down, MoveDrag, Up and Release share the single _drag tuple to tell a click from a
 * sideways swipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// Стопка уведомлений виджета.
///
/// Свёрнутая стопка показывает верхнюю карточку, из-под неё на Peek
/// выглядывают до двух следующих, каждая чуть меньше. Навёл или нажал
/// «Показать все» — стопка разворачивается списком.
///
/// Карточку можно смахнуть в сторону: дальше порога или быстрым свайпом —
/// улетает с ускорением и гаснет, иначе возвращается на место пружиной.
/// </summary>
public sealed class NotificationStack : StackPanel
{
    /// На сколько выглядывает каждая следующая карточка в свёрнутом виде.
    private const double Peek = 10;
    /// Зазор в развёрнутом виде.
    private const double Gap = 8;
    /// <summary>
    /// HeightOf uses this height while a card has not been measured yet (ActualHeight is 0), as
    /// happens to a card just added.
    /// </summary>
    private const double FallbackHeight = 72;
    /// Сколько карточек видно за верхней в свёрнутом виде.
    private const int VisibleBehind = 2;
    /// От неё — улетит, меньше — вернётся, но сильный свайп перекроет.
    private const double DismissDistance = 100;
    /// <summary>
    /// Compared with the px/ms speed from Velocity: a release faster than this, moving in the same
    /// direction as the offset, dismisses the card even short of DismissDistance.
    /// </summary>
    private const double DismissVelocity = 0.11; // px/ms
    /// <summary>
    /// Pixels the pointer must travel on either axis before the gesture locks to a swipe or a
    /// vertical move; smaller jitter still ends as a click.
    /// </summary>
    private const double AxisLock = 6;

    // Пружинный возврат.
    private const double SpringK = 520;
    /// <summary>
    /// For unit mass, damping of 2·√k is critical damping, so the card returns without swinging
    /// past zero; √520 ≈ 22.8 gives about 45.6.
    /// </summary>
    private static readonly double SpringC = 2 * Math.Sqrt(SpringK);

    /// <summary>
    /// Flight speeds are in px/s, while Velocity yields px/ms, so Dismiss multiplies by 1000 before
    /// comparing.
    /// </summary>
    private const double FlightMin = 1400;  // px/s
    private const double FlightAccel = 4200; // px/s²

    /// <summary>
    /// Tween durations in seconds; FadeSeconds also scales the reduced-motion countdown in Apply,
    /// and ExitSeconds starts that countdown.
    /// </summary>
    private const double MoveSeconds = 0.3;
    private const double FadeSeconds = 0.2;
    private const double ExitSeconds = 0.2;

    /// <summary>
    /// Add drops the oldest live cards beyond this count, without raising Dismissed.
    /// </summary>
    public const int MaxCards = 12;

    /// <summary>
    /// Forget looks cards up with ==, which for a record compares member values rather than the
    /// instance.
    /// </summary>
    public sealed record Item(string? Glyph, Brush? Badge, string? Title, string? Body, DateTime At, Action? Open);

    /// <summary>
    /// Newest first; cards that are leaving stay here until Remove, so code that needs the visible
    /// order filters out Leaving.
    /// </summary>
    private readonly List<Card> _cards = new();
    /// <summary>
    /// Holds every card root in one cell; each card is placed only by its TranslateTransform, and
    /// Relayout sets this grid's Height to the pile or list height.
    /// </summary>
    private readonly Grid _list;
    private readonly TextBlock _title;
    private readonly Run _count;
    private readonly Button _toggle;
    private readonly Button _clearAll;

    /// <summary>
    /// _hovered and _pinned together decide Expanded; _ticking tells whether OnFrame is hooked;
    /// _lastFrame is the previous rendering time; _clock is the seconds count every tween is timed
    /// against.
    /// </summary>
    private bool _hovered;
    private bool _pinned;
    private bool _ticking;
    private TimeSpan _lastFrame;
    private double _clock;

    /// <summary>
    /// The one press in progress: the card, the press point in panel coordinates, the card's X at
    /// press time, the axis (' ' undecided, 'x' swipe, 'y' vertical) and recent (timestamp in ms,
    /// X) samples. Null when no press is active.
    /// </summary>
    private (Card Card, Point Origin, double Offset0, char Axis, List<(int Time, double X)> Samples)? _drag;
    /// <summary>
    /// Release sets it, Down clears it, and Up checks it before running a card's action.
    /// </summary>
    private bool _swallowClick;

    /// <summary>
    /// Resized fires when the list height changes; Dismissed fires for a card removed with report
    /// set; Cleared fires only from the clear-all button.
    /// </summary>
    public event Action? Resized;
    public event Action<Item>? Dismissed;
    public event Action? Cleared;

    public int Count => _cards.Count(c => !c.Leaving);
    /// <summary>
    /// Needs two or more live cards, so a single card never counts as expanded, even when hovered
    /// or pinned.
    /// </summary>
    public bool Expanded => (_hovered || _pinned) && Count > 1;

    /// Кривая Безье 0.23,1,0.32,1 — по ней идут все твины раскладки.
    private static readonly CubicBezierEase EaseOut = new(0.23, 1, 0.32, 1);

    /// <summary>
    /// Builds the header bar (title, count badge, toggle and clear buttons) above the card grid;
    /// the panel starts hidden until the first Add.
    /// </summary>
    public NotificationStack()
    {
        _list = new Grid { ClipToBounds = false };

        _title = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge text's run; Relayout writes the live count into it.
        _count = new Run();
        _toggle = new Button { Padding = new Thickness(9, 3, 9, 3), FontSize = 11, FontWeight = FontWeights.SemiBold, Focusable = false };
        _clearAll = new Button { Padding = new Thickness(9, 3, 9, 3), FontSize = 11, FontWeight = FontWeights.SemiBold, Focusable = false, Margin = new Thickness(6, 0, 0, 0) };
        _title.Text = Loc.T("УВЕДОМЛЕНИЯ");

        var head = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _title,
                new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 1.5, 6, 1.5),
                    Margin = new Thickness(7, 0, 0, 0),
                    Background = new SolidColorBrush(Color.FromArgb(0x22, 255, 255, 255)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF7)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Inlines = { _count },
                    },
                },
            }
        };

        // The "Pill" style is looked up as a dynamic resource, and the local brushes set next take
        // precedence over the style's setters.
        _toggle.SetResourceReference(StyleProperty, "Pill");
        _toggle.Background = new SolidColorBrush(Color.FromArgb(0x18, 255, 255, 255));
        _toggle.BorderBrush = new SolidColorBrush(Color.FromArgb(0x1E, 255, 255, 255));
        _toggle.Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD1, 0xD6));
        // If the stack is open, by hover or pin, this unpins it and also clears _hovered so it
        // folds even with the pointer still over it; if closed, it pins it open.
        _toggle.Click += (_, _) => { _pinned = !Expanded; if (!_pinned) _hovered = false; Relayout(); };
        _clearAll.SetResourceReference(StyleProperty, "Pill");
        _clearAll.Background = new SolidColorBrush(Color.FromArgb(0x18, 255, 255, 255));
        _clearAll.BorderBrush = new SolidColorBrush(Color.FromArgb(0x1E, 255, 255, 255));
        _clearAll.Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD1, 0xD6));
        _clearAll.Content = Loc.T("Очистить все");
        _clearAll.ToolTip = Loc.T("Очистить все уведомления");
        // Removes every card without raising Dismissed for each one, then raises Cleared once.
        _clearAll.Click += (_, _) => { Clear(); Cleared?.Invoke(); };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { _toggle, _clearAll } };
        var bar = new Grid { Height = 26, Margin = new Thickness(4, 0, 2, 7) };
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(head);
        Grid.SetColumn(actions, 1);
        bar.Children.Add(actions);

        Children.Add(bar);
        Children.Add(_list);
        Visibility = Visibility.Collapsed;

        // Hovering the panel expands it; the leave handler below folds it again.
        MouseEnter += (_, _) => { _hovered = true; Relayout(); };
        // While a card is swiped sideways, leaving the panel must not collapse the stack under the
        // pointer. A press or vertical move holds no capture, so it ends when the pointer leaves.
        MouseLeave += (_, _) => { if (_drag is { Axis: 'x' }) return; _drag = null; _hovered = false; Relayout(); };
        // The same goes for a release over another card or a close button: the pressed card's Up
        // has run by now if it could, and a press left over would make every card ignore presses.
        AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => { if (_drag is { Axis: not 'x' }) _drag = null; }), true);
    }

    // MARK: данные

    public void Add(Item item)
    {
        // The new card goes to index 0, so it becomes the top of the pile; its order among the
        // grid's children does not matter because Relayout sets ZIndex.
        var card = MakeCard(item);
        _cards.Insert(0, card);
        _list.Children.Add(card.Root);

        // Skips the newest MaxCards live cards and removes the rest: with 13 live cards, the
        // oldest goes. ToList is needed because Remove changes _cards.
        foreach (var c in _cards.Where(c => !c.Leaving).Skip(MaxCards).ToList())
            Remove(c, report: false);

        // Новая проявляется из полной прозрачности.
        card.O.Now = card.O.From = card.O.To = 0;
        Visibility = Visibility.Visible;
        // With opacity at zero and a Y tween that never started, Relayout treats the card as
        // fresh, so it snaps into place and only fades in.
        Relayout();
    }

    /// <summary>
    /// Recomputes relative times and background colours; when fold is set, it unpins, forgets hover
    /// and lays out with no animation.
    /// </summary>
    public void Refresh(bool fold)
    {
        if (fold) { _pinned = false; _hovered = false; }
        foreach (var card in _cards)
        {
            card.Time.Text = Ago(card.Item.At);
            Paint(card);
        }
        // Folding snaps straight to the collapsed pile; a plain refresh animates.
        Relayout(animate: !fold);
    }

    public void Forget(Item item)
    {
        // Does nothing when no card matches; a removal here raises no Dismissed.
        var card = _cards.FirstOrDefault(c => c.Item == item);
        if (card != null) Remove(card, report: false);
    }

    public void Clear()
    {
        // Copies the list first because Remove edits it, and removes leaving cards as well; each
        // Remove lays out again.
        foreach (var c in _cards.ToList()) Remove(c, report: false);
        // Still needed when there were no cards, so the header and height are updated anyway.
        Relayout();
    }

    /// <summary>
    /// Under one minute, including times in the future, gives "now". Under an hour gives whole
    /// minutes, truncated, so 59.9 minutes shows 59. Older times give the clock time, with day and
    /// month added when the date is not today.
    /// </summary>
    private static string Ago(DateTime at)
    {
        var t = DateTime.Now - at;
        if (t.TotalMinutes < 1) return Loc.T("сейчас");
        if (t.TotalMinutes < 60) return Loc.F("{0} мин", (int)t.TotalMinutes);
        return at.Date == DateTime.Today ? at.ToString("HH:mm") : at.ToString("dd.MM HH:mm");
    }

    // MARK: карточка

    private Card MakeCard(Item item)
    {
        // A null, empty or blank glyph is replaced by a default one.
        var glyph = string.IsNullOrWhiteSpace(item.Glyph) ? "\uEA8F" : item.Glyph;
        var icon = new TextBlock
        {
            Text = glyph,
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A first character in the Unicode Private Use Area (U+E000–U+F8FF) switches to the
        // "IconFont" resource; any other text keeps the default font.
        if (glyph.Length > 0 && glyph[0] >= '\uE000' && glyph[0] <= '\uF8FF')
            icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        var badge = new Border
        {
            Width = 34, Height = 34,
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The icon is white either way; only the badge fill depends on whether a brush was given.
        if (item.Badge != null) { badge.Background = item.Badge; icon.Foreground = Brushes.White; }
        else { badge.Background = new SolidColorBrush(Color.FromRgb(0x2C, 0x2C, 0x30)); icon.Foreground = Brushes.White; }
        badge.Child = icon;

        var title = new TextBlock
        {
            Text = item.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF7)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var time = new TextBlock
        {
            Text = Ago(item.At),
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
            Margin = new Thickness(10, 1, 0, 0)
        };
        // Time is docked right and added first, so the title fills the rest and trims with an
        // ellipsis.
        var head = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(time, Dock.Right);
        head.Children.Add(time);
        head.Children.Add(title);

        var body = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(head);
        // The body line is added only for non-blank text, and it is capped at two short lines by
        // MaxHeight.
        if (!string.IsNullOrWhiteSpace(item.Body))
            body.Children.Add(new TextBlock
            {
                Text = item.Body,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0xAE, 0xAE, 0xB2)),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 34,
                Margin = new Thickness(0, 2, 0, 0)
            });

        var row = new DockPanel();
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        row.Children.Add(body);

        var face = new Border
        {
            Padding = new Thickness(12, 10, 13, 10),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1F)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x20, 255, 255, 255)),
            Child = row
        };
        var frame = new Border { CornerRadius = new CornerRadius(16), Child = face };
        var iconGlyph = new TextBlock
        {
            Text = "\uE711",
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(0xEB, 0xEB, 0xF5)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        iconGlyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        // A small close button that overhangs the card's top-left corner through its negative
        // margin; it stays invisible until the card is hovered.
        var close = new Border
        {
            Width = 20, Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1), 
            Background = new SolidColorBrush(Color.FromRgb(0x2C, 0x2C, 0x30)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x30, 255, 255, 255)),
            Child = iconGlyph,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-5, -5, 0, 0),
            Opacity = 0,
            ToolTip = Loc.T("Убрать")
        };

        // Scaling about the top centre keeps shrunken cards centred, and Relayout can then place
        // each one by its top edge.
        var root = new Grid
        {
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = new Point(0.5, 0),
            Children = { frame, close }
        };

        var card = new Card
        {
            Item = item,
            Root = root,
            Face = frame,
            Content = row,
            Close = close,
            Time = time
        };
        // Scale is applied first, then Move, so Move.Y is the card's top within the list no matter
        // what the scale is.
        root.RenderTransform = new TransformGroup
        {
            Children = { card.Scale, card.Move }
        };
        Paint(card);

        root.SizeChanged += (_, e) =>
        {
            // Positions depend on card heights, so a height change over half a pixel, for example
            // after text wraps on measure, lays out again.
            if (Math.Abs(e.NewSize.Height - e.PreviousSize.Height) > 0.5) Relayout();
        };
        // The close button shows only on cards that are not muted: the top card, or any card when
        // expanded.
        root.MouseEnter += (_, _) => Fade(close, IsMuted(card) ? 0 : 1);
        root.MouseLeave += (_, _) => Fade(close, 0);

        // Both button events are handled so the root never sees them: no drag starts, and no click
        // expands the pile or opens the item.
        close.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // The close button always sends the card flying to the right.
            if (!IsMuted(card)) Dismiss(card, direction: 1, velocity: 0);
        };
        close.MouseLeftButtonDown += (_, e) => e.Handled = true;

        root.MouseLeftButtonDown += (_, e) => Down(card, e);
        root.MouseMove += (_, e) => MoveDrag(card, e);
        root.MouseLeftButtonUp += (_, e) => Up(card, e);
        // If capture is lost in the middle of a swipe, the card settles as if released; once
        // Release has cleared _drag, this does nothing.
        root.LostMouseCapture += (_, _) =>
        {
            if (_drag?.Card == card && _drag.Value.Axis == 'x') Release(card);
        };

        return card;
    }

    private void Paint(Card card)
    {
        // Takes the "IslandBg" colour, or black if that resource is missing, and drops its alpha
        // so the card is opaque.
        var bg = (TryFindResource("IslandBg") as SolidColorBrush)?.Color ?? Colors.Black;
        card.Face.Background = new SolidColorBrush(Color.FromRgb(bg.R, bg.G, bg.B));
        // The close button shares the same brush instance as the card face.
        card.Close.Background = card.Face.Background;
    }

    /// <summary>
    /// Takes 150 ms, or happens at once under reduced motion; starting a new animation replaces any
    /// opacity animation still running on the element.
    /// </summary>
    private static void Fade(UIElement e, double to) =>
        e.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(Motion.Reduced ? 0 : 150)));

    /// <summary>
    /// Only in the collapsed pile: every live card below the top is muted. A leaving card has index
    /// -1 and is never muted.
    /// </summary>
    private bool IsMuted(Card card)
    {
        if (Expanded) return false;
        var index = _cards.Where(c => !c.Leaving).ToList().IndexOf(card);
        return index > 0;
    }

    // MARK: раскладка

    private double HeightOf(Card c) => c.Root.ActualHeight > 0 ? c.Root.ActualHeight : FallbackHeight;

    /// Раскладывает карточки: свёрнутая стопка — верхняя и выглядывающие
    /// из-под неё с шагом Peek, развёрнутая — список через Gap.
    private void Relayout(bool animate = true)
    {
        var live = _cards.Where(c => !c.Leaving).ToList();
        var expanded = Expanded;
        // A zero duration makes Tween.Go jump straight to its target.
        var seconds = animate && !Motion.Reduced ? MoveSeconds : 0;
        var fadeSeconds = animate && !Motion.Reduced ? FadeSeconds : 0;

        var firstHeight = live.Count > 0 ? HeightOf(live[0]) : 0;
        // Example with three cards 72 px tall: collapsed gives 72 + 2·10 = 92, expanded gives 216
        // + 2·8 = 232. With five cards the collapsed height is still 92.
        var total = expanded
            ? live.Sum(HeightOf) + Math.Max(live.Count - 1, 0) * Gap
            : firstHeight + Math.Min(Math.Max(live.Count - 1, 0), VisibleBehind) * Peek;

        double expandedTop = 0;
        for (int i = 0; i < live.Count; i++)
        {
            var c = live[i];
            // Each level down the pile shrinks by 5%: 1, 0.95, 0.9 and so on.
            var scale = expanded ? 1 : 1 - i * 0.05;
            var top = expanded
                ? expandedTop
                : firstHeight + i * Peek - HeightOf(c) * scale;
            // Grows in both modes but is read only when expanded.
            expandedTop += HeightOf(c) + Gap;

            // In the collapsed pile, the fourth live card and any below it are faded out.
            var hidden = !expanded && i > VisibleBehind;
            var fresh = c.Y.Start < 0 && c.O.To == 0 && c.O.Now == 0;

            // Только что добавленная не съезжает от низа стопки.
            if (fresh) { c.Y.Now = c.Y.From = c.Y.To = top; c.S.Now = c.S.From = c.S.To = scale; }
            // Go leaves a running tween alone when its target is unchanged, so repeated layouts do
            // not restart the motion.
            c.Y.Go(top, seconds, _clock);
            c.S.Go(scale, seconds, _clock);
            c.O.Go(hidden ? 0 : 1, fresh ? fadeSeconds : seconds, _clock);
            // Dims the content of every non-top card in the pile; Apply turns this into the
            // content's opacity.
            c.Muted.Go(!expanded && i > 0 ? 1 : 0, fadeSeconds, _clock);

            // Invisible cards must not catch clicks or drags.
            c.Root.IsHitTestVisible = !hidden;
            // The hand cursor appears only where a click expands the pile: on the top card of a
            // collapsed pile with more than one card.
            c.Root.Cursor = !expanded && i == 0 && live.Count > 1 ? Cursors.Hand : null;
            // Newer cards sit above older ones; basing the value on _cards.Count keeps every
            // ZIndex positive.
            Panel.SetZIndex(c.Root, _cards.Count - i);

            if (c.Close.Opacity > 0 && !expanded && i > 0) Fade(c.Close, 0);
        }

        // Уходящая карточка поверх стопки.
        foreach (var c in _cards.Where(c => c.Leaving))
        {
            // A card flying off returns to full size and draws above the whole stack.
            c.S.Go(1, seconds, _clock);
            Panel.SetZIndex(c.Root, _cards.Count + 1);
        }

        _count.Text = live.Count.ToString();
        _toggle.Visibility = live.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _toggle.Content = expanded ? Loc.T("Свернуть") : Loc.T("Показать все");
        _clearAll.Visibility = live.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With the toggle hidden, the clear button loses its left gap.
        _clearAll.Margin = live.Count > 1 ? new Thickness(6, 0, 0, 0) : new Thickness(0);

        // An unset Height is NaN, and a comparison with NaN is always false, so the explicit NaN
        // check is what gives the grid its first size.
        if (Math.Abs(_list.Height - total) > 0.5 || double.IsNaN(_list.Height))
        {
            _list.Height = total;
            // Hides the panel only once no card is left, leaving ones included.
            if (live.Count == 0 && _cards.Count == 0) Visibility = Visibility.Collapsed;
            Resized?.Invoke();
        }

        Apply();
        // Apply shows the new state at once, and Start makes sure the frame loop keeps moving it.
        Start();
    }

    /// Пишет X, Y, масштаб и прозрачность во все карточки — и сдвинутые
    /// свайпом, и летящие.
    private void Apply()
    {
        foreach (var c in _cards)
        {
            c.Move.Y = c.Y.Now;
            c.Move.X = c.X;
            c.Scale.ScaleX = c.Scale.ScaleY = c.S.Now;

            // Улетающая гаснет к концу пути, сдвинутая свайпом — с расстоянием,
            // но не ниже 0.3.
            double gone = c.Physics == 2
                ? Math.Max(1 - Math.Abs(c.X) / (c.Root.ActualWidth * 1.1), 0)
                : c.X == 0 ? 1 : Math.Max(1 - Math.Abs(c.X) / 240, 0.3);
            // FadeLeft counts down from ExitSeconds; divided by FadeSeconds it falls from 1 to 0,
            // or stays 1 when no countdown is running.
            var fade = c.FadeLeft >= 0 ? Math.Clamp(c.FadeLeft / FadeSeconds, 0, 1) : 1;
            c.Root.Opacity = c.O.Now * gone * fade;
            // Dimming touches only the content row, so the card frame keeps its full opacity.
            c.Content.Opacity = 1 - c.Muted.Now;
        }
    }

    // MARK: кадры

    private void Start()
    {
        // Hooking OnFrame twice would step everything twice per frame.
        if (_ticking) return;
        _ticking = true;
        // A zero time marks the first frame, which then assumes 1/60 s.
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same rendering time, and those repeats are
        // skipped.
        if (now == _lastFrame) return;
        var dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : (now - _lastFrame).TotalSeconds;
        // Capped at 1/30 s so a stall does not make tweens or the spring jump: a 100 ms gap counts
        // as about 33 ms.
        dt = Math.Min(dt, 1.0 / 30);
        _lastFrame = now;
        _clock += dt;

        bool busy = false;
        // Iterates a copy because Remove changes _cards.
        foreach (var c in _cards.ToList())
        {
            // Uses the non-short-circuit | so that every tween steps each frame even after one
            // reports busy.
            busy |= c.Y.Step(_clock) | c.S.Step(_clock) | c.O.Step(_clock) | c.Muted.Step(_clock);

            if (c.Physics == 1)
            {
                // Пружина считается в четыре подшага за кадр.
                const int sub = 4;
                // Semi-implicit Euler: speed is updated first, then position, in four steps of
                // dt/4 per frame.
                var sdt = dt / sub;
                for (int i = 0; i < sub; i++)
                {
                    var accel = -SpringK * c.X - SpringC * c.V;
                    c.V += accel * sdt;
                    c.X += c.V * sdt;
                }
                // Settles when the card is within half a pixel and slower than Peek, read here as
                // 10 px/s.
                if (Math.Abs(c.X) < 0.5 && Math.Abs(c.V) < Peek) { c.X = 0; c.V = 0; c.Physics = 0; }
                else busy = true;
            }
            else if (c.Physics == 2)
            {
                // The exit distance is at least 220 px, even for narrow cards.
                var exit = Math.Max(c.Root.ActualWidth, 200) * 1.1;
                c.Flight += FlightAccel * dt;
                // Speed grows by 4200 px/s every second: from 1400, one 1/60 s frame gives 1470
                // px/s and about 24.5 px of travel.
                c.X += c.Direction * c.Flight * dt;
                if (Math.Abs(c.X) >= exit)
                {
                    c.X = c.Direction * exit;
                    c.Physics = 0;
                    // Removal reports Dismissed; continue skips the fade step for a card that is
                    // already gone.
                    Remove(c, report: true);
                    continue;
                }
                busy = true;
            }

            if (c.FadeLeft >= 0)
            {
                c.FadeLeft -= dt;
                // End of the reduced-motion fade: the card is removed and Dismissed is reported.
                if (c.FadeLeft <= 0) Remove(c, report: true);
                else busy = true;
            }
        }

        Apply();
        // An active drag keeps the loop hooked even when nothing animates.
        if (!busy && _drag == null) { _ticking = false; CompositionTarget.Rendering -= OnFrame; }
    }

    private void Remove(Card c, bool report)
    {
        _cards.Remove(c);
        _list.Children.Remove(c.Root);
        if (report) Dismissed?.Invoke(c.Item);
        // Unpins once the last card is gone, so the next card starts collapsed.
        if (_cards.Count == 0) { _pinned = false; Visibility = Visibility.Collapsed; }
        Relayout();
    }

    // MARK: свайп

    /// Отправляет карточку в полёт в сторону direction со скоростью не ниже
    /// FlightMin; при сокращённой анимации она просто гаснет.
    private void Dismiss(Card c, int direction, double velocity)
    {
        // Leaving is set first, so a second close or swipe on the same card is ignored.
        if (c.Leaving) return;
        c.Leaving = true;
        Fade(c.Close, 0);
        if (Motion.Reduced) { c.FadeLeft = ExitSeconds; }
        else
        {
            c.Physics = 2;
            c.Direction = direction;
            // Converts px/ms to px/s; slower or zero velocity starts at FlightMin.
            c.Flight = Math.Max(Math.Abs(velocity) * 1000, FlightMin);
        }
        Relayout();
    }

    private void Down(Card c, MouseButtonEventArgs e)
    {
        // Only one press is tracked at a time, and a card that is leaving takes none.
        if (_drag != null || c.Leaving) return;
        var live = _cards.Where(k => !k.Leaving).ToList();
        // In the collapsed pile, only the top card accepts a press.
        if (!Expanded && live.IndexOf(c) > 0) return;

        _swallowClick = false;
        c.Physics = 0;
        // Offset0 is the current X, so grabbing a card in the middle of its spring goes on from
        // where it is; Physics 0 stops the spring.
        _drag = (c, e.GetPosition(this), c.X, ' ', new());
    }

    private void MoveDrag(Card c, MouseEventArgs e)
    {
        if (_drag is not { } d || d.Card != c) return;
        // If the button was released where no Up reached this card, the press ends with no event,
        // which never counts as a click.
        if (e.LeftButton != MouseButtonState.Pressed) { Up(c, null); return; }

        var p = e.GetPosition(this);
        var dx = p.X - d.Origin.X;
        var dy = p.Y - d.Origin.Y;

        if (d.Axis == ' ')
        {
            if (Math.Abs(dx) < AxisLock && Math.Abs(dy) < AxisLock) return;
            // A tie between the axes counts as vertical.
            d.Axis = Math.Abs(dx) > Math.Abs(dy) ? 'x' : 'y';
            // The tuple is a copy, so the chosen axis must be written back; the Samples list is
            // shared and needs no such step.
            _drag = d;
            // Capture keeps move events coming when the pointer leaves the card, and Start keeps
            // the loop running so Apply and settling continue.
            if (d.Axis == 'x') { c.Root.CaptureMouse(); Start(); }
        }
        if (d.Axis != 'x') return;

        c.X = d.Offset0 + dx;
        d.Samples.Add((e.Timestamp, c.X));
        // Keeps only the last 12 samples.
        if (d.Samples.Count > 12) d.Samples.RemoveAt(0);
        Apply();
    }

    private void Up(Card c, MouseButtonEventArgs? e)
    {
        if (_drag is not { } d || d.Card != c) return;
        // A swipe ends through Release, which decides between return and dismissal.
        if (d.Axis == 'x') { Release(c); return; }

        _drag = null;
        // A vertical move, or an end with no event, is not a click.
        if (d.Axis == 'y' || e == null) return;

        // Clicking the collapsed stack pins it open instead of running the card's action. A single
        // card is no stack, so its click runs the action.
        if (!Expanded && Count > 1) { _pinned = true; Relayout(); return; }
        // After a swipe, Release raises _swallowClick, so the action does not run.
        if (_swallowClick) return;

        // A click sends the card flying right and then runs its action; an exception from the
        // action is logged and not rethrown.
        Dismiss(c, 1, 0);
        try { c.Item.Open?.Invoke(); }
        catch (Exception ex) { Log.Write("notification stack: open: " + ex.Message); }
    }

    private void Release(Card c)
    {
        if (_drag is not { } d || d.Card != c) return;
        _drag = null;
        // Releasing capture raises LostMouseCapture, but _drag is already null by then, so that
        // handler's Release does nothing.
        if (c.Root.IsMouseCaptured) c.Root.ReleaseMouseCapture();
        _swallowClick = true;

        var v = Velocity(d.Samples);
        // Examples: X=40 and v=0.2 dismisses; X=40 and v=−0.2 springs back; X=−120 dismisses at
        // any speed.
        var committed = Math.Abs(c.X) >= DismissDistance
            || (Math.Abs(v) > DismissVelocity && Math.Sign(v) == Math.Sign(c.X));

        if (!committed)
        {
            // The spring starts with the release speed, converted to px/s.
            c.V = v * 1000;
            if (Motion.Reduced) { c.X = 0; c.V = 0; }
            else c.Physics = 1;
            Start();
            return;
        }

        // Direction comes from the offset, else from the speed, else defaults to the right.
        var direction = c.X != 0 ? Math.Sign(c.X) : Math.Sign(v);
        if (direction == 0) direction = 1;
        // Speed opposite to the flight direction is dropped, so the flight starts at FlightMin.
        Dismiss(c, direction, Math.Sign(v) == direction ? v : 0);
    }

    /// <summary>
    /// Returns px/ms between the last sample and the oldest one within 80 ms of it. For (1000,0),
    /// (1040,20) and (1070,50), that is 50/70 ≈ 0.71. A single sample gives 0.
    /// </summary>
    private static double Velocity(List<(int Time, double X)> s)
    {
        if (s.Count == 0) return 0;
        var (t1, x1) = s[^1];
        var (t0, x0) = s[^1];
        for (int i = s.Count - 1; i >= 0; i--)
        {
            if (t1 - s[i].Time > 80) break;
            (t0, x0) = s[i];
        }
        var span = t1 - t0;
        return span <= 0 ? 0 : (x1 - x0) / span;
    }

    // MARK: тест

    internal (double Height, bool Expanded, (double Y, double S, double O, double X, bool Leaving)[] Cards) TestState
        => (_list.Height, Expanded, _cards.Select(c => (c.Y.Now, c.S.Now, c.Root.Opacity, c.X, c.Leaving)).ToArray());

    internal void TestHover(bool on) { _hovered = on; Relayout(); }

    /// <summary>Свайп сразу до отпускания, без событий мыши.</summary>
    internal void TestSwipe(int index, double dx, double velocityPxPerMs)
    {
        // The index counts live cards only.
        var c = _cards.Where(k => !k.Leaving).ElementAt(index);
        c.X = dx;
        var now = Environment.TickCount;
        // Two samples 40 ms apart make Velocity return the given speed: dx 50 at 0.2 gives
        // (now−40, 42) and (now, 50), so 8/40 = 0.2.
        _drag = (c, default, 0, 'x',
            new List<(int Time, double X)> { (now - 40, dx - velocityPxPerMs * 40), (now, dx) });
        Release(c);
    }

    // MARK: твин и карточка

    private sealed class Tween
    {
        public double From;
        public double To;
        public double Now;
        /// <summary>
        /// Start is −1 while idle; otherwise it is the _clock value when the tween began.
        /// </summary>
        public double Start;
        public double Length;

        public Tween(double v)
        {
            From = v;
            To = v;
            Now = v;
            Start = -1;
        }

        public void Go(double to, double length, double clock)
        {
            // Unchanged targets do not restart a running tween, but an idle tween does rerun
            // toward the same value.
            if (Math.Abs(to - To) < 1e-6 && Start >= 0) return;
            // Starting from the current value lets an interrupted motion turn smoothly.
            From = Now;
            To = to;
            Start = clock;
            Length = length;
            // A zero or negative length jumps at once and leaves the tween idle.
            if (length <= 0) { Now = to; Start = -1; }
        }

        /// <summary>
        /// Returns true while the tween is still moving; on the frame it finishes, it lands exactly
        /// on To, goes idle and returns false.
        /// </summary>
        public bool Step(double clock)
        {
            if (Start < 0) return false;
            var t = Length <= 0 ? 1 : Math.Clamp((clock - Start) / Length, 0, 1);
            Now = From + (To - From) * EaseOut.Ease(t);
            if (t >= 1) { Now = To; Start = -1; return false; }
            return true;
        }
    }

    private sealed class Card
    {
        public required Item Item;
        public required Grid Root;
        public required Border Face;
        public required FrameworkElement Content;
        public required Border Close;
        public required TextBlock Time;
        /// <summary>
        /// X is the sideways offset in px; V is the spring's speed in px/s.
        /// </summary>
        public double X;
        public double V;
        /// 0 — покой, 1 — пружинный возврат, 2 — полёт.
        public int Physics;
        /// <summary>
        /// Direction is ±1 for a flight, and Flight is its current speed in px/s.
        /// </summary>
        public int Direction;
        public double Flight;
        /// <summary>
        /// Set by Dismiss; leaving cards are left out of Count, the layout order and presses.
        /// </summary>
        public bool Leaving;
        public readonly TranslateTransform Move = new();
        public readonly ScaleTransform Scale = new();
        /// <summary>
        /// Tweens for top position, scale, opacity and content dimming.
        /// </summary>
        public readonly Tween Y = new(0);
        public readonly Tween S = new(1);
        public readonly Tween O = new(1);
        public readonly Tween Muted = new(0);
        /// <summary>
        /// Seconds left of the reduced-motion fade; −1 means no fade is running.
        /// </summary>
        public double FadeLeft = -1;
    }
}

/*
 * Builds a borderless, topmost, transparent popup menu with a status header and one clickable row
 * per entry, then places and fades it in next to the mouse cursor. The constructor builds the
 * whole visual tree once, and ShowAtCursor must be called afterwards to position and reveal it.
 * The two share `_shell` and `_scale`: the constructor attaches the scale to the shell, and
 * ShowAtCursor animates it and may flip its origin. Clicking a row closes the menu and then runs
 * that row's action. Escape or losing activation also closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DynamicIsland.Services;
using WF = System.Windows.Forms;

namespace DynamicIsland.Views;

/// <summary>
/// Собственное контекстное меню трея в тёмном стиле Win11:
///  • собственный фон (тёмный семитон #1A1A1E / alpha 240 или ресурс MenuBg);
///  • Segoe Fluent-глифы слева (ресурс IconFont);
///  • хоткей-подсказки справа приглушённым цветом;
///  • скругления 12, тонкий белый бордер 1px, лёгкая тень;
///  • высота: фиксированные строки 28px, разделители 1px.
/// Поведение: появляется у курсора, ESC / клик вне — закрывается.
/// </summary>
public sealed class TrayMenuWindow : Window
{
    /// <summary>
    /// One menu row. A null or empty Shortcut adds no hint text. Destructive switches both the idle
    /// and hover colours to the red palette. SeparatorBefore inserts a divider above the row.
    /// </summary>
    public sealed record Entry(string Title, string Glyph, string Shortcut,
        Action Action, bool Destructive = false, bool SeparatorBefore = false);

    /// <summary>
    /// RowH fixes every action row at 28 px, so the menu's height grows linearly with the number of
    /// entries.
    /// </summary>
    const double Radius = 12, RowH = 28;
    readonly Border _shell;
    /// <summary>
    /// Starts at 0.96 so the shell stays slightly shrunk until ShowAtCursor animates it to 1.
    /// </summary>
    readonly ScaleTransform _scale = new(0.96, 0.96);

    public TrayMenuWindow(bool isHidden, IReadOnlyList<Entry> entries)
    {
        WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency together with WindowStyle.None. With the transparent
        // background, only the rounded shell and its shadow are visible.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // Sizing to content lets ShowAtCursor read the real menu size after layout.
        SizeToContent = SizeToContent.WidthAndHeight;

        // Each resource lookup falls back to a literal value when the resource is missing or is
        // not the expected type, because `as` then yields null.
        var iconFont = Application.Current.TryFindResource("IconFont") as FontFamily
            ?? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        var labelFont = new FontFamily("Segoe UI Variable Text, Segoe UI");

        // The width is fixed, so long titles are trimmed with an ellipsis instead of widening the
        // menu.
        var panel = new StackPanel { Width = 236 };

        // Шапка
        var headerDock = new DockPanel { Margin = new Thickness(9, 4, 9, 5) };
        headerDock.Children.Add(new TextBlock
        {
            Text = "Teldelia Island",
            FontFamily = labelFont, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromArgb(184, 255, 255, 255)),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Status indicator: the dot is green when the window is active and grey when it is hidden,
        // followed by a localized label.
        var dot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        dot.Children.Add(new Border
        {
            Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(isHidden ? Color.FromRgb(0x8E, 0x8E, 0x93) : Color.FromRgb(0x30, 0xD1, 0x58)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0)
        });
        dot.Children.Add(new TextBlock
        {
            Text = isHidden ? Loc.T("Скрыт") : Loc.T("Активен"),
            FontFamily = labelFont, FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The indicator is the DockPanel's last child, so it fills the remaining space, and its
        // right alignment pins it to the edge.
        DockPanel.SetDock(dot, Dock.Right);
        headerDock.Children.Add(dot);
        panel.Children.Add(headerDock);
        panel.Children.Add(MakeDivider());

        // Карточки-действия
        var blueHover = new SolidColorBrush(Color.FromRgb(0x0A, 0x84, 0xFF));
        var hoverFg = Brushes.White;
        var redHover = new SolidColorBrush(Color.FromRgb(0xE0, 0x3E, 0x36));
        var redFg = new SolidColorBrush(Color.FromRgb(0xFF, 0x5B, 0x52));
        var normalFg = Application.Current.TryFindResource("Fg") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF7));
        var mutedFg = Application.Current.TryFindResource("Fg3") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93));
        var iconIdleFg = Application.Current.TryFindResource("Fg2") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0xAE, 0xAE, 0xB2));
        var shortcutHoverFg = new SolidColorBrush(Color.FromArgb(0xD8, 255, 255, 255));

        // Rows appear in the same order as the entries.
        foreach (var entry in entries)
        {
            if (entry.SeparatorBefore) panel.Children.Add(MakeDivider());
            var row = new Grid();
            // Columns: a 22 px glyph slot, the title taking the remaining width, and an auto-sized
            // shortcut.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var glyphTb = new TextBlock
            {
                Text = entry.Glyph, FontFamily = iconFont, FontSize = 12.5,
                Foreground = entry.Destructive ? redFg : iconIdleFg,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(glyphTb);
            var titleTb = new TextBlock
            {
                Text = entry.Title, FontFamily = labelFont, FontSize = 12.5, FontWeight = FontWeights.Normal,
                Foreground = entry.Destructive ? redFg : normalFg,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(titleTb, 1);
            row.Children.Add(titleTb);
            // Stays null when there is no shortcut, which is why the hover handlers check it.
            TextBlock? shortcutTb = null;
            if (!string.IsNullOrEmpty(entry.Shortcut))
            {
                shortcutTb = new TextBlock
                {
                    Text = entry.Shortcut, FontFamily = labelFont, FontSize = 11,
                    Foreground = mutedFg,
                    Margin = new Thickness(14, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(shortcutTb, 2);
                row.Children.Add(shortcutTb);
            }
            // Height 28 plus 0.5 px margin above and below puts row tops 29 px apart.
            var itemBorder = new Border
            {
                Background = Brushes.Transparent, CornerRadius = new CornerRadius(6.5),
                Height = RowH, Padding = new Thickness(8, 0, 9, 0), Margin = new Thickness(0, 0.5, 0, 0.5),
                Cursor = Cursors.Hand,
                Child = row
            };
            // Hover paints the row red for destructive entries and blue otherwise, and turns the
            // glyph and title white.
            itemBorder.MouseEnter += (_, _) =>
            {
                itemBorder.Background = entry.Destructive ? redHover : blueHover;
                glyphTb.Foreground = hoverFg; titleTb.Foreground = hoverFg;
                if (shortcutTb != null) shortcutTb.Foreground = shortcutHoverFg;
            };
            // Restores exactly the idle colours chosen at construction.
            itemBorder.MouseLeave += (_, _) =>
            {
                itemBorder.Background = Brushes.Transparent;
                glyphTb.Foreground = entry.Destructive ? redFg : iconIdleFg;
                titleTb.Foreground = entry.Destructive ? redFg : normalFg;
                if (shortcutTb != null) shortcutTb.Foreground = mutedFg;
            };
            // The menu closes before the action runs, so the action never runs with the menu still
            // on screen.
            itemBorder.MouseLeftButtonUp += (_, _) => { Close(); entry.Action(); };
            panel.Children.Add(itemBorder);
        }

        // The 14 px margin is transparent room for the shadow, so the window is 28 px wider and
        // taller than the visible shell. For example, 236 + 2×5 padding + 2×1 border + 2×14 margin
        // gives a window width of 276.
        _shell = new Border
        {
            Background = Application.Current.TryFindResource("MenuBg") as Brush
                ?? new SolidColorBrush(Color.FromArgb(240, 0x1A, 0x1A, 0x1E)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x26, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(Radius),
            Padding = new Thickness(5),
            Margin = new Thickness(14), // для тени (drop shadow + blur выходит за края)
            RenderTransformOrigin = new Point(0.5, 1),
            RenderTransform = _scale,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 22, ShadowDepth = 5, Opacity = 0.5
            },
            Child = panel
        };
        Content = _shell;

        // клавиши: ESC закрывает
        PreviewKeyDown += (_, e) =>
        {
            // Handling Escape in the preview phase closes the menu whichever element has focus.
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        // клик вне — LightDismiss
        Deactivated += (_, _) =>
        {
            // Deactivation can arrive while the window is already closing after a row click or
            // Escape. Any exception from that repeated Close is swallowed.
            try { Close(); } catch { /* уже закрыто */ }
        };
    }

    /// <summary>
    /// Открыть шторку у курсора в пределах рабочей области экрана
    /// с анимацией появления.
    /// </summary>
    public void ShowAtCursor()
    {
        // The WinForms cursor position and working area are in physical screen pixels.
        var cursor = WF.Cursor.Position;
        var screen = WF.Screen.FromPoint(cursor);
        var area = screen.WorkingArea;

        // The window is shown fully transparent so it is never seen at its default position before
        // being moved.
        Opacity = 0;
        Show();
        // Forces layout so ActualWidth and ActualHeight hold the content size before positioning.
        UpdateLayout();

        // Корректируем позицию относительно DPI курсора.
        var dpi = VisualTreeHelper.GetDpi(this);
        // A zero DPI scale would break the divisions below, so it falls back to 1.
        double dpix = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
        double dpiy = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;

        // Converts pixels to the device-independent units used by Left and Top, using this
        // window's DPI scale. At 150 %, a cursor X of 1500 becomes 1000.
        double cursorX = cursor.X / dpix;
        double cursorY = cursor.Y / dpiy;
        double aleft = area.Left / dpix;
        double atop = area.Top / dpiy;
        double aright = area.Right / dpix;
        double abottom = area.Bottom / dpiy;
        double w = ActualWidth, h = ActualHeight;

        // Прижимаем окно к низу экрана над курсором.
        double x = cursorX - w / 2;
        // Centres the window horizontally on the cursor and puts its bottom edge 6 units below it.
        // Because of the 14-unit shadow margin, the visible shell ends 8 units above the cursor.
        double y = cursorY - h + 6;
        // The ±8 tolerance lets the transparent margin overhang the work area while the shell
        // stays inside. Example: aright 1920, w 276, cursorX 1900 gives x 1762 and a right edge of
        // 2038 > 1928, so x becomes 1652.
        if (x + w > aright + 8) x = aright - w + 8;
        if (x < aleft - 8) x = aleft - 8;
        // When there is no room above the cursor, the menu opens below it, and the scale origin
        // moves to the top so it grows downward.
        if (y < atop - 8)
        {
            // Курсор ближе к верху, чем к низу — сдвигаем ниже курсора.
            y = cursorY - 6;
            _shell.RenderTransformOrigin = new Point(0.5, 0); // открывается вниз
        }
        // Runs after the flip, so a menu opened downward is still pushed back up inside the bottom
        // edge.
        if (y + h > abottom + 8) y = abottom - h + 8;

        Left = x; Top = y;

        // Анимация: 140ms ease-out + лёгкое масштабирование 0.96 → 1.
        var dur = TimeSpan.FromMilliseconds(140);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // Opacity and scale share the same 140 ms cubic ease-out, so the fade and the growth
        // finish together.
        BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur) { EasingFunction = ease });
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.96, 1, dur) { EasingFunction = ease });
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.96, 1, dur) { EasingFunction = ease });

        // Activation gives the window focus, so Escape reaches PreviewKeyDown and a later click
        // elsewhere raises Deactivated.
        Activate(); // принимает фокус, чтобы ловить ESC
    }

    /// <summary>
    /// Each divider takes 9 px vertically: 1 px of line plus 4 px of margin above and below.
    /// </summary>
    private static Border MakeDivider() => new()
    {
        Height = 1,
        Background = new SolidColorBrush(Color.FromArgb(0x1A, 255, 255, 255)),
        Margin = new Thickness(8, 4, 8, 4)
    };
}

using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.Services;
using WF = System.Windows.Forms;

namespace DynamicIsland.Views;

/// <summary>
/// The island: a borderless, topmost pill at the top centre of the screen with one rolling status
/// line, that opens on hover or click into a tab strip and its pages; and the tray icon beside it.
/// It starts the program (guard, safe mode, language, theme) and puts things back on exit. Each
/// part of the island lives in its own MainWindow.&lt;Part&gt;.cs.
/// </summary>
public sealed partial class MainWindow : Window
{
    private const double OpenWidth = 540;

    private readonly Settings _s;
    private readonly Border _shell = new();
    private readonly Grid _stage = new();
    private readonly StackPanel _body = new();
    private readonly DockPanel _pillRow = new() { LastChildFill = true };
    private readonly RollingLine _status = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>The pill's right end: indicators and the right control, added by the parts.</summary>
    private readonly StackPanel _pillRight = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
    private readonly TextBlock _glyph = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _open = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 4) };
    private readonly RubberStack _tabs = new() { Orientation = Orientation.Horizontal, Rim = true };
    private readonly ContentControl _page = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly StackPanel _root = new();
    private readonly DispatcherTimer _second = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _hover = new();
    private readonly DispatcherTimer _leave = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly List<(string Name, string Glyph, string Label, FrameworkElement View)> _pages = new();
    private WF.NotifyIcon? _tray;
    private (string Glyph, string Text)? _toast;
    private DateTime _toastUntil;
    private bool _menuOpen;

    public MainWindow(bool silent, bool relaunch, bool uninstall)
    {
        // Uninstalling is no start: it neither arms the guard nor builds the island.
        if (!uninstall)
        {
            StartupGuard.Begin();
            // The last start died before it finished: this run keeps the system-level extras off.
            if (StartupGuard.PreviousFailed) Settings.Current.EnterSafeMode();
        }
        _s = Settings.Current;
        _relaunch = relaunch;
        Loc.Init(_s.Language);
        ApplyTheme();

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "Teldelia Island";
        // The island only hides; the program ends from the tray (or with the window itself).
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Started to uninstall, the program ends whatever the answer.
        if (uninstall) { Dispatcher.BeginInvoke(() => { Uninstall(); Application.Current.Shutdown(); }); return; }

        SmoothScroll.Register();
        FocusMode.RecoverAfterCrash();
        ClaudeHooks.RefreshScript();
        if (_s.CleanDesktop) CleanDesktop.Apply(true, _s.TaskbarWasAutoHide, _s.IconsWereVisible);

        BuildIsland();
        BuildMusic();
        BuildHome();
        BuildFocus();
        BuildCapture();
        BuildTools();
        BuildWidgets();
        BuildExtras();
        BuildQuick();
        BuildTabs();
        BuildTray();
        Loc.TranslateTree(this);
        _second.Tick += (_, _) => Refresh();
        _second.Start();
        Refresh();

        SizeChanged += (_, _) => Place();
        Loaded += (_, _) => { if (_s.Hidden) Hide(); };
        Closed += (_, _) => Application.Current.Shutdown();
        Application.Current.Exit += (_, _) => OnExit();
        // Up once the first frames are out (or, when silent, once the start has settled).
        Dispatcher.BeginInvoke(StartupGuard.Done, DispatcherPriority.ApplicationIdle);
    }

    // Each part of the island builds itself in its own file: it adds its page (AddPage), its
    // status line (StatusLine), its tray rows (TrayRows), its menu toggles (MenuRows), its quick
    // actions (_actions) and its pill indicators (_pillRight), and follows Ticked, Opened,
    // PageShown and Stopping.
    partial void BuildHome();
    partial void BuildFocus();
    partial void BuildCapture();
    partial void BuildTools();
    partial void BuildWidgets();
    partial void BuildExtras();

    // ── the island ────────────────────────────────────────────────────────────

    private void BuildIsland()
    {
        _glyph.FontFamily = IconFont;
        _glyph.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(_pillRight, Dock.Right);
        _pillRow.Children.Add(_pillRight);
        _pillRow.Children.Add(_glyph);
        _status.MinWidth = 120;
        _pillRow.Children.Add(_status);
        _body.Children.Add(_pillRow);

        _open.Children.Add(TabBar());
        _open.Children.Add(_page);
        _body.Children.Add(_open);

        _stage.Children.Add(_body);
        _shell.Child = _stage;
        _shell.MinHeight = 36;
        _shell.Padding = new Thickness(16, 6, 16, 6);
        _shell.CornerRadius = new CornerRadius(18);
        _shell.SetResourceReference(Border.BackgroundProperty, "IslandBg");
        _shell.SetResourceReference(TextElement.ForegroundProperty, "Fg");
        TextElement.SetFontSize(_shell, 13);
        _root.Children.Add(_shell);
        Content = _root;

        // Hover opens after the user's delay, a click opens at once; leaving folds it again.
        _hover.Interval = TimeSpan.FromMilliseconds(Math.Max(1, _s.HoverDelay));
        _hover.Tick += (_, _) => { _hover.Stop(); SetOpen(true); };
        _leave.Tick += (_, _) => { _leave.Stop(); if (!_menuOpen && !IsKeyboardFocusWithin) SetOpen(false); };
        _shell.MouseEnter += (_, _) => { _leave.Stop(); if (!IsOpen) _hover.Start(); };
        _shell.MouseLeave += (_, _) => { _hover.Stop(); if (IsOpen) _leave.Start(); };
        _pillRow.MouseLeftButtonUp += (_, _) => { _hover.Stop(); SetOpen(!IsOpen); };
        Deactivated += (_, _) => { if (!_menuOpen && !_shell.IsMouseOver) SetOpen(false); };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) SetOpen(false); };
    }

    private bool IsOpen => _open.Visibility == Visibility.Visible;

    private void SetOpen(bool open)
    {
        if (open == IsOpen) return;
        _open.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _shell.Width = open ? OpenWidth : double.NaN;
        _shell.CornerRadius = new CornerRadius(open ? 18 + 16 * Math.Clamp(_s.Roundness, 0, 100) / 100.0 : 18);
        Opened?.Invoke(open);
        Refresh();
    }

    /// <summary>The island opened (true) or folded (false): parts start and stop what only shows open.</summary>
    private event Action<bool>? Opened;

    private static FontFamily IconFont =>
        Application.Current.TryFindResource("IconFont") as FontFamily ?? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>Top centre of the primary work area, unless the user moved the island.</summary>
    private void Place()
    {
        var area = SystemParameters.WorkArea;
        Left = (_s.CenterX ?? area.Left + area.Width / 2) - ActualWidth / 2;
        Top = _s.Top ?? area.Top + 6;
    }

    // ── tabs and pages ────────────────────────────────────────────────────────

    /// <summary>The strip of tabs and, at its end, the kebab that holds every toggle.</summary>
    private FrameworkElement TabBar()
    {
        var bar = new DockPanel();
        var kebab = IconButton("\uE712", Loc.T("Настройки"), ShowMenu);
        kebab.Visibility = _s.MenuButton ? Visibility.Visible : Visibility.Collapsed;
        DockPanel.SetDock(kebab, Dock.Right);
        bar.Children.Add(kebab);
        bar.Children.Add(_tabs);
        return bar;
    }

    private void AddPage(string name, string glyph, string label, FrameworkElement view) =>
        _pages.Add((name, glyph, label, view));

    /// <summary>One tile per page that Settings.HiddenTabs does not keep off the strip.</summary>
    private void BuildTabs()
    {
        // The strip's pill follows the checked tile, so it is let go before the tiles go.
        foreach (var t in _tabs.Children.OfType<RadioButton>()) t.IsChecked = false;
        _tabs.Children.Clear();
        var style = Application.Current.TryFindResource("Tile") as Style;
        foreach (var (name, glyph, label, view) in _pages)
        {
            if (_s.HiddenTabs.Contains(name)) continue;
            var tile = new RadioButton { GroupName = "tabs", Style = style, Tag = glyph, Content = label, Uid = name };
            tile.Checked += (_, _) => ShowPage(name);
            _tabs.Children.Add(tile);
        }
        if (_tabs.Children.Count == 0)
        {
            _shown = "";
            _page.Content = new TextBlock
            {
                Text = Loc.T("Все вкладки скрыты: верните нужные в меню ⋮ → Вкладки."),
                TextWrapping = TextWrapping.Wrap, Opacity = .7
            };
        }
        else ((RadioButton)_tabs.Children[0]).IsChecked = true;
    }

    private string _shown = "";
    private void ShowPage(string name)
    {
        _shown = name;
        _page.Content = _pages.First(p => p.Name == name).View;
        PageShown?.Invoke(name);
    }

    /// <summary>Opens the island on a page, whether its tab is on the strip or kept off it.</summary>
    private void OpenOn(string name)
    {
        SetOpen(true);
        var tile = _tabs.Children.OfType<RadioButton>().FirstOrDefault(t => t.Uid == name);
        // A tile's Checked shows its page; a page with no tile is shown with none lit.
        if (tile is { IsChecked: false }) tile.IsChecked = true;
        else if (tile is null)
        {
            foreach (var t in _tabs.Children.OfType<RadioButton>()) t.IsChecked = false;
            ShowPage(name);
        }
    }

    /// <summary>A page came up; its part may start what only runs while it shows.</summary>
    private event Action<string>? PageShown;

    private bool Showing(string name) => IsOpen && IsVisible && _shown == name;

    // ── the settings menu ─────────────────────────────────────────────────────

    private void ShowMenu()
    {
        var menu = new ContextMenu();
        var tabs = new MenuItem { Header = Loc.T("Вкладки") };
        foreach (var (name, _, label, _) in _pages)
            tabs.Items.Add(Toggle(label, () => !_s.HiddenTabs.Contains(name), on =>
            {
                if (on) _s.HiddenTabs.Remove(name); else _s.HiddenTabs.Add(name);
                BuildTabs();
            }));
        menu.Items.Add(tabs);
        MenuRows?.Invoke(menu);
        menu.Opened += (_, _) => MenuMorph.Open(menu, _s.Glass);
        Loc.TranslateTree(menu);
        OpenToolMenu(menu, _shell);
    }

    /// <summary>Each part adds its own toggles to the settings menu.</summary>
    private event Action<ContextMenu>? MenuRows;

    /// <summary>A menu row that flips a setting, shows its state with MenuToggleIcon, and saves.</summary>
    private MenuItem Toggle(string header, Func<bool> get, Action<bool> set)
    {
        var icon = new MenuToggleIcon();
        var item = new MenuItem { Header = header, Icon = icon, IsCheckable = true, IsChecked = get(), StaysOpenOnClick = true };
        icon.Open = item.IsChecked;
        item.Click += (_, _) =>
        {
            TryTool("settings", () => set(item.IsChecked));
            item.IsChecked = get();
            icon.Open = item.IsChecked;
            _s.Save();
        };
        return item;
    }

    // ── small shared pieces ───────────────────────────────────────────────────

    private static Button IconButton(string glyph, string tip, Action click)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14 },
            ToolTip = tip, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(2, 0, 2, 0),
            Style = Application.Current.TryFindResource("Pill") as Style
        };
        b.Click += (_, _) => click();
        return b;
    }

    private static Button TextButton(string text, Action click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Style = Application.Current.TryFindResource("Pill") as Style };
        b.Click += (_, _) => click();
        return b;
    }

    private static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 11, Opacity = .65, Margin = new Thickness(0, 8, 0, 4)
    };

    // ── status line and toasts ────────────────────────────────────────────────

    /// <summary>A short message in the pill: a glyph and a line, for a few seconds.</summary>
    public void ShowToast(string glyph, string text)
    {
        _toast = (glyph, text);
        _toastUntil = DateTime.Now.AddSeconds(3.5);
        Refresh();
    }

    /// <summary>Redraws the status line (a live toast first, else what the island has to say)
    /// and lets each part refresh what it shows once a second.</summary>
    private void Refresh()
    {
        if (_toast is { } t && DateTime.Now >= _toastUntil) _toast = null;
        _glyph.Text = _toast?.Glyph ?? "";
        _glyph.Visibility = _toast is null ? Visibility.Collapsed : Visibility.Visible;
        _status.Text = _toast?.Text ?? StatusText();
        Ticked?.Invoke();
    }

    /// <summary>Once a second, and on every change the status line should show at once.</summary>
    private event Action? Ticked;

    /// <summary>What the pill says when no toast is up: the first part with something to say, by
    /// rank (lower first), else the clock.</summary>
    private string StatusText() =>
        _lines.OrderBy(l => l.Rank).Select(l => l.Line()).FirstOrDefault(t => t != null) ?? Clock();

    private readonly List<(int Rank, Func<string?> Line)> _lines = new();

    /// <summary>Ranks: recording 10, timer 20, music 30, alarm 40.</summary>
    private void StatusLine(int rank, Func<string?> line) => _lines.Add((rank, line));

    /// <summary>Built-in quick actions by name ("Screenshot region", "Record screen", ...), run by
    /// the quick-action menu, the tray and the voice commands.</summary>
    private readonly Dictionary<string, Action> _actions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The forecast the weather page last loaded or fetched (null until one is in); its
    /// advice line is built again from it while the page shows.</summary>
    private WeatherData? _weather;

    /// <summary>The system series the tools part feeds once a second, for whatever else draws them.</summary>
    private readonly SystemHistory _history = new();

    /// <summary>A short sound for a finished timer or a ringing alarm, when the user wants sounds.</summary>
    private void Chime()
    {
        if (_s.Sounds) System.Media.SystemSounds.Exclamation.Play();
    }

    private string Clock(DateTime? at = null) => (at ?? DateTime.Now).ToString(_s.Clock12 ? "h:mm" : "HH:mm", Loc.Culture);

    // ── tray ──────────────────────────────────────────────────────────────────

    private void BuildTray()
    {
        _tray = new WF.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "Teldelia Island",
            Visible = true
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == WF.MouseButtons.Right) new TrayMenuWindow(!IsVisible, TrayEntries()).ShowAtCursor();
            else ToggleShown();
        };
    }

    private List<TrayMenuWindow.Entry> TrayEntries()
    {
        var rows = new List<TrayMenuWindow.Entry>
        {
            new(IsVisible ? Loc.T("Скрыть остров") : Loc.T("Показать остров"), "\uE7B3", "", ToggleShown),
        };
        TrayRows?.Invoke(rows);
        rows.Add(new(Loc.T("Настройки"), "\uE713", "", () => { if (!IsVisible) ToggleShown(); SetOpen(true); ShowMenu(); }));
        rows.Add(new(Loc.T("Выход"), "\uE7E8", "", () => Application.Current.Shutdown(), Destructive: true, SeparatorBefore: true));
        return rows;
    }

    /// <summary>Each part adds its own rows to the tray menu, between show/hide and quit.</summary>
    private event Action<List<TrayMenuWindow.Entry>>? TrayRows;

    private void ToggleShown()
    {
        _s.Hidden = IsVisible;
        if (_s.Hidden) Hide(); else Show();
        _s.Save();
    }

    // ── life cycle ────────────────────────────────────────────────────────────

    /// <summary>Each part stops what it started; then the island puts the desktop back and saves.</summary>
    private event Action? Stopping;

    private void OnExit()
    {
        try { Stopping?.Invoke(); } catch (Exception ex) { Log.Write("exit: " + ex.Message); }
        FocusMode.End();
        try { if (_s.CleanDesktop) CleanDesktop.Apply(false, _s.TaskbarWasAutoHide, _s.IconsWereVisible); }
        catch (Exception ex) { Log.Write("clean desktop: " + ex.Message); }
        _second.Stop();
        _tray?.Dispose();
        _s.Save();
    }

    /// <summary>"--uninstall", the Tools page or the tray: asks, unwinds what the app registered, then
    /// removes the program (its own uninstaller when installed, after a delayed delete of the
    /// settings; else a delayed delete of all) and leaves without saving. "No" keeps it running.</summary>
    private void Uninstall()
    {
        var answer = MessageBox.Show(
            Loc.T("Удалить Teldelia Island вместе с настройками? Автозапуск, хуки агентов и чистый рабочий стол будут сняты."),
            "Teldelia Island", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
        {
            Uninstaller.RemoveRegistrations();
            try
            {
                if (Uninstaller.InstalledUninstaller is { } exe)
                {
                    Uninstaller.ScheduleDelete(data: true, appFolder: false);
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                }
                else Uninstaller.ScheduleDelete(data: true, appFolder: true);
            }
            catch (Exception ex) { Log.Write("uninstall: " + ex.Message); }
            Settings.ReadOnly = true;
            Application.Current.Shutdown();
        }
    }
}

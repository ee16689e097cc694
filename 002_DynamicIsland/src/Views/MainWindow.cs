using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.Services;
using WF = System.Windows.Forms;

namespace DynamicIsland.Views;

/// <summary>
/// The island: a borderless, topmost pill at the top centre of the screen with one rolling status
/// line, and the tray icon beside it. It starts the program (guard, safe mode, language, theme)
/// and puts things back on exit.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly Settings _s;
    private readonly Border _pill = new();
    private readonly RollingLine _status = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _glyph = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
    private readonly DispatcherTimer _second = new() { Interval = TimeSpan.FromSeconds(1) };
    private WF.NotifyIcon? _tray;
    private (string Glyph, string Text)? _toast;
    private DateTime _toastUntil;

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
        Loc.Init(_s.Language);
        Theme.Apply(_s.DarkTheme, _s.IslandColor, _s.GlassOpacity, _s.AccentColor);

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
        if (uninstall) { Dispatcher.BeginInvoke(Uninstall); return; }

        SmoothScroll.Register();
        FocusMode.RecoverAfterCrash();
        ClaudeHooks.RefreshScript();
        if (_s.CleanDesktop) CleanDesktop.Apply(true, _s.TaskbarWasAutoHide, _s.IconsWereVisible);

        BuildPill();
        BuildTray();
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

    // ── the pill ──────────────────────────────────────────────────────────────

    private void BuildPill()
    {
        var row = new DockPanel { LastChildFill = true };
        _glyph.FontFamily = TryFindResource("IconFont") as FontFamily ?? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        _glyph.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(_glyph);
        _status.MinWidth = 120;
        row.Children.Add(_status);

        _pill.Child = row;
        _pill.MinHeight = 36;
        _pill.Padding = new Thickness(16, 6, 16, 6);
        _pill.CornerRadius = new CornerRadius(18);
        _pill.SetResourceReference(Border.BackgroundProperty, "IslandBg");
        _pill.SetResourceReference(TextElement.ForegroundProperty, "Fg");
        TextElement.SetFontSize(_pill, 13);
        Content = _pill;
    }

    /// <summary>Top centre of the primary work area, unless the user moved the island.</summary>
    private void Place()
    {
        var area = SystemParameters.WorkArea;
        Left = (_s.CenterX ?? area.Left + area.Width / 2) - ActualWidth / 2;
        Top = _s.Top ?? area.Top + 6;
    }

    /// <summary>A short message in the pill: a glyph and a line, for a few seconds.</summary>
    public void ShowToast(string glyph, string text)
    {
        _toast = (glyph, text);
        _toastUntil = DateTime.Now.AddSeconds(3.5);
        Refresh();
    }

    /// <summary>Redraws the status line: a live toast first, else what the island has to say.</summary>
    private void Refresh()
    {
        if (_toast is { } t && DateTime.Now >= _toastUntil) _toast = null;
        _glyph.Text = _toast?.Glyph ?? "";
        _glyph.Visibility = _toast is null ? Visibility.Collapsed : Visibility.Visible;
        _status.Text = _toast?.Text ?? StatusText();
    }

    private string StatusText() => Clock();

    private string Clock() => DateTime.Now.ToString(_s.Clock12 ? "h:mm" : "HH:mm", Loc.Culture);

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

    private List<TrayMenuWindow.Entry> TrayEntries() =>
    [
        new(IsVisible ? Loc.T("Скрыть остров") : Loc.T("Показать остров"), "\uE7B3", "", ToggleShown),
        new(Loc.T("Выход"), "\uE7E8", "", () => Application.Current.Shutdown(), Destructive: true, SeparatorBefore: true),
    ];

    private void ToggleShown()
    {
        _s.Hidden = IsVisible;
        if (_s.Hidden) Hide(); else Show();
        _s.Save();
    }

    // ── life cycle ────────────────────────────────────────────────────────────

    private void OnExit()
    {
        FocusMode.End();
        try { if (_s.CleanDesktop) CleanDesktop.Apply(false, _s.TaskbarWasAutoHide, _s.IconsWereVisible); }
        catch (Exception ex) { Log.Write("clean desktop: " + ex.Message); }
        _second.Stop();
        _tray?.Dispose();
        _s.Save();
    }

    /// <summary>"--uninstall": asks, unwinds what the app registered, then removes the program
    /// (its own uninstaller when installed, else a delayed delete) and leaves without saving.</summary>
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
                if (Uninstaller.InstalledUninstaller is { } exe) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                else Uninstaller.ScheduleDelete(data: true, appFolder: true);
            }
            catch (Exception ex) { Log.Write("uninstall: " + ex.Message); }
            Settings.ReadOnly = true;
        }
        Application.Current.Shutdown();
    }
}

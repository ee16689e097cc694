using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

// The focus page: the timer (timer, Pomodoro, stopwatch) with its ring and today's Pomodoro count,
// focus mode, the agents' hooks and the agent's plan. With it go the timer's line on the pill, the
// notification stack under the island (Windows' own notifications and the agents' notices) and
// the agents' permission prompts at the top of the open island.
public sealed partial class MainWindow
{
    private readonly TimerService _timer = new();
    private readonly ActivityRingView _ring = new() { Width = 96, Height = 96 };
    private readonly TextBlock _timerText = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _phase = new() { Opacity = .7, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _pomodoros = new() { FontSize = 11, Opacity = .65, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _startGlyph = new() { FontSize = 16 };
    private readonly StackPanel _kinds = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _presets = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _focusLine = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
    private Button _endFocus = null!;
    private readonly DispatcherTimer _focusTick = new() { Interval = TimeSpan.FromSeconds(1) };

    private readonly NotificationMirror _mirror = new();
    private readonly NotificationStack _stack = new() { Width = 360, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly DispatcherTimer _mirrorPoll = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _stackAges = new() { Interval = TimeSpan.FromMinutes(1) };

    private readonly ClaudeBridge _bridge = new();
    private readonly TaskListView _plan = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel _asks = new();
    private bool _focusByPomodoro;

    partial void BuildFocus()
    {
        TimerService.Work = TimeSpan.FromMinutes(_s.PomodoroWorkMin);
        TimerService.ShortBreak = TimeSpan.FromMinutes(_s.PomodoroBreakMin);
        TimerService.LongBreak = TimeSpan.FromMinutes(_s.PomodoroLongMin);

        foreach (var (kind, label) in new[] { (TimerKind.Timer, Loc.T("Таймер")), (TimerKind.Pomodoro, Loc.T("Помодоро")), (TimerKind.Stopwatch, Loc.T("Секундомер")) })
        {
            var b = TextButton(label, () => { _timer.SetKind(kind); EndPomodoroFocus(); FocusChanged(); });
            b.Tag = kind;
            _kinds.Children.Add(b);
        }
        foreach (var min in new[] { 1, 5, 10, 25, 60 })
            _presets.Children.Add(TextButton(Loc.F("{0} мин", min), () => { _timer.SetDuration(TimeSpan.FromMinutes(min)); FocusChanged(); }));
        _startGlyph.FontFamily = IconFont;
        var start = new Button { Content = _startGlyph, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 4, 0), Style = Application.Current.TryFindResource("Pill") as Style };
        start.Click += (_, _) => StartPause();
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        controls.Children.Add(start);
        controls.Children.Add(IconButton("\uE72C", Loc.T("Сбросить"), () => { _timer.Reset(); EndPomodoroFocus(); FocusChanged(); }));

        var dial = new Grid { Margin = new Thickness(0, 0, 16, 0) };
        dial.Children.Add(_ring);
        dial.Children.Add(_timerText);
        var side = new StackPanel();
        side.Children.Add(_kinds);
        side.Children.Add(_phase);
        side.Children.Add(_presets);
        side.Children.Add(controls);
        side.Children.Add(_pomodoros);
        var top = new DockPanel();
        top.Children.Add(dial);
        top.Children.Add(side);

        var focus = new StackPanel { Orientation = Orientation.Horizontal };
        focus.Children.Add(_focusLine);
        foreach (var min in new[] { 30, 60, 120 })
            focus.Children.Add(TextButton(Loc.F("{0} мин", min), () => StartFocus(TimeSpan.FromMinutes(min))));
        _endFocus = TextButton(Loc.T("Завершить"), () => { FocusMode.End(); ShowFocus(); });
        focus.Children.Add(_endFocus);

        var hooks = new StackPanel { Orientation = Orientation.Horizontal };
        hooks.Children.Add(HookToggle("Claude Code", () => ClaudeHooks.IsInstalled, ClaudeHooks.Install, ClaudeHooks.Uninstall));
        hooks.Children.Add(HookToggle("Codex", () => CodexHooks.IsInstalled, CodexHooks.Install, CodexHooks.Uninstall));

        var page = new StackPanel();
        page.Children.Add(top);
        page.Children.Add(Caption(Loc.T("Фокус: уведомления Windows молчат")));
        page.Children.Add(focus);
        page.Children.Add(Caption(Loc.T("Агенты")));
        page.Children.Add(hooks);
        page.Children.Add(_plan);
        AddPage("Focus", "\uE916", Loc.T("Фокус"), page);

        _timer.Finished += (title, detail) =>
        {
            ShowToast("\uE916", title + " · " + detail);
            Chime();
            // A break just ended: the new work round is quiet for as long as it runs.
            if (_timer.Kind == TimerKind.Pomodoro && _timer.PomodoroWork && _s.PomodoroFocus) StartFocus(TimerService.Work, pomodoro: true);
        };
        _timer.WorkDone += () =>
        {
            (_s.PomodoroCountedOn, _s.PomodoroDone) = PomodoroCount.Add(_s.PomodoroCountedOn, _s.PomodoroDone, DateTime.Now);
            _s.Save();
        };
        _focusTick.Tick += (_, _) =>
        {
            if (_timer.Active) _timer.Tick();
            FocusMode.Tick();
            ShowFocus();
        };
        _focusTick.Start();
        StatusLine(20, () => !_timer.Active ? null : _timer.Phase.Length > 0 ? $"{_timer.Display} · {_timer.Phase}" : _timer.Display);

        // Under the island; the window sizes to it and SizeChanged re-centres it. The shell keeps
        // its own width instead of stretching to the stack's.
        _shell.HorizontalAlignment = HorizontalAlignment.Center;
        _root.Children.Add(_stack);
        _mirrorPoll.Tick += async (_, _) =>
        {
            // No logo: the stack's own bell. A logo: nothing drawn over it.
            foreach (var m in await _mirror.PollAsync(_s.MirrorAllApps))
                _stack.Add(new NotificationStack.Item(m.Logo is null ? null : "\u200B", m.Logo is null ? null : new ImageBrush(m.Logo),
                    m.Title, m.Body, DateTime.Now, null));
        };
        _stackAges.Tick += (_, _) => _stack.Refresh(false);
        _stackAges.Start();
        Opened += open => { if (!open) _stack.Refresh(true); };
        MenuRows += menu =>
        {
            menu.Items.Add(Toggle(Loc.T("Уведомления под островом"), () => _s.MirrorNotifications, on => { _s.MirrorNotifications = on; MirrorSwitched(); }));
            menu.Items.Add(Toggle(Loc.T("Уведомления всех приложений"), () => _s.MirrorAllApps, on => _s.MirrorAllApps = on));
        };
        Dispatcher.BeginInvoke(MirrorSwitched);

        _open.Children.Insert(0, _asks);
        _bridge.PermissionRequested += req => Dispatcher.BeginInvoke(() => Ask(req));
        _bridge.Notified += n => Dispatcher.BeginInvoke(() => _stack.Add(new NotificationStack.Item("\uE99A", null, n.Title,
            string.Join(" · ", new[] { n.Project, n.Message }.Where(t => t.Length > 0)), DateTime.Now, null)));
        _bridge.PlanChanged += plan => Dispatcher.BeginInvoke(() => ShowPlan(plan));
        _bridge.Start();

        Stopping += () => { _focusTick.Stop(); _mirrorPoll.Stop(); _stackAges.Stop(); };
        ShowFocus();
    }

    private void StartPause()
    {
        if (_timer.Running) _timer.Pause();
        else
        {
            _timer.Start();
            // A work round is quiet until it ends: focus mode ends with it (FocusMode.Tick).
            if (_timer.Kind == TimerKind.Pomodoro && _timer.PomodoroWork && _s.PomodoroFocus) StartFocus(_timer.Remaining, pomodoro: true);
        }
        FocusChanged();
    }

    /// <summary>A change by the user: the page and the pill show it at once.</summary>
    private void FocusChanged()
    {
        ShowFocus();
        Refresh();
    }

    private void StartFocus(TimeSpan span, bool pomodoro = false)
    {
        _focusByPomodoro = pomodoro;
        try { FocusMode.Start(span); }
        catch (Exception ex) { Log.Write("focus mode: " + ex.Message); ShowToast("\uE783", ex.Message); }
        ShowFocus();
    }

    /// <summary>A reset, or another kind, ends the round: the quiet its work round started ends too.</summary>
    private void EndPomodoroFocus()
    {
        if (_focusByPomodoro) FocusMode.End();
        _focusByPomodoro = false;
    }

    private void ShowFocus()
    {
        _timerText.Text = _timer.Display;
        _phase.Text = _timer.Phase;
        _ring.Value = _timer.Progress;
        _startGlyph.Text = _timer.Running ? "\uE769" : "\uE768";
        foreach (Button b in _kinds.Children) b.Opacity = (TimerKind)b.Tag == _timer.Kind ? 1 : .5;
        _presets.Visibility = _timer.Kind == TimerKind.Timer ? Visibility.Visible : Visibility.Collapsed;
        _pomodoros.Text = PomodorosToday();
        _focusLine.Text = FocusMode.IsOn && FocusMode.Until is { } until
            ? Loc.F("до {0}", Clock(until))
            : Loc.T("выключен");
        _endFocus.IsEnabled = FocusMode.IsOn;
    }

    /// <summary>Today's count, on the focus page and the Pomodoro widget.</summary>
    private string PomodorosToday() => Loc.F("Помодоро сегодня: {0}", PomodoroCount.Today(_s.PomodoroCountedOn, _s.PomodoroDone, DateTime.Now));

    /// <summary>Installs or removes an agent's hooks; the box shows what is in the agent's config.</summary>
    private CheckBox HookToggle(string agent, Func<bool> installed, Action install, Action uninstall)
    {
        var box = new CheckBox { Content = Loc.F("Хуки {0}", agent), IsChecked = installed(), Margin = new Thickness(0, 0, 16, 0) };
        box.SetResourceReference(ForegroundProperty, "Fg");
        box.Click += (_, _) =>
        {
            try { if (box.IsChecked == true) install(); else uninstall(); }
            catch (Exception ex) { Log.Write("hooks: " + agent + ": " + ex.Message); ShowToast("\uE783", ex.Message); }
            box.IsChecked = installed();
        };
        return box;
    }

    /// <summary>Turns the poll on or off with the setting, and says why nothing can come when
    /// Windows' notification centre is switched off by policy. Windows asks the user for the
    /// notifications only once the mirror is wanted, at start or when it is switched on.</summary>
    private async void MirrorSwitched()
    {
        if (_s.MirrorNotifications && !_mirror.Available) await _mirror.InitAsync();
        _mirrorPoll.IsEnabled = _s.MirrorNotifications;
        if (_s.MirrorNotifications && NotificationMirror.CenterDisabled())
            ShowToast("\uE7BA", Loc.T("Центр уведомлений выключен политикой Windows: уведомления не прочитать"));
    }

    /// <summary>An agent asks to run a tool: the island opens on a card that answers for it. A card
    /// put away settles it with no answer at once, one left alone when the bridge's wait runs out;
    /// either way the agent asks in its terminal instead.</summary>
    private void Ask(ClaudeBridge.PermissionRequest req)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = Loc.F("{0} просит разрешения: {1}", req.Agent, req.Tool), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (req.Project.Length > 0) text.Children.Add(new TextBlock { Text = req.Project, FontSize = 11, Opacity = .65 });
        if (req.Details.Length > 0)
            text.Children.Add(new TextBlock { Text = req.Details, FontFamily = new FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxHeight = 120, Margin = new Thickness(0, 6, 0, 0) });
        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 10), Child = text };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBg");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(TextButton(Loc.T("Разрешить"), () => req.Decision.TrySetResult("allow")));
        buttons.Children.Add(TextButton(Loc.T("Запретить"), () => req.Decision.TrySetResult("deny")));
        buttons.Children.Add(TextButton(Loc.T("Скрыть"), () => req.Decision.TrySetResult(null)));
        text.Children.Add(buttons);
        _asks.Children.Add(card);
        // Answered here, or given up by the bridge when the hook's wait runs out: the card goes.
        req.Decision.Task.ContinueWith(_ => Dispatcher.BeginInvoke(() => _asks.Children.Remove(card)));
        SetOpen(true);
    }

    /// <summary>The plan of the project the agent last changed, titled with the project.</summary>
    private void ShowPlan(ClaudePlan.Snapshot plan)
    {
        _plan.Title = plan.Project;
        _plan.Set(plan.Items.Select(i => new TaskListView.Step(i.Key, i.Text, i.Status switch
        {
            ClaudePlan.Status.Running => TaskListView.State.Running,
            ClaudePlan.Status.Done => TaskListView.State.Done,
            _ => TaskListView.State.Pending
        })).ToList());
        _plan.Visibility = Visibility.Visible;
    }
}

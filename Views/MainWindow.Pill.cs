using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

// What the tools part keeps going all the time: the pill's indicators (microphone and camera in
// use, another program's progress, the game's frame rate, the headset's and the laptop's
// battery), the quick-action menu at the open island's foot, and the system series fed once a
// second, with the system and upkeep sections of the tools page that show them.
public sealed partial class MainWindow
{
    private readonly DispatcherTimer _toolsTick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _headsetTick = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly ProgressWatcher _progressWatch = new();
    private readonly FpsMeter _fpsMeter = new();
    /// <summary>
    /// A colour makes it an icon glyph; a null colour leaves plain text for the numbers.
    /// </summary>
    private readonly TextBlock _micDot = PillDot("\uE720", Color.FromRgb(0xFF, 0x9F, 0x0A));
    private readonly TextBlock _camDot = PillDot("\uE714", Color.FromRgb(0x34, 0xC7, 0x59));
    private readonly ActivityRingView _progressRing = new() { Width = 16, Height = 16, RingThickness = 2.5 };
    private readonly TextBlock _fpsText = PillDot("", null), _headsetText = PillDot("", null), _batteryText = PillDot("", null);
    private int _toolsTicks;
    /// <summary>
    /// Each flag skips a tick while the previous read of its kind is still running, so slow reads
    /// never pile up.
    /// </summary>
    private bool _privacyBusy, _headsetBusy, _fpsBusy;

    private static TextBlock PillDot(string glyph, Color? color)
    {
        var t = new TextBlock { Text = glyph, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
        if (color is { } c) { t.FontFamily = IconFont; t.Foreground = new SolidColorBrush(c); }
        return t;
    }

    private void BuildPill()
    {
        _progressRing.Margin = new Thickness(6, 0, 0, 0);
        _progressRing.VerticalAlignment = VerticalAlignment.Center;
        _progressRing.Visibility = Visibility.Collapsed;
        // This order is the order on the pill, left to right.
        foreach (var e in new FrameworkElement[] { _micDot, _camDot, _progressRing, _fpsText, _headsetText, _batteryText }) _pillRight.Children.Add(e);

        _progressWatch.Finished += app => ShowToast("\uE73E", Loc.F("{0}: готово", ProgressWatcher.Friendly(app)));
        _toolsTick.Tick += (_, _) => ToolsTick();
        _headsetTick.Tick += (_, _) => ReadHeadset();
        _toolsTick.Start();
        _headsetTick.Start();
        // Read once now: the timer's first tick comes only after a minute.
        ReadHeadset();
        if (_s.GameStats) StartFps();
        // The meter is disposed, not just stopped, when the program ends.
        Stopping += () => { _toolsTick.Stop(); _headsetTick.Stop(); _fpsMeter.Dispose(); };
    }

    private void ToolsTick()
    {
        SampleSystem();
        _progressWatch.Poll();
        var job = _progressWatch.Current;
        _progressRing.Visibility = job is null ? Visibility.Collapsed : Visibility.Visible;
        // Percent is 0 to 100 and the ring takes 0 to 1: 45 % gives 0.45.
        if (job != null) _progressRing.Value = job.Percent / 100.0;
        ShowBattery();
        if (_s.GameStats) ReadFps();
        // Every second tick, so the microphone and camera are checked every two seconds.
        if (++_toolsTicks % 2 == 0) ReadPrivacy();
    }

    // ── quick actions ─────────────────────────────────────────────────────────

    /// <summary>The fan of the quick actions that name a part of the island, so it is built once
    /// every part has registered its own; the other names are reached by name through RunQuick.
    /// It flies up from its toggle, so it sits under the page, at the foot of the open island,
    /// where the page above leaves it room; at the top of the screen the folded pill has none.</summary>
    private void BuildQuick()
    {
        // Only names that some part has registered get a button; their order is the settings'
        // order.
        var names = _s.Actions.Where(_actions.ContainsKey).ToList();
        var quick = new GooMenu(30, names.Select(n => (QuickGlyph(n), n)).ToList())
        {
            Bounds = _shell, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0)
        };
        // The index counts into the same names list the buttons were built from.
        quick.Picked += i => RunQuick(names[i]);
        // Placed straight after the page, so it sits at the open island's foot.
        _open.Children.Insert(_open.Children.IndexOf(_page) + 1, quick);
    }

    /// <summary>
    /// Matched without regard to case; any other name gets the generic glyph.
    /// </summary>
    private static string QuickGlyph(string name) => name.ToLowerInvariant() switch
    {
        "screenshot region" => "\uE722",
        "record screen" => "\uE7C8",
        "photos" => "\uE91B",
        "equalizer" => "\uE9E9",
        _ => "\uECAA",
    };

    /// <summary>A part of the island by its name, else the app of that name.</summary>
    private async void RunQuick(string name)
    {
        // Looked up now, not when the pill was built: the parts after this one register theirs later.
        if (_actions.TryGetValue(name, out var run)) { TryTool(name, run); return; }
        // The app index is loaded on first use, not at start-up.
        await _toolsApps.EnsureLoadedAsync();
        // Only the best match is launched.
        if (_toolsApps.Search(name, 1).FirstOrDefault() is { } app) AppIndex.Launch(app.Path);
        else ShowToast("\uE783", Loc.F("«{0}» не найдено", name));
    }

    // ── indicators ────────────────────────────────────────────────────────────

    private void ShowBattery()
    {
        // PillExtra 1 shows the percentage, 2 the battery glyph, any other value hides it; no
        // battery also hides it.
        var b = _s.PillExtra is 1 or 2 ? ControlCenter.Battery() : null;
        _batteryText.Visibility = b is null ? Visibility.Collapsed : Visibility.Visible;
        if (b is not { } v) return;
        _batteryText.ToolTip = v.Percent + "%";
        // The font set in glyph mode is cleared, so the percentage uses the normal font again.
        if (_s.PillExtra == 1) { _batteryText.ClearValue(TextBlock.FontFamilyProperty); _batteryText.Text = v.Percent + "%"; return; }
        // Battery0..9 are E850..E859 and Battery10 is E83F; charging, E85A..E862 and then E83E.
        int tenth = v.Percent / 10;
        _batteryText.FontFamily = IconFont;
        _batteryText.Text = v.PluggedIn
            ? (tenth >= 9 ? "\uE83E" : ((char)(0xE85A + tenth)).ToString())
            : (tenth >= 10 ? "\uE83F" : ((char)(0xE850 + tenth)).ToString());
    }

    private async void ReadPrivacy()
    {
        if (_privacyBusy) return;
        _privacyBusy = true;
        var use = await Task.Run(PrivacyMonitor.Read);
        _privacyBusy = false;
        foreach (var (dot, apps) in new[] { (_micDot, use.Mic), (_camDot, use.Camera) })
        {
            dot.Visibility = apps.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            dot.ToolTip = string.Join(", ", apps);
        }
    }

    private async void ReadHeadset()
    {
        if (_headsetBusy) return;
        _headsetBusy = true;
        // The direct HID probe waits on the headset; G HUB answers when it runs.
        var r = await Task.Run(async () => HeadsetBattery.Read() ?? (await HeadsetBattery.ReadFromGHubAsync()).FirstOrDefault());
        _headsetBusy = false;
        _headsetText.Visibility = r is null ? Visibility.Collapsed : Visibility.Visible;
        if (r is null) return;
        SetIconText(_headsetText, "\uE7F6", r.Percent + "%");
        _headsetText.ToolTip = r.Charging ? Loc.F("{0}: заряжается", r.Device) : r.Device;
    }

    private static void SetIconText(TextBlock t, string glyph, string text)
    {
        t.Inlines.Clear();
        // Only the glyph is in the icon font; the text keeps the normal font.
        t.Inlines.Add(new Run(glyph) { FontFamily = IconFont });
        t.Inlines.Add(new Run(" " + text));
    }

    // ── game frame rate ───────────────────────────────────────────────────────

    private void SetGameStats(bool on)
    {
        _s.GameStats = on;
        if (on) StartFps();
        else { _fpsMeter.Stop(); _fpsText.Visibility = Visibility.Collapsed; }
    }

    /// <summary>The trace session when this user may open one; else an elevated copy of the
    /// program counts the frames for it (FromHelper).</summary>
    private void StartFps()
    {
        // Nothing more to do when this process counts frames itself or a helper already runs.
        if (_fpsMeter.Start() || FpsMeter.HelperAlive()) return;
        // The helper is tried only when access was denied; the toast comes only if the helper
        // cannot start either.
        if (_fpsMeter.AccessDenied && !FpsMeter.StartHelper())
            ShowToast("\uE7BA", Loc.T("Нет доступа к счётчику кадров: выдайте его на вкладке «Инструменты»"));
    }

    /// <summary>
    /// Drives the upkeep row that offers to grant access.
    /// </summary>
    private bool FpsNeedsAccess => _s.GameStats && !_fpsMeter.Running && _fpsMeter.AccessDenied && !FpsMeter.HelperAlive();

    private async void GrantFps()
    {
        var ok = await Task.Run(FpsMeter.GrantAccess);
        ShowToast(ok ? "\uE73E" : "\uE783", ok
            ? Loc.T("Доступ выдан: счётчик кадров заработает после нового входа в Windows")
            : Loc.T("Доступ к счётчику кадров не выдан"));
    }

    /// <summary>The frames of the program in front, when it counts as a game.</summary>
    private async void ReadFps()
    {
        if (_fpsBusy) return;
        _fpsBusy = true;
        // Copied on the UI thread; the background work does not read the settings.
        bool onlyListed = _s.GameStatsOnlyListed, own = _fpsMeter.Running;
        // A copy, so the list can change in the settings while the background work runs.
        var listed = _s.GameStatsApps?.ToList() ?? new();
        var fps = await Task.Run(() =>
        {
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var pid);
            string name;
            string? path = null;
            try
            {
                using var p = Process.GetProcessById((int)pid);
                name = p.ProcessName;
                // MainModule can throw for protected or elevated processes; the name alone then
                // decides.
                try { path = p.MainModule?.FileName; } catch { }
            }
            catch { return null; }
            if (!FpsMeter.CountsAsGame(name, path, onlyListed, listed)) return null;
            // Frames come from this process's own session when it runs, else from the helper.
            return own ? _fpsMeter.FpsOf((int)pid) : FpsMeter.FromHelper((int)pid);
        });
        _fpsBusy = false;
        // Also hidden when the counter was switched off while this read ran.
        _fpsText.Visibility = fps is null || !_s.GameStats ? Visibility.Collapsed : Visibility.Visible;
        if (fps is int f) SetIconText(_fpsText, "\uE7FC", f + " FPS");
    }

    // ── system ────────────────────────────────────────────────────────────────

    private readonly CpuTop _cpuTop = new();
    private readonly OverheatWatch _overheatWatch = new();
    private List<CpuTop.Entry> _cpuTopList = new();
    private long _netDown, _netUp;
    private DateTime _netAt;
    private bool _sampling;
    private readonly List<(Func<Series> Series, Func<double> Max, Color Color, Func<double, string> Text, Sparkline Line, TextBlock Value)> _sysGraphs = new();
    private readonly TextBlock _topText = new() { Opacity = .8, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _hotLine = new() { Visibility = Visibility.Collapsed, Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x3A)), TextWrapping = TextWrapping.Wrap };

    private sealed record SystemSample(List<CpuTop.Entry>? Cpu, double? GpuTemp, double Ram, double? Down, double? Up);

    private FrameworkElement ToolsSystem()
    {
        var section = ToolSection(Loc.T("Система"));
        // From 1024 KB/s on, megabytes: 1536 KB/s shows as 1.5 MB/s.
        static string Rate(double kb) => kb >= 1024 ? Loc.F("{0:0.0} МБ/с", kb / 1024) : Loc.F("{0:0} КБ/с", kb);
        Graph(section, Loc.T("Процессор"), () => _history.Cpu, () => 100, Color.FromRgb(0x0A, 0x84, 0xFF), v => $"{v:0}%");
        Graph(section, Loc.T("Память"), () => _history.Ram, () => 100, Color.FromRgb(0x34, 0xC7, 0x59), v => $"{v:0}%");
        Graph(section, Loc.T("Видеокарта"), () => _history.GpuTemp, () => 100, Color.FromRgb(0xFF, 0x9F, 0x0A), v => $"{v:0} °C");
        // Network rates have no fixed top, so each graph scales to its own peak; an empty series
        // gives 0.
        Graph(section, Loc.T("Загрузка"), () => _history.NetDown, () => _history.NetDown.ToArray().DefaultIfEmpty().Max(), Color.FromRgb(0xBF, 0x5A, 0xF2), Rate);
        Graph(section, Loc.T("Отдача"), () => _history.NetUp, () => _history.NetUp.ToArray().DefaultIfEmpty().Max(), Color.FromRgb(0x64, 0xD2, 0xFF), Rate);
        section.Children.Add(_topText);
        section.Children.Add(_hotLine);
        return section;
    }

    private void Graph(Panel into, string label, Func<Series> series, Func<double> max, Color color, Func<double, string> text)
    {
        var line = new Sparkline { Height = 22 };
        var value = ToolLabel("", 80);
        value.TextAlignment = TextAlignment.Right;
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var name = ToolLabel(label, 100);
        DockPanel.SetDock(name, Dock.Left);
        DockPanel.SetDock(value, Dock.Right);
        row.Children.Add(name);
        row.Children.Add(value);
        // Added last, so the DockPanel fills the room between the label and the value with the
        // graph.
        row.Children.Add(line);
        into.Children.Add(row);
        _sysGraphs.Add((series, max, color, text, line, value));
    }

    /// <summary>Once a second, off the UI thread: the processes' CPU, the GPU's temperature, the
    /// memory in use and the network's bytes; the series take them on the UI thread.</summary>
    private async void SampleSystem()
    {
        if (_sampling) return;
        _sampling = true;
        SystemSample s;
        // The finally clears the flag on success and on failure alike.
        try { s = await Task.Run(ReadSystem); }
        catch (Exception ex) { Log.Write("system: " + ex.Message); return; }
        finally { _sampling = false; }
        // The first CPU and network reads are only the baseline.
        if (s.Cpu is { } top) { _history.Cpu.Add(Math.Min(100, top.Sum(e => e.Percent))); _cpuTopList = top; }
        _history.Ram.Add(s.Ram);
        if (s.GpuTemp is { } t) _history.GpuTemp.Add(t);
        // Both directions are added together, so the two series stay the same length.
        if (s.Down is { } down && s.Up is { } up) { _history.NetDown.Add(down); _history.NetUp.Add(up); }
        if (_overheatWatch.Update(s.GpuTemp, DateTime.Now)) ShowToast("\uE7BA", Loc.F("Видеокарта перегрелась: {0:0} °C", s.GpuTemp));
        ShowSystem();
    }

    private SystemSample ReadSystem()
    {
        // No earlier network read yet means this one only sets the baseline.
        var first = _netAt == default;
        // Every process is taken, so their sum makes the CPU total.
        var top = _cpuTop.Sample(int.MaxValue);
        var memory = new Microsoft.VisualBasic.Devices.ComputerInfo();
        // 16 GB in total with 4 GB free gives 75 %; the Max keeps a zero total from dividing by
        // zero.
        double ram = 100 * (1 - (double)memory.AvailablePhysicalMemory / Math.Max(1, memory.TotalPhysicalMemory));
        long down = 0, up = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down and the loopback are left out.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            try { var st = nic.GetIPStatistics(); down += st.BytesReceived; up += st.BytesSent; } catch { }
        }
        var now = DateTime.UtcNow;
        // At least a millisecond, so two reads close together never divide by zero.
        double seconds = Math.Max(.001, (now - _netAt).TotalSeconds);
        var sample = new SystemSample(first ? null : top, GpuSensor.Temperature(), ram,
            first ? null : Math.Max(0, down - _netDown) / 1024.0 / seconds,
            first ? null : Math.Max(0, up - _netUp) / 1024.0 / seconds);
        (_netDown, _netUp, _netAt) = (down, up, now);
        return sample;
    }

    private void ShowSystem()
    {
        // The overheat line follows every sample, even while the tools page is hidden.
        _hotLine.Visibility = _overheatWatch.Warning ? Visibility.Visible : Visibility.Collapsed;
        _hotLine.Text = Loc.F("Видеокарта горячая: {0:0} °C — дайте ей остыть", _history.GpuTemp.Last);
        // The graphs are drawn only while the tools page shows.
        if (!Showing("Tools")) return;
        foreach (var (series, max, color, text, line, value) in _sysGraphs)
        {
            var s = series();
            line.Show(s.ToArray(), max(), color);
            // An empty series shows a dash instead of a value.
            value.Text = s.Count > 0 ? text(s.Last) : "—";
        }
        _topText.Text = CpuTopText();
    }

    /// <summary>The CPU VIEW rows: the five processes taking the most CPU.</summary>
    private string CpuTopText() => string.Join("\n", _cpuTopList.Take(5).Select(e => $"{e.Name}  {e.Percent:0.#}%"));

    // ── upkeep ────────────────────────────────────────────────────────────────

    private void SetCleanDesktop(bool on)
    {
        // Turning it on twice would save the already clean state as the one to return to, so an
        // unchanged value does nothing.
        if (on == _s.CleanDesktop) return;
        // Turning it on hands back how the taskbar and the icons were, for the way back.
        if (on) (_s.TaskbarWasAutoHide, _s.IconsWereVisible) = CleanDesktop.Apply(true, _s.TaskbarWasAutoHide, _s.IconsWereVisible);
        else CleanDesktop.Apply(false, _s.TaskbarWasAutoHide, _s.IconsWereVisible);
        _s.CleanDesktop = on;
    }

    private FrameworkElement ToolsUpkeep()
    {
        var fpsAccess = ToolRow(ToolLabel(Loc.T("Счётчику кадров нужен доступ к событиям Windows")), TextButton(Loc.T("Выдать доступ"), GrantFps));
        // Declared first, so the button's handler can refer to the row it sits in.
        StackPanel magnifier = null!;
        magnifier = ToolRow(ToolLabel(Loc.T("Лупа стеклянного фона выключена после сбоя")),
            TextButton(Loc.T("Попробовать снова"), () => { MagCapture.TryAgain(); magnifier.Visibility = Visibility.Collapsed; }));
        // Both rows are checked again each time the tools page is shown.
        _toolsShown.Add(() =>
        {
            fpsAccess.Visibility = FpsNeedsAccess ? Visibility.Visible : Visibility.Collapsed;
            magnifier.Visibility = MagCapture.CrashedBefore ? Visibility.Visible : Visibility.Collapsed;
        });
        return ToolSection(Loc.T("Обслуживание"),
            fpsAccess, magnifier,
            ToolRow(TextButton(Loc.T("Удалить программу…"), Uninstall)));
    }

    private void BuildUpkeepRows()
    {
        MenuRows += menu =>
        {
            menu.Items.Add(Toggle(Loc.T("Счётчик кадров в играх"), () => _s.GameStats, SetGameStats));
            menu.Items.Add(Toggle(Loc.T("Чистый рабочий стол"), () => _s.CleanDesktop, SetCleanDesktop));
            menu.Items.Add(Toggle(Loc.T("Запускать вместе с Windows"), () => Autostart.IsEnabled, Autostart.Set));
        };
        TrayRows += rows =>
        {
            bool on = Autostart.IsEnabled;
            // The state is read when the tray rows are built; a click sets the opposite of that
            // state.
            rows.Add(new(Loc.T("Запускать вместе с Windows"), on ? "\uE73E" : "\uE739", "", () => TryTool("autostart", () => Autostart.Set(!on))));
            rows.Add(new(Loc.T("Удалить программу…"), "\uE74D", "", Uninstall, Destructive: true));
        };
    }
}

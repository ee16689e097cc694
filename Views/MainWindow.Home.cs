using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

// The weather page with its card; the home page: the agenda with quick reminders and the alarms;
// the notes page: the sticky note and the drop shelf; the alarm on the pill; and the season scene
// behind the whole island.
public sealed partial class MainWindow
{
    private readonly WeatherService _weatherSource = new();
    private readonly CalendarService _calendar = new();
    private readonly DispatcherTimer _weatherPoll = new() { Interval = TimeSpan.FromMinutes(25) };
    private readonly DispatcherTimer _calendarPoll = new() { Interval = TimeSpan.FromMinutes(5) };
    // Well under AlarmService.Grace, so a late tick still finds the alarm due.
    private readonly DispatcherTimer _ringPoll = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly DispatcherTimer _sceneFrame = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly DispatcherTimer _notePause = new() { Interval = TimeSpan.FromSeconds(1.5) };
    private readonly Stopwatch _sceneClock = new();
    private readonly SeasonView _scene = new() { IsHitTestVisible = false };
    // Runs only while the card shows (the weather page, open) and the forecast has an effect.
    private readonly WeatherAtmosphere _atmo = new() { ClipToBounds = true, Running = true };

    private readonly TextBlock _wxGlyph = new() { FontSize = 30, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _wxTemp = new() { FontSize = 24, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _wxPlace = new() { Opacity = .75 };
    private readonly TextBlock _wxNow = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel _wxHours = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _wxAdvice = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _wxError = new() { TextWrapping = TextWrapping.Wrap, Opacity = .8, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _wxSource = new() { FontSize = 10, Opacity = .5, Margin = new Thickness(0, 4, 0, 0) };
    private readonly StackPanel _agenda = new();
    private readonly StackPanel _alarmList = new();
    private readonly WrapPanel _notePicker = new();
    private readonly TextBox _noteBox = HomeBox();
    private Note? _note;
    private bool _wxBusy, _wxAgain;

    partial void BuildHome()
    {
        _s.Notes ??= new();
        AddPage("Weather", "\uE753", Loc.T("Погода"), WeatherCard());
        var page = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        page.Children.Add(Caption(Loc.T("Календарь")));
        page.Children.Add(AgendaPart());
        page.Children.Add(Caption(Loc.T("Будильники")));
        page.Children.Add(AlarmPart());
        AddPage("Home", "\uE80F", Loc.T("Главная"),
            new ScrollViewer { Content = page, MaxHeight = 440, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var notes = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        notes.Children.Add(Caption(Loc.T("Заметка")));
        notes.Children.Add(NotePart());
        notes.Children.Add(_shelfSection = ToolsShelf());
        AddPage("Notes", "\uE70B", Loc.T("Заметки"),
            new ScrollViewer { Content = notes, MaxHeight = 440, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // The scene fills the whole shell, padding included, inside its rounded outline.
        var pad = _shell.Padding;
        _scene.Margin = new Thickness(-pad.Left, -pad.Top, -pad.Right, -pad.Bottom);
        _scene.SizeChanged += (_, _) =>
        {
            var r = _shell.CornerRadius.TopLeft;
            _scene.Clip = new RectangleGeometry(new Rect(_scene.RenderSize), r, r);
        };
        _stage.Children.Insert(0, _scene);
        _sceneFrame.Tick += (_, _) => { _scene.Step(_sceneClock.Elapsed.TotalSeconds); _sceneClock.Restart(); };

        StatusLine(40, AlarmLine);
        MenuRows += menu => menu.Items.Add(Toggle(Loc.T("Погодные эффекты"), () => _s.WeatherEffects, on => { _s.WeatherEffects = on; if (_weather is { } w) ShowWeather(w); }));
        PageShown += _ => UpdateHome();
        Opened += _ => { UpdateScene(); UpdateHome(); };
        IsVisibleChanged += (_, _) => { UpdateScene(); UpdateHome(); };
        _weatherPoll.Tick += (_, _) => FetchWeather();
        _calendarPoll.Tick += (_, _) => RefreshCalendar();
        _ringPoll.Tick += (_, _) => RingTick();
        Stopping += () =>
        {
            CommitNote(_noteBox.Text);
            _weatherPoll.Stop(); _calendarPoll.Stop(); _ringPoll.Stop(); _sceneFrame.Stop(); _notePause.Stop();
        };

        // The last forecast shows at once; the fresh one follows.
        if (!string.IsNullOrWhiteSpace(_s.City) && WeatherService.LoadSaved(_s.City) is { } saved) ShowWeather(saved);
        FetchWeather();
        ShowAgenda();
        RefreshCalendar();
        ShowAlarms();
        UpdateScene();
        _weatherPoll.Start();
        _calendarPoll.Start();
        _ringPoll.Start();
    }

    // ── weather ───────────────────────────────────────────────────────────────

    private FrameworkElement WeatherCard()
    {
        var head = new StackPanel();
        head.Children.Add(_wxTemp);
        head.Children.Add(_wxPlace);
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(_wxGlyph);
        top.Children.Add(head);

        var city = HomeBox(180);
        city.Text = _s.City ?? "";
        OnCommit(city, text =>
        {
            if (text == (_s.City ?? "")) return;
            _s.City = text;
            _s.Save();
            FetchWeather();
        });
        var cityRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        cityRow.Children.Add(new TextBlock { Text = Loc.T("Город"), Opacity = .65, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        cityRow.Children.Add(city);

        var body = new StackPanel();
        foreach (var part in new UIElement[] { top, _wxNow, _wxHours, _wxAdvice, _wxError, _wxSource, cityRow })
            body.Children.Add(part);
        var card = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 10, 14, 10), Child = body };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBg");
        // The rain or snow falls over the card's text.
        var grid = new Grid();
        grid.Children.Add(card);
        grid.Children.Add(_atmo);
        return grid;
    }

    /// <summary>Resolves the city and fetches its forecast off the UI thread, saves it for the
    /// next start and shows it; one fetch at a time, a change meanwhile fetches again after.</summary>
    private async void FetchWeather()
    {
        if (_wxBusy) { _wxAgain = true; return; }
        var city = _s.City?.Trim() ?? "";
        if (city.Length == 0) { WeatherError(Loc.T("Введите город, чтобы видеть погоду")); return; }
        _wxBusy = true;
        try
        {
            var w = await Task.Run<WeatherData?>(async () =>
            {
                if (await _weatherSource.ResolveAsync(city) is not { } place) return null;
                // Saved under the typed name, which the next start looks up.
                var got = await _weatherSource.GetAsync(place) with { City = city };
                WeatherService.Save(got);
                return got;
            });
            if (w is null) WeatherError(Loc.F("Город «{0}» не найден", city));
            else ShowWeather(w);
        }
        catch (Exception ex)
        {
            Log.Write("weather: " + ex.Message);
            WeatherError(Loc.F("Погода недоступна: {0}", ex.Message));
        }
        finally
        {
            _wxBusy = false;
            if (_wxAgain) { _wxAgain = false; FetchWeather(); }
        }
    }

    private void ShowWeather(WeatherData w)
    {
        _weather = w;
        _wxGlyph.Text = WeatherService.Glyph(w.Code, w.IsDay);
        _wxTemp.Text = Loc.F("{0}°", Math.Round(w.Temp));
        _wxPlace.Text = w.Place;
        _wxNow.Text = Loc.F("{0}, ветер {1} м/с, {2}", WeatherService.Describe(w.Code), Math.Round(w.WindSpeed), WeatherService.Compass(w.WindFrom));
        _wxHours.Children.Clear();
        foreach (var h in w.Hours)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            cell.Children.Add(new TextBlock { Text = HomeTime(h.Time), FontSize = 10, Opacity = .6 });
            cell.Children.Add(new TextBlock { Text = WeatherService.Glyph(h.Code, h.IsDay) + " " + Loc.F("{0}°", Math.Round(h.Temp)) });
            _wxHours.Children.Add(cell);
        }
        _wxAdvice.Text = WeatherAdvice.Build(w, w.PlaceNow);
        // A forecast loaded from the last run has no source in this one: its age says more.
        _wxSource.Text = _weatherSource.Source.Length > 0
            ? Loc.F("Источник: {0}", _weatherSource.Source)
            : Loc.F("Сохранено {0}", w.FetchedAt.ToString("d MMM", Loc.Culture) + " " + HomeTime(w.FetchedAt));
        _wxError.Visibility = Visibility.Collapsed;
        _atmo.Show(_s.WeatherEffects ? WeatherAtmosphere.For(w.Code, w.IsDay) : WeatherAtmosphere.Kind.None);
    }

    private void WeatherError(string text)
    {
        _wxError.Text = text;
        _wxError.Visibility = Visibility.Visible;
    }

    /// <summary>What only changes while its page shows: the advice line (it counts from now) on
    /// the weather page, the agenda on the home page.</summary>
    private void UpdateHome()
    {
        if (Showing("Weather") && _weather is { } w) _wxAdvice.Text = WeatherAdvice.Build(w, w.PlaceNow);
        if (Showing("Home")) ShowAgenda();
    }

    // ── calendar and reminders ────────────────────────────────────────────────

    private FrameworkElement AgendaPart()
    {
        var part = new StackPanel();
        part.Children.Add(_agenda);

        var quick = HomeBox();
        quick.ToolTip = Loc.T("Например: «позвонить маме завтра 14:30» или «через 2 часа»");
        quick.KeyDown += (_, e) => { if (e.Key == Key.Enter) AddReminder(quick); };
        var add = TextButton(Loc.T("Напомнить"), () => AddReminder(quick));
        add.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(add, Dock.Right);
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(add);
        row.Children.Add(quick);
        part.Children.Add(row);

        var ics = HomeBox();
        ics.Text = _s.CalendarIcs ?? "";
        OnCommit(ics, text =>
        {
            if (text == (_s.CalendarIcs ?? "")) return;
            _s.CalendarIcs = text;
            _s.Save();
            RefreshCalendar(force: true);
        });
        part.Children.Add(Caption(Loc.T("Ссылка на календарь (.ics)")));
        part.Children.Add(ics);
        return part;
    }

    /// <summary>The feed off the UI thread (the service itself fetches at most every 15 minutes
    /// unless forced), then the agenda.</summary>
    private async void RefreshCalendar(bool force = false)
    {
        try { await Task.Run(() => _calendar.RefreshAsync(force)); }
        catch (Exception ex) { Log.Write("calendar: " + ex.Message); }
        if (_calendar.Error is { } error) Log.Write("calendar: " + error);
        ShowAgenda();
    }

    private void ShowAgenda()
    {
        _agenda.Children.Clear();
        foreach (var e in _calendar.Upcoming(7).Take(8))
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            if (e.Link is { } link)
            {
                var open = IconButton("\uE8A7", Loc.T("Открыть ссылку"), () => SafeShell.OpenUrl(link));
                DockPanel.SetDock(open, Dock.Right);
                row.Children.Add(open);
            }
            row.Children.Add(new TextBlock { Text = AgendaWhen(e), Opacity = .65, Width = 150, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock
            {
                Text = (e.IsReminder ? "• " : "") + e.Title,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            });
            _agenda.Children.Add(row);
        }
        if (_agenda.Children.Count == 0) _agenda.Children.Add(new TextBlock { Text = Loc.T("Ближайших событий нет"), Opacity = .65 });
        if (_calendar.Error is { } error)
            _agenda.Children.Add(new TextBlock { Text = Loc.F("Календарь не загрузился: {0}", error), TextWrapping = TextWrapping.Wrap, Opacity = .8 });
    }

    /// <summary>The whole line is the reminder's title; its time is read from it.</summary>
    private void AddReminder(TextBox box)
    {
        var text = box.Text.Trim();
        if (text.Length == 0) return;
        if (CalendarService.ParseWhen(text) is not { } when)
        {
            ShowToast("\uE783", Loc.T("Не понял, когда напомнить"));
            return;
        }
        (_s.Reminders ??= new()).Add(new Reminder { Title = text, When = when });
        _s.Save();
        box.Clear();
        ShowAgenda();
        ShowToast("\uE787", Loc.F("Напомню {0}", when.ToString("d MMM", Loc.Culture) + " " + HomeTime(when)));
    }

    // ── alarms ────────────────────────────────────────────────────────────────

    private FrameworkElement AlarmPart()
    {
        var part = new StackPanel();
        part.Children.Add(_alarmList);

        var time = HomeBox(64);
        time.Text = "07:00";
        time.Margin = new Thickness(0, 0, 10, 0);
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(time);
        // Monday first, as the masks count the days.
        var days = Enumerable.Range(1, 7).Select(i => (DayOfWeek)(i % 7))
            .Select(d => (Day: d, Box: HomeCheck(Loc.Culture.DateTimeFormat.GetShortestDayName(d)))).ToArray();
        foreach (var (_, box) in days) row.Children.Add(box);
        part.Children.Add(row);

        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var mask in new[] { AlarmService.Weekdays, AlarmService.Weekend, AlarmService.Everyday })
            buttons.Children.Add(TextButton(AlarmService.DaysText(mask, Loc.Culture), () =>
            {
                foreach (var (day, box) in days) box.IsChecked = (mask & AlarmService.DayBit(day)) != 0;
            }));
        // The time reads like a reminder's: "7:30", "7", "через 8 часов"; no day ticked is a one-off.
        buttons.Children.Add(TextButton(Loc.T("Добавить"), () =>
        {
            if (CalendarService.ParseWhen(time.Text) is not { } at)
            {
                ShowToast("\uE783", Loc.T("Не понял время будильника"));
                return;
            }
            var mask = days.Where(d => d.Box.IsChecked == true).Sum(d => AlarmService.DayBit(d.Day));
            (_s.Alarms ??= new()).Add(new Alarm { Time = new TimeSpan(at.Hour, at.Minute, 0), Days = mask });
            _s.Save();
            ShowAlarms();
            Refresh();
        }));
        part.Children.Add(buttons);
        return part;
    }

    private void ShowAlarms()
    {
        _alarmList.Children.Clear();
        foreach (var a in (_s.Alarms ?? []).OrderBy(a => a.Time))
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var remove = IconButton("\uE74D", Loc.T("Удалить"), () =>
            {
                _s.Alarms!.Remove(a);
                _s.Save();
                ShowAlarms();
                Refresh();
            });
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            var on = HomeCheck(HomeTime(DateTime.Today + a.Time) + "  ·  " + AlarmService.DaysText(a.Days, Loc.Culture));
            on.IsChecked = a.Enabled;
            on.Click += (_, _) => { a.Enabled = on.IsChecked == true; _s.Save(); Refresh(); };
            row.Children.Add(on);
            _alarmList.Children.Add(row);
        }
        if (_alarmList.Children.Count == 0) _alarmList.Children.Add(new TextBlock { Text = Loc.T("Будильников нет"), Opacity = .65 });
    }

    /// <summary>Rings the due alarms and announces the due reminders, each once.</summary>
    private void RingTick()
    {
        var now = DateTime.Now;
        bool changed = false;
        foreach (var a in _s.Alarms ?? [])
            if (AlarmService.IsDue(a, now))
            {
                ShowToast("\uEA8F", a.Label.Length > 0 ? a.Label : Loc.F("Будильник {0}", HomeTime(now.Date + a.Time)));
                Chime();
                AlarmService.Rang(a, now);
                changed = true;
            }
        foreach (var r in _s.Reminders ?? [])
            if (!r.Notified && r.When <= now)
            {
                ShowToast("\uE787", r.Title);
                Chime();
                r.Notified = true;
                changed = true;
            }
        if (!changed) return;
        _s.Save();
        ShowAlarms();
        ShowAgenda();
    }

    /// <summary>The pill's line for the soonest alarm, once it is less than half a day away.</summary>
    private string? AlarmLine()
    {
        var now = DateTime.Now;
        return AlarmService.Soonest(_s.Alarms ?? [], now) is { } next && next - now <= TimeSpan.FromHours(12)
            ? Loc.F("Будильник {0}, {1}", HomeTime(next), AlarmService.Until(next - now))
            : null;
    }

    // ── sticky note ───────────────────────────────────────────────────────────

    private FrameworkElement NotePart()
    {
        _noteBox.AcceptsReturn = true;
        _noteBox.TextWrapping = TextWrapping.Wrap;
        _noteBox.MinHeight = 64;
        _noteBox.MaxHeight = 160;
        _noteBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _note = StickyNote.Current(_s.Notes!, _s.StickyNote);
        _noteBox.Text = _note?.Text ?? "";
        // Kept after a short pause in typing, and when the box is left.
        _noteBox.TextChanged += (_, _) => { _notePause.Stop(); _notePause.Start(); };
        _noteBox.LostKeyboardFocus += (_, _) => CommitNote(_noteBox.Text);
        _notePause.Tick += (_, _) => CommitNote(_noteBox.Text);
        ShowNotePicker();
        var part = new StackPanel();
        part.Children.Add(_notePicker);
        part.Children.Add(_noteBox);
        return part;
    }

    /// <summary>An editor's text (this page's or the note widget's) into the notes: a new note, an
    /// edit, or (emptied) a delete. The page's box shows the result while nobody types in it.</summary>
    private void CommitNote(string text)
    {
        _notePause.Stop();
        if (text == (_note?.Text ?? "")) return;
        _note = StickyNote.Commit(_s.Notes!, _note, text, DateTime.Now);
        _s.StickyNote = _note?.Created;
        _s.Save();
        if (!_noteBox.IsKeyboardFocused) _noteBox.Text = _note?.Text ?? "";
        // After the press that left the box is handled: a picker button it lands on keeps its click.
        Dispatcher.BeginInvoke(ShowNotePicker);
    }

    /// <summary>Keeps what is typed, then edits the picked note (null: a new one).</summary>
    private void PickNote(Note? note)
    {
        CommitNote(_noteBox.Text);
        _note = note;
        _s.StickyNote = note?.Created;
        _s.Save();
        _noteBox.Text = note?.Text ?? "";
        _notePause.Stop();
        ShowNotePicker();
        _noteBox.Focus();
    }

    private void ShowNotePicker()
    {
        _notePicker.Children.Clear();
        foreach (var n in _s.Notes!)
        {
            var pick = TextButton(StickyNote.Title(n.Text, 18), () => PickNote(n));
            pick.Opacity = n == _note ? 1 : .55;
            pick.Margin = new Thickness(0, 0, 6, 6);
            _notePicker.Children.Add(pick);
        }
        _notePicker.Children.Add(IconButton("\uE710", Loc.T("Новая заметка"), () => PickNote(null)));
    }

    // ── scene ─────────────────────────────────────────────────────────────────

    /// <summary>Settings.Scene is the island's scene setting, but its moods ("calm", "focus", ...)
    /// are no SeasonView kinds: a value that names a kind is kept, anything else (Auto included)
    /// is the season of the year.</summary>
    private string SceneKind() => SeasonView.Kinds.Contains(_s.Scene) ? _s.Scene
        : (DateTime.Now.Month % 12 / 3) switch { 0 => "winter", 1 => "spring", 2 => "summer", _ => "autumn" };

    /// <summary>The scene is small while the island is folded and moves only while it is up.</summary>
    private void UpdateScene()
    {
        _scene.Kind = SceneKind();
        _scene.Compact = !IsOpen;
        if (IsVisible && !_sceneFrame.IsEnabled) { _sceneClock.Restart(); _sceneFrame.Start(); }
        else if (!IsVisible) _sceneFrame.Stop();
    }

    // ── small pieces ──────────────────────────────────────────────────────────

    /// <summary>An agenda entry's day and time, on the home page and the calendar widget.</summary>
    private string AgendaWhen(CalendarService.Event e) =>
        e.Start.ToString("ddd d MMM", Loc.Culture) + " " + (e.AllDay ? Loc.T("весь день") : HomeTime(e.Start));

    private string HomeTime(DateTime t) => t.ToString(_s.Clock12 ? "h:mm tt" : "HH:mm", Loc.Culture).Trim();

    private static TextBox HomeBox(double width = double.NaN)
    {
        var box = new TextBox { Width = width, Padding = new Thickness(6, 3, 6, 3), VerticalContentAlignment = VerticalAlignment.Center };
        box.SetResourceReference(Control.BackgroundProperty, "WellBg");
        box.SetResourceReference(Control.ForegroundProperty, "Fg");
        box.SetResourceReference(Control.BorderBrushProperty, "SurfaceStroke");
        box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Fg");
        return box;
    }

    private static CheckBox HomeCheck(string text)
    {
        var check = new CheckBox { Content = text, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        check.SetResourceReference(Control.ForegroundProperty, "Fg");
        return check;
    }

    /// <summary>Hands the trimmed text on when the user presses Enter or leaves the box.</summary>
    private static void OnCommit(TextBox box, Action<string> commit)
    {
        box.LostKeyboardFocus += (_, _) => commit(box.Text.Trim());
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) commit(box.Text.Trim()); };
    }
}

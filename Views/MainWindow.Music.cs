using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

// The music page and what the pill shows while a song plays: the record, title and artist, the
// scrubber, the controls and the player picker, the lyrics, the karaoke line, the visualiser,
// the player's own volume and the progress hairline.
public sealed partial class MainWindow
{
    private readonly MediaService _media = new();
    private readonly AudioService _audio = new();
    private readonly PlaybackClock _clock = new();
    private readonly LyricsService _lyricsSource = new();
    private readonly AudioVisualizer _viz = new();
    private readonly DispatcherTimer _legacyPoll = new() { Interval = TimeSpan.FromSeconds(2) };

    private readonly MusicRecordView _record = new() { Width = 96, Height = 96, Margin = new Thickness(0, 0, 14, 0) };
    private readonly RollingLine _title = new();
    private readonly RollingLine _artist = new() { Opacity = .7 };
    /// <summary>
    /// An arrow key moves 5 seconds.
    /// </summary>
    private readonly Scrubber _scrub = new() { Margin = new Thickness(0, 8, 0, 6), SmallChange = 5 };
    private readonly LyricsView _lyricsView = new() { Height = 140 };
    private readonly VisualizerView _vizView = new() { Height = 140, Opacity = .35 };
    private readonly KaraokeView _karaoke = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 2, 0, 0) };
    private readonly JellySlider _volume = new() { Width = 130, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _hairline = new() { Height = 2, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(1) };
    private readonly TextBlock _playGlyph = new() { FontSize = 16 };
    private Button _repeat = null!, _player = null!;

    private MediaSnapshot? _now;
    private string _trackKey = "";
    private Lyrics? _lyrics;
    private bool _selfScrub, _framing;

    private void BuildMusic()
    {
        TextElement.SetFontSize(_title, 16);
        TextElement.SetFontWeight(_title, FontWeights.SemiBold);
        // 125 s shows as "2:05", 3725 s as "1:02:05".
        _scrub.Format = v => TimeSpan.FromSeconds(v).ToString(v >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        _hairline.SetResourceReference(Border.BackgroundProperty, "Accent");
        // The karaoke line goes right under the pill row.
        _body.Children.Insert(_body.Children.IndexOf(_pillRow) + 1, _karaoke);
        // The hairline goes under the karaoke line, so this insert must come after the karaoke
        // insert.
        _body.Children.Insert(_body.Children.IndexOf(_karaoke) + 1, _hairline);

        _playGlyph.FontFamily = IconFont;
        var play = new Button { Content = _playGlyph, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(2, 0, 2, 0), Style = Application.Current.TryFindResource("Pill") as Style };
        play.Click += (_, _) => _media.TogglePlayPause();
        _repeat = IconButton("\uE8EE", Loc.T("Повтор"), () => _media.CycleRepeat());
        _player = TextButton(Loc.T("Плеер"), ShowPlayers);
        _player.Margin = new Thickness(6, 0, 6, 0);
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        controls.Children.Add(IconButton("\uE892", Loc.T("Предыдущий"), () => _media.Previous()));
        controls.Children.Add(play);
        controls.Children.Add(IconButton("\uE893", Loc.T("Следующий"), () => _media.Next()));
        controls.Children.Add(_repeat);
        controls.Children.Add(_player);
        controls.Children.Add(new TextBlock { Text = "\uE767", FontFamily = IconFont, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) });
        controls.Children.Add(_volume);

        var texts = new StackPanel();
        texts.Children.Add(_title);
        texts.Children.Add(_artist);
        texts.Children.Add(_scrub);
        texts.Children.Add(controls);
        var top = new DockPanel();
        top.Children.Add(_record);
        top.Children.Add(texts);
        var words = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        words.Children.Add(_vizView);
        words.Children.Add(_lyricsView);
        var page = new StackPanel();
        page.Children.Add(top);
        page.Children.Add(words);
        AddPage("Music", "\uE8D6", Loc.T("Музыка"), page);

        _record.Toggled += () => _media.TogglePlayPause();
        // Only the user's own moves seek: a drag when it lets go, a key at once; the island's
        // once-a-second updates set the value with _selfScrub up.
        _scrub.ValueChanged += (_, e) => { if (!_selfScrub && !_scrub.IsMouseCaptured) SeekTo(TimeSpan.FromSeconds(e.NewValue)); };
        // A drag seeks once, at the position where it is let go.
        _scrub.LostMouseCapture += (_, _) => SeekTo(TimeSpan.FromSeconds(_scrub.Value));
        // The words follow LyricClock, which runs behind the player by the lead and the trim.
        _lyricsView.LineClicked += at => { if (_now is { } n) SeekTo(at + (_clock.Now - LyricClock(n))); };
        // While dragging the volume follows the thumb. Released also sets it for a click or a key.
        _volume.ValueChanged += (_, e) => { if (_volume.IsDragging && _now is { } n) _audio.SetVolume(n.AppId, (float)e.NewValue); };
        _volume.Released += v => { if (_now is { } n) _audio.SetVolume(n.AppId, (float)v); };

        // Changed is marshalled to the UI thread before any control is touched.
        _media.Changed += () => Dispatcher.BeginInvoke(OnMedia);
        _legacyPoll.Tick += (_, _) => _media.PollLegacy();
        _legacyPoll.Start();
        StatusLine(30, MusicLine);
        MenuRows += menu => menu.Items.Add(Toggle(Loc.T("Караоке в пилюле"), () => _s.Karaoke, on => _s.Karaoke = on));
        Ticked += MusicTick;
        PageShown += _ => { UpdateViz(); UpdateFrames(); };
        Opened += _ => UpdateViz();
        IsVisibleChanged += (_, _) => { UpdateViz(); UpdateFrames(); };
        Stopping += () => { _legacyPoll.Stop(); StopViz(); _viz.Dispose(); };
        // Shows the "nothing playing" state until the first session is found.
        OnMedia();
        // Started at once, so a silent start follows the music too.
        Dispatcher.BeginInvoke(() => _media.InitAsync());
    }

    /// <summary>The pill's line while a song plays.</summary>
    private string? MusicLine() => _now is { IsPlaying: true } n
        ? n.Artist.Length > 0 ? $"{n.Title} — {n.Artist}" : n.Title
        : null;

    private void OnMedia()
    {
        var n = _now = _media.Current;
        if (n is null)
        {
            _trackKey = "";
            _lyrics = null;
            _title.Text = Loc.T("Ничего не играет");
            _artist.Text = "";
            _record.SetCover(null);
            _record.SetPlaying(false);
            _lyricsView.ShowMessage(Loc.T("Включите музыку в любом плеере"));
        }
        else
        {
            // App, title and artist together name the track, so the same song in another player
            // counts as a new one.
            var key = n.AppId + "\n" + n.Title + "\n" + n.Artist;
            // Every report goes to the clock with its moment, so the clock can run between the
            // player's reports.
            _clock.Report(key, n.CurrentPosition, n.IsPlaying, Stopwatch.GetTimestamp());
            _record.SetCover(n.Art);
            _record.SetPlaying(n.IsPlaying);
            _title.Text = n.Title;
            _artist.Text = n.Artist.Length > 0 ? n.Artist : n.SourceApp;
            // Lyrics are looked up once per track, not on every play, pause or position report.
            if (key != _trackKey) { _trackKey = key; _ = LoadLyricsAsync(n, key); }
        }
        _playGlyph.Text = n is { IsPlaying: true } ? "\uE769" : "\uE768";
        _repeat.Visibility = _media.CanRepeat ? Visibility.Visible : Visibility.Collapsed;
        SetButtonGlyph(_repeat, _media.Repeat == MediaPlaybackAutoRepeatMode.Track ? "\uE8ED" : "\uE8EE");
        // Dimmed when repeat is off or the player does not report it.
        _repeat.Opacity = _media.Repeat is null or MediaPlaybackAutoRepeatMode.None ? .5 : 1;
        _player.Content = n?.SourceApp is { Length: > 0 } app ? app : Loc.T("Плеер");
        Refresh();
        UpdateViz();
    }

    /// <summary>Once a second: the progress ring, the scrubber, the hairline, the karaoke line's
    /// place and the player's volume.</summary>
    private void MusicTick()
    {
        var n = _now;
        // Time over duration, e.g. 90 s of 180 s is 0.5. It is clamped because the clock can run
        // past the end.
        double frac = n is { Duration.Ticks: > 0 } ? Math.Clamp(_clock.Now / n.Duration, 0, 1) : 0;
        _record.SetProgress(frac);
        _scrub.Visibility = n is { Duration.Ticks: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        if (n is { Duration.Ticks: > 0 } && !_scrub.IsMouseCaptured)
        {
            // _selfScrub keeps the ValueChanged handler from treating this update as a seek.
            _selfScrub = true;
            // Maximum is set before Value, so a long song's position is not clamped to the old
            // maximum.
            _scrub.Maximum = n.Duration.TotalSeconds;
            _scrub.Value = Math.Min(_clock.Now.TotalSeconds, _scrub.Maximum);
            _selfScrub = false;
        }
        bool song = n is { IsPlaying: true };
        // The hairline shows only while the island is folded.
        _hairline.Visibility = _s.ShowProgress && song && !IsOpen && frac > 0 ? Visibility.Visible : Visibility.Collapsed;
        _hairline.Width = frac * Math.Max(0, _pillRow.ActualWidth);
        _karaoke.Visibility = _s.Karaoke && song && !IsOpen && _lyrics is { Synced: true } ? Visibility.Visible : Visibility.Collapsed;
        // The volume is read only while the music page shows. It is left alone during a drag so it
        // does not fight the thumb.
        if (n != null && Showing("Music") && !_volume.IsDragging)
        {
            var (volume, found) = _audio.GetVolume(n.AppId);
            _volume.Visibility = found ? Visibility.Visible : Visibility.Collapsed;
            if (found) _volume.Value = volume;
        }
        // Karaoke visibility may have just changed, and that decides whether frames are needed.
        UpdateFrames();
    }

    private void SeekTo(TimeSpan to)
    {
        _media.Seek(to);
        // The clock jumps at once instead of waiting for the player's next report.
        _clock.Seeked(to, Stopwatch.GetTimestamp());
    }

    /// <summary>The position the words should follow: the ruler, less what this source's reports
    /// run ahead of what is heard, less the user's own trim (plus = lyrics later).</summary>
    private TimeSpan LyricClock(MediaSnapshot n) =>
        _clock.Now - TimeSpan.FromMilliseconds(PlaybackClock.SourceLeadMs(n.AppId) + _s.LyricsOffsetMs);

    private async Task LoadLyricsAsync(MediaSnapshot n, string key)
    {
        // Cleared first, so the last song's words never follow the new song.
        _lyrics = null;
        _karaoke.SetLine("", TimeSpan.Zero, TimeSpan.Zero);
        _lyricsView.ShowMessage(Loc.T("Ищу текст…"));
        var found = await _lyricsSource.GetAsync(n.Artist, n.Title, n.Duration, n.Album);
        // Another song started while this one was looked up.
        if (key != _trackKey) return;
        _lyrics = found;
        if (found is null) _lyricsView.ShowMessage(Loc.T("Текст не найден"));
        else if (found.Instrumental || found.Lines.Count == 0) _lyricsView.ShowMessage(Loc.T("Инструментал"));
        else _lyricsView.Show(found);
    }

    /// <summary>Frames run only while a song plays and the island is up, for the lyrics on the
    /// music page or the karaoke line on the pill.</summary>
    private void UpdateFrames()
    {
        bool need = IsVisible && _now is { IsPlaying: true } && (Showing("Music") || _karaoke.Visibility == Visibility.Visible);
        // The frame handler is added or removed only when the need changes, so it is never hooked
        // twice.
        if (need == _framing) return;
        _framing = need;
        if (need) CompositionTarget.Rendering += MusicFrame;
        else CompositionTarget.Rendering -= MusicFrame;
    }

    private void MusicFrame(object? sender, EventArgs e)
    {
        if (_now is not { } n) return;
        var at = LyricClock(n);
        if (Showing("Music")) _lyricsView.Follow(at, n.Duration);
        if (_s.Karaoke && !IsOpen && _lyrics is { Synced: true } l)
        {
            // Before the first line the index is negative and the previous line stays. The last
            // line runs to the song's end.
            int i = LyricsService.LineAt(l.Lines, at);
            if (i >= 0) _karaoke.SetLine(l.Lines[i].Text, l.Lines[i].Time, i + 1 < l.Lines.Count ? l.Lines[i + 1].Time : n.Duration);
            _karaoke.Sync(at, n.IsPlaying);
        }
        if (_viz.Running)
        {
            _viz.Frame();
            _vizView.Push(_viz.Bands);
        }
    }

    /// <summary>The loopback capture runs only while the music page shows and a song plays.</summary>
    private void UpdateViz()
    {
        bool want = Showing("Music") && _now is { IsPlaying: true };
        if (want && !_viz.Running)
        {
            // Claim is given StopViz to call, and StopViz releases the claim.
            BuiltInAudioGate.Claim(this, StopViz);
            // The style is read only when capture starts, so a change shows from the next start.
            _vizView.Kind = _s.MusicViz == "Wave" ? VizStyle.Wave : VizStyle.Bars;
            _viz.Start();
        }
        else if (!want && _viz.Running) StopViz();
    }

    private void StopViz()
    {
        _viz.Stop();
        _vizView.Clear();
        BuiltInAudioGate.Release(this);
    }

    /// <summary>The players with a media session; picking one pins the island to it.</summary>
    private void ShowPlayers()
    {
        var menu = new ContextMenu();
        foreach (var (id, name, playing) in _media.Sessions())
        {
            var item = new MenuItem { Header = playing ? name + "  ▶" : name, IsChecked = id == _now?.AppId };
            // Choose pins the island to this player, per the summary above.
            item.Click += (_, _) => _media.Choose(id);
            menu.Items.Add(item);
        }
        // A disabled row, so the menu never opens empty.
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = Loc.T("Других плееров нет"), IsEnabled = false });
        OpenToolMenu(menu, _player);
    }
}

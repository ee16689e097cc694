using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media;
using Windows.Media.Control;

namespace DynamicIsland.Services;

/// <summary>Follows the system media sessions and controls the current player.</summary>
public sealed class MediaService
{
    private readonly object _lock = new();

    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _session;
    private MediaPlaybackType? _playbackType;
    private string _title = "", _artist = "", _source = "", _appId = "", _album = "";
    private string _chosen = "";
    private LegacyPlayers.Track? _legacy;
    private System.Windows.Media.Imaging.BitmapImage? _art;
    private bool _playing;
    private TimeSpan _position, _duration;
    private DateTimeOffset _positionAt;
    private MediaPlaybackAutoRepeatMode? _repeat;
    private bool _canRepeat;

    public event Action? Changed;

    /// <summary>Every controllable session as (appId, display name, playing).</summary>
    public IReadOnlyList<(string AppId, string Name, bool Playing)> Sessions()
    {
        if (_manager == null) return Array.Empty<(string, string, bool)>();
        try
        {
            return _manager.GetSessions()
                .Select(s => (s.SourceAppUserModelId ?? "",
                              PrettyAppName(s.SourceAppUserModelId ?? ""),
                              s.GetPlaybackInfo().PlaybackStatus ==
                              GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing))
                .ToList();
        }
        catch (Exception ex) { Log.Write("media sessions: " + ex.Message); return Array.Empty<(string, string, bool)>(); }
    }

    public void Choose(string appId)
    {
        // Only an appId that matches a live session becomes the pin; an unknown one leaves the
        // current choice untouched.
        var s = _manager?.GetSessions().FirstOrDefault(x => x.SourceAppUserModelId == appId);
        if (s == null) return;
        _chosen = appId;
        Attach(s);
    }

    public void ChooseNext()
    {
        var ss = Sessions();
        // With fewer than two sessions there is nothing to switch to.
        if (ss.Count < 2) return;
        // If the current app is not in the list, the index is -1 and the choice wraps to the first
        // session.
        var i = ss.ToList().FindIndex(x => x.AppId == _appId);
        Choose(ss[(i + 1) % ss.Count].AppId);
    }

    /// <summary>Snapshot for the UI, or null when nothing is playing.</summary>
    public MediaSnapshot? Current
    {
        get
        {
            lock (_lock)
            {
                if (_session == null)
                {
                    // Legacy tracks carry no art, position or duration, so these stay zeroed and
                    // the app name fills both source and appId.
                    var l = _legacy;
                    return l == null ? null
                        : new MediaSnapshot(l.Title, l.Artist, l.App, l.App, null, l.Playing,
                                            TimeSpan.Zero, default, TimeSpan.Zero);
                }
                // Don't surface video or voice notes at all.
                if (IsIgnoredVideoOrVoice(_appId, _title, _artist, _album, _playbackType))
                    return null;
                return new MediaSnapshot(_title, _artist, _source, _appId, _art,
                                         _playing, _position, _positionAt, _duration)
                { Album = _album };
            }
        }
    }

    /// <summary>Tracks with no MediaTransportControls session (plain system
    /// volume clients). Polled; adopted only while nothing controllable is
    /// actually playing.</summary>
    public void PollLegacy()
    {
        // A pinned player that was closed goes stale: drop the pin, else media
        // stays locked to it forever and nothing new ever wins.
        if (_chosen.Length > 0 && _manager != null)
        {
            try
            {
                // Any failure while listing sessions also drops the pin.
                if (_manager.GetSessions().All(x => x.SourceAppUserModelId != _chosen))
                    _chosen = "";
            }
            catch { _chosen = ""; }
        }

        // Events are trusted, but Windows occasionally drops the one for a
        // fresh play, and the widget then shows nothing until the track
        // changes. Re-check: if something is actually playing and we aren't
        // showing it, attach it ourselves. Never while a pinned player is
        // closed: that would swap it for another and destroy the pin.
        if (_manager != null && !_playing && _chosen.Length == 0)
        {
            try
            {
                var playing = _manager.GetSessions().FirstOrDefault(s =>
                    s.GetPlaybackInfo().PlaybackStatus ==
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);
                if (playing != null && playing != _session)
                    Attach(playing);
            }
            catch { }
        }

        // Legacy detection runs only when no session is attached, and its track is cleared as soon
        // as one attaches.
        if (_session != null)                 // real session wins; stop scanning
        {
            _legacy = null;
            return;
        }
        var track = LegacyPlayers.Detect();
        // Changed fires only when the detected track differs from the last one, so repeated polls
        // with the same track stay quiet.
        if (track != _legacy)
        {
            _legacy = track;
            Changed?.Invoke();
        }
    }

    public bool Ready => _manager != null;

    public async Task InitAsync()
    {
        try
        {
            _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            _manager.CurrentSessionChanged += (m, _) =>
            {
                var s = m.GetCurrentSession();
                // Once a player is pinned, only that player drives the island,
                // even when another app starts playing.
                if (_chosen.Length > 0 && _session != null && s?.SourceAppUserModelId != _chosen) return;
                // Only switch away from a playing track if the new one is playing too —
                // otherwise every notification/app starting paused would hijack the island.
                if (_playing && _session != null && s != null && s != _session &&
                    s.GetPlaybackInfo().PlaybackStatus !=
                        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                    return;
                Attach(s);
            };
            Attach(_manager.GetCurrentSession());
        }
        catch (Exception ex) { Log.Write("media: " + ex.Message); }
    }

    /// <summary>
    /// Unhooks the previous session, clears every cached field and, for a non-null session, hooks
    /// its events and reads playback and timeline under the lock. Media properties load
    /// asynchronously afterwards, so titles appear after the first Changed. A null session leaves
    /// the service empty.
    /// </summary>
    private void Attach(GlobalSystemMediaTransportControlsSession? session)
    {
        lock (_lock)
        {
            if (_session != null)
            {
                _session.MediaPropertiesChanged -= OnPropertiesChanged;
                _session.PlaybackInfoChanged -= OnPlaybackChanged;
                _session.TimelinePropertiesChanged -= OnTimelineChanged;
            }
            _session = session;
            _title = _artist = _source = _appId = _album = "";
            _playbackType = null;
            _art = null;
            _playing = false;
            _position = _duration = TimeSpan.Zero;
            _positionAt = default;
            if (session != null)
            {
                session.MediaPropertiesChanged += OnPropertiesChanged;
                session.PlaybackInfoChanged += OnPlaybackChanged;
                session.TimelinePropertiesChanged += OnTimelineChanged;
                _appId = session.SourceAppUserModelId ?? "";
                _source = PrettyAppName(_appId);
                ReadPlayback(session);
                ReadTimeline(session);
            }
        }
        Changed?.Invoke();
        // Properties are read after the lock is released because the read awaits;
        // ReadPropertiesAsync takes the lock itself when it stores its results.
        if (session != null) _ = ReadPropertiesAsync(session);
    }

    private void OnPropertiesChanged(GlobalSystemMediaTransportControlsSession s,
                                     MediaPropertiesChangedEventArgs e) => _ = ReadPropertiesAsync(s);
    private void OnPlaybackChanged(GlobalSystemMediaTransportControlsSession s,
                                   PlaybackInfoChangedEventArgs e)
    {
        // Events can still arrive from a session that was just detached; only the attached one is
        // read.
        lock (_lock) { if (s == _session) ReadPlayback(s); }
        Changed?.Invoke();
    }
    private void OnTimelineChanged(GlobalSystemMediaTransportControlsSession s,
                                   TimelinePropertiesChangedEventArgs e)
    {
        // Without this the island computes position against a stale start time
        // and shows an offset when dragging to the start.
        lock (_lock) { if (s == _session) ReadTimeline(s); }
        Changed?.Invoke();
    }

    /// <summary>For diagnostics.</summary>
    public string RawTimeline()
    {
        var s = _session;
        if (s == null) return "no session";
        try
        {
            var t = s.GetTimelineProperties();
            return $"app={s.SourceAppUserModelId} pos={t.Position.TotalSeconds:0.000} " +
                   $"start={t.StartTime.TotalSeconds:0.0} updated={(DateTimeOffset.Now - t.LastUpdatedTime).TotalSeconds:0.000}s ago";
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>None / Track / List for the current session, null if unsupported.</summary>
    public MediaPlaybackAutoRepeatMode? Repeat
    { get { lock (_lock) return _session == null ? null : _repeat; } }
    public bool CanRepeat { get { lock (_lock) return _session != null && _canRepeat; } }

    /// <summary>Repeat off, then List repeat, then Track repeat.</summary>
    public async void CycleRepeat()
    {
        try
        {
            var s = _session;
            if (s == null) return;
            // Order: any other mode, including unsupported or null, goes to List, then List to
            // Track, then Track to None. The cached mode changes only when the player accepts.
            var next = _repeat switch
            {
                MediaPlaybackAutoRepeatMode.Track => MediaPlaybackAutoRepeatMode.None,
                MediaPlaybackAutoRepeatMode.List => MediaPlaybackAutoRepeatMode.Track,
                _ => MediaPlaybackAutoRepeatMode.List
            };
            if (await s.TryChangeAutoRepeatModeAsync(next))
            {
                lock (_lock) _repeat = next;
                Changed?.Invoke();
            }
        }
        catch { }
    }

    private void ReadPlayback(GlobalSystemMediaTransportControlsSession s)
    {
        try
        {
            var wasPlaying = _playing;
            var info = s.GetPlaybackInfo();
            // A missing playback type never clears one already seen, so a later event without a
            // type cannot unhide a video.
            if (info.PlaybackType != null) _playbackType = info.PlaybackType;
            _repeat = info.AutoRepeatMode;
            _canRepeat = info.Controls.IsRepeatEnabled;
            _playing = info.PlaybackStatus ==
                       GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            // On pause, the time played since the last anchor is folded into the position and the
            // anchor moves to now. On resume, only the anchor is restarted. An unset anchor
            // (default) is never extrapolated from.
            if (wasPlaying && !_playing)
            {
                if (_positionAt != default)
                {
                    _position += DateTimeOffset.Now - _positionAt;
                    _positionAt = DateTimeOffset.Now;
                }
            }
            else if (!wasPlaying && _playing)
                _positionAt = DateTimeOffset.Now;
        }
        catch { }
    }

    private void ReadTimeline(GlobalSystemMediaTransportControlsSession s)
    {
        try
        {
            var t = s.GetTimelineProperties();
            // Counted from StartTime, like the duration and a seek.
            _position = t.Position - t.StartTime;
            // Duration is the span from StartTime to EndTime, not EndTime alone. With start 5 s
            // and end 185 s it is 180 s.
            _duration = t.EndTime - t.StartTime;
            // The anchor comes from the player's own update time, so the UI can extrapolate the
            // position from when the player last reported it.
            _positionAt = t.LastUpdatedTime;
        }
        catch { }
    }

    private async Task ReadPropertiesAsync(GlobalSystemMediaTransportControlsSession s)
    {
        try
        {
            var props = await s.TryGetMediaPropertiesAsync();
            if (props == null) return;
            System.Windows.Media.Imaging.BitmapImage? art = null;
            if (props.Thumbnail != null) art = await LoadArtAsync(props.Thumbnail);

            lock (_lock)
            {
                // Thumbnail loading is awaited outside the lock, so by now another session may be
                // attached; results from the old one are dropped.
                if (s != _session) return; // stale
                _title = props.Title ?? "";
                _artist = props.Artist ?? "";
                _album = props.AlbumTitle ?? "";
                if (props.PlaybackType != null) _playbackType = props.PlaybackType;
                _art = art;
            }
            Changed?.Invoke();
        }
        catch { }
    }

    private static async Task<System.Windows.Media.Imaging.BitmapImage?> LoadArtAsync(
        Windows.Storage.Streams.IRandomAccessStreamReference reference)
    {
        try
        {
            using var stream = await reference.OpenReadAsync();
            using var managed = stream.AsStreamForRead();
            // The WinRT stream is copied into memory so the bitmap can decode fully on load and be
            // frozen, making it usable from the UI thread after the source stream is disposed.
            var ms = new MemoryStream();
            await managed.CopyToAsync(ms);
            ms.Position = 0;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decoding at 400 px wide keeps memory bounded for large covers; height follows the
            // aspect ratio.
            bmp.DecodePixelWidth = 400; // pre-scale, cheap and crisp
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>True when the session should be hidden entirely: any video
    /// playback or messenger voice note. Voice notes are surfaced as "audio"
    /// sessions with an Opus file as title, hence the extension check.</summary>
    private static bool IsIgnoredVideoOrVoice(string appId, string title, string artist,
                                              string album, MediaPlaybackType? type)
    {
        // Any session the player marks as Video is hidden whatever its app or title.
        if (type == MediaPlaybackType.Video) return true;

        string app = (appId ?? "").ToLowerInvariant();
        string t = (title ?? "").ToLowerInvariant();
        string a = (artist ?? "").ToLowerInvariant();
        string al = (album ?? "").ToLowerInvariant();

        // Players that are video-only by nature — their music counterpart is a
        // separate app, so hiding the whole player is safe.
        if (app.Contains("telegram") || app.Contains("whatsapp") || app.Contains("viber") ||
            app.Contains("discord") || app.Contains("skype") || app.Contains("teams") ||
            app.Contains("vlc") || app.Contains("mpc-hc") || app.Contains("mpc-be") ||
            app.Contains("potplayer") || app.Contains("mpv") || app.Contains("kmplayer") ||
            app.Contains("zunevideo") || app.Contains("movies") ||
            app.Contains("netflix") || app.Contains("kinopoisk"))
            return true;

        // Voice message session titles.
        if (t.Contains("голосовое") || t.Contains("voice message") || t.Contains("audio message") ||
            t.Contains("видеосообщение") || t.Contains("видео от ") || t.Contains("кружочек") ||
            t.Contains("voice_") ||
            t.EndsWith(".mp4") || t.EndsWith(".mkv") || t.EndsWith(".webm") ||
            t.EndsWith(".avi") || t.EndsWith(".mov") || t.EndsWith(".ogg") || t.EndsWith(".opus") ||
            a.Contains("голосовое") || a.Contains("voice message"))
            return true;

        // Browser-borne video. Browsers are never ignored wholesale — the same
        // session carries actual web music — but tab titles tell video apart.
        bool isBrowser = app.Contains("chrome") || app.Contains("msedge") || app.Contains("firefox")
            || app.Contains("zen") || app.Contains("opera") || app.Contains("yandex")
            || app.Contains("browser") || app.Contains("brave") || app.Contains("vivaldi");
        // Browsers are filtered by title and artist only, since the app id alone cannot tell web
        // music from web video.
        if (isBrowser)
        {
            // YouTube Music is audio by definition; everything else is a video page.
            if (t.Contains("youtube") && !t.Contains("youtube music") && !a.Contains("youtube music"))
                return true;
            if (t.Contains("twitch") || t.Contains("tiktok") || t.Contains("rutube") ||
                t.Contains("vk видео") || t.Contains("vk video") || t.Contains("вк видео") ||
                t.Contains("shorts") || t.Contains("reels") || t.Contains("смотреть онлайн") ||
                t.Contains("кинопоиск") || t.Contains("серия") || t.Contains("трансляц") ||
                a.Contains("twitch") || a.Contains("tiktok") || a.Contains("vk видео") ||
                al.Contains("youtube") && !al.Contains("youtube music"))
                return true;

            // A messenger open in the browser sends back its chat title as the
            // track, with no artist. Real pages play '… - Artist - Site'.
            if (string.IsNullOrWhiteSpace(artist) &&
                (t.Contains("вконтакте") || t.Contains("мессенджер") || t.Contains("telegram") ||
                 t.Contains("vk.com") || t.Contains("vk.ru")))
                return true;
        }
        return false;
    }

    public async void TogglePlayPause()
    {
        try
        {
            if (_session != null) await _session.TryTogglePlayPauseAsync();
            else if (_legacy != null) LegacyPlayers.PlayPause(_legacy);
        }
        catch { }
    }

    /// <summary>Everything playing, including VK's separate voice-note
    /// session. Paired earbuds report around half a second of silence on
    /// their way in, so voice reach for the media session directly: the
    /// streams-API toggle then reads a stale state and starts the player
    /// instead of pausing it.</summary>
    public async void PauseAllPlaying()
    {
        try
        {
            if (_manager != null)
                foreach (var s in _manager.GetSessions())
                {
                    try
                    {
                        // Sessions are paused one by one; a failure on one is swallowed so the
                        // rest still get paused.
                        var st = s.GetPlaybackInfo()?.PlaybackStatus;
                        if (st == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                            await s.TryPauseAsync();
                    }
                    catch { }
                }
            // A legacy track is toggled only when it reports playing, because its only control is
            // a toggle.
            if (_legacy is { Playing: true })
                LegacyPlayers.PlayPause(_legacy);
        }
        catch { }
    }

    public async void Next()
    {
        try
        {
            if (_session != null) await _session.TrySkipNextAsync();
            else if (_legacy != null) LegacyPlayers.Next(_legacy);
        }
        catch { }
    }

    public async void Previous()
    {
        try
        {
            if (_session != null) await _session.TrySkipPreviousAsync();
            else if (_legacy != null) LegacyPlayers.Previous(_legacy);
        }
        catch { }
    }

    public async void Seek(TimeSpan position)
    {
        try
        {
            var s = _session;
            if (s == null) return;

            var tl = s.GetTimelineProperties();
            long startTicks = tl?.StartTime.Ticks ?? 0;
            long endTicks = tl?.EndTime.Ticks ?? 0;
            // MinSeekTime and MaxSeekTime are used only when they form a real range; otherwise the
            // track start and end bound the seek instead.
            long minSeekTicks = tl != null && tl.MaxSeekTime > tl.MinSeekTime
                ? tl.MinSeekTime.Ticks
                : startTicks;
            long maxSeekTicks = tl != null && tl.MaxSeekTime > tl.MinSeekTime
                ? tl.MaxSeekTime.Ticks
                : endTicks;

            // The requested position is relative to the track start, while the session expects the
            // same scale as StartTime, so the start is added back. Negative requests count as
            // zero.
            long ticksGlobal = startTicks + Math.Max(0, position.Ticks);

            if (maxSeekTicks > minSeekTicks)
            {
                // The target is kept 100 ms inside the seek start and 200 ms inside the seek end,
                // each capped at a quarter of the range so short ranges stay valid. With a 0-to-10
                // s range a request of 0 becomes 0.1 s and 12 s becomes 9.8 s.
                long minEdge = minSeekTicks + Math.Min(TimeSpan.FromMilliseconds(100).Ticks, (maxSeekTicks - minSeekTicks) / 4);
                long maxEdge = maxSeekTicks - Math.Min(TimeSpan.FromMilliseconds(200).Ticks, (maxSeekTicks - minSeekTicks) / 4);
                ticksGlobal = Math.Clamp(ticksGlobal, minEdge, Math.Max(minEdge, maxEdge));
            }
            else if (ticksGlobal <= 0)
            {
                ticksGlobal = TimeSpan.FromMilliseconds(100).Ticks;
            }

            bool ok = await s.TryChangePlaybackPositionAsync(ticksGlobal);

            if (!ok && tl != null)
            {
                long currentPos = tl.Position.Ticks;
                long diff = ticksGlobal - currentPos;

                // When the player rejects a direct seek, a jump of more than 3 s in either
                // direction falls back to a single fast-forward or rewind step; smaller gaps are
                // left as rejected.
                if (diff > TimeSpan.FromSeconds(3).Ticks)
                {
                    ok = await s.TryFastForwardAsync();
                }
                else if (diff < -TimeSpan.FromSeconds(3).Ticks)
                {
                    ok = await s.TryRewindAsync();
                }
            }

            if (ok)
            {
                lock (_lock)
                {
                    // The session may have been replaced while the seek was awaited; only the
                    // session that was seeked updates the cached position.
                    if (s == _session)
                    {
                        _position = TimeSpan.FromTicks(Math.Max(0, ticksGlobal - startTicks));
                        _positionAt = DateTimeOffset.Now;
                    }
                }
                Changed?.Invoke();
            }
            else
            {
                Log.Write($"media seek: rejected by '{s.SourceAppUserModelId}' (pos={position:mm\\:ss})");
            }
        }
        catch (Exception ex)
        {
            Log.Write("media seek: " + ex.Message);
        }
    }

    private static string PrettyAppName(string aumid)
    {
        if (string.IsNullOrEmpty(aumid)) return "";
        // Browser web-app ids are shown as the browser prefix plus a web-app label, with MSEdge
        // shortened to Edge. The check needs the marker after position 0, so an id that starts
        // with it falls through.
        var crxIdx = aumid.IndexOf("._crx_", StringComparison.OrdinalIgnoreCase);
        if (crxIdx > 0)
        {
            var browser = aumid[..crxIdx];
            var bName = browser.Equals("MSEdge", StringComparison.OrdinalIgnoreCase) ? "Edge" : browser;
            return bName + Loc.T(" · веб-приложение");
        }
        var s = aumid;
        // For packaged ids only the part after the last '!' is kept, and a trailing .exe is
        // removed.
        var bang = s.LastIndexOf('!');
        if (bang >= 0) s = s[(bang + 1)..];
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
        if (s.Contains("webview2", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("DynamicIsland", StringComparison.OrdinalIgnoreCase))
            return Loc.T("Яндекс Музыка");

        // Every "App" substring is removed, case-sensitively, not just a suffix.
        s = s.Replace("App", "", StringComparison.Ordinal).Trim();
        if (s.Length == 0) return "";

        // Hex ID like 4B62E112C659... (usually Browser Host or some WebView)
        if (s.Length >= 12 && s.All(Uri.IsHexDigit))
            return Loc.T("Браузер");

        return char.ToUpper(s[0]) + s[1..];
    }
}

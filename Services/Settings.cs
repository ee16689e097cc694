using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DynamicIsland.Services;

// Remembers choices between runs (%AppData%\DynamicIsland\settings.json). Missing or
// unreadable file = defaults, so a fresh install just works.
public sealed class Settings
{
    public static bool FirstRun { get; private set; }
    public static Settings Current { get; } = Load();
    private const int CurrentVersion = 3;

    // Safe mode — the next-start-only isolation switch. Settings are already on disk by the
    // time the app has interesting state (per-call swaps), so the cleanest "no touching the
    // OS config on this run" is: load, flip the few settings that drive system-level side
    // effects off, and forget those flips at Save(). Anything the user actually changes
    // during the safe-mode run still persists — only the originally-loaded values around
    // the swapped keys are put back to disk.
    private Dictionary<string, (JsonNode? was, JsonNode? now)>? _safeSwaps;
    /// <summary>
    /// Call this before anything reads the run's settings and at most once. A second call would
    /// take the already-flipped values as the user's own and write those back.
    /// </summary>
    public void EnterSafeMode()
    {
        // Set first so the rest of the run can check Safe even if the snapshot below yields
        // nothing.
        Safe = true;

        // Snapshot the user's authored values BEFORE we flip anything off, so the flip can
        // be undone at Save() without losing the original snapshot.
        var authored = JsonSerializer.SerializeToNode(this) as JsonObject;

        // Defer known side-effect-adjacent fields. Keep aesthetics + lists + identity
        // intact so the app looks and behaves the same way as the user's authored config;
        // only gate the runtime chrome.
        ShowLevels        = false;   // HUD level-slider takeover on volume keys.
        ShowProgress      = false;   // No progress hairline under the pill.
        FollowMonitor     = false;   // No Screen.AllScreens reads.
        Karaoke           = false;   // No music/vocal split.
        PillExtra         = 0;       // No battery polling.
        Roundness         = 100;     // Default corner radius.
        IdleOpacity       = 100;     // No idle fade.
        Font              = "";      // Back to default UI font on WPF controls.
        GeminiVoiceApiKey = "";      // Kill any pending live-voice WebSocket handshake.
        Onboarded         = true;    // Land on the status-peek, not the "tap me to set up" prompt.
        SeenVersion       = Updater.Current.ToString(CurrentVersion); // No "what's new" toast.

        // Serialize a second time after the flips so both sides are compared in the same JSON
        // shape the file uses, not as CLR values.
        var flipped = JsonSerializer.SerializeToNode(this) as JsonObject;

        // Create the map before the null check, so Save() gets an empty map rather than null when
        // either snapshot fails. In that case nothing is reverted.
        _safeSwaps = new Dictionary<string, (JsonNode?, JsonNode?)>();
        if (authored is null || flipped is null) return;
        // Only keys whose JSON changed are recorded. A setting the user already had off, such as
        // Karaoke being false, adds no entry, and Save() leaves it alone.
        foreach (var (key, now) in flipped)
        {
            // Both snapshots come from the same type, so every key in flipped is also in authored.
            var was = authored[key];
            // DeepClone detaches the values from their parent objects. A JsonNode can have only
            // one parent, so Save() could not assign them into a new object otherwise.
            if (!JsonNode.DeepEquals(was, now))
                _safeSwaps[key] = (was?.DeepClone(), now?.DeepClone());
        }
        // Logs the names of the keys that actually changed, or says that none did.
        Log.Write("safe mode: " + (_safeSwaps.Count == 0
            ? "nothing to switch off"
            : "off for this run: " + string.Join(", ", _safeSwaps.Keys)));
    }

    /// <summary>
    /// Runs once, through the static initializer of Current. FirstRun is only meaningful after
    /// Current has been touched.
    /// </summary>
    private static Settings Load()
    {
        // The existence check is taken once, before reading, so FirstRun and the Onboarded
        // override agree even if the read below fails.
        var fileExisted = File.Exists(FilePath);
        FirstRun = !fileExisted;
        Settings s;
        try
        {
            // A file holding the JSON literal null deserializes to null and falls back to
            // defaults, the same as a parse error or an I/O error.
            s = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { s = new(); }
        // An existing settings file means the user has been here before: skip the intro.
        if (fileExisted) s.Onboarded = true;
        // Glass behind text is the default now. v<3 came from the era when the glass was a
        // dial and the liquid waves shipped on top. Reset it once so current users see the
        // new defaults too — anything they set after this migration sticks.
        if (s.Version < CurrentVersion) { s.GlassOpacity = 1; s.LiquidWaves = false; s.Version = CurrentVersion; }
        // Any file written before Version existed reads as 0 and gets the migration once. After
        // that, Save() stores 3 and the reset never runs again.
        return s;
    }

    /// <summary>
    /// The per-user roaming AppData folder, so each Windows account keeps its own settings.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DynamicIsland", "settings.json");

    // Safe mode is a one-run isolation switch: EnterSafeMode turns a few side-effect settings
    // off for this run only, and Save() writes the user's original values for those back to
    // disk, so the next normal start sees them again.
    public static bool Safe { get; private set; }
    /// <summary>
    /// When ReadOnly is set, Save() writes nothing. In-memory changes still apply for this run but
    /// are lost at exit.
    /// </summary>
    public static bool ReadOnly { get; set; }

    /// <summary>
    /// Writes the whole object each time. Fields that aren't properties here, such as
    /// TranslateTarget, never reach the file.
    /// </summary>
    public void Save()
    {
        if (ReadOnly) return;
        try
        {
            // CreateDirectory does nothing if the folder already exists, so this is safe on every
            // call.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writes to a sibling .tmp file and then moves it over the real file, so a crash
            // mid-write leaves the previous settings.json whole.
            var tmp = FilePath + ".tmp";

            // Serialize, then let the safe-mode swaps revert for THIS write only — the
            // in-memory values stay as they are, so any code that reads the current run's
            // settings mid-flight is unaffected.
            var node = JsonSerializer.SerializeToNode(this) as JsonObject ?? new JsonObject();
            // A key is put back only while its value still equals the safe-mode value. If the user
            // changed it during this run, for example turning ShowLevels back on, their new value
            // is saved instead.
            if (_safeSwaps is not null)
                foreach (var (key, (was, now)) in _safeSwaps)
                    if (JsonNode.DeepEquals(node[key], now))
                        node[key] = was?.DeepClone();
            // Indented output, so the file can be read and edited by hand.
            File.WriteAllText(tmp, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // overwrite: true replaces the old file in one move. Any failure is swallowed and the
            // previous file stays as it was.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Null means no weather city has been chosen.
    /// </summary>
    public string? City { get; set; }

    // Where the island sits: horizontal center (px from screen left) and top edge.
    // Null = default placement.
    public double? CenterX { get; set; }
    /// <summary>
    /// Top is measured in pixels from the screen's top edge, like CenterX.
    /// </summary>
    public double? Top { get; set; }

    public bool Hidden { get; set; }
    public bool DarkTheme { get; set; } = true;

    public string IslandColor { get; set; } = "Black";  // pill body: a preset name or "#RRGGBB"; black keeps the notch illusion
    public string AccentColor { get; set; } = "Auto";   // accent: "Auto"/"Charged"/"Ghost"/"Memory"/"#RRGGBB"

    // Preset theme ids that pin the island/accent as a set. Empty / unknown = manual
    // (the per-control pickers + AccentColor/IslandColor strings rule).
    public string ThemeId { get; set; } = "";

    // Scene preset: backdrop gradient + accent + glow keyed by a mood
    // ("calm" / "focus" / "session" / "fever" / "chorus" / "pomodoro" /
    // "learning"). Empty = Auto.
    public string Scene { get; set; } = "";

    // The island shows the current tab-page's photo as the whole background. Off = classic look.
    public bool IslandPhoto { get; set; }

    // Background fill transparency of the pill: 0 = classic solid colour,
    // higher = more see-through (text keeps its contrast backplate).
    public double GlassOpacity { get; set; } = 1;

    // The pill's underwater glow; off by default.
    public bool LiquidWaves { get; set; } = false;

    // 0 = off, 1 = barely-there, 2 = present, 3 = strong. Remembered across runs.
    public int LiquidStrength { get; set; } = 2;

    public string? Character { get; set; }   // mascot pinned by the user tapping the logo; null = rotate
    public bool Reactive { get; set; }        // the logo tips toward where the mouse is
    public bool WeatherEffects { get; set; } = true; // rain/snow on the card while you're in Weather

    public bool HomeAppsCollapsed { get; set; } = true; // Home: the app launcher strip
    public bool ClaudeGlow { get; set; }      // soft glow while the assistant is answering
    public bool HandDrawn { get; set; }       // the surface wears a hand-drawn 1px pencil line
    public bool Glass { get; set; } = true;          // frosted backdrop behind text (see GlassOpacity, the strength dial)
    public bool ShowCapsLock { get; set; }    // show the Caps Lock state
    public bool ShowLevels { get; set; } = true;     // the pill's Volume/Brightness level chip
    public bool ShowProgress { get; set; } = true;    // hairline "where are we in the song" line under the pill
    public bool FollowMonitor { get; set; } = true;  // move along when you move to another screen
    public int PillExtra { get; set; } = 1;           // 0 off, 1 battery %, 2 battery icon
    public string? PillClock { get; set; } = "Glow";  // the pill's clock style
    public string? PillRight { get; set; } = "Brand";    // the pill's right control: "Brand" the hub (default), "Character" the mascot, "None" nothing, or a tab name
    public List<string>? TabOrder { get; set; } = null; // resolved at each use, seeded from the first-run order (TabBar.Resolve)
    /// <summary>
    /// The default hides seven tabs. Any tab not in this list shows on the tab bar.
    /// </summary>
    public List<string> HiddenTabs { get; set; } = new(new[] { "Music", "Arcade", "Photos", "Home", "Capture", "Focus", "Tools" }); // tabs kept off the tab bar
    /// <summary>
    /// Stored as a percentage. Safe mode resets it to 100, the same as the default, so any other
    /// value is reverted at Save().
    /// </summary>
    public int Roundness { get; set; } = 100;           // 0..100 -> 18..34 radius
    /// <summary>
    /// Values are percentages. 100 means no fade, which is why safe mode forces it.
    /// </summary>
    public int IdleOpacity { get; set; } = 100;         // 40..100, fades to this when away
    public bool ShowShadow { get; set; } = true;
    public bool MenuButton { get; set; } = true;        // the kebab beside the gear that holds every toggle
    public string Font { get; set; } = "";              // empty = the system UI font
    public bool Clock12 { get; set; } = true;          // 12-hour clock
    public bool ClockSeconds { get; set; }              // Home clock shows seconds
    /// <summary>
    /// The value is in milliseconds. The default 400 gives a little under half a second before the
    /// pill expands.
    /// </summary>
    public int HoverDelay { get; set; } = 400;          // pill expand wait, ms; 0 = instant
    public bool Sounds { get; set; }                     // interface sounds, off out of the box
    public bool Onboarded { get; set; }                  // set true after the first tab intro
    public string? SeenVersion { get; set; }             // newest version whose "What's new" we've shown
    public List<CustomTheme> CustomThemes { get; set; } = new(); // the Style section's own themes
    public bool ChatLarge { get; set; }                   // the chat shell renders larger — explicit user opt-in (Settings -> Looks)
    public bool YandexMusicLarge { get; set; }            // Yandex Music's own shell renders larger — its own flag, same opt-in gesture
    public string? YandexMusicToken { get; set; }         // OAuth for the Yandex sys-tab — empty = prompt
    // VK Music: the captured cookie block rides every fetch, VkUserId is the logged-in
    // account, VkUserName is that account's name — kept here, because login doesn't always
    // hand it over (a restored session).
    public string? VkCookies { get; set; }
    public long VkUserId { get; set; }
    public string? VkUserName { get; set; }
    public string? VkMusicLink { get; set; }
    public bool DiscordSidePill { get; set; }             // ship the Discord shell's sys-state to the windowless sidecar
    public bool ShowDiscordCall { get; set; } = true;     // show the Messengers page's active Discord call pill
    public bool SmartIsland { get; set; } = true;         // AI-organized island: best tab may jump to the front
    public Dictionary<string, int[]>? TabHabits { get; set; } // tab usage habits
    /// <summary>
    /// Kept nullable so a file without this key reads as null instead of false.
    /// </summary>
    public bool? CaptureHidden { get; set; } = true;     // hide our own island from screen recordings/screenshots (Win10 2004+). Nullable for old settings.json that predate the toggle — null collapses to true
    public bool ShowKeyboardLayout { get; set; } = true;
    public bool LockPosition { get; set; } = true;        // drags are off until you mean it; existing users keep their saved choice
    public int IslandScale { get; set; } = 1;            // 0 Compact / 1 Default / 2 Immersive
    public List<string>? HideInApps { get; set; }        // titles/classes the island steps aside for; null = first-run defaults
    public string OpenHotkey { get; set; } = "win+y";    // open/close; also remappable to a Copilot key
    public bool CommandHotkeyEnabled { get; set; } = false; // off by default: a global fallback must never steal shortcuts when AI is unused
    public bool AssistantEnabled { get; set; } = false;
    public bool AssistantWakeWord { get; set; }
    public string AssistantWakeWordPhrase { get; set; } = "digital island";
    public bool AssistantGreeting { get; set; } = true;
    public List<string> LikedTracks { get; set; } = new(); // Yandex Music title liked from the island

    public List<YouTubeSavedTrack> YouTubeLikedTracks { get; set; } = new(); // YouTube songs the player recognized
    public List<YouTubeSavedTrack> VkLikedTracks { get; set; } = new(); // VK Music songs liked — resolved to audio urls at play time

    ///<summary>True = the low-graphics island's low-cost path (weak-GPU machines);
    /// null = pick from hardware once at first run and remember the answer.</summary>
    public bool? LiteGraphics { get; set; } = null;

    public int GlassTint { get; set; } = 55; // 0 faint wash..100 opaque dark, see XamlRoot.ApplyGlassBackdrop
    public bool BottomFade { get; set; } = true;

    public string Aura { get; set; } = "Full"; // the clock/intro aura ladder: Full/Lite/Off

    public bool Bouncy { get; set; } = true;      // the open spring — off means it glides, no overshoot
    public bool FastAnimations { get; set; } = false;  // faster open/switch animations
    public string TabIcons { get; set; } = "Bold"; // the tab icon set
    /// <summary>
    /// Compared against CurrentVersion in Load. Zero means the file predates versioning.
    /// </summary>
    public int Version { get; set; }
    public bool GameStats { get; set; }
    public bool GameStatsOnlyListed { get; set; }
    public List<string>? GameStatsApps { get; set; }
    public bool Karaoke { get; set; }                 // karaoke mode for music playback
    public bool MirrorNotifications { get; set; }     // shows the newest toast as an island preview
    public bool MirrorAllApps { get; set; }           // off: a preview only rides along for toggled apps; on: every toast previews
    public string? CalendarIcs { get; set; }          // read-only link to an .ics; blank = nothing fetched, ever
    public List<string>? Shelf { get; set; }            // files/folders dropped on the Notes page, parked here
    public List<Reminder>? Reminders { get; set; }      // reminders, until you clear them
    public bool PomodoroFocus { get; set; } = true;     // pomodoro sessions count as Focus — on by default; existing users keep theirs
    public int PomodoroWorkMin { get; set; } = 25;      // focus length — the classic
    public int PomodoroBreakMin { get; set; } = 5;      // break length
    public int PomodoroLongMin { get; set; } = 15;      // long break length
    /// <summary>
    /// PomodoroDone is only valid for this date. On a different day it counts from 0.
    /// </summary>
    public DateTime PomodoroCountedOn { get; set; }     // the day PomodoroDone belongs to — a new day starts at 0
    public int PomodoroDone { get; set; }               // full work sessions counted today (survives a restart)
    public List<Alarm>? Alarms { get; set; }            // alarms
    public string ClockFace { get; set; } = "This world"; // Home clock face
    public string ClockTab { get; set; } = "This world";  // pill clock face while the Weather tab is up — same styles as ClockFace
    public bool ClockSweep { get; set; } = true;            // light sweeping the pill clock
    public bool WidgetsOnTop { get; set; }              // pin the widget panel topmost over the desktop
    public bool WidgetsPaused { get; set; }             // widgets paused

    ///<summary>"Weather atmosphere": the whole island tints to today's weather
    /// condition. Off = the old subtle glow.</summary>
    public bool WeatherAtmosphere { get; set; } = true;
    public DateTime? StickyNote { get; set; }           // the note card's last value, remembered across runs
    public List<Note>? Notes { get; set; }              // the sticky notes, newest first (StickyNote picks one by Created)

    public string PhotoMode { get; set; } = "Off";  // on the island: Off / Single / Folder
    public string PhotoFolder { get; set; } = "";   // Folder mode: rotate everything in it
    public string PhotoFile { get; set; } = "";     // Single mode: always this one picture
    public int PhotoIntervalMin { get; set; } = 10;   // folder slideshow cadence while the island is closed
    public bool PhotoShuffle { get; set; }          // shuffle instead of folder order
    public bool PhotoSubfolders { get; set; }       // Photos page: include subfolders
    public bool PhotoKenBurns { get; set; }         // Photos page: slow pan-and-zoom while you watch
    public Dictionary<string, double[]>? PhotoFocus { get; set; } // normalized 0..1 focus point per photo
    public string RestoreToasts { get; set; } = "Ask"; // "Ask" | "Restore" | "Leave" — what happens with toasts swallowed at startup
    public string ToastsBeforeFocus { get; set; } = ""; // FocusMode's record of Windows' toast switch ("0"/"1") to put back; "" = none pending
    public bool HideInFullscreen { get; set; } = true; // a fullscreen/F11 app hides the island; off = stays up
    public bool Docked { get; set; } = true;            // pulls up to the screen edge when the mouse leaves, and back when it reaches the top
    public bool ExpandOnHover { get; set; } = false;    // for Docked mode: hovering the docked edge slides the island back down — off by default
    public bool HomeActions { get; set; } = true;      // the home actions row while idle on Home
    public bool HomeMusic { get; set; } = true;        // show the live player status on the idle Home pill
    public bool HomeWeather { get; set; } = true;      // swap the idle hero for live weather on Home
    public List<string> Actions { get; set; } = new() { "Screenshot region", "Record screen", "Photos", "Minimize all windows", "Bright Screen", "Dark Screen", "Lots of Windows", "Ask Elias", "Teldelia.bat", "Teldelia", "Gemini", "VK Music Playlist", "Spatial sound", "Equalizer", "Sandbox", "X", "WhatApp", "Git", "Ollama", "Midjourney", "Visual Studio", "Render X", "Voxel Space Editor", "DayZ", "Flappy Bird", "Minecraft", "GitHub" }; // the island's quick-command list
    public string Command { get; set; } = "";          // the command box's last value, remembered across runs
    public string TranslateTo { get; set; } = "";       // translation target language (ISO code, e.g. "en","de","ja"); blank = follow the interface language via Loc.Lang

    /// <summary>
    /// JsonIgnore keeps the computed value out of settings.json and out of the safe-mode diff.
    /// </summary>
    [JsonIgnore]
    // Blank TranslateTo falls back to the live Loc.Lang, so the interface language choice
    // alone retargets translation without a second picker.
    public string TranslateTarget => string.IsNullOrWhiteSpace(TranslateTo) ? Loc.Lang : TranslateTo;
    public string Language { get; set; } = "";          // UI language code (en/es/hi/pt/fr/ang/epo/ko/ja/lfn/tok/zh-CN/el/sjn), or empty for English (Loc source of truth)
    public bool AutoUpdateCheck { get; set; } = true;   // check for new beta/releases in the background
    public List<string>? DockApps { get; set; }         // dock targets in order; null = first-run defaults
    public bool HomeApps { get; set; }                  // show pinned app icons on the idle Home pill (off keeps the quote)
    public bool CleanDesktop { get; set; }              // hide desktop clutter while the app runs, restored on exit
    public bool TaskbarWasAutoHide { get; set; }        // the taskbar's auto-hide state before we changed it, restored on close
    public bool IconsWereVisible { get; set; }          // were the desktop icons visible before we hid them?
    public bool RecordSystemAudio { get; set; } = true; // system / game sound in screen recordings
    public bool RecordMicrophone { get; set; }          // microphone in screen recordings
    public string RecordFolder { get; set; } = "";      // empty = the default Videos\Teldelia folder
    public string RecordQuality { get; set; } = "high"; // low / medium / high
    public int RecordFps { get; set; } = 0;             // 0 = default; 24/30/60 as chosen
    public bool AccountSignedIn { get; set; }           // signed in to the account
    public string? AccountLogin { get; set; }           // the claimed login — cosmetic, the server's the word on identity
    public string? AccountPasswordHash { get; set; }     // password hash for account re-authentication; cleared on sign-out
    ///<summary>The plan the app trusts: "free" / "pro" / "ultimate" (empty = free). Set only after the
    /// server's license check — never set by hand.</summary>
    public string LicensePlan { get; set; } = "";

    /// <summary>Whether the license grant is lifetime, and its last seen expiry (unix seconds; null = lifetime / unknown).</summary>
    public bool LicenseLifetime { get; set; }
    public long? LicenseExpiresAt { get; set; }
    public string LastAnnouncement { get; set; } = "";  // newest announcement already shown — toast at most once per line
    // The chat provider: "Local" = the bundled model (runs on the machine), "Cloud" = a hosted AI gateway.
    public string ChatProvider { get; set; } = "Local";
    public string GeminiVoiceApiKey { get; set; } = "";
    public List<string>? DesktopWidgets { get; set; }  // widgets on the desktop (null at first run, seeded from WidgetsView.Catalog)
    public Dictionary<string, double[]>? WidgetPlaces { get; set; } // each widget's own place on the grid; nothing stored = row reflow
    public string WidgetTheme { get; set; } = "Auto";  // the desktop widgets' own theme
    public Dictionary<string, string>? WidgetThemeOf { get; set; } // per-widget theme overrides; legacy data
    public bool WidgetLiveGlass { get; set; }   // live wallpaper glass behind the widgets
    public bool WidgetsHidden { get; set; }     // desktop widgets hidden
    public List<WidgetTodo>? WidgetTodos { get; set; }  // Tasks widget — text / source id / done per item; when null the widget falls back to the shared Reminders list
    /// <summary>
    /// Stored as text in yyyy-MM-dd format, not as a DateTime.
    /// </summary>
    public string WaterDay { get; set; } = "";    // yyyy-MM-dd of the glasses day — see TodayWidget.LogicalToday
    public int WaterCount { get; set; }           // glasses drunk that day
    public int WaterGoal { get; set; } = 8;       // the day's goal; reaching it is the "on track" badge
    public string CountdownTitle { get; set; } = "";  // the countdown sticky's last typed title
    public DateTime? CountdownDate { get; set; } // the countdown sticky's last picked date
    public Dictionary<string, string>? WidgetSizeOf { get; set; } // per-sticky size override: "S" compact, "M" default
    public Dictionary<string, string>? WidgetAccentOf { get; set; } // per-sticky accent: "auto"/null = the widget's built-in tone, else a preset name or "#RRGGBB"
    public Dictionary<string, double>? WidgetGlassOf { get; set; } // per-sticky dial (0-50%): the frosted backplate behind the glyphs, so busy wallpaper stops fighting them
    public bool WidgetTipShown { get; set; } // the one-time right-click hint — set once it's been shown
    public double GlassRefraction { get; set; } = 20;  // widget glass only: refraction span, px
    public double GlassBlur { get; set; } = 30;        // widget glass only: frost blur strength
    public string WidgetGrid { get; set; } = "off";  // widget grid snap: "off" or a named grid, see WidgetPanel.GridSnap
    public string MusicViz { get; set; } = "Spectrum"; // Music island visualizer: "Spectrum" or "Wave"
    public int LyricsOffsetMs { get; set; }                      // lyric clock trim: plus = lyrics display later, minus = earlier
    public double[]? EqGains { get; set; }                       // the 10-band equalizer's gains (-10..+10 dB); null = all flat
    public bool EqBypass { get; set; }                           // on = the equalizer passes audio through untouched
    public string EqPreset { get; set; } = "Flat";               // the selected fader preset: "Custom" keeps EqGains exactly as saved
    public Dictionary<string, double[]>? EqCustom { get; set; }  // one fader setup per output device
    public int WidgetGridVersion { get; set; }                   // bumps when WidgetGrid's default changes
    ///<summary>Saved widget layouts per screen profile.</summary>
    public Dictionary<string, System.Collections.Generic.Dictionary<string, double[]>>?
        WidgetLayouts { get; set; } // profile -> id -> AbsRect(x,y,w,h)
    /// <summary>
    /// The default list holds eight names, which matches the stated limit of 8.
    /// </summary>
    public List<string> WorldCities { get; set; } = new() // your world clock list — up to 8, pinned ones first. Null/empty reads as just the weather city.
        { "Spodick", "Берлин", "특이", "Los Angeles", "东京", "Յերեւան", "სოფელი", "Dubai" };
    public string GeminiVoice { get; set; } = "Kore";  // Gemini live prebuilt voice
    public int GeminiVoiceVolume { get; set; } = 100;                      // voice output volume 0-100, local mix only
    public Dictionary<string, string>? VoiceMacros { get; set; }          // "when phrase means" -> "run": alias overrides from the bridge's voiceMacro messages
    public string? UserTitle { get; set; } = null; // how the assistant addresses the user; null = the language's default
}

/// <summary>
/// Loads icons for files, programs and shell paths as frozen WPF images. It keeps a cache and does
/// no locking, so call it from one thread.
/// </summary>
public static class ShellIcons
{
    // IShellItemImageFactory pulls the display icon for any path off the shell, including exe
    // and steam:// URLs for games.
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, nint pbc, ref Guid riid,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out IShellItemImageFactory factory);

    /// <summary>
    /// GetObject fills a BITMAP struct describing a GDI bitmap. It returns 0 on failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern int GetObject(nint h, int size, ref BITMAP bmp);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint PrivateExtractIcons(string szFileName, int nIconIndex, int cxIcon, int cyIcon,
        nint[] phicon, uint[] piconid,
        uint nIcons, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    // Icons already looked up, per path and size.
    private readonly static Dictionary<(string, int), ImageSource?> Cache = new();

    /// <summary>
    /// Mirrors the Win32 BITMAP layout. The field order and types must match for GetObject to fill
    /// it correctly.
    /// </summary>
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public nint bmBits;
    }

    /// <summary>
    /// The GUID must be the shell's IID for IShellItemImageFactory. SHCreateItemFromParsingName is
    /// given this type's GUID.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so Get checks it against 0 (S_OK).
        /// </summary>
        [System.Runtime.InteropServices.PreserveSig]
        int GetImage(SIZE size, int flags, out nint phbm);
    }
    private struct SIZE { public int cx, cy; }
    /// <summary>
    /// ICONONLY asks for the icon, not a thumbnail of the content. BIGGERSIZEOK lets the shell
    /// return a larger image than asked for.
    /// </summary>
    private const int SIIGBF_BIGGERSIZEOK = 1, SIIGBF_ICONONLY = 4;

    /// <summary>
    /// Results are cached per path and size pair. A failed lookup stores null, so that path is
    /// never tried again at that size during this run.
    /// </summary>
    public static ImageSource? Get(string path, int size)
    {
        if (Cache.TryGetValue((path, size), out var cached)) return cached;

        // The exe's own resource icon first; the shell path is the fallback.
        ImageSource? src = null;
        if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            src = ExtractNativeExeIcon(path, size);

        if (src is null)
        {
            try
            {
                // The shell request is capped at 48px. A call for 64 or more asks for 48, and the
                // caller gets the larger image scaled by WPF.
                var sub = Math.Min(size, 48);
                var guid = typeof(IShellItemImageFactory).GUID;
                // With PreserveSig = false, a failing HRESULT throws here, and the catch below
                // turns it into a null result.
                SHCreateItemFromParsingName(path, 0, ref guid, out var factory);
                if (factory.GetImage(new SIZE { cx = sub, cy = sub },
                        SIIGBF_ICONONLY | SIIGBF_BIGGERSIZEOK, out var hbm) == 0)
                {
                    // FromHBitmap copies the pixels into managed memory, so the GDI bitmap is
                    // deleted right after, even if the conversion throws.
                    try { src = FromHBitmap(hbm); }
                    finally { DeleteObject(hbm); }
                }
            }
            catch { /* no icon for this target; caller draws a placeholder */ }
        }

        // The assignment is the return value, so the cache entry and the result are always the
        // same object.
        return (Cache[(path, size)] = src);
    }

    /// <summary>Pulls the icon straight from the exe's resources via PrivateExtractIcons
    /// (64px for large tiles, 48px otherwise), then DestroyIcon.</summary>
    private static ImageSource? ExtractNativeExeIcon(string exePath, int size)
    {
        try
        {
            // The first attempt uses 64px for requests of 64 or more and 48px otherwise. A request
            // for 96 tries 64 first.
            int firstSize = size >= 64 ? 64 : 48;
            nint[] one = new nint[1];
            uint[] ids = new uint[1];
            // Takes icon index 0 only, with one slot in each array. The return value is the number
            // of icons extracted.
            uint got = PrivateExtractIcons(exePath, 0, firstSize, firstSize, one, ids, 1, 0);
            // If the 64px attempt yields nothing, it retries at 48px. For a 48px request this
            // repeats the same call.
            if (got == 0 || one[0] == nint.Zero)
                got = PrivateExtractIcons(exePath, 0, 48, 48, one, ids, 1, 0);
            if (got > 0 && one[0] != nint.Zero)
            {
                try
                {
                    // Int32Rect.Empty takes the whole icon. The BitmapSource holds its own copy,
                    // so the HICON can be destroyed in the finally below.
                    var bmp = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        one[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the image read-only, so it can be shared across threads and
                    // stored in the static cache.
                    bmp.Freeze();
                    return bmp;
                }
                finally { DestroyIcon(one[0]); }
            }
        }
        catch { }
        // Any extraction failure lands here, and Get then falls back to the shell.
        return null;
    }

    /// <summary>32bpp HBITMAP -> frozen BitmapSource, rows flipped.</summary>
    private static BitmapSource? FromHBitmap(nint hbm)
    {
        var info = new BITMAP();
        // Only 32bpp bitmaps with pixel memory directly reachable through bmBits are accepted.
        // Anything else returns null.
        if (GetObject(hbm, System.Runtime.InteropServices.Marshal.SizeOf<BITMAP>(), ref info) == 0
            || info.bmBits == 0 || info.bmBitsPixel != 32) return null;

        // Abs of the height handles both orientations. stride comes from GDI, so row padding is
        // respected. A 48px image has a stride of 192 and uses 9216 bytes.
        int w = info.bmWidth, h = Math.Abs(info.bmHeight), stride = info.bmWidthBytes;
        var raw = new byte[stride * h];
        System.Runtime.InteropServices.Marshal.Copy(info.bmBits, raw, 0, raw.Length);
        var flipped = new byte[raw.Length];
        // The rows are copied in reverse order, so the top row of the image becomes the first row
        // of the buffer.
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(raw, row * stride, flipped, (h - 1 - row) * stride, stride);

        // Pbgra32 reads the bytes as premultiplied BGRA at 96 DPI, so one pixel equals one
        // device-independent unit.
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, flipped, stride);
        bmp.Freeze();
        return bmp;
    }
}

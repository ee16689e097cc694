using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace DynamicIsland.Services;

/// <summary>
/// Mirrors Windows notifications into the island, Telegram included.
///
/// It asks the OS's notification listener for what's in the notification
/// centre right now, picks out the new ones, and hands them over.
///
/// 1. The first poll returns everything already in the notification
///    centre. Replaying those would scream at launch, so that poll only
///    marks them as seen.
///
/// 2. A messenger can toast the same content more than once, so repeats
///    of identical content within a short window are collapsed.
///
/// So: dedupe by id, drop our own notifications, keep to messengers
/// unless all apps are wanted, and resolve a logo for each message.
/// </summary>
public sealed class NotificationMirror
{
    bool _primed;
    readonly object _historyLock = new();
    readonly List<HistoryEntry> _history = new();

    /// <summary>Recent notifications, newest first — kept for the assistant to pull.</summary>
    public List<HistoryEntry> GetRecent(string? appFilter = null, int maxCount = 10)
    {
        lock (_historyLock)
        {
            IEnumerable<HistoryEntry> all = _history;
            if (!string.IsNullOrWhiteSpace(appFilter))
                all = all.Where(h => h.App.Contains(appFilter, StringComparison.OrdinalIgnoreCase));
            // History is appended oldest first, so TakeLast then Reverse gives the newest entries
            // first. A maxCount of 0 or less still returns up to one entry.
            return all.TakeLast(Math.Max(1, maxCount)).Reverse().ToList();
        }
    }

    void RecordHistory(string app, string title, string body, DateTime when)
    {
        // A notification with neither title nor body text is never recorded.
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body)) return;
        lock (_historyLock)
        {
            // re-notifications spam; collapse identical entries within 10s
            if (_history.Count > 0)
            {
                var last = _history[^1];
                // Only the most recent entry is compared. An identical message separated by a
                // different one is kept.
                if (last.App == app && last.Title == title && last.Body == body &&
                    Math.Abs((when - last.ReceivedAt).TotalSeconds) < 10) return;
            }
            _history.Add(new HistoryEntry(app, title, body, when));
            // The history is capped at 40 entries. Adding the 41st removes index 0, the oldest.
            if (_history.Count > 40) _history.RemoveRange(0, _history.Count - 40);
        }
    }

    /// <summary>The listener itself will not work without access.</summary>
    public bool Available { get; private set; }

    /// <summary>User can turn off notifications entirely — which also means
    /// we can't read them. Checked up front so the failure has a name and
    /// a remedy instead of "couldn't reach them", which sends people down
    /// paths that were never going to work.</summary>
    public static bool CenterDisabled()
    {
        foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            try
            {
                using var key = root.OpenSubKey(@"Software\Policies\Microsoft\Windows\Explorer");
                // Only a nonzero DWORD counts. Other value types, a missing key or an exception
                // mean not disabled. HKCU is checked before HKLM, and either one is enough.
                if (key?.GetValue("DisableNotificationCenter") is int v && v != 0) return true;
            }
            catch { }
        }
        return false;
    }

    public async Task<bool> InitAsync()
    {
        try
        {
            _listener = UserNotificationListener.Current;
            var status = await _listener.RequestAccessAsync();
            // Any status other than Allowed, including a thrown exception, leaves Available false.
            // ReadNewAsync then returns nothing.
            Available = status == UserNotificationListenerAccessStatus.Allowed;
        }
        catch (Exception ex)
        {
            Available = false;
            Log.Write("notification listener: " + ex.GetType().Name + ": " + ex.Message);
        }
        return Available;
    }

    /// <summary>
    /// Diagnostic: list what the listener gets to see, and how many text
    /// elements each new toast carries.
    /// </summary>
    public async Task DebugPollAsync()
    {
        try
        {
            var all = await _listener.GetNotificationsAsync(NotificationKinds.Toast);
            foreach (var n in all)
            {
                // This shares _seen with ReadNewAsync. Ids logged here are treated as already seen
                // by the next real poll.
                if (!_seen.Add(n.Id)) continue;
                string app = "?"; string step = "appinfo";
                try
                {
                    app = n.AppInfo?.DisplayInfo?.DisplayName ?? "(null)";
                    step = "binding";
                    var binding = n.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric);
                    var texts = binding?.GetTextElements().Select(t => t.Text).ToList()
                        ?? new List<string>();
                    Log.Write($"notiftest: #{n.Id} app='{app}' texts={texts.Count}");
                }
                catch (Exception ex)
                {
                    Log.Write($"notiftest: #{n.Id} app='{app}' failed at {step}: {ex.GetType().Name} {ex.Message}");
                }
            }
        }
        catch (Exception ex) { Log.Write($"notiftest: list failed: {ex.Message}"); }
    }

    /// <summary>
    /// Sources that count as messengers, matched against the app name and
    /// the AppUserModelId.
    /// </summary>
    static readonly string[] Messengers =
        {
        // Telegram
        "telegram", "телеграм",
        // Discord
        "discord",
        // Viber
        "viber",
        // WhatsApp
        "whatsapp",
        // Signal
        "signal",
        // Slack
        "slack",
        // Microsoft Teams
        "teams",
        // Skype
        "skype",
        // VK
        "vk", "вк", "вконтакте", "vkontakte", "vk.com", "vk.ru",
        // Messenger (Facebook)
        "messenger", "мессенджер",
        // Element (Matrix)
        "element",
        // Zoom
        "zoom",
        // MAX
        "max"};
    static readonly string[] Browsers =
        { "chrome", "yandex", "яндекс", "edge", "opera", "firefox",
           "brave", "vivaldi", "browser", "браузер" };

    /// <summary>Substrings that mean "this browser notification came from a
    /// messenger tab". Checked against the AppUserModelId, title and body
    /// together.</summary>
    static readonly string[] BrowserMessengerHints =
        { "vk.com", "vk.ru", "вконтакте", "vkontakte", "vk мессенджер", "vk messenger",
          "web.telegram", "telegram", "discord", "whatsapp", "viber", "ok.ru",
          "одноклассники", "max.ru" };

    /// <summary>
    /// New notifications in, message objects out. allApps lifts the
    /// messenger filter; title/body inside a message still say which chat.
    /// </summary>
    public async Task<List<Message>> PollAsync(bool allApps)
    {
        // If a poll is still running, the caller gets an empty list rather than waiting. The flag
        // is cleared in finally, so an exception cannot leave polling blocked.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return new List<Message>();
        try
        {
            return await ReadNewAsync(allApps);
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    void Problem(string what)
    {
        // The same problem text is logged only once in a row. A repeating failure does not flood
        // the log until a different message appears.
        if (what != _lastProblem) Log.Write("notification listener: " + what);
        _lastProblem = what;
    }

    UserNotificationListener _listener;
    readonly HashSet<uint> _seen = new();
    // the same content can come back as several toasts in a row, so
    // recent content is keyed on app + title + body and repeats within
    // a short window collapse.
    readonly Dictionary<string, DateTime> _recentContent = new();
    int _busy; // reentrancy guard: the caller's timer can tick mid-poll
    string _lastProblem = "";

    async Task<List<Message>> ReadNewAsync(bool allApps)
    {
        var fresh = new List<Message>();
        if (!Available || _listener == null) return fresh;
        IReadOnlyList<UserNotification> all;
        try
        {
            all = await _listener.GetNotificationsAsync(NotificationKinds.Toast);
        }
        catch (Exception ex)
        {
            Problem("list: " + ex.Message);
            return fresh;
        }
        foreach (var n in all)
        {
            // Ids are marked seen before any filtering. A skipped, filtered or failing
            // notification is never looked at again, even if allApps changes later.
            if (!_seen.Add(n.Id)) continue;
            try
            {
                var app = n.AppInfo?.DisplayInfo?.DisplayName ?? "";
                var aumid = n.AppInfo?.AppUserModelId ?? "";
                if (app.Contains("Dynamic Island", StringComparison.OrdinalIgnoreCase)
                    || app.Contains("Teldelia Music", StringComparison.OrdinalIgnoreCase)
                    || app.Contains("Teldelia Island", StringComparison.OrdinalIgnoreCase)) continue;

                var binding = n.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric);
                List<string> texts = binding?.GetTextElements().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList()
                    ?? new List<string>();
                // Blank text elements are removed first. With texts ["Ann", "hi", "there"], title
                // is "Ann" and body is "hi · there". With no text, title falls back to the app
                // name and body is empty.
                var title = texts.FirstOrDefault() ?? app;
                var body = string.Join(" · ", texts.Skip(1));

                // Local time, used for the history. Falls back to now if CreationTime throws. The
                // content dedupe below uses UtcNow instead.
                var received = DateTime.Now;
                try { received = n.CreationTime.LocalDateTime; } catch { }

                // Telegram's AUMID doesn't always carry its name, so check
                // the app name as well.
                if (app.Contains("telegram", StringComparison.OrdinalIgnoreCase)
                    || app.Contains("телеграм", StringComparison.OrdinalIgnoreCase)
                    || aumid.Contains("telegram", StringComparison.OrdinalIgnoreCase))
                    RecordHistory("Telegram", title, body, received);

                // The very first poll returns everything already in the center,
                // so it can't bypass the filter and replay every old chat as
                // present. Throwing the primer away is right, not just safe.
                if (!_primed) continue;
                if (!allApps)
                {
                    bool fromMessenger = Messengers.Any(m => app.Contains(m, StringComparison.OrdinalIgnoreCase)
                                                          || aumid.Contains(m, StringComparison.OrdinalIgnoreCase));
                    // The browser check runs only when neither the app name nor the AUMID matched
                    // a messenger. A browser whose name contains a messenger word is accepted
                    // directly.
                    if (!fromMessenger && Browsers.Any(b => app.Contains(b, StringComparison.OrdinalIgnoreCase)
                                                          || aumid.Contains(b, StringComparison.OrdinalIgnoreCase)))
                    {
                        // a messenger in a browser tab presents as the browser —
                        // classify by what the notification itself carries
                        var combined = aumid + " " + title + " " + body;
                        fromMessenger = BrowserMessengerHints.Any(h => combined.Contains(h, StringComparison.OrdinalIgnoreCase));
                        // Only VK hits get a fixed app name. Other messenger tabs keep the
                        // browser's display name.
                        if (fromMessenger && (combined.Contains("vk.com", StringComparison.OrdinalIgnoreCase)
                                            || combined.Contains("vk.ru", StringComparison.OrdinalIgnoreCase)
                                            || combined.Contains("вконтакте", StringComparison.OrdinalIgnoreCase)))
                            app = "ВКонтакте"; // normalize browser web-app AUMIDs
                    }
                    if (!fromMessenger) continue;
                }

                // one conversation toasts on every update — collapse
                // re-notifications of the same content within a short window
                var now = DateTime.UtcNow;
                var fp = app + "|" + title + "|" + body;
                // The same app, title and body within 8 seconds is dropped. The key uses app after
                // it has been renamed to ВКонтакте, so browser VK toasts share one key.
                if (_recentContent.TryGetValue(fp, out var last) && (now - last).TotalSeconds < 8) continue;
                _recentContent[fp] = now;
                // Entries are pruned only once there are more than 100, and then only those older
                // than 30 seconds. The dictionary can stay above 100 while traffic is fresh.
                if (_recentContent.Count > 100)
                    foreach (var k in _recentContent.Where(kv => (now - kv.Value).TotalSeconds > 30).Select(kv => kv.Key).ToList())
                        _recentContent.Remove(k);

                // The icon is copied into a MemoryStream and loaded with OnLoad, so the whole
                // image is decoded at EndInit and the bitmap no longer needs the WinRT stream the
                // using statements dispose. Freeze lets the UI thread use a bitmap built here.
                BitmapImage logo = null;
                try
                {
                    var info = n.AppInfo.DisplayInfo;
                    using var stream = await info.GetLogo(new Windows.Foundation.Size(64, 64)).OpenReadAsync();
                    using var input = stream.AsStreamForRead();
                    var mem = new MemoryStream();
                    await input.CopyToAsync(mem);
                    mem.Position = 0;
                    logo = new BitmapImage();
                    logo.BeginInit();
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.StreamSource = mem;
                    logo.EndInit();
                    logo.Freeze();
                }
                catch { logo = null; /* no logo is not a broken notification */ }

                fresh.Add(new Message(app, title, body, logo));
            }
            catch (Exception ex)
            {
                // A notification that can't be picked apart says what was
                // lost rather than vanishing in silence.
                Problem($"a notification: {ex.GetType().Name}: {ex.Message}");
            }
        }
        // _primed is set only after a full pass, so every notification listed on the first
        // successful poll is marked seen without producing a Message. A poll that fails at the
        // list call returns before this and leaves priming for the next one.
        _primed = true;
        // Past 500 ids, only ids the listener still returns are kept. Ids that are no longer
        // listed are forgotten, which keeps the set bounded by what is currently in the
        // notification centre.
        if (_seen.Count > 500)
            _seen.IntersectWith(all.Select(n => n.Id));
        return fresh;
    }

    public sealed record HistoryEntry(string App, string Title, string Body, DateTime ReceivedAt);
    public sealed record Message(string App, string Title, string Body, BitmapImage Logo);
}

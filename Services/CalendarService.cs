/*
 * Merges reminders stored in settings with events from an ICS calendar feed into one time-sorted
 * list, and turns short free-text phrases into a point in time. RefreshAsync downloads the feed,
 * expands it through Parse and AddEvent into events from one day back to 14 days ahead, and caches
 * the result in _ics. Upcoming combines that cache with the reminders each time it is called,
 * filtering by the current clock. ParseDate converts ICS date values to local time, and CallLink
 * picks a meeting link for each event. ParseWhen does not use the feed and reads only the clock.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace DynamicIsland.Services;

/// <summary>
/// Календарь: локальные напоминания из настроек + ICS-лента + естественный разбор времени
/// для быстрого ввода («завтра 14:30», «16.06 11:00», «через 2 часа»).
/// </summary>
public sealed partial class CalendarService
{
    /// <summary>
    /// A host matches exactly or as a subdomain, so "us02web.zoom.us" counts as "zoom.us".
    /// </summary>
    static readonly string[] CallHosts =
        ["zoom.us", "meet.google.com", "teams.microsoft.com", "teams.live.com", "telemost.yandex.ru",
         "webex.com", "meet.jit.si", "discord.gg", "discord.com", "whereby.com", "salutejazz.ru",
         "jazz.sber.ru", "ktalk.ru", "skype.com", "meet.vk.com"];

    /// <summary>
    /// The match stops at whitespace, a backslash, quotes, angle brackets, a comma or a semicolon,
    /// so a link ends where surrounding ICS text resumes.
    /// </summary>
    [GeneratedRegex(@"https://[^\s\\""<>,;]+")] private static partial Regex Url();

    /// <summary>
    /// Properties are scanned in a fixed priority order, and the first link on a known call host is
    /// returned. Otherwise the result is the first web link found in URL or a conference property;
    /// a link that appears only in LOCATION or DESCRIPTION is not used as this fallback. If nothing
    /// matches, the result is null.
    /// </summary>
    static string? CallLink(Dictionary<string, (string P, string V)> e)
    {
        string? fallback = null;
        foreach (var key in new[] { "X-GOOGLE-CONFERENCE", "X-MICROSOFT-SKYPETEAMSMEETINGURL", "URL", "LOCATION", "DESCRIPTION" })
        {
            if (!e.TryGetValue(key, out var f)) continue;
            foreach (Match m in Url().Matches(Unescape(f.V)))
            {
                string url = m.Value.TrimEnd('.', ')', ']');
                if (!SafeShell.IsWebUrl(url, out var uri)) continue;
                if (CallHosts.Any(h => uri.Host == h || uri.Host.EndsWith("." + h))) return url;
                if ((key == "URL" || key == "X-GOOGLE-CONFERENCE" || key == "X-MICROSOFT-SKYPETEAMSMEETINGURL") && fallback == null) fallback = url;
            }
        }
        return fallback;
    }

    public sealed record Event(string Title, DateTime Start, bool AllDay, bool IsReminder, string? Link = null);

    /// <summary>
    /// A single client is shared by all instances, and the 20-second timeout makes a stalled feed
    /// end in Error.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// This is updated only after a successful load, so a failed fetch is retried on the next call.
    /// </summary>
    DateTime _icsLoaded;
    List<Event> _ics = new();
    public string? Error { get; private set; }

    public async Task RefreshAsync(bool force = false)
    {
        var url = (Settings.Current.CalendarIcs ?? "").Trim();
        // Clearing the setting drops the cached feed events and any previous error at once.
        if (url.Length == 0) { _ics = new(); Error = null; return; }
        // For example, if the feed was loaded at 10:00, a call at 10:10 without force returns
        // without fetching.
        if (!force && DateTime.Now - _icsLoaded < TimeSpan.FromMinutes(15)) return;
        // On any failure, _ics keeps its previous contents and only Error changes.
        try
        {
            if (url.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) url = "https://" + url[9..];
            var raw = await Http.GetStringAsync(url);
            // The window is fixed at fetch time; Upcoming filters against the clock again, so
            // events that have passed since the fetch drop out.
            _ics = Parse(raw, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(14));
            _icsLoaded = DateTime.Now;
            Error = null;
        }
        catch (Exception e) { Error = e.Message; }
    }

    /// <summary>
    /// Reminders are kept for up to 30 minutes after their time, timed feed events until 15 minutes
    /// after their start, and all-day events for their whole day. Everything must start before now
    /// plus days; with days = 7, that means within the next week.
    /// </summary>
    public List<Event> Upcoming(int days = 7)
    {
        var now = DateTime.Now;
        var events = _ics
            .Concat((Settings.Current.Reminders ?? []).Where(r => r.When > now.AddMinutes(-30))
                .Select(r => new Event(r.Title, r.When, false, true)))
            .Where(e => e.AllDay ? e.Start.Date >= now.Date : e.IsReminder || e.Start > now.AddMinutes(-15))
            .Where(e => e.Start < now.AddDays(days))
            .OrderBy(e => e.Start);
        return events.ToList();
    }

    // --- быстрый разбор «завтра 14:30», «16.06 11:00», «через 2 часа» -------------------------

    public static DateTime? ParseWhen(string s)
    {
        // Lowercasing makes the keyword matches case-insensitive.
        s = s.Trim().ToLowerInvariant();
        var now = DateTime.Now;

        // «через X минут/часов»
        var rel = Regex.Match(s, @"(?:через|in|en|em|dentro de)\s+(\d+)\s*(мин|м|хв|min|m|ч|час|год|h|hr|hour|std|stunde|hora)");
        if (!rel.Success)
        {
            // This is a fallback for forms without a leading word, such as "30分钟后".
            rel = Regex.Match(s, @"(\d+)\s*(分钟|小时)后?");
        }
        if (rel.Success)
        {
            int n = int.Parse(rel.Groups[1].Value);
            string u = rel.Groups[2].Value;
            // Units starting with м or m, plus хв and 分钟, count as minutes; every other unit
            // counts as hours. For example, "через 2 часа" gives now plus 2 hours.
            return u.StartsWith('м') || u.StartsWith('m') || u == "хв" || u == "分钟" ? now.AddMinutes(n) : now.AddHours(n);
        }

        var tomorrow = new[] { "завтра", "tomorrow", "mañana", "morgen", "amanhã", "明天" };
        var dayAfter = new[] { "послезавтра", "післязавтра", "day after tomorrow", "pasado mañana", "übermorgen", "depois de amanhã", "后天" };
        var date = now.Date;
        bool isTomorrow = false;
        // The day-after words are checked first because "послезавтра" contains "завтра" and
        // "pasado mañana" contains "mañana".
        if (dayAfter.Any(s.Contains)) date = date.AddDays(2);
        else if (tomorrow.Any(s.Contains)) { date = date.AddDays(1); isTomorrow = true; }

        // дата «16.06» или «16.06.2025»
        var datem = Regex.Match(s, @"(\d{1,2})\.(\d{1,2})(?:\.(\d{2,4}))?");
        // A two-digit year such as "16.06.25" becomes 2025. An impossible date such as "31.02"
        // makes the constructor throw, and the method returns null.
        if (datem.Success)
        {
            int d = int.Parse(datem.Groups[1].Value), mo = int.Parse(datem.Groups[2].Value);
            int y = datem.Groups[3].Success ? int.Parse(datem.Groups[3].Value) : now.Year;
            if (y < 100) y += 2000;
            try { date = new DateTime(y, mo, d); }
            catch { return null; }
            // A date without a year that has passed this year is next year's: 05.01 typed in
            // December.
            if (!datem.Groups[3].Success && date < now.Date) date = date.AddYears(1);
            // The date text is removed so its digits are not read again as a time; "16.06 11:00"
            // leaves " 11:00".
            s = s.Remove(datem.Index, datem.Length);
        }

        // время «14:30», «9:05», просто «14» (часто)
        var tm = Regex.Match(s, @"(\d{1,2})[:.](\d{2})");
        // A bare hour matches with an empty second group, so the minutes default to 0; "завтра 9"
        // gives 09:00 tomorrow.
        if (!tm.Success) tm = Regex.Match(s, @"\b(\d{1,2})\b()");
        // A day word or a date with no time defaults to 09:00; text with neither yields null.
        if (!tm.Success) return !datem.Success && date == now.Date ? null : date.AddHours(9);

        int h = int.Parse(tm.Groups[1].Value), mi = tm.Groups[2].Length > 0 ? int.Parse(tm.Groups[2].Value) : 0;
        // Out-of-range values such as "25:00" or "10:75" give null.
        if (h > 23 || mi > 59) return null;
        var when = date.AddHours(h).AddMinutes(mi);
        // A time alone that has already passed today moves to tomorrow; at 15:00, "14:30" gives
        // 14:30 the next day.
        if (!datem.Success && !isTomorrow && when < now) when = when.AddDays(1);
        return when;
    }

    // --- ICS-парсер (подмножество: VEVENT, DTSTART, EXDATE, RRULE DAILY/WEEKLY/MONTHLY/YEARLY+COUNT/UNTIL+INTERVAL+BYDAY) --

    public static List<Event> Parse(string ics, DateTime from, DateTime to)
    {
        var output = new List<Event>();
        // Folded lines, where a line break is followed by a space or tab, are joined before
        // splitting, so long values arrive whole.
        var lines = Regex.Replace(ics, "\r?\n[ \t]", "").Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        Dictionary<string, (string P, string V)>? cur = null;
        var exdates = new List<DateTime>();
        foreach (var line in lines)
        {
            // Each VEVENT starts a fresh property map and exclusion list, and lines outside a
            // VEVENT are ignored. A repeated property keeps its last value, but EXDATE values
            // accumulate.
            if (line == "BEGIN:VEVENT") { cur = new(); exdates = new(); }
            else if (line == "END:VEVENT" && cur != null) { AddEvent(cur, exdates, from, to, output); cur = null; }
            else if (cur != null && line.IndexOf(':') is > 0 and var colon)
            {
                var key = line[..colon];
                var val = line[(colon + 1)..];
                // "DTSTART;TZID=Zone" splits into the name "DTSTART" and the parameters
                // "TZID=Zone".
                var (name, prms) = key.IndexOf(';') is >= 0 and var sc ? (key[..sc], key[(sc + 1)..]) : (key, "");
                if (name == "EXDATE")
                {
                    foreach (var d in val.Split(','))
                        if (ParseDate(prms, d, out var ex, out _)) exdates.Add(ex);
                }
                else cur[name] = (prms, val);
            }
        }
        return output;
    }

    static void AddEvent(Dictionary<string, (string P, string V)> e, List<DateTime> exdates, DateTime from, DateTime to, List<Event> output)
    {
        // Events without a readable DTSTART, and cancelled events, are dropped.
        if (!e.TryGetValue("DTSTART", out var ds) || !ParseDate(ds.P, ds.V, out var start, out bool allDay)) return;
        if (e.TryGetValue("STATUS", out var st) && st.V == "CANCELLED") return;
        var title = e.TryGetValue("SUMMARY", out var s) ? Unescape(s.V) : Loc.T("Событие");
        string? link = CallLink(e);

        if (!e.TryGetValue("RRULE", out var rr))
        {
            // A single event is kept if it falls inside the inclusive window; EXDATE is not
            // consulted here.
            if (start >= from && start <= to) output.Add(new Event(title, start, allDay, false, link));
            return;
        }
        // "FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE" becomes a key-value map. An INTERVAL below 1 is
        // raised to 1, and a COUNT of 0 means unlimited.
        var r = rr.V.Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        string freq = r.GetValueOrDefault("FREQ", "");
        int interval = int.TryParse(r.GetValueOrDefault("INTERVAL", "1"), out var iv) ? Math.Max(1, iv) : 1;
        int count = int.TryParse(r.GetValueOrDefault("COUNT", "0"), out var cnt) ? cnt : 0;
        DateTime until = DateTime.MaxValue;
        if (r.TryGetValue("UNTIL", out var un) && ParseDate("", un, out var u0, out _)) until = u0;
        // Only the last two characters of each BYDAY entry are used, so "1MO" and "-1FR" reduce to
        // plain weekdays. Unknown codes are dropped.
        var byday = r.TryGetValue("BYDAY", out var bd) ? bd.Split(',').Select(d => d[^2..]).Select(DayOf).Where(d => d != null).Select(d => d!.Value).ToList()
                    : new List<DayOfWeek>();

        int produced = 0, shown = 0;
        // Stops at the window end, at UNTIL, at COUNT, or after 2000 occurrences in the window.
        // Occurrences before the window still count toward COUNT, but not toward that cap, so a
        // daily rule starting years back still reaches the window.
        for (var cursor = start; cursor <= to && cursor <= until && (count == 0 || produced < count) && shown < 2000;)
        {
            // Weeks start on Monday: ((int)DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6, so
            // a Wednesday cursor steps back 2 days. Each visited week yields the listed days in
            // Monday-first order, at DTSTART's time of day.
            if (freq == "WEEKLY" && byday.Count > 0)
            {
                // недельный шаг: каждый интересующий день недели с интервалом
                var weekStart = cursor.Date.AddDays(-(((int)cursor.DayOfWeek + 6) % 7));
                foreach (var dow in byday.OrderBy(d => ((int)d + 6) % 7))
                {
                    var t = weekStart.AddDays(((int)dow + 6) % 7) + start.TimeOfDay;
                    // Days in the first week that fall before DTSTART are skipped and do not count
                    // toward COUNT.
                    if (t < start || t > until) continue;
                    if (count > 0 && produced >= count) break;
                    produced++;
                    // EXDATE entries exclude an occurrence only when they equal it exactly,
                    // including the time of day.
                    if (t >= from && t <= to && !exdates.Contains(t)) { output.Add(new Event(title, t, allDay, false, link)); shown++; }
                }
                // The next week is reached by jumping interval weeks from this week's Monday.
                cursor = weekStart.AddDays(7 * interval) + start.TimeOfDay;
                continue;
            }
            produced++;
            // No upper-bound check is needed here, because the loop condition already keeps cursor
            // within to.
            if (cursor >= from && !exdates.Contains(cursor)) { output.Add(new Event(title, cursor, allDay, false, link)); shown++; }
            // An unknown or missing FREQ yields MaxValue, which ends the loop after the first
            // occurrence. Months and years are counted from DTSTART, so a day cut short in a short
            // month (the 31st to 28 February) does not carry over to the months after it.
            cursor = freq switch
            {
                "DAILY" => cursor.AddDays(interval),
                "WEEKLY" => cursor.AddDays(7 * interval),
                "MONTHLY" => start.AddMonths(interval * produced),
                "YEARLY" => start.AddYears(interval * produced),
                _ => DateTime.MaxValue
            };
        }
    }

    static DayOfWeek? DayOf(string d) => d switch
    {
        "MO" => DayOfWeek.Monday, "TU" => DayOfWeek.Tuesday, "WE" => DayOfWeek.Wednesday, "TH" => DayOfWeek.Thursday,
        "FR" => DayOfWeek.Friday, "SA" => DayOfWeek.Saturday, "SU" => DayOfWeek.Sunday, _ => null
    };

    /// <summary>
    /// A value is all-day when its parameters say VALUE=DATE without DATE-TIME, or when it has
    /// eight characters, as in "20250616".
    /// </summary>
    static bool ParseDate(string prms, string value, out DateTime result, out bool allDay)
    {
        result = default;
        allDay = prms.Contains("VALUE=DATE") && !prms.Contains("DATE-TIME") || value.Length == 8;
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        if (allDay) return DateTime.TryParseExact(value, "yyyyMMdd", ic, System.Globalization.DateTimeStyles.None, out result);
        bool utc = value.EndsWith('Z');
        if (!DateTime.TryParseExact(value.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", ic, System.Globalization.DateTimeStyles.None, out var dt)) return false;
        // A trailing Z marks UTC, which is converted to local time.
        if (utc) { result = DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime(); return true; }
        // The TZID may be quoted; the capture stops at a semicolon, a quote or a colon.
        string tz = Regex.Match(prms, @"TZID=""?([^;"":]+)").Groups[1].Value;
        if (tz.Length > 0)
        {
            // An unknown zone id falls through, and the time is then taken as local, unchanged.
            try { var z = TimeZoneInfo.FindSystemTimeZoneById(tz); result = TimeZoneInfo.ConvertTime(dt, z, TimeZoneInfo.Local); return true; }
            catch { }
        }
        result = dt; return true;
    }

    /// <summary>
    /// An escaped line break becomes a space, so titles stay on one line.
    /// </summary>
    static string Unescape(string s) => s.Replace("\\n", " ").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");
}

using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DynamicIsland.Services;

// Synced lyrics from LRCLIB, a free, no-key API of lyric files with per-line
// timestamps.
public sealed partial class LyricsService
{
    private static readonly HttpClient Http = CreateClient();
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DynamicIsland", "lyrics");

    // The app identifies itself by name and version.
    private static HttpClient CreateClient()
    {
        var version = typeof(LyricsService).Assembly.GetName().Version?.ToString(3) ?? "1";
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("TeldeliaIsland/" + version);
        return c;
    }

    private readonly Dictionary<string, Lyrics?> _cache = new();

    public async Task<Lyrics?> GetAsync(string artist, string title, TimeSpan duration, string album = "")
    {
        (artist, title) = Clean(artist, title);
        // A title that is empty after cleaning returns null and is never cached.
        if (title.Length == 0) return null;
        // Duration is rounded to 2 s in the key.
        var key = $"v2|{artist}\n{title}\n{Math.Round(duration.TotalSeconds / 2)}".ToLowerInvariant();
        if (_cache.TryGetValue(key, out var hit)) return hit;
        // Disk next: the same songs are played again and again, so they are
        // not asked for every time.
        if (FromDisk(key) is { } d) { _cache[key] = d.L; return d.L; }
        // After a 429 nothing is asked until the server's wait is over.
        if (DateTime.Now < _pauseUntil) return null;
        try
        {
            Lyrics? l = null;
            // Duration is forwarded so that /api/get finds the version of the
            // right length.
            var sec = Math.Round(duration.TotalSeconds);
            // /api/get is only tried when both the artist and a positive duration are known.
            // Otherwise the code goes straight to the searches.
            if (artist.Length > 0 && duration > TimeSpan.Zero)
            {
                var path = $"https://lrclib.net/api/get?track_name={E(title)}&artist_name={E(artist)}&duration={sec}"
                         + (album.Length > 0 ? "&album_name=" + E(album) : "");
                using var doc = await TryGetJsonAsync(path);
                if (doc != null) l = FromRecord(doc.RootElement);
            }
            if (l == null)
            {
                // Several artists often come as one string ("A, B feat. C");
                // the searches use the main name only.
                var main = MainArtist(artist);
                var searches = new[]
                {
                    main.Length > 0 ? $"https://lrclib.net/api/search?track_name={E(title)}&artist_name={E(main)}" : null,
                    $"https://lrclib.net/api/search?q={E((main + " " + title).Trim())}",
                    // By title alone; only results by the main artist count.
                    main.Length > 0 && duration > TimeSpan.Zero
                        ? $"https://lrclib.net/api/search?track_name={E(title)}"
                        : null,
                };
                foreach (var url in searches)
                {
                    // Once one search finds lyrics, the rest are skipped. Null entries are
                    // searches that don't apply to this input.
                    if (url == null || l != null) continue;
                    using var doc = await TryGetJsonAsync(url);
                    if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Array) continue;
                    var items = doc.RootElement.EnumerateArray().ToList();
                    // A search without the artist in it can return anybody's song,
                    // so its results must be by the main artist.
                    bool soft = !url.Contains("artist_name=") && !url.Contains("?q=");
                    var pick = PickBest(items.Select(ToCandidate).ToList(), duration.TotalSeconds, soft ? main : null);
                    if (pick >= 0) l = FromRecord(items[pick]);
                }
            }
            // A null answer is cached too, in memory and on disk. Songs without lyrics are then
            // not asked for again until the disk entry is three days old.
            _cache[key] = l;
            ToDisk(key, l);
            return l;
        }
        catch (Exception ex)
        {
            Log.Write("lyrics: " + ex.Message);
            return null;
        }
    }

    // One request each, no retry on 429: the server says how long to wait.
    private DateTime _pauseUntil;

    private async Task<JsonDocument?> TryGetJsonAsync(string url)
    {
        using var resp = await Http.GetAsync(url);
        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            // Wait as long as Retry-After says (a minute if absent), plus up
            // to 30 % of it as jitter.
            var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60);
            // Pauses for the server's wait plus up to 30 % more. Example: Retry-After 100 s gives
            // a pause between 100 and 130 s. Without Retry-After, the pause is 60 to 78 s.
            _pauseUntil = DateTime.Now + wait + TimeSpan.FromSeconds(Random.Shared.NextDouble() * wait.TotalSeconds * 0.3);
            // Throwing stops every remaining request for this song. GetAsync catches it and
            // returns null before anything is cached, so the song is asked for again once the
            // pause ends.
            throw new HttpRequestException($"LRCLIB asks to wait {wait.TotalSeconds:0} s");
        }
        // A server error throws like the wait above, so an outage is not cached as "no lyrics".
        // Any other failure, such as no matching record, yields null, and the code falls back to
        // searching.
        if ((int)resp.StatusCode >= 500) throw new HttpRequestException($"LRCLIB answered {(int)resp.StatusCode}");
        if (!resp.IsSuccessStatusCode) return null;
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A missing or non-numeric duration becomes 0, which PickBest treats as unknown length.
    /// </summary>
    private static LyricsCandidate ToCandidate(JsonElement e) => new(
        e.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : 0,
        HasText(e, "syncedLyrics"),
        HasText(e, "plainLyrics"),
        e.TryGetProperty("instrumental", out var i) && i.ValueKind == JsonValueKind.True,
        e.TryGetProperty("artistName", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString()! : "");

    // A candidate more than 2 s longer or shorter than the track is another
    // version; of the rest, synced beats plain beats instrumental.
    public static int PickBest(IReadOnlyList<LyricsCandidate> items, double duration, string? artist = null)
    {
        int best = -1, bestScore = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var x = items[i];
            // A duration of 0 on either side turns the length filter off. Example: for a 200 s
            // track, a 203 s candidate is skipped but one at 0 s is kept.
            if (duration > 0 && x.Duration > 0 && Math.Abs(x.Duration - duration) > 2) continue;
            if (artist != null && !SameArtist(x.Artist, artist)) continue;
            var score = x.Synced ? 3 : x.Plain ? 2 : x.Instrumental ? 1 : 0;
            // Strict > means the first of equally scored candidates wins. A score of 0 is never
            // picked, so the method returns -1 when nothing qualifies.
            if (score > bestScore) { best = i; bestScore = score; }
        }
        return best;
    }

    private static bool HasText(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0;

    private static Lyrics? FromRecord(JsonElement e)
    {
        if (HasText(e, "syncedLyrics"))
        {
            var lines = ParseLrc(e.GetProperty("syncedLyrics").GetString()!);
            // Synced text with no usable time tags falls through to the plain text.
            if (lines.Count > 0) return new Lyrics(lines, true);
        }
        // Plain text has no timestamps; it is still shown, unsynced.
        if (HasText(e, "plainLyrics"))
        {
            var lines = e.GetProperty("plainLyrics").GetString()!
                .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
                .Select(l => new LyricLine(TimeSpan.Zero, l)).ToList();
            if (lines.Count > 0) return new Lyrics(lines, false);
        }
        bool instrumental = e.TryGetProperty("instrumental", out var inst) && inst.ValueKind == JsonValueKind.True;
        // Instrumental returns an empty, non-null result, so it is cached as found.
        return instrumental ? new Lyrics(Array.Empty<LyricLine>(), false, true) : null;
    }

    #region LRC
    [GeneratedRegex(@"\[(\d+):(\d+(?:[.:]\d+)?)\]")]
    private static partial Regex TimeTag();
    [GeneratedRegex(@"^\s*\[offset:\s*([+-]?\d+)\s*\]", RegexOptions.IgnoreCase)]
    private static partial Regex OffsetTag();

    public static List<LyricLine> ParseLrc(string lrc)
    {
        var result = new List<LyricLine>();
        double offsetMs = 0;
        foreach (var raw in lrc.Split('\n'))
        {
            var off = OffsetTag().Match(raw);
            // The offset applies to every line, wherever the tag appears, and the last offset tag
            // wins.
            if (off.Success) { offsetMs = double.Parse(off.Groups[1].Value, CultureInfo.InvariantCulture); continue; }
            var times = TimeTag().Matches(raw);
            if (times.Count == 0) continue; // [ar:..] [ti:..] metadata lines
            string text = TimeTag().Replace(raw, "").Trim();
            // A line with several tags is added once per tag, with the same text each time.
            foreach (Match t in times)
            {
                int m = int.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture);
                // A ':' before the fraction is read as '.'. Example: [01:12:34] gives 60 + 12.34 =
                // 72.34 s.
                double s = double.Parse(t.Groups[2].Value.Replace(':', '.'), CultureInfo.InvariantCulture);
                result.Add(new LyricLine(TimeSpan.FromSeconds(m * 60 + s), text));
            }
        }
        if (offsetMs != 0)
            for (int i = 0; i < result.Count; i++)
                result[i] = result[i] with { Time = TimeSpan.FromMilliseconds(Math.Max(0, result[i].Time.TotalMilliseconds - offsetMs)) };
        // Repeated tags add lines out of order, and LineAt's binary search needs them sorted. The
        // order among equal times is not fixed.
        result.Sort((a, b) => a.Time.CompareTo(b.Time));
        return result;
    }
    #endregion

    // "Last line whose timestamp has passed": the one being sung right now.
    // Binary search because this runs on every position update;
    // before the first line the answer is "no line".
    public static int LineAt(IReadOnlyList<LyricLine> lines, TimeSpan t)
    {
        // Requires lines sorted by Time. Returns -1 for an empty list.
        int lo = 0, hi = lines.Count - 1, ans = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (lines[mid].Time <= t) { ans = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return ans;
    }

    // Fetched text on disk. The first 20 hex digits of the SHA-1 of the lookup
    // key name the file. `Found = false` is remembered too, so songs without
    // lyrics are not asked for on every replay.
    private sealed record Stored(bool Found, bool Synced, bool Instrumental,
                                 List<double> Times, List<string> Texts, DateTime At);

    #region Persistence
    private static string FileFor(string key)
    {
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)));
        // 20 hex digits keep 80 bits of the hash.
        return Path.Combine(Folder, hash[..20] + ".json");
    }

    private static (Lyrics? L, bool Found)? FromDisk(string key)
    {
        try
        {
            var file = FileFor(key);
            if (!File.Exists(file)) return null;
            var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file));
            if (s == null) return null;
            if (!s.Found)
                return DateTime.Now - s.At < TimeSpan.FromDays(3) ? (null, true) : null; // negative answers expire after three days
            // Zip stops at the shorter of the two lists.
            var lines = s.Times.Zip(s.Texts, (t, x) => new LyricLine(TimeSpan.FromMilliseconds(t), x)).ToList();
            return (new Lyrics(lines, s.Synced, s.Instrumental), true);
        }
        catch (Exception ex) { Log.Write("lyrics cache read: " + ex.Message); return null; }
    }

    private static void ToDisk(string key, Lyrics? l)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var s = new Stored(l != null, l?.Synced ?? false, l?.Instrumental ?? false,
                               l?.Lines.Select(x => x.Time.TotalMilliseconds).ToList() ?? new(),
                               l?.Lines.Select(x => x.Text).ToList() ?? new(), DateTime.Now);
            var file = FileFor(key);
            // Writing to .tmp and then moving with overwrite means a reader never finds a
            // half-written file.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(s));
            File.Move(file + ".tmp", file, true);
        }
        catch (Exception ex) { Log.Write("lyrics cache write: " + ex.Message); }
    }
    #endregion

    // Letters and digits only, case-folded, ё as е; one name containing the
    // other counts as the same artist.
    public static bool SameArtist(string a, string b)
    {
        static string N(string s) => new string(s.ToLowerInvariant().Replace('ё', 'е')
            .Where(char.IsLetterOrDigit).ToArray());
        var x = N(a);
        var y = N(b);
        // A name that is empty after normalising never matches. Containment makes "Beyonce" match
        // "Beyonce Knowles".
        return x.Length > 0 && y.Length > 0 && (x.Contains(y) || y.Contains(x));
    }

    #region Title/artist cleaning
    public static (string Artist, string Title) Clean(string artist, string title)
    {
        title = NoEmoji(title);
        artist = NoEmoji(artist);
        // Decorations after " | " are dropped.
        int svc = title.IndexOf(" | ", StringComparison.Ordinal);
        // svc > 0 leaves a title that begins with " | " untouched.
        if (svc > 0) title = title[..svc];
        title = Junk().Replace(title, "").Trim();
        title = Extra().Replace(title, "").Trim();
        // Featured artists in brackets are not part of the title.
        title = Featuring().Replace(title, "").Trim();
        // This runs before the TitleDash split, so a version suffix is not mistaken for the song
        // title.
        title = VersionSuffix().Replace(title, "").Trim();
        artist = artist.Replace(" - Topic", "", StringComparison.OrdinalIgnoreCase).Trim();

        // "Artist - Title" inside the title (spaced dash only, so hyphenated names survive).
        var dash = TitleDash().Match(title);
        if (dash.Success)
        {
            string left = title[..dash.Index].Trim();
            string right = title[(dash.Index + dash.Length)..].Trim();
            // A title split on the spaced dash replaces the artist that was passed in.
            if (left.Length > 0 && right.Length > 0) { artist = left; title = right; }
        }
        return (Spaces().Replace(artist, " ").Trim(), Spaces().Replace(title, " ").Trim());
    }

    private static string NoEmoji(string s)
        => new string(s.Where(c => !char.IsSurrogate(c)
                                   && char.GetUnicodeCategory(c) != UnicodeCategory.OtherSymbol
                                   && c != '\uFE0F').ToArray());

    private static string MainArtist(string artist)
    {
        var parts = MainArtistSplit().Split(artist);
        // Example: "A, B feat. C" gives "A".
        return parts.Length == 0 ? artist : parts[0].Trim();
    }

    private static string E(string s) => Uri.EscapeDataString(s);

    [GeneratedRegex(@"\s*[\(\[][^\)\]]*(official|video|audio|lyric|clip|клип|visuali[sz]er|remaster|\bmv\b|\bhd\b|4k)[^\)\]]*[\)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Junk();
    [GeneratedRegex(@"\s*[\(\[](?:prod\.?|produced|explicit|ost|саундтрек|из (?:к/ф|фильма|сериала))(?![a-zа-я])[^\)\]]*[\)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Extra();
    [GeneratedRegex(@"\s+[-–—]\s+")]
    private static partial Regex TitleDash();
    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();
    [GeneratedRegex(@"\s*[\(\[](?:feat\.?|ft\.?|featuring|при уч\.)\s[^\)\]]*[\)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Featuring();
    /// <summary>
    /// [^-]* cannot cross a hyphen, so only the last dash part is removed. Example: "Song - 2011
    /// Remaster" becomes "Song". The keyword must be a whole word ("Remastered" and "Remix" count),
    /// so "Artist - Olive Tree" keeps its song.
    /// </summary>
    [GeneratedRegex(@"\s+-\s+[^-]*\b(remaster\w*|live|version|edit|\w*mix|mono|stereo|acoustic|demo)\b[^-]*$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionSuffix();
    [GeneratedRegex(@"\s+(?:feat\.?|ft\.?|featuring|x|&)\s+|,\s*", RegexOptions.IgnoreCase)]
    private static partial Regex MainArtistSplit();
    #endregion
}

using System.Diagnostics;

namespace DynamicIsland.Services;

/// <summary>
/// Our own ruler for the player's position, ticking between the polls that
/// report it.
///
/// The source's reported position is truth and the ticks are a guess between
/// reports. A report within Tolerance of the guess is drift and is ignored; a
/// report further off, a new track or a change of play state resets the base.
/// After a user seek, reports that disagree with the jump are refused for a
/// short hold, so a stale position cannot snap the ruler back.
/// </summary>
public sealed class PlaybackClock
{
    private readonly double _frequency;

    /// <summary>
    /// A custom tick rate lets tests drive the clock with synthetic ticks instead of Stopwatch
    /// timestamps.
    /// </summary>
    public PlaybackClock(double ticksPerSecond = 0) =>
        _frequency = ticksPerSecond > 0 ? ticksPerSecond : Stopwatch.Frequency;

    private bool _playing;
    private TimeSpan _base;
    private long _baseTicks;
    private string _key = "";

    /// <summary>How many times a report has reset the ruler.</summary>
    public int Resyncs { get; private set; }

    /// <summary>Past these it is an edit, not drift.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(300);

    /// <summary>The position at a moment - the base until Report moves it.</summary>
    public TimeSpan At(long ticks) =>
        _playing ? _base + TimeSpan.FromSeconds((ticks - _baseTicks) / _frequency) : _base;

    public void Report(string track, TimeSpan reported, bool playing, long ticks)
    {
        // The guess uses the state before this report, so agreement is measured against where the
        // ruler was heading.
        var guessed = At(ticks);
        var agrees = (reported - guessed).Duration() <= Tolerance;

        // Right after a seek the source may still report the old place. Inside
        // the hold only a report that agrees with the jump gets through, and
        // once one does the hold ends.
        if (ticks < _holdUntil && track == _key)
        {
            if (agrees) _holdUntil = 0;
            else return;
        }

        // Agreeing reports leave the base alone, so small jitter in the reported position never
        // moves the ruler.
        if (track != _key || playing != _playing || !agrees)
        {
            _key = track; _playing = playing; _base = reported; _baseTicks = ticks;
            Resyncs++;
        }
    }

    /// <summary>The user moved the head.</summary>
    public void Seeked(TimeSpan to, long ticks)
    {
        // A seek does not change the track or play state, and does not count as a resync.
        _base = to;
        _baseTicks = ticks;
        // Example: with Stopwatch at 10,000,000 ticks per second, the hold runs 20,000,000 ticks
        // past the seek.
        _holdUntil = ticks + (long)(HoldSeconds * _frequency);
    }

    /// <summary>How long after a seek disagreeing reports are refused.</summary>
    private const double HoldSeconds = 2.0;
    private long _holdUntil;

    /// <summary>The ruler's position right now.</summary>
    public TimeSpan Now => At(Stopwatch.GetTimestamp());

    /// <summary>
    /// How far the source's reported position is off from what is heard, in
    /// milliseconds, by the source's app id.
    /// </summary>
    public static int SourceLeadMs(string appId)
    {
        var id = appId.ToLowerInvariant();

        // Negative means the reported position trails what is heard; positive means it runs ahead.
        if (id == "yandexmusicapi" || id == "youtubemusicapi" || id == "vkmusicapi") return -450;

        // Browsers and browser-hosted players.
        if (id.Contains("chrome") || id.Contains("msedge") || id.Contains("firefox")
         || id.Contains("yandex.browser") || id.Contains("opera") || id.Contains("brave") || id.Contains("vivaldi")
         || id.StartsWith("browser") || id.Length >= 12 && id.All(Uri.IsHexDigit)) return 500;
        return 0;
    }
}

using DynamicIsland.Services;
using DynamicIsland.Views;
using Xunit;

namespace DynamicIsland.Tests;

public class SpectrumTests
{
    [Fact]
    public void A_full_scale_sine_lights_its_own_band_near_the_top_and_leaves_the_others_low()
    {
        const int n = 1024, rate = 48000;
        var re = new float[n];
        var im = new float[n];
        var hann = Spectrum.Hann(n);
        // 1500 Hz, exactly on bin 32.
        for (int i = 0; i < n; i++) re[i] = (float)Math.Sin(2 * Math.PI * 1500 * i / rate) * hann[i];
        Spectrum.Fft(re, im);
        // Ten bands from 20 Hz to 20 kHz give eleven bin-index edges; band b spans edges[b] up to
        // edges[b + 1].
        var edges = Spectrum.BandEdges(10, 20, 20000, rate, n);
        var bands = new float[10];
        Spectrum.Bands(re, im, edges, bands);

        // Finds the band that holds bin 32. Math.Max widens a band whose edges meet, so the search
        // still covers one bin.
        int band = Enumerable.Range(0, 10).First(b => edges[b] <= 32 && 32 < Math.Max(edges[b] + 1, edges[b + 1]));
        Assert.True(bands[band] > 0.9, $"band {band} = {bands[band]}");
        Assert.True(bands[0] < 0.3 && bands[9] < 0.3);
        // Every band stays at least one bin wide, even where the low edges round together.
        Assert.All(Enumerable.Range(0, 10), b => Assert.True(edges[b + 1] > edges[b]));
    }

    [Fact]
    public void Smoothing_rises_fast_and_falls_slowly()
    {
        var shown = new[] { 0f, 1f };
        // The rising bar gives 0 + (1 − 0) × 0.6 = 0.6. The falling bar gives 1 + (0 − 1) × 0.12 =
        // 0.88.
        Spectrum.Smooth(shown, new[] { 1f, 0f }, attack: 0.6f, decay: 0.12f);
        Assert.Equal(0.6f, shown[0], 3);
        Assert.Equal(0.88f, shown[1], 3);
    }
}

public class KaraokeTimingTests
{
    [Fact]
    public void Pauses_weigh_more_than_letters_and_the_sweep_waits_at_them()
    {
        // Weights are per character: index 1 is the comma, 4 the joined hyphen and 7 the spaced
        // one.
        var w = KaraokeTiming.Weights("a, b-c - d");
        Assert.Equal(3, w[1]);          // the comma
        Assert.Equal(1, w[4]);          // a joined hyphen is a syllable
        Assert.Equal(6, w[7]);          // a spaced one is a clause break
        // Halfway through {1, 3, 1} falls inside the comma: the sweep holds just past it.
        Assert.Equal(2, KaraokeTiming.CharAt(new double[] { 1, 3, 1 }, 0.5));
    }

    [Fact]
    public void A_line_takes_at_most_nine_tenths_of_its_gap_and_never_under_the_floor()
    {
        const string text = "the quick brown fox jumps over";
        // A gap of 0 leaves the natural duration unchanged.
        Assert.Equal(KaraokeTiming.Natural(text), KaraokeTiming.Duration(text, 0));
        // 0.9 × 2 s = 1.8 s.
        Assert.Equal(1.8, KaraokeTiming.Duration(text, 2), 6);
        // 0.9 × 0.5 s = 0.45 s is under the 0.8 s floor, so the floor wins.
        Assert.Equal(0.8, KaraokeTiming.Duration("a", 0.5));
    }
}

public class PlaybackClockTests
{
    [Fact]
    public void Drift_is_ignored_an_edit_resyncs_and_a_seek_holds_off_stale_reports()
    {
        var c = new PlaybackClock(ticksPerSecond: 1000);
        // At 1000 ticks a second, a report of 10 s at tick 0 makes tick 2000 read 12 s.
        c.Report("song", TimeSpan.FromSeconds(10), true, 0);
        Assert.Equal(1, c.Resyncs);
        Assert.Equal(TimeSpan.FromSeconds(12), c.At(2000));

        // 200 ms off the guess is drift: the ruler keeps its base.
        c.Report("song", TimeSpan.FromSeconds(12.2), true, 2000);
        Assert.Equal(1, c.Resyncs);
        // A second off is an edit on the source's side.
        c.Report("song", TimeSpan.FromSeconds(20), true, 3000);
        // The guess at tick 3000 was 13 s, and 20 s is 7 s off, so the base moves and tick 4000
        // reads 21 s.
        Assert.Equal(2, c.Resyncs);
        Assert.Equal(TimeSpan.FromSeconds(21), c.At(4000));

        // After a seek to 60 s the player still reports the old place: refused for the hold.
        c.Seeked(TimeSpan.FromSeconds(60), 4000);
        c.Report("song", TimeSpan.FromSeconds(21.5), true, 4500);
        // The seek sets 60 s at tick 4000, so tick 5000 reads 61 s; the stale 21.5 s left no mark.
        Assert.Equal(TimeSpan.FromSeconds(61), c.At(5000));
        // Past the two-second hold the source is believed again.
        c.Report("song", TimeSpan.FromSeconds(30), true, 6500);
        // This report comes 2.5 s after the seek, so it is taken as is.
        Assert.Equal(TimeSpan.FromSeconds(30), c.At(6500));
    }

    [Fact]
    public void A_paused_clock_stands_still()
    {
        var c = new PlaybackClock(ticksPerSecond: 1000);
        c.Report("song", TimeSpan.FromSeconds(5), false, 0);
        // While paused, ten seconds of ticks leave the position at 5 s.
        Assert.Equal(TimeSpan.FromSeconds(5), c.At(10_000));
    }
}

public class LyricsTests
{
    [Fact]
    public void Lrc_applies_the_offset_sorts_repeated_tags_and_skips_metadata()
    {
        var lines = LyricsService.ParseLrc("[ar:Someone]\n[offset:+500]\n[00:10.00][00:30.50]Chorus\n[00:20.25]Verse\n[01:02:50]Late");
        // A line with two tags appears once per tag, and all lines sort by time.
        Assert.Equal(new[] { "Chorus", "Verse", "Chorus", "Late" }, lines.Select(l => l.Text));
        Assert.Equal(TimeSpan.FromSeconds(9.5), lines[0].Time);
        Assert.Equal(TimeSpan.FromSeconds(30), lines[2].Time);
        // With the 0.5 s offset taken off, 62.50 s becomes 62 s.
        Assert.Equal(TimeSpan.FromSeconds(62), lines[3].Time);   // [01:02:50] reads as 62.50 s
    }

    [Fact]
    public void LineAt_is_the_last_line_already_reached()
    {
        var lines = LyricsService.ParseLrc("[00:05.00]a\n[00:10.00]b\n[00:15.00]c");
        Assert.Equal(-1, LyricsService.LineAt(lines, TimeSpan.FromSeconds(4)));
        // A time equal to a line's start counts as reached.
        Assert.Equal(1, LyricsService.LineAt(lines, TimeSpan.FromSeconds(10)));
        Assert.Equal(2, LyricsService.LineAt(lines, TimeSpan.FromMinutes(9)));
        Assert.Equal(-1, LyricsService.LineAt([], TimeSpan.Zero));
    }

    [Fact]
    public void PickBest_prefers_synced_of_the_right_length_and_the_right_artist()
    {
        var items = new List<LyricsCandidate>
        {
            new(200, Synced: true, Plain: true, Instrumental: false, Artist: "Other"),
            new(230, Synced: true, Plain: true, Instrumental: false, Artist: "Band"),   // another version
            new(201, Synced: false, Plain: true, Instrumental: false, Artist: "Band"),
            new(199, Synced: true, Plain: false, Instrumental: false, Artist: "The Band"),
        };
        // Index 3 wins: it is synced, 1 s from 200, and "The Band" matches "Band". Index 1 is 30 s
        // off and index 2 is not synced.
        Assert.Equal(3, LyricsService.PickBest(items, 200, artist: "Band"));
        // Without an artist, the first synced candidate at 200 s wins.
        Assert.Equal(0, LyricsService.PickBest(items, 200));
        // No candidate is near 100 s, so none is picked.
        Assert.Equal(-1, LyricsService.PickBest(items, 100, artist: "Band"));
    }

    [Fact]
    public void Cleaning_strips_decorations_and_splits_an_artist_out_of_the_title()
    {
        // A channel name ending in "- Topic" gives way to the artist split out of the title.
        Assert.Equal(("Artist", "Song"), LyricsService.Clean("Channel - Topic", "Artist - Song (Official Video) [feat. X]"));
        Assert.Equal(("Band", "Song"), LyricsService.Clean("Band", "Song - 2011 Remaster"));
        Assert.Equal(("Band", "Half-Life"), LyricsService.Clean("Band", "Half-Life | Music Service"));
        Assert.Equal(("Artist", "Olive Tree"), LyricsService.Clean("", "Artist - Olive Tree"));   // "live" is inside a word
    }
}

public class AudioMatchTests
{
    [Fact]
    public void A_session_scores_by_how_surely_it_is_the_media_source()
    {
        Assert.Equal(100, AudioMatch.Score("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "Spotify.exe", "SpotifyAB.SpotifyMusic_zpdnekdrzrea0"));
        Assert.Equal(90, AudioMatch.Score("chrome.exe", "chrome", null));
        Assert.Equal(60, AudioMatch.Score("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", "ZuneMusic", null));
        Assert.Equal(40, AudioMatch.Score("308046B0AF4A39CB", "firefox", null));
        // The same hex id scores 40 with one process name and 0 with another.
        Assert.Equal(0, AudioMatch.Score("308046B0AF4A39CB", "chrome", null));
        Assert.Equal(0, AudioMatch.Score("Microsoft.App!x", "notepad", null));
        // A null session id never scores.
        Assert.Equal(0, AudioMatch.Score(null, "chrome", null));
    }
}

public class BuiltInAudioGateTests
{
    [Fact]
    public void A_new_owner_stops_the_old_one_and_a_stale_release_is_ignored()
    {
        // The gate is static, so each test must leave it released.
        object a = new(), b = new();
        int aStopped = 0, bStopped = 0;
        BuiltInAudioGate.Claim(a, () => aStopped++);
        BuiltInAudioGate.Claim(a, () => aStopped += 10);   // the owner again: nobody evicted
        Assert.Equal(0, aStopped);
        BuiltInAudioGate.Claim(b, () => bStopped++);
        Assert.Equal(1, aStopped);
        BuiltInAudioGate.Release(a);                        // a no longer owns it
        // b still owns the gate, so this claim stops b.
        BuiltInAudioGate.Claim(a, () => { });
        Assert.Equal(1, bStopped);
        // Leaves the gate free for other tests.
        BuiltInAudioGate.Release(a);
    }
}

using System.Globalization;
using DynamicIsland.Services;
using Xunit;

namespace DynamicIsland.Tests;

public class FpsMeterTests
{
    [Fact]
    public void Browsers_never_count_and_only_listed_games_count_when_asked_even_without_a_path()
    {
        Assert.False(FpsMeter.CountsAsGame("MSEdge", @"C:\Edge\msedge.exe", false, []));
        // With the listed-only flag false and no browser name, any process counts.
        Assert.True(FpsMeter.CountsAsGame("eldenring", null, false, []));
        // A process whose path cannot be read is still matched by name past a folder entry.
        Assert.True(FpsMeter.CountsAsGame("eldenring", null, true, [@"C:\Games", "eldenring"]));
        // A path entry may name the exe itself.
        Assert.True(FpsMeter.CountsAsGame("x", @"C:\Games\x.exe", true, [@"c:\games\X.EXE"]));
    }
}

public class EqualizerApoTests
{
    [Fact]
    public void A_curve_is_clamped_rounded_cut_by_its_peak_and_written_with_a_dot_on_any_locale()
    {
        // ru-RU writes a decimal comma, but the file must still use a dot.
        var was = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
        try
        {
            // Gains are clamped to ±12 dB and rounded to one decimal: 13.27 → 12, 1.26 → 1.3, -20
            // → -12. The preamp is minus the highest gain, here -12.
            var text = EqualizerApo.Build([13.27, 1.26, 0, 0, 0, 0, 0, 0, 0, -20], false);
            Assert.Contains("Preamp: -12 dB\r\n", text);
            Assert.Contains("GraphicEQ: 31 12; 62 1.3; 125 0; 250 0; 500 0; 1000 0; 2000 0; 4000 0; 8000 0; 16000 -12\r\n", text);
        }
        finally { CultureInfo.CurrentCulture = was; }
        // A bypassed curve writes no gains, whatever they are.
        Assert.EndsWith("# bypassed\r\n", EqualizerApo.Build([5, 5, 5, 5, 5, 5, 5, 5, 5, 5], true));
        Assert.EndsWith("# flat\r\n", EqualizerApo.Build(new double[10], false));
        // Exactly ten bands are required.
        Assert.Throws<ArgumentException>(() => EqualizerApo.Build(new double[9], false));
    }

    [Fact]
    public void The_include_line_is_found_in_any_case_and_else_appended_with_the_files_own_line_ending()
    {
        // Null means the include line is already there, matched ignoring case and surrounding
        // spaces.
        Assert.Null(EqualizerApo.WithInclude("Device: all\r\n  include:   widgeteq.txt  \r\n"));
        // The file's \r\n is reused, and the unterminated last line gets an ending first.
        Assert.Equal("a\r\nb\r\nInclude: WidgetEQ.txt\r\n", EqualizerApo.WithInclude("a\r\nb"));
        Assert.Equal("Include: other.txt\nInclude: WidgetEQ.txt\n", EqualizerApo.WithInclude("Include: other.txt\n"));
        // An empty file has no ending to copy, so \n is used.
        Assert.Equal("Include: WidgetEQ.txt\n", EqualizerApo.WithInclude(""));
    }

    [Fact]
    public void The_graph_is_flat_past_the_end_bands_and_bends_smoothly_between_them()
    {
        double[] g = [6, 0, 0, 0, 0, 10, 0, 0, 0, -4];
        // Maps 20 Hz to 0 and 20 kHz to 1 on a log scale.
        static double X(double hz) => Math.Log(hz / 20) / Math.Log(1000);
        // Below the lowest band and above the highest, the curve holds the end gains.
        Assert.Equal(6, EqualizerApo.ResponseAt(g, 0));
        Assert.Equal(-4, EqualizerApo.ResponseAt(g, 1));
        // A quarter of the way from 500 Hz to 1 kHz (in log frequency): smoothstep, not a line.
        Assert.Equal(10 * 0.15625, EqualizerApo.ResponseAt(g, X(500 * Math.Pow(2, 0.25))), 6);
    }

    [Fact]
    public void Apply_adds_the_include_once_backs_the_config_up_once_and_writes_the_curve()
    {
        // The folder sits under the sandbox home, so no real config is touched.
        var dir = Path.Combine(Sandbox.Home, "tools-eq-apply");
        Directory.CreateDirectory(dir);
        var eq = new EqualizerApo(dir);
        File.WriteAllText(eq.ConfigFile, "Device: all\n");
        double[] bass = [6, 5.5, 4, 2, 0, 0, 0, 0, 0, 0];

        Assert.Equal(EqualizerApo.Result.Ok, eq.Apply(bass, false));
        // The include line is appended once, with the file's own \n ending.
        Assert.Equal("Device: all\nInclude: WidgetEQ.txt\n", File.ReadAllText(eq.ConfigFile));
        Assert.Equal(EqualizerApo.Build(bass, false), File.ReadAllText(eq.WidgetFile));
        Assert.True(eq.Included);

        File.WriteAllText(eq.ConfigFile, "Device: speakers\n");      // the user changed it since
        Assert.Equal(EqualizerApo.Result.Ok, eq.Apply(bass, true));
        // The backup still holds the config as first seen, not the user's later edit, so it is
        // written only once.
        Assert.Equal("Device: all\n", File.ReadAllText(eq.ConfigFile + ".atoll-backup"));
        Assert.EndsWith("# bypassed\r\n", File.ReadAllText(eq.WidgetFile));
    }
}

public class VoiceWordsTests
{
    [Fact]
    public void Only_the_prompts_pause_stop_and_screenshot_name_a_part_of_the_island()
    {
        // Two different words map to Pause, and letter case does not matter.
        Assert.Equal("Pause", SileroTtsService.IslandPart("Пауза"));
        Assert.Equal("Pause", SileroTtsService.IslandPart("стоп"));
        Assert.Equal("Screenshot region", SileroTtsService.IslandPart("Скриншот"));
        Assert.Null(SileroTtsService.IslandPart("музыка"));
    }
}

public class SystemSeriesTests
{
    [Fact]
    public void A_full_series_drops_its_oldest_reading()
    {
        var s = new Series(3);
        // An empty series reads 0 as its last value.
        Assert.Equal(0, s.Last);
        foreach (var v in new double[] { 1, 2, 3, 4 }) s.Add(v);
        // With capacity 3, adding 4 drops 1, and the array runs oldest first.
        Assert.Equal([2, 3, 4], s.ToArray());
        Assert.Equal(4, s.Last);
    }

    [Fact]
    public void The_warning_needs_thirty_hot_seconds_in_a_row_and_holds_until_it_cools_below_85()
    {
        var w = new OverheatWatch();
        var t = new DateTime(2026, 1, 1, 12, 0, 0);
        // A first hot reading only starts the 30 s wait.
        Assert.False(w.Update(95, t));
        Assert.False(w.Update(80, t.AddSeconds(20)));               // a cool reading restarts the wait
        Assert.False(w.Update(95, t.AddSeconds(25)));
        // Only 25 s of heat since the 25 s mark, so not yet.
        Assert.False(w.Update(95, t.AddSeconds(50)));
        // 30 s of heat in a row turns the warning on; Update returns true only on that turn.
        Assert.True(w.Update(95, t.AddSeconds(55)));
        Assert.False(w.Update(96, t.AddSeconds(56)));               // on already: no second turn-on
        // 87 is still above 85, so the warning stays on.
        Assert.False(w.Update(87, t.AddSeconds(57)));
        Assert.True(w.Warning);
        Assert.False(w.Update(84, t.AddSeconds(58)));
        Assert.False(w.Warning);
        w.Update(95, t.AddSeconds(60));
        Assert.False(w.Update(null, t.AddSeconds(80)));             // no reading clears the wait too
        // The wait restarts at 91 s, so this reading only begins it.
        Assert.False(w.Update(95, t.AddSeconds(91)));
    }

    [Fact]
    public void Top_is_a_share_of_all_cores_summed_by_name_without_idle_new_or_recycled_pids()
    {
        static (string, TimeSpan) P(string name, double s) => (name, TimeSpan.FromSeconds(s));
        var before = new Dictionary<int, (string Name, TimeSpan Cpu)>
        {
            [1] = P("game", 10), [2] = P("chrome", 5), [3] = P("chrome", 5), [4] = P("Idle", 0),
            [5] = P("old", 1), [6] = P("still", 3), [7] = P("spin", 0),
        };
        var after = new Dictionary<int, (string Name, TimeSpan Cpu)>
        {
            [1] = P("game", 12), [2] = P("chrome", 5.5), [3] = P("chrome", 5.5), [4] = P("Idle", 4),
            [5] = P("new", 9), [6] = P("still", 3), [7] = P("spin", 50), [8] = P("born", 7),
        };
        // The share is CPU time over the third argument times four cores. game gives 2 s / (1 × 4)
        // = 50; chrome's two pids give 0.5 + 0.5 = 1 s, or 25.
        var top = CpuTop.Top(before, after, 1, 4, 3);
        // spin's 50 s shows as 100, so the share is capped. Idle, pid 5 whose name changed and the
        // new pid 8 are all left out.
        Assert.Equal(["spin", "game", "chrome"], top.Select(e => e.Name));
        Assert.Equal([100, 50, 25], top.Select(e => e.Percent));
        // A zero third argument gives an empty list.
        Assert.Empty(CpuTop.Top(before, after, 0, 4, 3));
    }
}

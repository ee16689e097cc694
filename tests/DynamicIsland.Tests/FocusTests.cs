using DynamicIsland.Services;
using Xunit;

namespace DynamicIsland.Tests;

/// <summary>The focus page's timer on the wall clock: short durations and sleeps.</summary>
public class TimerServiceTests
{
    [Fact]
    public void A_timer_counts_down_whole_seconds_and_finishes_once()
    {
        var t = new TimerService();
        var done = new List<string>();
        t.Finished += (title, _) => done.Add(title);
        t.SetDuration(TimeSpan.FromSeconds(1));
        t.Start();
        t.Tick();
        Assert.Empty(done);
        Assert.Equal("00:01", t.Display);
        Assert.Equal("идёт", t.Phase);
        Thread.Sleep(1100);
        t.Tick();
        t.Tick();
        Assert.Equal(["Таймер закончился"], done);
        Assert.False(t.Active);
    }

    [Fact]
    public void A_paused_timer_keeps_what_was_left_and_resumes_from_there()
    {
        var t = new TimerService();
        t.SetDuration(TimeSpan.FromSeconds(10));
        t.Start();
        Thread.Sleep(150);
        t.Pause();
        var left = t.Remaining;
        Assert.True(left <= TimeSpan.FromSeconds(9.85), $"paused with {left}");
        Assert.True(t.Active);
        Assert.Equal("пауза", t.Phase);
        Thread.Sleep(50);
        Assert.Equal(left, t.Remaining);
        t.Start();
        Assert.True(t.Remaining <= left && t.Remaining > left - TimeSpan.FromSeconds(1));
        // A new duration while paused drops the remainder.
        t.Pause();
        t.SetDuration(TimeSpan.FromMinutes(3));
        Assert.Equal("03:00", t.Display);
    }

    [Fact]
    public void Pomodoro_counts_four_work_rounds_to_the_long_break_then_starts_again()
    {
        // Statics: only this class sets them, and a class runs its tests one at a time.
        TimerService.Work = TimerService.ShortBreak = TimeSpan.Zero;
        TimerService.LongBreak = TimeSpan.FromHours(1);
        var t = new TimerService();
        int work = 0;
        var said = new List<string>();
        t.WorkDone += () => work++;
        t.Finished += (_, detail) => said.Add(detail);
        t.SetKind(TimerKind.Pomodoro);
        Assert.Equal("Работа · 1/4", t.Phase);
        t.Start();
        for (int i = 0; i < 8; i++) t.Tick();
        Assert.Equal(4, work);
        Assert.Equal("Длинный перерыв", t.Phase);
        Assert.Equal(TimeSpan.FromHours(1), t.Duration);
        Assert.Equal(["Перерыв · 0 мин", "Помодоро 2/4 · 0 мин", "Перерыв · 0 мин", "Помодоро 3/4 · 0 мин",
                      "Перерыв · 0 мин", "Помодоро 4/4 · 0 мин", "Длинный перерыв · 60 мин"], said);
        t.Pause();
        t.SetDuration(TimeSpan.Zero);
        t.Start();
        t.Tick();
        Assert.Equal("Работа · 1/4", t.Phase);
        Assert.Equal(4, work);
    }

    [Fact]
    public void A_stopwatch_adds_up_its_runs_and_never_finishes()
    {
        var t = new TimerService();
        bool finished = false;
        t.Finished += (_, _) => finished = true;
        t.SetKind(TimerKind.Stopwatch);
        t.Start();
        Thread.Sleep(40);
        t.Pause();
        var first = t.Elapsed;
        Assert.True(first >= TimeSpan.FromMilliseconds(40));
        Thread.Sleep(30);
        Assert.Equal(first, t.Elapsed);
        t.Start();
        Thread.Sleep(20);
        t.Tick();
        Assert.True(t.Elapsed >= first + TimeSpan.FromMilliseconds(20));
        Assert.False(finished);
        t.Reset();
        Assert.False(t.Active);
        Assert.Equal("00:00", t.Display);
    }
}

/// <summary>Focus mode's record of the toast switch; the registry itself is Windows-only and
/// fails quietly inside Set here, so only the record and the end time are checked.</summary>
public class FocusModeTests
{
    [Fact]
    public void The_first_start_s_record_is_kept_put_back_once_and_forgotten()
    {
        var s = Settings.Current;

        // Pending from a run that died in focus: a new Start keeps it rather than recording "off".
        s.ToastsBeforeFocus = "1";
        FocusMode.Start(TimeSpan.FromMinutes(30));
        Assert.True(FocusMode.IsOn);
        FocusMode.Tick();
        Assert.Equal("1", s.ToastsBeforeFocus);
        FocusMode.End();
        Assert.Null(FocusMode.Until);
        Assert.Equal("", s.ToastsBeforeFocus);

        // An end time that has passed ends it on the next Tick.
        s.ToastsBeforeFocus = "0";
        FocusMode.Start(TimeSpan.FromMilliseconds(-1));
        Assert.False(FocusMode.IsOn);
        FocusMode.Tick();
        Assert.Null(FocusMode.Until);
        Assert.Equal("", s.ToastsBeforeFocus);

        s.ToastsBeforeFocus = "0";
        FocusMode.RecoverAfterCrash();
        Assert.Equal("", s.ToastsBeforeFocus);
    }
}

using System.Globalization;

namespace DynamicIsland.Services;

/// <summary>A time that matters more: a one-off or repeating alarm.</summary>
public sealed class Alarm
{
    public int Days { get; set; }                // 0 = one-off, else a mask with workdays-first
    public TimeSpan Time { get; set; } = new(7, 0, 0);
    public bool Enabled { get; set; } = true;
    public string Label { get; set; } = "";
    /// <summary>Last time this one went off; what stops it re-ringing at second 0, or again once
    /// dismissed.</summary>
    public DateTime LastRang { get; set; }
}

/// <summary>
/// When an alarm should ring, and what to say about it. No screen, no process and no clock of its
/// own, so the behaviour can be pinned down by a test that writes it down, the way
/// <see cref="PomodoroCount"/> can.
/// </summary>
public static class AlarmService
{
    /// <summary>Bit per day, workdays first.</summary>
    public const int Weekdays = 0b_0011111;
    public const int Weekend = 0b_1100000;
    public const int Everyday = 0b_1111111;

    /// <summary>
    /// Shifts so Monday is bit 0 and Sunday bit 6, e.g. Sunday (0) gives (0+6)%7 = 6.
    /// </summary>
    public static int DayBit(DayOfWeek d) => 1 << (((int)d + 6) % 7);

    /// <summary>Up to ten minutes after the time, so a tick that lands late still fires (this is a
    /// was-due-in-the-last-interval test).</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(10);

    /// <summary>Matches the selected weekdays, has not already rung today, and the time is upon
    /// us but not longer ago than <see cref="Grace"/>.</summary>
    public static bool IsDue(Alarm a, DateTime now)
    {
        if (!a.Enabled) return false;
        // Only a ring at or after today's set time blocks it, so an earlier ring today does not
        // suppress a time moved later.
        if (a.LastRang.Date == now.Date && a.LastRang.TimeOfDay >= a.Time) return false;
        if (a.Days != 0 && (a.Days & DayBit(now.DayOfWeek)) == 0) return false;
        var late = now.TimeOfDay - a.Time;
        // Negative before the set time; a tick more than Grace late is dropped rather than rung.
        return late >= TimeSpan.Zero && late <= Grace;
    }

    /// <summary>Ringing a repeating alarm schedules the next day; a one-off comes off for good.</summary>
    public static void Rang(Alarm a, DateTime now)
    {
        a.LastRang = now;
        // Disabling makes Next return null, so a one-off drops out of Soonest.
        if (a.Days == 0) a.Enabled = false;
    }

    /// <summary>The next moment this alarm will go off, or null if nothing is left.</summary>
    public static DateTime? Next(Alarm a, DateTime now)
    {
        if (!a.Enabled) return null;
        // Eight days, not seven: with the weekday fixed and the hour already past in the running
        // week, the same slot comes around again after a week.
        for (int d = 0; d <= 7; d++)
        {
            // Day 0 is today, used only while the set time is still ahead.
            var day = now.Date.AddDays(d);
            var at = day + a.Time;
            if (at <= now) continue;
            if (a.Days == 0 || (a.Days & DayBit(day.DayOfWeek)) != 0) return at;
        }
        return null;
    }

    /// <summary>The soonest of the set, for the collapsed Island's one line.</summary>
    public static DateTime? Soonest(IEnumerable<Alarm> alarms, DateTime now) =>
        alarms.Select(a => Next(a, now)).Where(t => t != null).Min();

    /// <summary>How long until it rings, for the peek: "через 40 мин", "через 2 ч 10 мин".</summary>
    public static string Until(TimeSpan t)
    {
        if (t < TimeSpan.FromMinutes(1)) return Loc.T("меньше чем через минуту");
        var hours = (int)t.TotalHours;
        // Rounds a part minute up, so 1 h 59 min 30 s gives 60 here and carries to "2 h" below.
        var minutes = (int)Math.Ceiling(t.TotalMinutes - hours * 60);
        if (minutes == 60) { hours++; minutes = 0; }
        if (hours == 0) return Loc.F("через {0} мин", minutes);
        return minutes == 0 ? Loc.F("через {0} ч", hours) : Loc.F("через {0} ч {1} мин", hours, minutes);
    }

    public static string DaysText(int days, CultureInfo culture)
    {
        // Zero is checked first because the named masks below never match it.
        if (days == 0) return Loc.T("Однократно");
        if (days == Everyday) return Loc.T("Каждый день");
        if (days == Weekdays) return Loc.T("По будням");
        if (days == Weekend) return Loc.T("По выходным");
        var names = new List<string>();
        for (int b = 0; b < 7; b++)
            if ((days & (1 << b)) != 0)
                names.Add(culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)((b + 1) % 7)));
        return string.Join(", ", names);
    }
}

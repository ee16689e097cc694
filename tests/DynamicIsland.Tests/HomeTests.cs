using DynamicIsland.Services;
using Xunit;

namespace DynamicIsland.Tests;

public class AlarmTests
{
    // Monday 2026-12-14.
    static readonly DateTime Monday = new(2026, 12, 14);

    [Fact]
    public void A_weekday_alarm_rings_once_within_the_grace_and_next_comes_on_the_next_workday()
    {
        // Days is a day mask; Time is the local time of day the alarm rings.
        var a = new Alarm { Days = AlarmService.Weekdays, Time = new TimeSpan(7, 0, 0) };
        // 6.9 h is 6:54, before the ring time, so the alarm is not due yet.
        Assert.False(AlarmService.IsDue(a, Monday.AddHours(6.9)));
        // 7.1 h is 7:06: six minutes late, still inside the ten-minute grace.
        Assert.True(AlarmService.IsDue(a, Monday.AddHours(7.1)));
        Assert.False(AlarmService.IsDue(a, Monday.AddHours(7.5)));          // past the ten minutes
        // Rang records the ring, so the same day's ring cannot fire twice inside the grace.
        AlarmService.Rang(a, Monday.AddHours(7.1));
        Assert.False(AlarmService.IsDue(a, Monday.AddHours(7.15)));         // already rang today
        // A repeating alarm stays on after ringing.
        Assert.True(a.Enabled);
        Assert.Equal(Monday.AddDays(1).AddHours(7), AlarmService.Next(a, Monday.AddHours(7.1)));
        // Friday evening: the next ring skips the weekend.
        Assert.Equal(Monday.AddDays(7).AddHours(7), AlarmService.Next(a, Monday.AddDays(4).AddHours(20)));
        // 7.05 h is 7:03: inside the grace, but Saturday is not in the weekday mask.
        Assert.False(AlarmService.IsDue(a, Monday.AddDays(5).AddHours(7.05))); // Saturday
    }

    [Fact]
    public void A_one_off_alarm_switches_itself_off_after_ringing()
    {
        // With no Days set this is a one-off alarm.
        var once = new Alarm { Time = new TimeSpan(9, 30, 0) };
        var daily = new Alarm { Days = AlarmService.Everyday, Time = new TimeSpan(22, 0, 0) };
        // From Monday midnight, the one-off at 9:30 comes before the daily 22:00.
        Assert.Equal(Monday.AddHours(9.5), AlarmService.Soonest([once, daily], Monday));
        AlarmService.Rang(once, Monday.AddHours(9.5));
        Assert.False(once.Enabled);
        Assert.Null(AlarmService.Next(once, Monday.AddHours(10)));
        // Once disabled, the one-off drops out of Soonest and the daily alarm is next.
        Assert.Equal(Monday.AddHours(22), AlarmService.Soonest([once, daily], Monday.AddHours(10)));
    }

    [Fact]
    public void Until_rounds_up_to_the_minute_and_days_read_as_words()
    {
        // 1:59:30 rounds up to 2:00 and reads in whole hours.
        Assert.Equal("через 2 ч", AlarmService.Until(new TimeSpan(1, 59, 30)));
        // 39.2 minutes round up to 40.
        Assert.Equal("через 40 мин", AlarmService.Until(TimeSpan.FromMinutes(39.2)));
        Assert.Equal("меньше чем через минуту", AlarmService.Until(TimeSpan.FromSeconds(20)));
        Assert.Equal("По будням", AlarmService.DaysText(AlarmService.Weekdays, Loc.Culture));
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // The invariant culture gives the short English names, Monday first and Sunday last.
        Assert.Equal("Mon, Sun", AlarmService.DaysText(AlarmService.DayBit(DayOfWeek.Monday) | AlarmService.DayBit(DayOfWeek.Sunday), culture));
    }

    [Fact]
    public void A_time_moved_later_rings_again_that_day_and_a_one_day_alarm_comes_round_a_week_on()
    {
        var a = new Alarm { Days = AlarmService.DayBit(DayOfWeek.Monday), Time = new TimeSpan(7, 0, 0) };
        // The 7:00 ring is recorded before the time moves to 8:00, and the later time is still due
        // that day.
        AlarmService.Rang(a, Monday.AddHours(7));
        a.Time = new TimeSpan(8, 0, 0);
        Assert.True(AlarmService.IsDue(a, Monday.AddHours(8.05)));
        // A single-day mask comes round again a week later.
        Assert.Equal(Monday.AddDays(7).AddHours(8), AlarmService.Next(a, Monday.AddHours(9)));
    }
}

public class PomodoroCountTests
{
    [Fact]
    public void The_count_starts_again_on_a_new_day()
    {
        var day = new DateTime(2026, 12, 14, 23, 50, 0);
        // The stamp is 20:50 on the same day, so the count goes from 2 to 3.
        var (on, count) = PomodoroCount.Add(day.AddHours(-3), 2, day);
        Assert.Equal(3, count);
        // 15 minutes after 23:50 is 00:05 the next day, so the stamp moves to that date and the
        // count restarts at 1.
        Assert.Equal((day.Date.AddDays(1), 1), PomodoroCount.Add(on, count, day.AddMinutes(15)));
    }
}

public class StickyNoteTests
{
    [Fact]
    public void Commit_creates_edits_and_deletes_and_Current_keeps_the_picked_note()
    {
        var notes = new List<Note>();
        var t0 = new DateTime(2026, 12, 14, 9, 0, 0);
        // Blank text with no note picked creates nothing.
        Assert.Null(StickyNote.Commit(notes, null, "   ", t0));
        var first = StickyNote.Commit(notes, null, "Milk\nbread", t0)!;
        var second = StickyNote.Commit(notes, null, "Call", t0.AddHours(1))!;
        Assert.Same(second, notes[0]);                                  // newest first

        // A note is picked by its creation time, so t0 finds the first note.
        Assert.Same(first, StickyNote.Current(notes, t0));
        Assert.Same(second, StickyNote.Current(notes, t0.AddDays(-1)));  // a picked note that is gone
        Assert.Same(first, StickyNote.Commit(notes, first, "Milk", t0.AddHours(2)));
        Assert.Equal("Milk", first.Text);
        // Committing empty text to an existing note deletes it and returns null.
        Assert.Null(StickyNote.Commit(notes, first, "", t0.AddHours(3)));
        Assert.Equal([second], notes);

        // The title is the first non-blank line, trimmed.
        Assert.Equal("Milk", StickyNote.Title("\n  Milk  \nbread"));
        // With a limit of 5, the title keeps 4 characters and adds the ellipsis.
        Assert.Equal("abcd…", StickyNote.Title("abcdefgh", 5));
    }
}

public class WeatherTests
{
    internal const string OpenMeteo = """
    {"utc_offset_seconds":10800,
     "current":{"time":"2026-12-14T10:00","temperature_2m":-2.5,"apparent_temperature":-6,"relative_humidity_2m":80,
                "weather_code":71,"is_day":1,"surface_pressure":1000,"wind_speed_10m":4,"wind_direction_10m":350,
                "uv_index":1,"precipitation":0.3},
     "minutely_15":{"time":["2026-12-14T10:15","2026-12-14T10:30","2026-12-14T10:45","2026-12-14T11:00"],
                    "precipitation":[0.4,0.0,0.0,0.0]},
     "hourly":{"time":["2026-12-14T09:00","2026-12-14T11:00","2026-12-14T12:00"],"temperature_2m":[-3,-2,-1],
               "weather_code":[71,71,3],"is_day":[1,1,1],"precipitation":[0.5,0.1,0],"precipitation_probability":[90,30,null],
               "wind_speed_10m":[4,5,6],"uv_index":[0,1,1]},
     "daily":{"time":["2026-12-14"],"weather_code":[71],"sunrise":["2026-12-14T08:55"],"sunset":["2026-12-14T15:58"],
              "temperature_2m_max":[-1],"temperature_2m_min":[-8],"precipitation_sum":[2.1],"precipitation_probability_max":[90]}}
    """;

    [Fact]
    public void Open_Meteo_parses_into_current_hours_quarters_and_days()
    {
        var w = WeatherService.ParseOpenMeteo(OpenMeteo, "Тверь");
        // surface_pressure 1000 hPa × 0.750062 = 750.062 mmHg.
        Assert.Equal(750.062, w.PressureMm, 3);
        // Hourly keeps 9:00, 11:00 and 12:00, but Hours keeps only 11:00 and 12:00, which follow
        // the 10:00 observation.
        Assert.Equal(2, w.Hours.Count);                       // only hours after the observation
        Assert.Equal(0, w.Hourly[2].Chance);                  // a null reads as 0
        Assert.Equal(4, w.Minutely.Count);
        // utc_offset_seconds 10800 is three hours.
        Assert.Equal(TimeSpan.FromHours(3), w.UtcOffset);
        Assert.Equal(-8, w.Days[0].Min);
        Assert.Equal((42, 9.5), WeatherService.ParseAirQuality("""{"current":{"european_aqi":42,"pm2_5":9.5}}"""));
        // A null index and a missing pm2_5 both read as null.
        Assert.Equal((null, null), WeatherService.ParseAirQuality("""{"current":{"european_aqi":null}}"""));
    }

    [Fact]
    public void Describe_Glyph_and_Compass_read_the_codes()
    {
        Assert.Equal("Снег", WeatherService.Describe(73));
        Assert.Equal("☾", WeatherService.Glyph(0, isDay: false));
        Assert.Equal("С", WeatherService.Compass(350));
        // A negative bearing wraps round: -90° is 270°, west.
        Assert.Equal("З", WeatherService.Compass(-90));
    }
}

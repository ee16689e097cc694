using DynamicIsland.Services;
using Xunit;

namespace DynamicIsland.Tests;

public class CalendarTests
{
    static readonly DateTime From = new(2026, 12, 1), To = new(2026, 12, 31, 23, 59, 59);

    /// <summary>
    /// Lines end in CRLF, as in a real feed.
    /// </summary>
    static string Ics(params string[] events) =>
        "BEGIN:VCALENDAR\r\n" + string.Concat(events.Select(e => "BEGIN:VEVENT\r\n" + e + "\r\nEND:VEVENT\r\n")) + "END:VCALENDAR\r\n";

    [Fact]
    public void A_feed_gives_its_events_with_titles_whole_days_and_call_links_and_drops_the_cancelled()
    {
        // "\\," is an escaped comma in the title. The description's link is split by a folded
        // line, a CRLF followed by a space.
        var events = CalendarService.Parse(Ics(
            "SUMMARY:Планёрка\\, отдел\r\nDTSTART:20261214T100000\r\nDESCRIPTION:Вход https://us02web.zoom\r\n .us/j/123.",
            "SUMMARY:Отпуск\r\nDTSTART;VALUE=DATE:20261220",
            "SUMMARY:Отменено\r\nDTSTART:20261215T100000\r\nSTATUS:CANCELLED",
            "SUMMARY:Прошлое\r\nDTSTART:20261101T100000"), From, To);

        // The cancelled event and the November one are dropped.
        Assert.Equal(2, events.Count);
        Assert.Equal(new CalendarService.Event("Планёрка, отдел", new DateTime(2026, 12, 14, 10, 0, 0), false, false,
            "https://us02web.zoom.us/j/123"), events[0]);                      // a folded line joins; the dot is no part of the link
        Assert.True(events[1].AllDay);
        Assert.Null(events[1].Link);
    }

    [Fact]
    public void Rules_repeat_by_day_and_week_count_from_the_start_and_skip_their_exception_dates()
    {
        var events = CalendarService.Parse(Ics(
            // Wednesday 2 December: the Monday before it is no occurrence; the 9th is excepted but counted.
            "SUMMARY:Неделя\r\nDTSTART:20261202T100000\r\nRRULE:FREQ=WEEKLY;BYDAY=MO,WE;COUNT=4\r\nEXDATE:20261209T100000",
            // Every other day from 28 November: the two before the window use up the count.
            "SUMMARY:Через день\r\nDTSTART:20261128T080000\r\nRRULE:FREQ=DAILY;INTERVAL=2;COUNT=3",
            "SUMMARY:До пятого\r\nDTSTART:20261203T090000\r\nRRULE:FREQ=DAILY;UNTIL=20261205T235959",
            // The 31st of each month: February's 28th does not move the months after it.
            "SUMMARY:Месяц\r\nDTSTART:20260131T090000\r\nRRULE:FREQ=MONTHLY"), From, To);

        DateTime[] Of(string title) => events.Where(e => e.Title == title).Select(e => e.Start).ToArray();
        // From Wednesday the 2nd, with COUNT=4, the occurrences are the 2nd, 7th, 9th and 14th.
        // The 9th is excepted, and the 16th would be a fifth occurrence.
        Assert.Equal([new(2026, 12, 2, 10, 0, 0), new(2026, 12, 7, 10, 0, 0), new(2026, 12, 14, 10, 0, 0)], Of("Неделя"));
        // The 28th and 30th of November use up two of the three, leaving only the 2nd.
        Assert.Equal([new DateTime(2026, 12, 2, 8, 0, 0)], Of("Через день"));
        // The 3rd, 4th and 5th: UNTIL at 23:59:59 still takes the 5th's 09:00.
        Assert.Equal(3, Of("До пятого").Length);
        // Months without a 31st are skipped, so December's 31st is still an occurrence.
        Assert.Equal([new DateTime(2026, 12, 31, 9, 0, 0)], Of("Месяц"));
    }

    [Fact]
    public void Times_in_UTC_and_in_a_named_zone_come_out_in_local_time_and_an_unknown_zone_as_written()
    {
        var events = CalendarService.Parse(Ics(
            "SUMMARY:Берлин\r\nDTSTART;TZID=Europe/Berlin:20261214T100000\r\nRRULE:FREQ=DAILY;COUNT=2\r\nEXDATE;TZID=Europe/Berlin:20261215T100000",
            "SUMMARY:UTC\r\nDTSTART:20261214T090000Z",
            "SUMMARY:Нигде\r\nDTSTART;TZID=Nowhere/Town:20261214T100000"), From, To);

        // Berlin is at UTC+1 in December, so 10:00 there is 09:00Z. Single also proves that the
        // zoned EXDATE removed the 15th.
        Assert.Equal(events.Single(e => e.Title == "UTC").Start, events.Single(e => e.Title == "Берлин").Start);
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), events.Single(e => e.Title == "Нигде").Start);
    }

    [Fact]
    public void ParseWhen_reads_relative_times_days_dates_and_times_and_refuses_the_rest()
    {
        var today = DateTime.Today;
        var before = DateTime.Now;
        var inTwoHours = CalendarService.ParseWhen("через 2 часа")!.Value;
        // The result is bounded by the clock before and after the call, since Now moves during it.
        Assert.InRange(inTwoHours, before.AddHours(2), DateTime.Now.AddHours(2));
        Assert.InRange(CalendarService.ParseWhen("позвонить через 15 мин")!.Value, before.AddMinutes(15), DateTime.Now.AddMinutes(15));

        Assert.Equal(today.AddDays(1).AddHours(14.5), CalendarService.ParseWhen("Завтра 14:30"));
        Assert.Equal(today.AddDays(1), CalendarService.ParseWhen("0:00"));                 // a time gone by today is tomorrow's
        Assert.Equal(today.AddDays(2).AddHours(9), CalendarService.ParseWhen("послезавтра 9"));
        Assert.Equal(new DateTime(2027, 6, 16, 11, 0, 0), CalendarService.ParseWhen("16.06.2027 11:00"));
        // The two-digit year 27 is read as 2027.
        Assert.Equal(new DateTime(2027, 6, 16, 9, 0, 0), CalendarService.ParseWhen("16.06.27"));   // a date alone is at nine
        var gone = today.AddDays(-1);                                                        // no year, passed: next year's
        // If today is 1 January, gone falls in last year and one year on is still ahead.
        Assert.Equal(gone.AddYears(1).AddHours(10), CalendarService.ParseWhen($"{gone:dd.MM} 10:00"));

        Assert.Null(CalendarService.ParseWhen("купить хлеб"));
        Assert.Null(CalendarService.ParseWhen("25:00"));
        Assert.Null(CalendarService.ParseWhen("31.02"));
    }

    [Fact]
    public async Task A_fresh_install_has_an_empty_agenda_and_reminders_join_it_within_the_days_asked()
    {
        // Settings.Current is shared with other tests, so Reminders is set back to null at the
        // end.
        var s = Settings.Current;
        s.CalendarIcs = null;
        s.Reminders = null;
        var calendar = new CalendarService();
        await calendar.RefreshAsync();
        Assert.Empty(calendar.Upcoming());
        Assert.Null(calendar.Error);

        var now = DateTime.Now;
        s.Reminders =
        [
            new Reminder { Title = "давно", When = now.AddHours(-2) },
            new Reminder { Title = "только что", When = now.AddMinutes(-20) },   // kept for 30 minutes
            new Reminder { Title = "скоро", When = now.AddHours(3) },
            new Reminder { Title = "потом", When = now.AddDays(10) },
        ];
        // The reminder from two hours ago is gone. The one from twenty minutes ago is within its
        // 30 minutes. The one ten days ahead is beyond seven days.
        Assert.Equal(["только что", "скоро"], calendar.Upcoming(7).Select(e => e.Title));
        Assert.Equal(new CalendarService.Event("скоро", now.AddHours(3), false, true), calendar.Upcoming(7)[1]);
        Assert.Equal(3, calendar.Upcoming(14).Count);
        s.Reminders = null;
    }
}

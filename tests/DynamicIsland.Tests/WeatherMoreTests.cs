using DynamicIsland.Services;
using Xunit;

namespace DynamicIsland.Tests;

public class WeatherCacheTests
{
    // No quarter-hour block and no UTC offset: both are optional in the answer.
    const string Bare = """
    {"current":{"time":"2026-07-10T09:00","temperature_2m":18.4,"apparent_temperature":17,"relative_humidity_2m":60,
                "weather_code":2,"is_day":1,"surface_pressure":1000,"wind_speed_10m":3,"wind_direction_10m":90},
     "hourly":{"time":["2026-07-10T10:00"],"temperature_2m":[19],"weather_code":[2],"is_day":[1]},
     "daily":{"time":["2026-07-10"],"weather_code":[2],"sunrise":["2026-07-10T04:10"],"sunset":["2026-07-10T21:05"],
              "temperature_2m_max":[24],"temperature_2m_min":[12]}}
    """;

    [Fact]
    public void A_saved_forecast_loads_back_by_the_typed_city_name()
    {
        // City is the typed name, while Place stays the parsed "Тверь".
        var w = WeatherService.ParseOpenMeteo(Bare, "Тверь") with { City = "Tver" };
        Assert.Empty(w.Minutely);
        Assert.Equal(TimeSpan.Zero, w.UtcOffset);

        // Writes under the sandbox home.
        WeatherService.Save(w);
        // The lookup trims, ignores case and goes by City.
        var back = WeatherService.LoadSaved(" tver ")!;
        Assert.Equal(("Тверь", 18.4, 2), (back.Place, back.Temp, back.Code));
        Assert.Equal(w.Hours, back.Hours);
        Assert.Equal(w.Hourly, back.Hourly);
        // The parsed place name is not a key.
        Assert.Null(WeatherService.LoadSaved("Тверь"));
    }
}

public class WeatherAdviceTests
{
    static readonly DateTime Now = new(2026, 7, 10, 9, 0, 0);

    static WeatherData W(double precipNow = 0, double wind = 2, WeatherQuarter[]? q = null, WeatherHour[]? h = null) =>
        new("Тверь", 18, 18, 61, true, 60, 750, wind, 180, Now.Date.AddHours(4), Now.Date.AddHours(21), 20, 12, 0, precipNow, 0, 0, [])
        { Minutely = q ?? [], Hourly = h ?? [] };

    static WeatherQuarter Q(int minutes, double precip) => new(Now.AddMinutes(minutes), precip);

    static WeatherHour H(int hour, double precip = 0, double chance = 0, double wind = 2, int code = 3, double temp = 18) =>
        new(Now.Date.AddHours(hour), temp, precip, chance, wind, 0, code, true);

    [Fact]
    public void Falling_rain_stops_at_the_first_dry_hour_after_the_quarters_else_lasts_the_day()
    {
        var wet = new[] { Q(15, .5), Q(30, .5), Q(45, .5), Q(60, .5) };
        // The quarters are wet through 10:00. The 11:00 hour, with 0.1 mm at 20 %, reads as dry.
        Assert.Equal("Дождь закончится около 11:00", WeatherAdvice.Build(W(.5, q: wet, h: [H(10, 1, 90), H(11, .1, 20)]), Now));
        // No dry hour is left, so the rain lasts the day.
        Assert.Equal("Дождь надолго, до конца дня", WeatherAdvice.Build(W(.5, q: wet, h: [H(10, 1, 90), H(11, 1, 90)]), Now));
    }

    [Fact]
    public void The_advice_line_says_when_falling_snow_stops()
    {
        var w = WeatherService.ParseOpenMeteo(WeatherTests.OpenMeteo, "Тверь");
        // Wet now, then two dry quarters in a row from 10:30: it stops around 10:15.
        Assert.Equal("Снег закончится около 10:15", WeatherAdvice.Build(w, new DateTime(2026, 12, 14, 10, 0, 0)));
    }

    [Fact]
    public void Rain_to_come_reads_as_imminent_or_at_its_lead_time()
    {
        // A first wet quarter 30 minutes away reads as imminent.
        Assert.Equal("Дождь начнётся в ближайшие минуты", WeatherAdvice.Build(W(q: [Q(15, 0), Q(30, .3)]), Now));
        // The wet quarter stamped 9:45 reads as starting at 9:30.
        Assert.Equal("Дождь начнётся около 9:30", WeatherAdvice.Build(W(q: [Q(15, 0), Q(30, 0), Q(45, .3)]), Now));
    }

    [Fact]
    public void A_wet_hour_speaks_of_its_own_snow_or_rain_and_a_fair_chance_only_of_a_possibility()
    {
        // Rain now, but the wet hour is snow.
        Assert.Equal("Снег начнётся около 12:00", WeatherAdvice.Build(W(h: [H(12, chance: 70, code: 71, temp: 1)]), Now));
        // A 45 % chance only says rain is possible; at 70 % it says the rain starts.
        Assert.Equal("Возможен дождь около 12:00", WeatherAdvice.Build(W(h: [H(12, chance: 45)]), Now));
    }

    [Fact]
    public void Wind_is_announced_only_well_above_the_current_and_a_dry_day_reads_by_the_hour()
    {
        var hours = new[] { H(10, wind: 5), H(11, wind: 11), H(12, wind: 12) };
        // The current wind is 2 m/s. 11 m/s at 11:00 is well above it, and the line names the peak
        // of 12.
        Assert.Equal("Ветер усилится до 12 м/с после 11:00", WeatherAdvice.Build(W(h: hours), Now));
        // With the current wind at 10, 12 is not far enough above it, so there is no wind line.
        Assert.Equal("Сухо весь день", WeatherAdvice.Build(W(wind: 10, h: hours), Now));
        // At 13:00 with only an afternoon hour left, the day reads dry until night. At 18:00 with
        // a 20:00 hour, it reads dry until morning.
        Assert.Equal("Сухо до ночи", WeatherAdvice.Build(W(h: [H(14)]), Now.AddHours(4)));
        Assert.Equal("Сухо до утра", WeatherAdvice.Build(W(h: [H(20)]), Now.AddHours(9)));
        Assert.Equal("Дождь", WeatherAdvice.Build(W(), Now));                       // no hours: the code says it
    }
}

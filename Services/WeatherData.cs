using System.Collections.Generic;

namespace DynamicIsland.Services;

/// <summary>
/// Current conditions + forecast for a city.
/// </summary>
public sealed record WeatherData(
    string Place,
    double Temp,
    double FeelsLike,
    int Code,
    bool IsDay,
    double Humidity,
    double PressureMm,
    double WindSpeed,
    double WindFrom,
    System.DateTime Sunrise,
    System.DateTime Sunset,
    double Max,
    double Min,
    double Uv,
    double PrecipNow,
    double PrecipToday,
    double PrecipChance,
    IReadOnlyList<HourForecast> Hours)
{
    /// <summary>
    /// Defaults to empty arrays, so a bundle built without forecast lists can be enumerated without
    /// null checks.
    /// </summary>
    public IReadOnlyList<WeatherHour>   Hourly   { get; init; } = System.Array.Empty<WeatherHour>();
    public IReadOnlyList<WeatherQuarter> Minutely { get; init; } = System.Array.Empty<WeatherQuarter>();
    public IReadOnlyList<WeatherDay>    Days     { get; init; } = System.Array.Empty<WeatherDay>();
    /// <summary>
    /// Null when no air-quality reading came with the bundle, which is distinct from a reading of
    /// zero.
    /// </summary>
    public double? Aqi  { get; init; }
    public double? Pm25 { get; init; }

    /// <summary>When the bundle was produced (cache age).</summary>
    public System.DateTime FetchedAt { get; init; } = System.DateTime.Now;

    /// <summary>UTC offset of the place; defaults to the local machine's offset.</summary>
    public System.TimeSpan UtcOffset { get; init; } = System.TimeZoneInfo.Local.GetUtcOffset(System.DateTime.Now);

    /// <summary>
    /// Empty unless set, separate from the positional Place value.
    /// </summary>
    public string City { get; init; } = "";

    /// <summary>
    /// Local time at the fetch place. Computed from UTC plus UtcOffset so it keeps ticking after the fetch.
    /// </summary>
    public System.DateTime PlaceNow => System.DateTime.UtcNow + UtcOffset;
}

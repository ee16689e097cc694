namespace DynamicIsland.Services;

public sealed record Place(double Lat, double Lon, string Name);
/// <summary>
/// Holds no precipitation or wind, so this one cannot feed the advice line.
/// </summary>
public sealed record HourForecast(DateTime Time, double Temp, int Code, bool IsDay);

// one row of the expanded window's outlook; everything the
// weather card shows beyond the current conditions lives here
public sealed record WeatherHour(DateTime Time, double Temp, double Precip, double Chance, double Wind, double Uv, int Code, bool IsDay);
// precipitation steps of 15 minutes, the backbone of the
// advice line: what comes and in how long
public sealed record WeatherQuarter(DateTime Time, double Precip);
/// <summary>
/// Min and Max are the day's temperature range; Chance uses the same scale as the hourly one.
/// </summary>
public sealed record WeatherDay(DateTime Date, double Min, double Max, int Code, double Chance);

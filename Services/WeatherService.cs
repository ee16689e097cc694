/*
 * Finds coordinates for a typed city and loads its forecast, turning each provider's JSON into the
 * same WeatherData shape. ResolveAsync asks Open-Meteo geocoding first and OpenStreetMap Nominatim
 * second, and it remembers the last city it resolved. GetAsync asks Open-Meteo and adds air
 * quality when that separate request works. It uses MET Norway instead while Open-Meteo is marked
 * down or when TestFallback is set. Save and LoadSaved keep the last forecast in a JSON file under
 * the application data folder, and static helpers read JSON values, map codes to words and glyphs,
 * and compute feels-like temperature, sun times and compass points.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace DynamicIsland.Services;

public sealed class WeatherService
{
    /// <summary>
    /// Names the provider that returned the last forecast from GetAsync, and stays empty until one
    /// succeeds.
    /// </summary>
    public string Source { get; private set; } = "";
    /// <summary>
    /// One client serves every request of every instance, so its 12-second timeout and user agent
    /// apply to all providers, including the fallbacks.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string CacheFile = Path.Combine(System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.ApplicationData), "DynamicIsland", "weather.json");
    private static HttpClient CreateHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("TeldeliaIsland/1.0.1");
        return h;
    }

    public bool TestFallback { get; set; }
    /// <summary>
    /// A cache of one entry: the trimmed city last resolved and its result. Resolving another city
    /// replaces it.
    /// </summary>
    private string _placeFor;
    private Place _place;
    /// <summary>
    /// GetAsync compares this with UtcNow, and the default value lets the first call try
    /// Open-Meteo.
    /// </summary>
    private DateTime _openMeteoDownUntil;   // после сбоя — час без ретраев

    /// <summary>
    /// A blank or null city returns null without any request. A cached city returns at once only
    /// when its place was found, so a city that matched nothing is looked up again on each call.
    /// </summary>
    public async Task<Place> ResolveAsync(string city)
    {
        if (string.IsNullOrWhiteSpace(city)) return null;
        city = city.Trim();
        if (_placeFor == city && _place != null) return _place;
        Place p = null;
        Exception err = null;
        // TestFallback skips Open-Meteo so the Nominatim path runs alone. If Open-Meteo threw and
        // Nominatim also throws, Nominatim's exception propagates. If Open-Meteo threw and
        // Nominatim finds nothing, the Open-Meteo exception is thrown at the end. If Open-Meteo
        // simply found nothing, a Nominatim error is only logged and null is returned.
        try { if (!TestFallback) p = await GeocodeAsync(city); }
        catch (Exception ex) { err = ex; }
        if (p == null)
            try { p = await NominatimAsync(city); }
            catch (Exception ex) { if (err != null) throw; Log.Write("weather: OpenStreetMap: " + ex.Message); }
        if (p == null && err != null) throw err;
        // Reached only when no exception escaped. A null result is stored too, but the cache check
        // above never serves it.
        _placeFor = city; _place = p;
        return p;
    }
    /// <summary>
    /// Nominatim returns a JSON array with coordinates as strings, hence the invariant-culture
    /// parse. An empty array means no match, and a missing or empty name falls back to the typed
    /// city.
    /// </summary>
    private static async Task<Place> NominatimAsync(string city)
    {
        var url = "https://nominatim.openstreetmap.org/search?q=" + Uri.EscapeDataString(city)
                + "&format=jsonv2&limit=1&accept-language=" + Loc.Lang;
        var json = await Http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.GetArrayLength() == 0) return null;
        var r = doc.RootElement[0];
        string name = r.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } s ? s : city;
        return new Place(double.Parse(r.GetProperty("lat").GetString(), Inv),
                         double.Parse(r.GetProperty("lon").GetString(), Inv), name);
    }
    private static async Task<Place> GeocodeAsync(string city)
    {
        var url = $"https://geocoding-api.open-meteo.com/v1/search?name={Uri.EscapeDataString(city)}&count=1&language={Loc.Lang}&format=json";
        var json = await Http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        // A response without results means no match and returns null, which sends ResolveAsync on
        // to Nominatim. A null name also falls back to the typed city.
        if (!doc.RootElement.TryGetProperty("results", out var r) || r.GetArrayLength() == 0) return null;
        var first = r[0];
        var lat = first.GetProperty("latitude").GetDouble();
        var lon = first.GetProperty("longitude").GetDouble();
        var name = first.TryGetProperty("name", out var n) ? n.GetString() ?? city : city;
        return new Place(lat, lon, name);
    }

    /// <summary>
    /// Open-Meteo is skipped while the down mark lies in the future, so after a failure every call
    /// for the next hour goes straight to MET Norway. MET Norway errors are not caught; they reach
    /// the caller and leave Source at its previous value.
    /// </summary>
    public async Task<WeatherData> GetAsync(Place place)
    {
        if (DateTime.UtcNow >= _openMeteoDownUntil && !TestFallback)
            try
            {
                var d = await OpenMeteoAsync(place);
                Source = "Open-Meteo";
                return d;
            }
            catch (Exception ex)
            {
                Log.Write("weather: Open-Meteo unavailable (" + ex.Message + "), using MET Norway");
                _openMeteoDownUntil = DateTime.UtcNow.AddHours(1);
            }
        var d2 = await MetNoAsync(place);
        Source = "MET Norway";
        return d2;
    }

    /// <summary>
    /// Requests current values, 24 fifteen-minute precipitation steps (six hours), hourly series
    /// and seven daily series. Wind comes in m/s and times come in the place's own zone through
    /// timezone=auto. Air quality is a second request whose failure is only logged, so the forecast
    /// still returns, without Aqi and Pm25.
    /// </summary>
    private static async Task<WeatherData> OpenMeteoAsync(Place place)
    {
        var url = "https://api.open-meteo.com/v1/forecast?latitude=" + place.Lat.ToString(Inv)
                + "&longitude=" + place.Lon.ToString(Inv)
                + "&current=temperature_2m,apparent_temperature,relative_humidity_2m,weather_code,is_day,"
                + "surface_pressure,wind_speed_10m,wind_direction_10m,uv_index,precipitation"
                + "&minutely_15=precipitation&forecast_minutely_15=24"
                + "&hourly=temperature_2m,weather_code,is_day,precipitation,precipitation_probability,"
                + "wind_speed_10m,uv_index"
                + "&daily=weather_code,sunrise,sunset,temperature_2m_max,temperature_2m_min,"
                + "precipitation_sum,precipitation_probability_max&timezone=auto&forecast_days=7"
                + "&wind_speed_unit=ms";
        var w = ParseOpenMeteo(await Http.GetStringAsync(url), place.Name);
        try
        {
            var aqUrl = "https://air-quality-api.open-meteo.com/v1/air-quality?latitude=" + place.Lat.ToString(Inv)
                      + "&longitude=" + place.Lon.ToString(Inv)
                      + "&current=european_aqi,pm2_5&timezone=auto";
            var (aqi, pm) = ParseAirQuality(await Http.GetStringAsync(aqUrl));
            w = w with { Aqi = aqi, Pm25 = pm };
        }
        catch (Exception ex) { Log.Write("weather: air quality: " + ex.Message); }
        return w;
    }

    // Отдельный запрос качества — будет недоступен при сбое, погода не пострадает.
    public static (double? Aqi, double? Pm25) ParseAirQuality(string json)
    {
        // A missing field or a non-number such as JSON null gives null rather than zero, so absent
        // readings stay distinct from real zeros.
        static double? N(JsonElement o, string n) => o.TryGetProperty(n, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetDouble() : null;
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.TryGetProperty("current", out var c) ? (N(c, "european_aqi"), N(c, "pm2_5")) : (null, null);
    }

    /// <summary>
    /// current, daily and hourly are required, and GetProperty throws KeyNotFoundException when one
    /// is missing. Fields read through Num become 0 when absent.
    /// </summary>
    public static WeatherData ParseOpenMeteo(string json, string placeName)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var cur = root.GetProperty("current");
        var daily = root.GetProperty("daily");
        var hourly = root.GetProperty("hourly");

        var curTime = DateTime.Parse(cur.GetProperty("time").GetString(), Inv);
        var ht = hourly.GetProperty("time");
        var htmp = hourly.GetProperty("temperature_2m");
        var hcode = hourly.GetProperty("weather_code");
        var hday = hourly.GetProperty("is_day");
        var upcoming = new List<HourForecast>();
        // Keeps the first six hours strictly after the current reading. With a current time of
        // 14:15, it holds 15:00 through 20:00.
        for (var i = 0; i < ht.GetArrayLength() && upcoming.Count < 6; i++)
        {
            var tm = DateTime.Parse(ht[i].GetString(), Inv);
            if (tm <= curTime) continue;
            upcoming.Add(new HourForecast(tm, htmp[i].GetDouble(), hcode[i].GetInt32(), hday[i].GetInt32() == 1));
        }

        // Holds the full hourly series over the whole forecast range, including hours already
        // past. Null or missing values become 0.
        var hourlyList = new List<WeatherHour>();
        for (var i = 0; i < ht.GetArrayLength(); i++)
            hourlyList.Add(new WeatherHour(
                DateTime.Parse(ht[i].GetString(), Inv),
                Num(hourly, "temperature_2m", i), Num(hourly, "precipitation", i),
                Num(hourly, "precipitation_probability", i), Num(hourly, "wind_speed_10m", i),
                Num(hourly, "uv_index", i), (int)Num(hourly, "weather_code", i),
                Num(hourly, "is_day", i) == 1));

        // Прогноз осадков с шагом 15 минут.
        var quarters = new List<WeatherQuarter>();
        // The 15-minute block is optional; without it, Minutely stays an empty list.
        if (root.TryGetProperty("minutely_15", out var minutely)
            && minutely.TryGetProperty("time", out var qt))
            for (var i = 0; i < qt.GetArrayLength(); i++)
                quarters.Add(new WeatherQuarter(
                    DateTime.Parse(qt[i].GetString(), Inv), Num(minutely, "precipitation", i)));

        var days = new List<WeatherDay>();
        var dayTimes = daily.GetProperty("time");
        for (var i = 0; i < dayTimes.GetArrayLength(); i++)
            days.Add(new WeatherDay(
                DateTime.Parse(dayTimes[i].GetString(), Inv),
                Num(daily, "temperature_2m_min", i), Num(daily, "temperature_2m_max", i),
                (int)Num(daily, "weather_code", i), Num(daily, "precipitation_probability_max", i)));

        // The offset of the place's zone from UTC, or zero when the field is absent.
        var offset = TimeSpan.FromSeconds(
            root.TryGetProperty("utc_offset_seconds", out var off) && off.ValueKind == JsonValueKind.Number
                ? off.GetDouble() : 0);
        // Index 0 of the daily arrays is the first forecast day, which supplies sunrise, sunset
        // and today's range. Pressure is converted from hPa to mmHg, so 1013 hPa becomes about
        // 759.8.
        return new WeatherData(
            placeName,
            cur.GetProperty("temperature_2m").GetDouble(),
            cur.GetProperty("apparent_temperature").GetDouble(),
            cur.GetProperty("weather_code").GetInt32(),
            cur.GetProperty("is_day").GetInt32() == 1,
            cur.GetProperty("relative_humidity_2m").GetDouble(),
            cur.GetProperty("surface_pressure").GetDouble() * 0.750062,
            cur.GetProperty("wind_speed_10m").GetDouble(),
            cur.GetProperty("wind_direction_10m").GetDouble(),
            DateTime.Parse(daily.GetProperty("sunrise")[0].GetString(), Inv),
            DateTime.Parse(daily.GetProperty("sunset")[0].GetString(), Inv),
            daily.GetProperty("temperature_2m_max")[0].GetDouble(),
            daily.GetProperty("temperature_2m_min")[0].GetDouble(),
            Num(cur, "uv_index"), Num(cur, "precipitation"),
            Num(daily, "precipitation_sum", 0), Num(daily, "precipitation_probability_max", 0), upcoming)
        { Hourly = hourlyList, Minutely = quarters, Days = days, UtcOffset = offset };
    }

    // Последняя удачная загрузка — чтобы панель могла показать данные
    // до геокодинга и при его сбое.
    public static void Save(WeatherData w)
    {
        // Writes a .tmp file and then moves it over the cache, so a reader never sees a
        // half-written file. Any error is logged and the save is dropped.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            File.WriteAllText(CacheFile + ".tmp", JsonSerializer.Serialize(w));
            File.Move(CacheFile + ".tmp", CacheFile, true);
        }
        catch (Exception ex) { Log.Write("weather cache write: " + ex.Message); }
    }
    /// <summary>
    /// Returns null when the file is missing, unreadable or saved for another city. A null city
    /// throws inside the try and also ends as null.
    /// </summary>
    public static WeatherData? LoadSaved(string city)
    {
        try
        {
            if (!File.Exists(CacheFile)) return null;
            var w = JsonSerializer.Deserialize<WeatherData>(File.ReadAllText(CacheFile));
            // Matches case-insensitively against the city the user typed, which the forecast was
            // saved under; the geocoder's place name may differ from it.
            return w != null && string.Equals(w.City, city.Trim(), StringComparison.OrdinalIgnoreCase)
                ? w : null;
        }
        catch (Exception ex) { Log.Write("weather cache read: " + ex.Message); return null; }
    }

    // ---------- MET Norway: резерв ----------

    private static async Task<WeatherData> MetNoAsync(Place place)
    {
        // Имя места по MET Norway не отдаётся: округление координат повышает
        // кэш-попадания на их стороне и снижает доступ к месту пользователя.
        var url = "https://api.met.no/weatherapi/locationforecast/2.0/compact?lat="
                + Math.Round(place.Lat, 4).ToString(Inv) + "&lon=" + Math.Round(place.Lon, 4).ToString(Inv);
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
        var series = doc.RootElement.GetProperty("properties").GetProperty("timeseries");
        // The first time-series entry stands for current conditions, and its instant details
        // supply temperature, wind, humidity, pressure and direction.
        var first = series[0].GetProperty("data");
        var inst = first.GetProperty("instant").GetProperty("details");
        double t = Num(inst, "air_temperature"), windMs = Num(inst, "wind_speed");

        // Today and now come from this machine's clock, and sun times are computed for that date
        // at the place's coordinates.
        var today = DateTime.Now.Date;
        var (rise, set) = SunTimes(place.Lat, place.Lon, today);
        // The extremes start at opposite ends so the first sample of today replaces both.
        double tMax = double.MinValue, tMin = double.MaxValue, precipToday = 0;
        var byDay = new Dictionary<DateTime, List<(double T, int Code)>>();
        var hourly = new List<HourForecast>();
        var hourlyFull = new List<WeatherHour>();
        // The loop overwrites this with the first entry's code, which stays 3 when that entry has
        // neither summary.
        var curWmo = 3;
        var now = DateTime.Now;
        foreach (var s in series.EnumerateArray())
        {
            // Times arrive in UTC and are converted to this machine's local zone, so samples are
            // grouped by the user's clock rather than the place's.
            var time = DateTime.Parse(s.GetProperty("time").GetString(), Inv, DateTimeStyles.AdjustToUniversal).ToLocalTime();
            var data = s.GetProperty("data");
            var ti = Num(data.GetProperty("instant").GetProperty("details"), "air_temperature");
            int code = 3; double precip = 0;
            // The one-hour summary is preferred. An entry with only a six-hour summary gets a code
            // but keeps precipitation at 0.
            if (data.TryGetProperty("next_1_hours", out var n1))
            {
                code = SymbolToWmo(n1.GetProperty("summary").GetProperty("symbol_code").GetString());
                if (n1.TryGetProperty("details", out var d) && d.TryGetProperty("precipitation_amount", out _))
                    precip = Num(d, "precipitation_amount");
            }
            else if (data.TryGetProperty("next_6_hours", out var n6))
                code = SymbolToWmo(n6.GetProperty("summary").GetProperty("symbol_code").GetString());
            // Иконка и код «сейчас» берутся из первого интервала сервиса
            // (чаще всего — текущий час).
            if (s.GetProperty("time").GetString() == series[0].GetProperty("time").GetString()) curWmo = code;

            if (time.Date == today)
            {
                tMax = Math.Max(tMax, ti);
                tMin = Math.Min(tMin, ti);
                precipToday += precip;
            }
            // Takes six upcoming samples, with day or night judged against today's sun times.
            if (time > now && hourly.Count < 6)
                hourly.Add(new HourForecast(time, ti, code, IsDayAt(time, rise, set)));
            // Почасовой ряд для панели: температура, осадки, ветер и код погоды из ответа.
            if (data.TryGetProperty("next_1_hours", out _))
                hourlyFull.Add(new WeatherHour(time, ti, precip, 0, Num(data.GetProperty("instant").GetProperty("details"), "wind_speed"), 0, code, IsDayAt(time, rise, set)));

            // Every sample, including six-hour ones, joins the bucket for its local date, which
            // feeds the daily list.
            if (!byDay.ContainsKey(time.Date)) byDay[time.Date] = new();
            byDay[time.Date].Add((ti, code));
        }

        // Days with fewer than two samples are dropped. Each kept day takes the lowest and highest
        // sample temperature and the numerically highest code, with chance set to 0.
        var days = byDay.Where(kv => kv.Value.Count >= 2).OrderBy(kv => kv.Key).Take(7)
            .Select(kv => new WeatherDay(kv.Key,
                kv.Value.Min(x => x.T), kv.Value.Max(x => x.T),
                kv.Value.Max(x => x.Code), 0))
            .ToList();

        // When no sample fell on today, today's range collapses to the current temperature.
        if (tMax == double.MinValue) { tMax = t; tMin = t; }
        // Current precipitation is the first entry's next-hour amount, or 0 when it has none.
        var precipNext = first.TryGetProperty("next_1_hours", out var nn1) && nn1.TryGetProperty("details", out var nd)
                   ? Num(nd, "precipitation_amount") : 0;
        // UV and daily chance are passed as 0, and neither Minutely nor air quality is set on this
        // result.
        return new WeatherData(
            place.Name, t, FeelsLike(t, windMs), curWmo, IsDayAt(now, rise, set),
            Num(inst, "relative_humidity"), Num(inst, "air_pressure_at_sea_level") * 0.750062,
            windMs, Num(inst, "wind_from_direction"), rise, set, tMax, tMin, 0,
            precipNext, precipToday, 0, hourly)
        { Hourly = hourlyFull, Days = days };
    }

    /// <summary>
    /// Compares only time of day, so the result does not depend on which date rise, set and t
    /// carry. A place far from the user's zone can set before it rises on the user's clock, and
    /// its day then runs over midnight; polar night (rise equal to set) has no day at all.
    /// </summary>
    private static bool IsDayAt(DateTime t, DateTime rise, DateTime set) =>
        rise.TimeOfDay <= set.TimeOfDay
            ? t.TimeOfDay >= rise.TimeOfDay && t.TimeOfDay < set.TimeOfDay
            : t.TimeOfDay >= rise.TimeOfDay || t.TimeOfDay < set.TimeOfDay;

    private static int SymbolToWmo(string symbol)
    {
        // Drops everything after the first underscore, so "rainshowers_day" is matched as
        // "rainshowers" and maps to 81. Any name containing "thunder" maps to 95, and null or
        // unknown names give 3.
        var core = (symbol ?? "").Split('_')[0];
        if (core.Contains("thunder")) return 95;
        return core switch
        {
            "clearsky" => 0, "fair" => 1, "partlycloudy" => 2, "cloudy" => 3, "fog" => 45,
            "lightrainshowers" => 80, "rainshowers" => 81, "heavyrainshowers" => 82,
            "lightrain" => 61, "rain" => 63, "heavyrain" => 65,
            "lightsleet" or "lightsleetshowers" => 66,
            "sleet" or "sleetshowers" or "heavysleet" or "heavysleetshowers" => 67,
            "lightsnowshowers" or "snowshowers" => 85,
            "heavysnowshowers" => 86,
            "lightsnow" => 71,
            "snow" => 73,
            "heavysnow" => 75,
            _ => 3
        };
    }

    // Охлаждение ветром учитывается только при t ≤ 10 °C и ветре от 4,8 км/ч.
    private static double FeelsLike(double t, double windMs)
    {
        // Applies the wind chill formula in km/h. At 0 °C with 5 m/s (18 km/h), it gives about
        // -4.9.
        var kmh = windMs * 3.6;
        if (t > 10 || kmh < 4.8) return t;
        var v = Math.Pow(kmh, 0.16);
        return 13.12 + 0.6215 * t - 11.37 * v + 0.3965 * t * v;
    }

    /// <summary>Восход и закат для широты по минутному алгоритму NOAA; локальное время.</summary>
    private static (DateTime rise, DateTime set) SunTimes(double lat, double lon, DateTime date)
    {
        // Приближение по формуле NOAA (погрешность ~1–2 мин — на глаз в плашке).
        var doy = date.DayOfYear;
        // g is the fractional year in radians, decl is the solar declination in radians, and eq is
        // the equation of time in minutes.
        double g = 2 * Math.PI / 365 * (doy - 1);
        double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g)
                      - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g)
                      - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
        double eq = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g)
                              - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
        double latR = lat * Math.PI / 180;
        // Зенит NOAA 90.833° учитывает радиус Солнца и атмосферную рефракцию.
        // Для широт без восхода/заката возвращаются фиксированные границы.
        double cosH = Math.Cos(90.833 * Math.PI / 180) / (Math.Cos(latR) * Math.Cos(decl)) - Math.Tan(latR) * Math.Tan(decl);
        // Under IsDayAt, equal rise and set read as night all day. A range from midnight to the
        // last tick of the day reads as day throughout.
        if (cosH >= 1) return (date, date);            // полярная ночь
        if (cosH <= -1) return (date, date.AddDays(1).AddTicks(-1)); // полярный день
        double hourAngle = Math.Acos(cosH) * 180 / Math.PI;
        var utcMidnight = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc);
        // Counts minutes after UTC midnight: solar noon is 720 minus 4 per degree of longitude and
        // minus eq, then shifted by the hour angle. At longitude 0 with a 90° hour angle and eq 0,
        // rise is 06:00 and set is 18:00 UTC, and both are then converted to this machine's zone.
        var rise = utcMidnight.AddMinutes(720 - 4 * (lon + hourAngle) - eq).ToLocalTime();
        var set = utcMidnight.AddMinutes(720 - 4 * (lon - hourAngle) - eq).ToLocalTime();
        return (rise, set);
    }

    // ---------- общее ----------

    private static double Num(JsonElement obj, string name, int? index = null)
    {
        // A missing property, an index past the array end, or a non-number value such as null all
        // yield 0. A default JsonElement has kind Undefined, so the out-of-range index case also
        // ends at 0.
        if (!obj.TryGetProperty(name, out var v)) return 0;
        if (index is { } i)
            v = v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > i ? v[i] : default;
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    }

    /// <summary>
    /// Groups weather codes into words. Codes outside the listed ranges give a dash.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        0 => Loc.T("Ясно"), 1 => Loc.T("Малооблачно"), 2 => Loc.T("Переменная облачность"),
        3 => Loc.T("Пасмурно"), 45 or 48 => Loc.T("Туман"),
        >= 51 and <= 57 => Loc.T("Морось"),
        >= 61 and <= 67 => Loc.T("Дождь"),
        >= 71 and <= 77 => Loc.T("Снег"),
        >= 80 and <= 82 => Loc.T("Ливень"),
        85 or 86 => Loc.T("Снегопад"),
        >= 95 => Loc.T("Гроза"), _ => "—"
    };
    /// <summary>
    /// Uses the same code groups as Describe, choosing between two symbols for clear, fair and
    /// partly cloudy codes by isDay. Unlisted codes show a cloud.
    /// </summary>
    public static string Glyph(int code, bool isDay) => code switch
    {
        0 or 1 => isDay ? "☀" : "☾",
        2 => isDay ? "⛅" : "☁",
        3 => "☁", 45 or 48 => "≋",
        >= 51 and <= 67 or >= 80 and <= 82 => "☂",
        >= 71 and <= 77 or >= 85 and <= 86 => "❄",
        >= 95 => "⛈", _ => "☁"
    };
    /// <summary>
    /// Normalises any angle into 0 to 360 and rounds it to one of eight 45° sectors. An angle of
    /// -45 gives index 7, the north-west entry, and 350 rounds to 8, which wraps to north.
    /// </summary>
    public static string Compass(double degrees)
    {
        string[] dirs = [Loc.T("С"), Loc.T("СВ"), Loc.T("В"), Loc.T("ЮВ"), Loc.T("Ю"), Loc.T("ЮЗ"), Loc.T("З"), Loc.T("СЗ")];
        return dirs[(int)Math.Round(((degrees % 360) + 360) % 360 / 45) % 8];
    }
}

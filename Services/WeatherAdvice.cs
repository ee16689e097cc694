/*
 * Builds one short sentence about precipitation or wind, checking in a fixed order: precipitation
 * now and when it stops, a wet 15-minute step ahead, a wet or likely wet hour, a possible wet
 * hour, rising wind, and then a dry phrase picked by the hour of day. Snow wording is used when
 * the code is a snow code or the temperature is at most 0.5.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DynamicIsland.Services;

// One plain-language line for the window: what's coming and when.
public static class WeatherAdvice
{
	// What counts as a push in the forecast: a real shower
	// in one step, or enough over the next hour not to
	// garden through.
	public const double WetQuarter = 0.1, WetHour = 0.2;

	// "likely rain" vs "possible rain" when there's no
	// measurable precip yet.
	public const double LikelyChance = 60, MaybeChance = 40;

	public static string Build(WeatherData w, DateTime now)
	{
		var q = w.Minutely.Where(x => x.Time > now).OrderBy(x => x.Time).ToList();
		var h = w.Hourly.Where(x => x.Time > now.AddHours(-1) && x.Time <= now.AddHours(12)).OrderBy(x => x.Time).ToList();
		bool snow = IsSnow(w.Code) || w.Temp <= 0.5;

		if (w.PrecipNow >= WetQuarter || (q.Count > 0 && q[0].Precip >= WetQuarter))
		{
			// The precipitation ends at the first step that is followed by another dry step, and
			// the end is announced 15 minutes early. Quarters 14:30 at 0.3, 14:45 at 0.05 and
			// 15:00 at 0.0 give an end near 14:30.
			for (int i = 1; i + 1 < q.Count; i++)
				if (q[i].Precip < WetQuarter && q[i + 1].Precip < WetQuarter)
					return Stops(snow, q[i].Time.AddMinutes(-15));
			DateTime afterQuarters = q.Count > 0 ? q[^1].Time : now;
			var hour = h.FirstOrDefault(x => x.Time > afterQuarters && x.Precip < WetHour && x.Chance < 50);
			if (hour != null) return Stops(snow, hour.Time);
			return snow ? Loc.T("Снег надолго, до конца дня") : Loc.T("Дождь надолго, до конца дня");
		}

		var soon = q.FirstOrDefault(x => x.Precip >= WetQuarter);
		if (soon != null)
		{
			DateTime lead = soon.Time.AddMinutes(-15);
			// With now at 14:00, a first wet step at 14:30 gives a lead of 14:15, which is within
			// 15 minutes, so the near-minutes phrase is used. A step at 14:45 gives "about 14:30".
			return lead - now <= TimeSpan.FromMinutes(15) ? (snow ? Loc.T("Снег начнётся в ближайшие минуты") : Loc.T("Дождь начнётся в ближайшие минуты")) : Starts(snow, lead);
		}

		var hourWet = h.FirstOrDefault(x => x.Time > now && (x.Precip >= WetHour || x.Chance >= LikelyChance));
		if (hourWet != null) return Starts(IsSnow(hourWet.Code) || hourWet.Temp <= 0.5, hourWet.Time);

		var maybe = h.FirstOrDefault(x => x.Time > now && x.Chance >= MaybeChance);
		if (maybe != null)
			return IsSnow(maybe.Code) || maybe.Temp <= 0.5 ? Loc.F("Возможен снег около {0}", [T(maybe.Time)]) : Loc.F("Возможен дождь около {0}", [T(maybe.Time)]);

		var wind = h.Where(x => x.Time > now).ToList();
		if (wind.Count > 0)
		{
			double peak = wind.Max(x => x.Wind);
			// Warns only when the peak is at least 10 m/s and at least 3 above the current wind,
			// and names the first hour within 1 of the peak. With a current wind of 6 and hours at
			// 8, 11 and 12, it picks the 11 hour.
			if (peak >= 10 && peak >= w.WindSpeed + 3)
			{
				var pick = wind.First(x => x.Wind >= peak - 1);
				return Loc.F("Ветер усилится до {0} м/с после {1}", [Math.Round(peak), T(pick.Time)]);
			}
		}
		if (wind.Count == 0) return WeatherService.Describe(w.Code);
		if (now.Hour >= 17 || now.Hour < 5) return Loc.T("Сухо до утра");
		return now.Hour < 11 ? Loc.T("Сухо весь день") : Loc.T("Сухо до ночи");
	}

	static string Starts(bool snow, DateTime t) => snow ? Loc.F("Снег начнётся около {0}", [T(t)]) : Loc.F("Дождь начнётся около {0}", [T(t)]);
	static string Stops(bool snow, DateTime t) => snow ? Loc.F("Снег закончится около {0}", [T(t)]) : Loc.F("Дождь закончится около {0}", [T(t)]);

	// weather codes 71-77 are snowfall, 85-86 snow showers
	public static bool IsSnow(int code) => code is >= 71 and <= 77 || code is 85 or 86;
	static string T(DateTime t) => t.ToString("H:mm", CultureInfo.InvariantCulture);
}

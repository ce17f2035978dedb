using System;

// When it is night: sunset to sunrise, fixed times or always, with fades.

public static class Schedule
{
    static double Sin(double deg) { return Math.Sin(deg * Math.PI / 180); }
    static double Cos(double deg) { return Math.Cos(deg * Math.PI / 180); }
    static double Mod(double v, double m) { return ((v % m) + m) % m; }

    // The local time of that day's sunrise or sunset, by the almanac's formula (zenith 90.833
    // degrees); null where the sun doesn't rise or set that day.
    public static DateTime? Sun(DateTime date, double lat, double lon, bool rising)
    {
        double lngHour = lon / 15;
        double t = date.DayOfYear + ((rising ? 6 : 18) - lngHour) / 24;
        double m = 0.9856 * t - 3.289;
        double l = Mod(m + 1.916 * Sin(m) + 0.020 * Sin(2 * m) + 282.634, 360);
        double ra = Mod(Math.Atan(0.91764 * Math.Tan(l * Math.PI / 180)) * 180 / Math.PI, 360);
        ra = (ra + Math.Floor(l / 90) * 90 - Math.Floor(ra / 90) * 90) / 15;
        double sinDec = 0.39782 * Sin(l);
        double cosDec = Math.Cos(Math.Asin(sinDec));
        double cosH = (Cos(90.833) - sinDec * Sin(lat)) / (cosDec * Cos(lat));
        if (cosH > 1 || cosH < -1) return null;
        double h = Math.Acos(cosH) * 180 / Math.PI;
        if (rising) h = 360 - h;
        double ut = Mod(h / 15 + ra - 0.06571 * t - 6.622 - lngHour, 24);
        return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc).AddHours(ut).ToLocalTime();
    }

    // The night that starts on the given day: sunset to the next sunrise where the sun does
    // both, else the fixed times.
    static void NightOf(Settings s, DateTime date, out DateTime night, out DateTime day)
    {
        if (s.Mode == "sun" && s.HaveLocation)
        {
            DateTime? set = Sun(date, s.Lat, s.Lon, false), rise = Sun(date.AddDays(1), s.Lat, s.Lon, true);
            if (set.HasValue && rise.HasValue) { night = set.Value; day = rise.Value; return; }
        }
        night = date + s.NightStart;
        day = date + s.DayStart;
        if (day <= night) day = day.AddDays(1);
    }

    // The night that now is in, else the next one.
    public static void Times(Settings s, DateTime now, out DateTime night, out DateTime day)
    {
        NightOf(s, now.Date.AddDays(-1), out night, out day);
        for (int i = 0; day <= now && i < 2; i++) NightOf(s, now.Date.AddDays(i), out night, out day);
    }

    // 0 by day to 1 by night, fading in from the night start and out from the day start.
    public static double Night(Settings s, DateTime now)
    {
        if (s.Mode == "always") return 1;
        DateTime night, day;
        // A day start less than a fade ago still belongs to the night before.
        Times(s, now.AddMinutes(-s.FadeMinutes), out night, out day);
        return Math.Min(Ramp(now - night, s.FadeMinutes), 1 - Ramp(now - day, s.FadeMinutes));
    }

    static double Ramp(TimeSpan since, int fade)
    {
        if (fade <= 0) return since.Ticks >= 0 ? 1 : 0;
        return Math.Max(0, Math.Min(1, since.TotalMinutes / fade));
    }
}

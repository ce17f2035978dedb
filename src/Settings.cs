/*
 * Holds the schedule, night colour and per-screen preferences, and reads and writes them as
 * key=value lines in settings.txt under Folder. Load starts from the defaults and overrides each
 * key it recognises, skipping unknown keys and lines without '='. Any read or parse failure throws
 * the partly read values away for a fresh default object. Save writes with invariant culture, so
 * Load parses its own output back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// The live settings, kept in one plain text file of "key=value" lines.

public class Settings
{
    public class ScreenPrefs
    {
        public bool On = true;
        public int Temp;            // 0 means "same as night colour"
    }

    public string Mode = "sun";     // "sun", "fixed" or "always"
    public double Lat, Lon;
    public bool HaveLocation;
    public TimeSpan NightStart = new TimeSpan(21, 0, 0);
    public TimeSpan DayStart = new TimeSpan(7, 0, 0);
    public int FadeMinutes = 30;
    public int NightTemp = 3400;
    public Dictionary<string, ScreenPrefs> Screens = new Dictionary<string, ScreenPrefs>();

    // The slider's range.
    public static int Clamp(int kelvin) { return Math.Max(1900, Math.Min(6500, kelvin)); }

    public ScreenPrefs For(Display d)
    {
        ScreenPrefs p;
        // An unseen screen gets default preferences stored at once, so changes to the returned
        // object land in the dictionary and Save persists them.
        if (!Screens.TryGetValue(d.Id, out p)) Screens[d.Id] = p = new ScreenPrefs();
        return p;
    }

    // PNL_SETTINGS_DIR gives a test copy its own folder (see Program.Suffix).
    public static string Folder
    {
        get
        {
            string dir = Environment.GetEnvironmentVariable("PNL_SETTINGS_DIR");
            return string.IsNullOrEmpty(dir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Program.Title)
                : dir;
        }
    }

    // A missing or unreadable file gives the defaults.
    public static Settings Load()
    {
        var s = new Settings();
        var ci = CultureInfo.InvariantCulture;
        try
        {
            foreach (string line in File.ReadAllLines(Path.Combine(Folder, "settings.txt")))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string v = line.Substring(eq + 1);
                // Only the first '=' splits, so a value may itself contain '='.
                switch (line.Substring(0, eq))
                {
                    case "mode": s.Mode = v; break;
                    case "location": s.HaveLocation = v == "1"; break;
                    case "lat": s.Lat = double.Parse(v, ci); break;
                    case "lon": s.Lon = double.Parse(v, ci); break;
                    // Reads the hh:mm that Save writes, so "21:00" gives 21 hours.
                    case "night": s.NightStart = TimeSpan.Parse(v, ci); break;
                    case "day": s.DayStart = TimeSpan.Parse(v, ci); break;
                    case "fade": s.FadeMinutes = int.Parse(v, ci); break;
                    case "nightTemp": s.NightTemp = int.Parse(v, ci); break;
                    case "screen":
                        // on,temp,id: the id goes last, as it may hold anything
                        string[] p = v.Split(new[] { ',' }, 3);
                        // A line with fewer than three fields throws, which sends Load to the
                        // catch and the defaults.
                        s.Screens[p[2]] = new ScreenPrefs { On = p[0] == "1", Temp = int.Parse(p[1], ci) };
                        break;
                }
            }
        }
        catch (Exception) { return new Settings(); }
        return s;
    }

    public void Save()
    {
        var ci = CultureInfo.InvariantCulture;
        var text = new StringBuilder();
        // The R format keeps the doubles exact; hh\:mm drops seconds and days, so 21:00:30 is
        // saved as 21:00.
        text.AppendFormat(ci, "mode={0}\nlocation={1}\nlat={2:R}\nlon={3:R}\nnight={4:hh\\:mm}\nday={5:hh\\:mm}\nfade={6}\nnightTemp={7}\n",
            Mode, HaveLocation ? 1 : 0, Lat, Lon, NightStart, DayStart, FadeMinutes, NightTemp);
        foreach (var kv in Screens)
            text.AppendFormat(ci, "screen={0},{1},{2}\n", kv.Value.On ? 1 : 0, kv.Value.Temp, kv.Key);
        Directory.CreateDirectory(Folder);
        // The whole file is rewritten on every save.
        File.WriteAllText(Path.Combine(Folder, "settings.txt"), text.ToString());
    }
}

/*
 * Exercises the program on shared screens, from outside and in-process. Isolated gives each test
 * its own settings folder through PNL_SETTINGS_DIR, clears the update-check variables and sets
 * every screen to 6500K. Start and Run launch the built program under mono as a child that
 * inherits this environment, and Ramp gets the text Describe gives for a temperature. JobTests
 * cover the tray copy, command-line switches, the settings window and crash handling. RuleTests
 * cover settings round-trips, sun times, the night fraction and the update check against a local
 * HTTP server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The screens' ramps and the environment are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test has its own settings folder and starts with the screens at 6500K.
public abstract class Isolated
{
    /// <summary>
    /// A new GUID per test instance keeps each test's folder apart; xUnit builds a new instance for
    /// every test.
    /// </summary>
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "pnl-test-" + Guid.NewGuid().ToString("N"));

    protected Isolated()
    {
        Directory.CreateDirectory(Dir);
        // Settings.Folder reads this, so in-process code and launched children both use Dir.
        Environment.SetEnvironmentVariable("PNL_SETTINGS_DIR", Dir);
        Environment.SetEnvironmentVariable("PNL_UPDATE_PAGE", null);
        Environment.SetEnvironmentVariable("PNL_PRETEND_VERSION", null);
        // Clears ramps a previous test or run left tinted.
        foreach (Display d in Displays.Enumerate()) Gamma.Apply(d.GdiName, 6500);
    }

    // The program as its exe runs, under Mono. (The exe has a Process of its own.)
    protected static System.Diagnostics.Process Start(params string[] args)
    {
        // The assembly path is quoted; with UseShellExecute false the child inherits the
        // environment variables set above.
        return System.Diagnostics.Process.Start(new ProcessStartInfo("mono", "\"" + typeof(NightLight).Assembly.Location + "\" " + string.Join(" ", args)) { UseShellExecute = false });
    }

    protected static int Run(params string[] args)
    {
        using (var p = Start(args))
        {
            // Fails the test if the child runs past 30 seconds, before ExitCode is read.
            Assert.True(p.WaitForExit(30000));
            return p.ExitCode;
        }
    }

    protected static string Ramp(int kelvin)
    {
        // Writing then reading the same device yields exactly what Describe reports for that
        // temperature, so assertions compare ramps without fixed numbers.
        Gamma.Apply("Scratch", kelvin);
        return Gamma.Describe("Scratch");
    }
}

public class JobTests : Isolated
{
    delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int max);

    static bool SettingsShown()
    {
        bool found = false;
        // Matches top-level windows by title prefix; the callback returns true to keep
        // enumerating.
        EnumWindows((h, l) => { var s = new StringBuilder(64); GetWindowText(h, s, 64); found |= s.ToString().StartsWith("Kim's Night Light - Settings"); return true; }, IntPtr.Zero);
        return found;
    }

    static bool Within(int seconds, Func<bool> done)
    {
        // Polls every 100 ms up to seconds * 10 times, then checks once more so a condition met
        // during the last sleep still counts.
        for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
        return done();
    }

    // Runs an in-process copy and ends it; pumping hands its windows' end to the X server, so
    // that no --quit of a later test finds them.
    static void With(Action<NightLight> test)
    {
        var app = new NightLight();
        // ExitThread in finally restores the screens and removes the tray icon even when the test
        // fails.
        try { test(app); }
        finally { app.ExitThread(); Application.DoEvents(); }
    }

    [Fact]
    public void TrayCopyWarmsScreensShowsSettingsOnSecondLaunchAndQuits()
    {
        // Saved before launch so the child loads it: always night, 2700K by default and 4200K for
        // one screen.
        var s = new Settings { Mode = "always", NightTemp = 2700 };
        s.Screens["QQB3C4D-NL0002"] = new Settings.ScreenPrefs { Temp = 4200 };
        s.Save();
        var first = Start("--tray");
        try
        {
            // The child applies colours shortly after start; up to 20 seconds are allowed.
            Assert.True(Within(20, () => Gamma.Describe("Display 0") == Ramp(2700)));
            Assert.Equal(Ramp(4200), Gamma.Describe("Display 1"));
            Assert.False(SettingsShown());
            // A second plain launch exits with 0 and makes the running copy show its settings
            // window.
            Assert.Equal(0, Run());
            Assert.True(Within(10, SettingsShown));
            Assert.Equal(0, Run("--quit"));
            Assert.True(first.WaitForExit(10000));
        }
        finally { if (!first.HasExited) first.Kill(); }
        // Quitting restores identity ramps on every screen.
        Assert.Equal("identity", Gamma.Describe("Display 0"));
        Assert.Equal("identity", Gamma.Describe("Display 1"));
    }

    [Fact]
    public void ListWritesScreensAndScheduleAndRestorePutsThemBack()
    {
        // Screen 1 is left tinted so the list shows a non-identity ramp and restore has something
        // to undo.
        Gamma.Apply("Display 1", 3400);
        Assert.Equal(0, Run("--list", Dir + "/list.txt"));
        string[] lines = File.ReadAllLines(Dir + "/list.txt");
        Assert.Equal("Display 0 | id=QQA1A2B-NL0001 | Stand-in HDMI | connector=HDMI | instance=5&2f1c3a&0&UID4352 | bounds=0,0 1280x800 primary | ramp identity | new", lines[0]);
        Assert.Equal("Display 1 | id=QQB3C4D-NL0002 | Stand-in DP | connector=DisplayPort | instance=5&2f1c3a&0&UID4353 | bounds=0,0 1024x768 | ramp " + Ramp(3400) + " | new", lines[1]);
        // StartsWith, because the rest of the schedule line isn't fixed here.
        Assert.StartsWith("mode=sun location=False night=21:00 day=07:00 nightTemp=3400", lines[2]);

        Assert.Equal(0, Run("--restore"));
        Assert.Equal("identity", Gamma.Describe("Display 1"));
    }

    [Fact]
    public void ShotWritesPng()
    {
        Assert.Equal(0, Run("--shot", Dir + "/shot.png"));
        // A PNG file starts with byte 0x89 followed by the ASCII letters PNG.
        Assert.Equal("PNG", Encoding.ASCII.GetString(File.ReadAllBytes(Dir + "/shot.png"), 1, 3));
    }

    [Fact]
    public void SettingsWindowChangesSettingsAndSaves() => With(app =>
    {
        using (var form = new SettingsForm(app))
        {
            // Controls come from the form and from its one panel, so the lookups below see both.
            var all = form.Controls.Cast<Control>().Concat(form.Controls.OfType<Panel>().Single().Controls.Cast<Control>()).ToList();
            all.OfType<RadioButton>().Single(r => r.Text == "Always on").Checked = true;
            // Choosing always on applies at once with the default 3400K.
            Assert.Equal(Ramp(3400), Gamma.Describe("Display 1"));
            all.OfType<NumericUpDown>().Single().Value = 12;
            // The second check box turns screen 1 off, which puts its ramp back to identity.
            all.OfType<CheckBox>().ElementAt(1).Checked = false;
            Assert.Equal("identity", Gamma.Describe("Display 1"));
            all.OfType<ComboBox>().First().SelectedIndex = 1;
            Assert.Equal(Ramp(1900), Gamma.Describe("Display 0"));
        }
        // Loading afresh shows that each change was saved to the file.
        Settings s = Settings.Load();
        Assert.Equal("always", s.Mode);
        Assert.Equal(12, s.FadeMinutes);
        Assert.False(s.Screens["QQB3C4D-NL0002"].On);
        Assert.Equal(1900, s.Screens["QQA1A2B-NL0001"].Temp);
    });

    [Fact]
    public void CrashRestoresScreensAndLogs() => With(app =>
    {
        app.S.Mode = "always";
        app.Changed();
        // Crash restores the screens, appends to crash.log in Settings.Folder (Dir here) and ends
        // the thread.
        app.Crash(new InvalidOperationException("boom"));
        Assert.Equal("identity", Gamma.Describe("Display 0"));
        Assert.Contains("boom", File.ReadAllText(Dir + "/crash.log"));
    });
}

public class RuleTests : Isolated
{
    [Fact]
    public void SettingsComeBackFromTheFileOrDefaults()
    {
        var s = new Settings { Mode = "fixed", Lat = 51.4769, HaveLocation = true, DayStart = new TimeSpan(6, 15, 0), FadeMinutes = 10, NightTemp = 2700 };
        // A comma and '=' in the id check that the id goes last on the line and that only the
        // first '=' splits.
        s.Screens["A,B=C"] = new Settings.ScreenPrefs { On = false, Temp = 1900 };
        s.Save();
        Settings t = Settings.Load();
        Assert.Equal("fixed 51.4769 True 06:15:00 10 2700 False 1900",
            string.Join(" ", t.Mode, t.Lat, t.HaveLocation, t.DayStart, t.FadeMinutes, t.NightTemp, t.Screens["A,B=C"].On, t.Screens["A,B=C"].Temp));

        // The unparsable fade makes Load fall back to defaults entirely, so even the valid mode
        // line is lost.
        File.WriteAllText(Dir + "/settings.txt", "mode=fixed\nfade=soon\n");
        Assert.Equal("sun", Settings.Load().Mode);
    }

    [Fact]
    public void SunTimesMatchTheAlmanacAndMakeTheNight()
    {
        // Greenwich at midsummer 2024: sunrise 03:43, sunset 20:21 UTC.
        var s = new Settings { Lat = 51.4769, Lon = -0.0005, HaveLocation = true };
        // Bounds are offsets from 12:00, so night must fall between 20:19 and 20:23 UTC that day
        // and day between 03:41 and 03:45 the next morning; Times skips the night before, as its
        // sunrise is past by noon.
        DateTime noon = new DateTime(2024, 6, 21, 12, 0, 0), night, day;
        Schedule.Times(s, noon, out night, out day);
        Assert.InRange(night.ToUniversalTime(), noon.AddMinutes(8 * 60 + 19), noon.AddMinutes(8 * 60 + 23));
        Assert.InRange(day.ToUniversalTime(), noon.AddMinutes(15 * 60 + 41), noon.AddMinutes(15 * 60 + 45));
        // Tromsø has polar night at midwinter.
        Assert.Null(Schedule.Sun(new DateTime(2024, 12, 21), 69.65, 18.96, false));
    }

    /// <summary>
    /// Example: at 21:15 with a 30-minute fade from 21:00, Ramp gives 15 / 30 = 0.5; at 07:15 the
    /// night before still counts and 1 - 15 / 30 = 0.5.
    /// </summary>
    [Theory]
    [InlineData("fixed", 21, 7, 30, "12:00", 0)]      // by day
    [InlineData("fixed", 21, 7, 30, "02:00", 1)]      // by night, across midnight
    [InlineData("fixed", 21, 7, 30, "21:15", 0.5)]    // fading in
    [InlineData("fixed", 21, 7, 30, "07:15", 0.5)]    // fading out
    [InlineData("fixed", 1, 5, 0, "01:00", 1)]        // a night within one day, no fade
    [InlineData("sun", 21, 7, 0, "22:00", 1)]         // no location: the fixed times
    [InlineData("always", 21, 7, 30, "12:00", 1)]
    public void NightFollowsTheSchedule(string mode, int nightAt, int dayAt, int fade, string now, double expected)
    {
        var s = new Settings { Mode = mode, NightStart = TimeSpan.FromHours(nightAt), DayStart = TimeSpan.FromHours(dayAt), FadeMinutes = fade };
        // Compared to three decimal places.
        Assert.Equal(expected, Schedule.Night(s, new DateTime(2024, 3, 1) + TimeSpan.Parse(now)), 3);
    }

    // Serves a release page offering 9.0.0 with the given link, a 404 at /missing and a tiny
    // download elsewhere, on 127.0.0.1; the update check is pointed at the page.
    static string Serve(string link)
    {
        // Port 0 lets the system pick a free port; the probe is stopped so HttpListener can take
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(root);
        http.Start();
        Task.Run(() =>
        {
            // One request per loop, each response closed before waiting for the next.
            for (HttpListenerContext c; (c = http.GetContext()) != null; c.Response.Close())
            {
                string path = c.Request.Url.AbsolutePath;
                // Only /release gets the page markup; every other path gets the four-byte body.
                byte[] body = Encoding.UTF8.GetBytes(path == "/release" ? "<b data-version=\"kims-night-light\">V9.0.0</b> <a data-download=\"kims-night-light\" href=\"" + link + "\">" : "tiny");
                c.Response.StatusCode = path == "/missing" ? 404 : 200;
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
        });
        // The update check reads its page address from this variable.
        Environment.SetEnvironmentVariable("PNL_UPDATE_PAGE", root + "release");
        return root;
    }

    [Fact]
    public void CheckResolvesTheDownloadLink()
    {
        string root = Serve("files/Kims-Night-Light-Setup.exe");
        UpdateCheck.Offer offer = UpdateCheck.Check();
        // The relative link resolves against the page's address.
        Assert.Equal("9.0.0 " + root + "files/Kims-Night-Light-Setup.exe", offer.Version + " " + offer.Download);
        // A second server re-points the check; an absolute link comes back unchanged.
        Serve("http://127.0.0.1:9/Kims-Night-Light-Setup.exe");
        Assert.Equal("http://127.0.0.1:9/Kims-Night-Light-Setup.exe", UpdateCheck.Check().Download);
    }

    [Fact]
    public void IsNewerComparesNumbers()
    {
        // With this version, IsNewer compares part by part as numbers: 10 beats 9, and 1.9 is not
        // newer than 1.9.0.
        Environment.SetEnvironmentVariable("PNL_PRETEND_VERSION", "1.9.0");
        Assert.True(UpdateCheck.IsNewer("1.10.0"));
        Assert.False(UpdateCheck.IsNewer("1.9"));
        Assert.False(UpdateCheck.IsNewer("1.8.12"));
    }

    [Fact]
    public void UpdateExitsByWhatItFinds()
    {
        string root = Serve("Kims-Night-Light-Setup.exe"), error;
        // An offer whose download is the release page itself fails with this message.
        Assert.False(UpdateCheck.Install(new UpdateCheck.Offer { Version = "9.0.0", Download = root + "release" }, out error));
        Assert.Equal("no installer on the page", error);
        Assert.Equal(2, Run("--update"));     // the download is too small
        Environment.SetEnvironmentVariable("PNL_PRETEND_VERSION", "9.0.0");
        // Already at the offered version, update exits with 1.
        Assert.Equal(1, Run("--update"));
        Environment.SetEnvironmentVariable("PNL_UPDATE_PAGE", root + "missing");
        // A page that answers 404 also gives exit code 1.
        Assert.Equal(1, Run("--update"));
    }
}

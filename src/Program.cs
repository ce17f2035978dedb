/*
 * Entry point for a Windows Forms tray app that adjusts display gamma. Main checks the first
 * argument and may run a one-shot mode instead of the app: --list writes a text report, --quit
 * closes other running copies, --update checks for and installs an update, --restore applies 6500
 * to each display, and --shot saves the settings form as a PNG. Without one of these, a named
 * mutex allows only one copy per Suffix. A later launch finds the running copy by searching
 * top-level windows for a matching title and WinForms class, posts it a registered message, then
 * exits.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

static class Program
{
    public const string Title = "Dusk's Night Light";

    // A separate settings directory gets ".Test" so it runs beside the normal copy without
    // sharing its mutex or window messages.
    public static readonly string Suffix = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PNL_SETTINGS_DIR")) ? "" : ".Test";

    const int WM_CLOSE = 0x0010;

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int RegisterWindowMessage(string msg);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
    delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder s, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, StringBuilder s, int max);

    /// <summary>
    /// ShowMessage includes Suffix, so a test copy only reacts to its own relaunches. QuitMessage
    /// is registered under the same name in every copy.
    /// </summary>
    public static readonly int ShowMessage = RegisterWindowMessage("BravaFen.ShowSettings" + Suffix);
    public static readonly int QuitMessage = RegisterWindowMessage("BravaFen.Quit");

    [STAThread]
    static int Main(string[] args)
    {
        // System DPI awareness.
        SetProcessDPIAware();

        // Both --list and --shot need a path in args[1]. With only the flag, the check fails and
        // startup continues to the normal app.
        if (args.Length >= 2 && args[0] == "--list")
            return List(args[1]);

        if (args.Length >= 1 && args[0] == "--quit")
        {
            QuitOthers();
            return 0;
        }
        if (args.Length >= 1 && args[0] == "--update")
        {
            var offer = UpdateCheck.Check();
            // Exit codes: 1 when there is no offer or it is not newer, 2 when installation fails,
            // 0 when it succeeds.
            if (offer == null || !UpdateCheck.IsNewer(offer.Version)) return 1;
            string err; return UpdateCheck.Install(offer, out err) ? 0 : 2;
        }
        if (args.Length >= 1 && args[0] == "--restore")
        {
            foreach (var d in Displays.Enumerate())
                Gamma.Apply(d.GdiName, 6500);
            return 0;
        }

        // Renders the settings window to a PNG.
        if (args.Length >= 2 && args[0] == "--shot")
        {
            Application.EnableVisualStyles();
            var app = new NightLight(true);
            using (var form = new SettingsForm(app))
            {
                form.ShowInTaskbar = false;
                // Zero opacity and an off-screen position let Show create and lay out the form
                // without it appearing. DoEvents then processes pending layout and paint messages
                // before DrawToBitmap captures the form.
                form.Opacity = 0;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(-20000, -20000);
                form.Show();
                Application.DoEvents();
                using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }

        // Either flag starts the app without opening settings. A duplicate launch with either flag
        // also exits without signalling the running copy.
        bool tray = Array.IndexOf(args, "--tray") >= 0 || Array.IndexOf(args, "--minimized") >= 0;
        bool created;
        using (var mutex = new System.Threading.Mutex(true, @"Local\BravaFen" + Suffix, out created))
        {
            if (!created)
            {
                if (!tray)
                {
                    // -1 lets any process take the foreground, so the running copy can bring its
                    // settings window to the front when it handles ShowMessage.
                    AllowSetForegroundWindow(-1);
                    PostToOthers(ShowMessage);
                }
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var app = new NightLight();
            app.OpenOnStart = !tray;
            Application.ThreadException += (s, e) => app.Crash(e.Exception);
            // ExceptionObject can be something other than an Exception; in that case Crash
            // receives null.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => app.Crash(e.ExceptionObject as Exception);
            Application.Run(app);

            // The mutex is held for the whole message loop, so any launch during that time gets
            // created == false.
            GC.KeepAlive(mutex);
        }
        return 0;
    }

    /// <summary>
    /// Returns each distinct process id whose window received msg. Windows owned by the current
    /// process are skipped. The callback returns true so the search covers every top-level window.
    /// A title longer than the 64-character buffer is cut short, so it cannot match.
    /// </summary>
    static System.Collections.Generic.List<uint> PostToOthers(int msg)
    {
        uint me = (uint)Process.GetCurrentProcess().Id;
        var pids = new System.Collections.Generic.List<uint>();
        EnumWindows((h, l) =>
        {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            var title = new StringBuilder(64);
            var cls = new StringBuilder(128);
            GetWindowText(h, title, title.Capacity);
            GetClassName(h, cls, cls.Capacity);
            if (pid != me && title.ToString() == Title + Suffix && cls.ToString().StartsWith("WindowsForms10.Window"))
            {
                PostMessage(h, msg, IntPtr.Zero, IntPtr.Zero);
                if (!pids.Contains(pid)) pids.Add(pid);
            }
            return true;
        }, IntPtr.Zero);
        return pids;
    }

    static void QuitOthers()
    {
        foreach (uint pid in PostToOthers(WM_CLOSE))
        {
            try
            {
                var p = Process.GetProcessById((int)pid);
                // Processes are handled one after another: each gets up to 5 seconds to exit and
                // is then killed. Errors, such as a process that has already exited, are ignored.
                if (!p.WaitForExit(5000)) p.Kill();
            }
            catch (Exception) { }
        }
    }

    static int List(string file)
    {
        var sb = new StringBuilder();
        var prefs = Settings.Load();
        foreach (Display d in Displays.Enumerate())
        {
            Settings.ScreenPrefs s;
            bool known = prefs.Screens.TryGetValue(d.Id, out s);
            // The last column is "new" when no saved prefs exist for the display id. Otherwise it
            // is "warm" or "OFF", with the temperature added when Temp is above 0, for example
            // "warm 3400K".
            sb.AppendFormat("{0} | id={1} | {2} | connector={3} | instance={4} | bounds={5},{6} {7}x{8}{9} | ramp {10} | {11}\r\n",
                d.GdiName, d.Id, d.Label, d.Connector, d.Instance, d.Bounds.X, d.Bounds.Y,
                d.Bounds.Width, d.Bounds.Height, d.Primary ? " primary" : "", Gamma.Describe(d.GdiName),
                known ? (s.On ? "warm" : "OFF") + (s.Temp > 0 ? " " + s.Temp + "K" : "") : "new");
        }
        DateTime night, day;
        // Times fills night and day from prefs for the current time. The same line prints
        // Schedule.Night as a number with two decimals.
        Schedule.Times(prefs, DateTime.Now, out night, out day);
        sb.AppendFormat("mode={0} location={1} night={2:t} day={3:t} nightTemp={4} now={5:0.00}\r\n",
            prefs.Mode, prefs.HaveLocation, night, day, prefs.NightTemp, Schedule.Night(prefs, DateTime.Now));
        System.IO.File.WriteAllText(file, sb.ToString());
        return 0;
    }
}

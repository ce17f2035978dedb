using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

// The tray program: keeps every screen's colour on schedule and opens the settings window.

public class NightLight : ApplicationContext
{
    public static readonly int[] Presets = { 1900, 2700, 3400, 4200, 5000, 6500 };
    static readonly string[] PresetNames = { "candle", "incandescent", "halogen", "fluorescent", "daylight", "normal" };

    public Settings S;
    public List<Display> Screens;
    public bool OpenOnStart;        // open the settings window once the program runs

    readonly NotifyIcon tray;
    readonly MessageWindow window;
    readonly Timer timer = new Timer { Interval = 60000 };
    readonly Timer previewTimer = new Timer { Interval = 3000 };    // the schedule takes over again
    Icon nightIcon, dayIcon;
    SettingsForm settingsForm;

    public NightLight() : this(false) { }

    // shot: the settings and screens alone, for rendering the settings window; nothing is touched.
    public NightLight(bool shot)
    {
        S = Settings.Load();
        Screens = Displays.Enumerate();
        if (shot) return;

        nightIcon = DrawIcon("night"); dayIcon = DrawIcon("day");
        var menu = new ContextMenuStrip();
        menu.Items.Add("Settings", null, delegate { OpenSettings(); });
        menu.Items.Add("Exit", null, delegate { ExitThread(); });
        tray = new NotifyIcon { Icon = nightIcon, Text = Program.Title, ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += delegate { OpenSettings(); };

        window = new MessageWindow(this);
        window.BeginInvoke((MethodInvoker)delegate { if (OpenOnStart) OpenSettings(); });
        SystemEvents.DisplaySettingsChanged += DisplaysChanged;
        timer.Tick += delegate { Apply(); };
        previewTimer.Tick += delegate { previewTimer.Stop(); Apply(); };
        timer.Start();
        Apply();
    }

    public static string PresetName(int kelvin)
    {
        int i = Array.IndexOf(Presets, kelvin);
        return kelvin + "K" + (i >= 0 ? " (" + PresetNames[i] + ")" : "");
    }

    public static Icon DrawIcon(string name)
    {
        var bmp = new Bitmap(32, 32);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // the moon by night: a disc with an offset disc cut out of it; the sun by day
            g.FillEllipse(name == "night" ? Brushes.Gold : Brushes.Orange, 3, 3, 26, 26);
            g.CompositingMode = CompositingMode.SourceCopy;
            if (name == "night") g.FillEllipse(new SolidBrush(Color.Transparent), 11, 0, 22, 22);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }

    void DisplaysChanged(object sender, EventArgs e)
    {
        Screens = Displays.Enumerate();
        if (settingsForm != null) settingsForm.RefreshScreens();
        Apply();
    }

    // Opens the settings window, or brings the open one to the front.
    public void OpenSettings()
    {
        if (settingsForm == null)
        {
            settingsForm = new SettingsForm(this);
            settingsForm.FormClosed += delegate { settingsForm = null; };
            settingsForm.Show();
        }
        if (settingsForm.WindowState == FormWindowState.Minimized) settingsForm.WindowState = FormWindowState.Normal;
        settingsForm.Activate();
    }

    public void Changed()
    {
        S.Save();
        Apply();
    }

    // Shows a colour now on one screen, or (screenId null) on those that follow the night colour.
    public void Preview(int kelvin, string screenId)
    {
        foreach (Display d in Screens)
        {
            Settings.ScreenPrefs p = S.For(d);
            if (screenId == null ? p.On && p.Temp == 0 : d.Id == screenId) Gamma.Apply(d.GdiName, kelvin);
        }
        previewTimer.Stop();
        previewTimer.Start();
    }

    // Each screen's colour for now: its own or the night colour, blended from 6500K by how far
    // into night it is. Waits while a preview shows.
    void Apply()
    {
        if (previewTimer.Enabled) return;
        double night = Schedule.Night(S, DateTime.Now);
        foreach (Display d in Screens)
        {
            Settings.ScreenPrefs p = S.For(d);
            int k = p.Temp > 0 ? p.Temp : S.NightTemp;
            Gamma.Apply(d.GdiName, p.On ? (int)Math.Round(6500 - (6500 - k) * night) : 6500);
        }
        tray.Icon = night > 0 ? nightIcon : dayIcon;
    }

    void Restore()
    {
        foreach (Display d in Screens) Gamma.Apply(d.GdiName, 6500);
    }

    public void Crash(Exception e)
    {
        Restore();
        Directory.CreateDirectory(Settings.Folder);
        File.AppendAllText(Path.Combine(Settings.Folder, "crash.log"), DateTime.Now + " " + e + Environment.NewLine);
        ExitThread();
    }

    protected override void ExitThreadCore()
    {
        timer.Stop();
        previewTimer.Stop();
        SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
        Restore();
        tray.Dispose();
        if (settingsForm != null) settingsForm.Close();
        window.Dispose();
        base.ExitThreadCore();
    }

    // Never shown: Program.PostToOthers finds it by its title and posts to it.
    class MessageWindow : Form
    {
        const int WM_CLOSE = 0x0010;
        readonly NightLight app;

        public MessageWindow(NightLight app)
        {
            this.app = app;
            Text = Program.Title + Program.Suffix;
            CreateHandle();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Program.ShowMessage) app.OpenSettings();
            else if (m.Msg == WM_CLOSE || m.Msg == Program.QuitMessage) app.ExitThread();
            else base.WndProc(ref m);
        }
    }
}

/*
 * Builds a fixed-size window that writes each edit straight into app.S and calls app.Changed at
 * once. The constructor lays controls out top to bottom with a running row offset and fills them
 * from the settings while the loading flag is set, so the handlers that check it ignore that
 * filling. Those handlers store the new value and most then refresh the sunrise and sunset line
 * through UpdateTimes. RefreshScreens rebuilds the per-screen rows from app.Screens and is public,
 * so it can be run again after the form exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;

// The settings window. It edits the live settings object directly and
// every change saves itself, so there is no OK button to forget to press.

public class SettingsForm : Form
{
    readonly NightLight app;
    /// <summary>
    /// While true, the handlers that check it return early, so setting Checked, Value or
    /// SelectedIndex in code does not write back to the settings or call Changed.
    /// </summary>
    bool loading;                   // stops events firing while we fill the window in

    // controls we need to refresh as other things change
    readonly TrackBar slider = new TrackBar();
    readonly Label sliderText = new Label();
    readonly RadioButton sunMode = new RadioButton();
    readonly RadioButton fixedMode = new RadioButton();
    readonly RadioButton alwaysMode = new RadioButton();
    readonly TextBox lat = new TextBox();
    readonly TextBox lon = new TextBox();
    readonly Label sunTimes = new Label();
    readonly DateTimePicker nightAt = new DateTimePicker();
    readonly DateTimePicker dayAt = new DateTimePicker();
    readonly NumericUpDown fadeBox = new NumericUpDown();
    readonly Panel screenPanel = new Panel();

    public SettingsForm(NightLight app)
    {
        this.app = app;
        // The Settings title carries the version too.
        Text = "Kim's Night Light - Settings  (V" + UpdateCheck.CurrentVersion + ")";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(520, 520);
        Icon = NightLight.DrawIcon("night");

        // Read once for the initial values only; handlers read app.S again each time they run.
        Settings s = app.S;
        loading = true;

        // ---- temperature ----
        int row = 14;
        Controls.Add(Heading("Night colour", row)); row += 28;

        slider.SetBounds(12, row, 400, 45);
        slider.Minimum = 1900; slider.Maximum = 6500;
        slider.SmallChange = 100; slider.LargeChange = 500; slider.TickFrequency = 500;
        slider.Value = s.NightTemp;
        slider.Scroll += delegate {
            // Math.Round rounds halves to even, so 3437 becomes 3450 (68.74 rounds to 69), while
            // 3425 becomes 3400 (68.5 rounds to 68).
            int v = (int)Math.Round(slider.Value / 50.0) * 50;      // snap to 50K
            app.S.NightTemp = Settings.Clamp(v);
            sliderText.Text = v + "K";
            app.Preview(v, null);
            app.Changed();
        };
        Controls.Add(slider);
        sliderText.SetBounds(420, row + 6, 90, 24);
        sliderText.Text = s.NightTemp + "K";
        Controls.Add(sliderText);

        Label hint = new Label();
        hint.SetBounds(16, row + 44, 490, 20);
        hint.ForeColor = SystemColors.GrayText;
        hint.Text = "Left = warmer, right = normal (6500K). Moving it previews the colour.";
        Controls.Add(hint);
        row += 74;

        // ---- timing ----
        Controls.Add(Heading("When", row)); row += 28;

        sunMode.SetBounds(16, row, 170, 24); sunMode.Text = "Sunset to sunrise";
        Controls.Add(sunMode);
        Label latLabel = new Label();
        latLabel.SetBounds(190, row + 2, 30, 22); latLabel.Text = "Lat";
        lat.SetBounds(222, row, 70, 24);
        Label lonLabel = new Label();
        lonLabel.SetBounds(300, row + 2, 34, 22); lonLabel.Text = "Lon";
        lon.SetBounds(336, row, 70, 24);
        Controls.Add(latLabel); Controls.Add(lat); Controls.Add(lonLabel); Controls.Add(lon);

        var ci = CultureInfo.InvariantCulture;
        // Invariant culture keeps a dot as the decimal separator, matching how PlaceChanged
        // parses, and at most two decimals are shown, so 35.7912 appears as 35.79.
        if (s.HaveLocation) { lat.Text = s.Lat.ToString("0.##", ci); lon.Text = s.Lon.ToString("0.##", ci); }
        lat.TextChanged += delegate { PlaceChanged(); };
        lon.TextChanged += delegate { PlaceChanged(); };

        row += 28;
        sunTimes.SetBounds(36, row, 470, 22);
        sunTimes.ForeColor = SystemColors.GrayText;
        Controls.Add(sunTimes);
        row += 26;

        fixedMode.SetBounds(16, row, 170, 24); fixedMode.Text = "Fixed times:";
        Controls.Add(fixedMode);
        SetupTime(nightAt, 190, row, s.NightStart);
        Label toLabel = new Label();
        toLabel.SetBounds(306, row + 2, 26, 22); toLabel.Text = "to";
        Controls.Add(toLabel);
        SetupTime(dayAt, 334, row, s.DayStart);
        row += 30;

        alwaysMode.SetBounds(16, row, 170, 24); alwaysMode.Text = "Always on";
        Controls.Add(alwaysMode);
        Label fadeLabel = new Label();
        fadeLabel.SetBounds(190, row + 2, 120, 22); fadeLabel.Text = "Fade (minutes)";
        fadeBox.SetBounds(312, row, 60, 24);
        fadeBox.Minimum = 0; fadeBox.Maximum = 180;
        // Assigning a NumericUpDown value outside Minimum..Maximum throws, so the stored value is
        // clamped first; 240 shows as 180.
        fadeBox.Value = Math.Max(0, Math.Min(180, s.FadeMinutes));
        fadeBox.ValueChanged += delegate { if (!loading) { app.S.FadeMinutes = (int)fadeBox.Value; app.Changed(); UpdateTimes(); } };
        Controls.Add(fadeLabel); Controls.Add(fadeBox);

        sunMode.Checked = s.Mode == "sun";
        fixedMode.Checked = s.Mode == "fixed";
        alwaysMode.Checked = s.Mode == "always";
        // These are attached after the initial Checked assignments. Picking a new mode fires
        // twice, once for the radio turning off and once for the one turning on; both calls read
        // the same final state, so they store the same mode.
        sunMode.CheckedChanged += delegate { ModeChanged(); };
        fixedMode.CheckedChanged += delegate { ModeChanged(); };
        alwaysMode.CheckedChanged += delegate { ModeChanged(); };

        // ---- screens ----
        row += 40;
        Controls.Add(Heading("Screens (remembered by their own name and serial, not by port)", row));
        row += 28;
        screenPanel.SetBounds(12, row, 496, 110); screenPanel.AutoScroll = true;
        Controls.Add(screenPanel);
        row += 114;

        Button close = new Button();
        close.Text = "Close"; close.SetBounds(408, row, 100, 32);
        close.Click += delegate { Close(); };
        Controls.Add(close);
        // Escape also closes the window.
        CancelButton = close;

        // The height follows the final row, so adding rows above grows the window without editing
        // this.
        ClientSize = new Size(520, row + 44);
        // RefreshScreens restores loading to its previous true value, so the flag stays set until
        // the next line.
        RefreshScreens();
        UpdateTimes();
        loading = false;
    }

    static Label Heading(string text, int y)
    {
        Label l = new Label();
        l.SetBounds(12, y, 496, 24); l.Text = text;
        l.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        return l;
    }

    void SetupTime(DateTimePicker p, int x, int y, TimeSpan value)
    {
        p.SetBounds(x, y, 110, 24);
        p.Format = DateTimePickerFormat.Custom;
        p.CustomFormat = "h:mm tt";
        p.ShowUpDown = true;
        p.Value = DateTime.Today + value;
        p.ValueChanged += delegate {
            if (loading) return;
            // Either picker's change stores both times, because the handler reads both pickers.
            // Only the time of day is kept, and the date part of Value is dropped.
            app.S.NightStart = nightAt.Value.TimeOfDay;
            app.S.DayStart = dayAt.Value.TimeOfDay;
            // keep to whole minutes
            app.S.NightStart = new TimeSpan(app.S.NightStart.Hours, app.S.NightStart.Minutes, 0);
            app.S.DayStart = new TimeSpan(app.S.DayStart.Hours, app.S.DayStart.Minutes, 0);
            app.Changed(); UpdateTimes();
        };
        Controls.Add(p);
    }

    void ModeChanged()
    {
        if (loading) return;
        // Falls through to "always" whenever neither of the other two radios is checked.
        app.S.Mode = sunMode.Checked ? "sun" : fixedMode.Checked ? "fixed" : "always";
        app.Changed();
        UpdateTimes();
    }

    void PlaceChanged()
    {
        if (loading) return;
        double la, lo;
        var ci = CultureInfo.InvariantCulture;
        // Commas become dots, so "35,79" is read as 35.79. Both values must parse and fall within
        // ±90 and ±180. Otherwise the previous location stays stored, but the sun line is still
        // refreshed.
        if (double.TryParse(lat.Text.Replace(',', '.'), NumberStyles.Float, ci, out la)
            && double.TryParse(lon.Text.Replace(',', '.'), NumberStyles.Float, ci, out lo)
            && Math.Abs(la) <= 90 && Math.Abs(lo) <= 180)
        { app.S.Lat = la; app.S.Lon = lo; app.S.HaveLocation = true; app.Changed(); }
        UpdateTimes();
    }

    void UpdateTimes()
    {
        Settings s = app.S;
        // Without a stored location, only a prompt is shown.
        if (!s.HaveLocation)
        { sunTimes.Text = "Type your latitude and longitude (e.g. 35.79, -78.80) for sunset times."; return; }
        DateTime? ss = Schedule.Sun(DateTime.Today, s.Lat, s.Lon, false);
        DateTime? sr = Schedule.Sun(DateTime.Today, s.Lat, s.Lon, true);
        // If either time comes back null, the fallback message is shown instead of the times. The
        // "t" format gives the short time of the current culture.
        sunTimes.Text = ss.HasValue && sr.HasValue
            ? "Today: sunset " + ss.Value.ToString("t") + ", sunrise " + sr.Value.ToString("t")
              + "  (fades over " + s.FadeMinutes + " min)"
            : "No sunset or sunrise there today - fixed times are used.";
    }

    public void RefreshScreens()
    {
        // The previous value is saved, so a call from the constructor does not clear the flag
        // before the constructor is done.
        bool wasLoading = loading; loading = true;
        screenPanel.Controls.Clear();
        int y = 0;
        foreach (Display d in app.Screens)
        {
            // Handlers below call app.S.For(d) again at the moment they run instead of reusing p.
            Settings.ScreenPrefs p = app.S.For(d);

            CheckBox on = new CheckBox();
            on.SetBounds(4, y, 270, 26);
            on.Text = d.Label + (d.Primary ? "  (main)" : "");
            on.Checked = p.On;
            on.CheckedChanged += delegate { if (!loading) { app.S.For(d).On = on.Checked; app.Changed(); } };
            ToolTip tip = new ToolTip();
            // The connector is added only when it is non-empty.
            tip.SetToolTip(on, "Id " + d.Id + (d.Connector.Length > 0 ? ", " + d.Connector : "") + ", now " + d.GdiName);

            ComboBox temp = new ComboBox();
            temp.SetBounds(280, y, 190, 26);
            temp.DropDownStyle = ComboBoxStyle.DropDownList;
            temp.Items.Add("Same as night colour");
            foreach (int v in NightLight.Presets) temp.Items.Add(NightLight.PresetName(v));
            // Index 0 means 0, which is "same as night colour", and indexes 1..n are the presets.
            // A temperature that is not a preset is added as an extra item after them. With five
            // presets and Temp 4200, "4200K" lands at index 6, match becomes 7 - 2 = 5, and
            // SelectedIndex becomes 6.
            int match = Array.IndexOf(NightLight.Presets, p.Temp);
            if (p.Temp > 0 && match < 0) { temp.Items.Add(p.Temp + "K"); match = temp.Items.Count - 2; }
            temp.SelectedIndex = p.Temp == 0 ? 0 : match + 1;
            temp.SelectedIndexChanged += delegate {
                if (loading) return;
                int idx = temp.SelectedIndex - 1;
                // idx -1 gives 0, a preset index gives that preset, and the extra custom item
                // keeps the screen's current Temp. Preview runs only for a real temperature, aimed
                // at this screen's Id.
                int v = idx >= 0 && idx < NightLight.Presets.Length ? NightLight.Presets[idx] : (idx < 0 ? 0 : app.S.For(d).Temp);
                app.S.For(d).Temp = v; app.Changed();
                if (v > 0) app.Preview(v, d.Id);
            };

            screenPanel.Controls.Add(on);
            screenPanel.Controls.Add(temp);
            // Rows sit 32 pixels apart; the panel is 110 high and scrolls when there are more
            // screens than fit.
            y += 32;
        }
        // Puts back the saved flag, so a call made after construction leaves the handlers active
        // again.
        loading = wasLoading;
    }
}

/*
 * Tints a screen by scaling each colour channel's gamma ramp. Apply divides the colour for the
 * asked temperature by the 6500K colour, so 6500K scales every channel by exactly 1. It then fills
 * 768 entries (red, green, blue, 256 each) and writes them through a device context opened on the
 * GDI name. Describe reads the ramp back and reports identity or each channel's top value.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

// Sets a display's colour temperature through its gamma ramp.

public static class Gamma
{
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateDC(string driver, string device, string output, IntPtr init);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern bool SetDeviceGammaRamp(IntPtr dc, ushort[] ramp);
    [DllImport("gdi32.dll")] static extern bool GetDeviceGammaRamp(IntPtr dc, [Out] ushort[] ramp);

    // A black-body colour, 0-255 a channel (Tanner Helland's fit).
    static double[] Rgb(int kelvin)
    {
        double t = kelvin / 100.0;
        return new[] {
            t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592),
            t <= 66 ? 99.4708025861 * Math.Log(t) - 161.1195681661 : 288.1221695283 * Math.Pow(t - 60, -0.0755148492),
            t >= 66 ? 255 : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307,
        };
    }

    // 6500K is exactly the identity ramp.
    public static void Apply(string gdiName, int kelvin)
    {
        double[] rgb = Rgb(kelvin), white = Rgb(6500);
        var ramp = new ushort[768];
        for (int c = 0; c < 3; c++)
        {
            // Clamped so no channel goes past full; at 2700K red keeps 1 while blue drops to about
            // 0.35.
            double scale = Math.Max(0, Math.Min(1, rgb[c] / white[c]));
            // i * 257 spreads 0-255 over 0-65535, so 255 maps to 65535 at full scale.
            for (int i = 0; i < 256; i++) ramp[c * 256 + i] = (ushort)Math.Round(i * 257 * scale);
        }
        IntPtr dc = CreateDC(null, gdiName, null, IntPtr.Zero);
        // A device that can't be opened is left as it is, with no error.
        if (dc == IntPtr.Zero) return;
        SetDeviceGammaRamp(dc, ramp);
        DeleteDC(dc);
    }

    public static string Describe(string gdiName)
    {
        var ramp = new ushort[768];
        IntPtr dc = CreateDC(null, gdiName, null, IntPtr.Zero);
        if (dc == IntPtr.Zero) return "unreadable";
        bool ok = GetDeviceGammaRamp(dc, ramp);
        DeleteDC(dc);
        if (!ok) return "unreadable";
        bool identity = true;
        // Identity means every entry equals i * 257 within its channel, as Apply writes for 6500K.
        for (int i = 0; i < 768; i++) identity &= ramp[i] == i % 256 * 257;
        return identity ? "identity" : string.Format(CultureInfo.InvariantCulture, "r={0:0.00} g={1:0.00} b={2:0.00}",
            ramp[255] / 65535.0, ramp[511] / 65535.0, ramp[767] / 65535.0);
    }
}

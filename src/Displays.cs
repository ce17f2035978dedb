/*
 * Lists the attached screens and gives each a lasting identity. Enumerate takes each Windows Forms
 * screen, asks user32 for its monitor's device interface path, splits out the hardware id and
 * instance, and reads that device's EDID bytes from the registry, which ReadEdid turns into id,
 * label and connector. Where a step fails, the screen keeps its GDI device name as id and label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// A screen, known by its monitor's own name and serial (EDID) rather than by its port.
public class Display
{
    public string GdiName, Id, Label, Connector = "", Instance = "";
    public Rectangle Bounds;
    public bool Primary;
}

public static class Displays
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    const int EDD_GET_DEVICE_INTERFACE_NAME = 1;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplayDevices(string device, int devNum, ref DisplayDevice dd, int flags);

    // The screens attached now.
    public static List<Display> Enumerate()
    {
        var list = new List<Display>();
        foreach (Screen screen in Screen.AllScreens)
        {
            var d = new Display { GdiName = screen.DeviceName, Bounds = screen.Bounds, Primary = screen.Primary };
            d.Label = d.Id = screen.DeviceName;
            var dd = new DisplayDevice();
            dd.cb = Marshal.SizeOf(dd);
            // Index 0 under the screen's device name asks for the first monitor on that output;
            // with this flag DeviceID comes back as the interface path split below.
            if (EnumDisplayDevices(screen.DeviceName, 0, ref dd, EDD_GET_DEVICE_INTERFACE_NAME))
            {
                if (dd.DeviceString.Length > 0) d.Label = dd.DeviceString;
                // \\?\DISPLAY#<hardware id>#<instance>#{guid}
                string[] parts = dd.DeviceID.Split('#');
                if (parts.Length >= 3)
                {
                    d.Id = parts[1];
                    d.Instance = parts[2];
                    // Registry.GetValue returns null when the key or value is absent, and the
                    // as-cast gives null for anything that isn't a byte array, so such screens
                    // keep the hardware id.
                    var edid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\DISPLAY\"
                        + parts[1] + "\\" + parts[2] + @"\Device Parameters", "EDID", null) as byte[];
                    // ReadEdid needs the 128-byte base block, as it reads up to byte 125.
                    if (edid != null && edid.Length >= 128) ReadEdid(d, edid);
                }
            }
            list.Add(d);
        }
        return list;
    }

    static void ReadEdid(Display d, byte[] e)
    {
        // Bytes 8-9 pack three 5-bit letters, each added to '@'; bytes 10-11 are the product code,
        // low byte first, printed as four hex digits. Example: 0x0421 with 0x34, 0x12 gives
        // AAA1234.
        int maker = e[8] << 8 | e[9];
        string id = new string(new[] { (char)('@' + (maker >> 10 & 31)), (char)('@' + (maker >> 5 & 31)), (char)('@' + (maker & 31)) })
            + (e[10] | e[11] << 8).ToString("X4");
        string serial = BitConverter.ToUInt32(e, 12).ToString();
        // The four 18-byte descriptors: 0xFF is the serial, 0xFC the name.
        for (int at = 54; at < 126; at += 18)
        {
            // Only descriptors starting with two zero bytes hold text; the others are skipped.
            if (e[at] != 0 || e[at + 1] != 0) continue;
            string text = Encoding.ASCII.GetString(e, at + 5, 13).Split('\n')[0].Trim();
            if (e[at + 3] == 0xFF) serial = text;
            if (e[at + 3] == 0xFC && text.Length > 0) d.Label = text;
        }
        d.Id = id + "-" + serial;
        string[] digital = { "", "DVI", "HDMI", "HDMI", "", "DisplayPort" };
        int port = e[20] & 15;
        // Bit 7 marks a digital input whose low four bits index digital; empty entries and values
        // past the end give an empty connector. Example: 0xA5 gives DisplayPort.
        d.Connector = (e[20] & 0x80) == 0 ? "VGA" : port < digital.Length ? digital[port] : "";
    }
}

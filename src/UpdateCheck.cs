using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

// Checks the release page for a newer version and
// downloads and runs the installer.

static class UpdateCheck
{
    // Pages tried in turn; the first one that can be read wins.
    static readonly string[] Pages = {
        "https://updates.example/kims-night-light",
        "https://mirror.example/kims-night-light",
    };
    /// <summary>
    /// This is always the first built-in page, even when PNL_UPDATE_PAGE is set.
    /// </summary>
    public static readonly string PageUrl = Pages[0];
    const string PageKey = "kims-night-light";

    public static string CurrentVersion
    {
        get
        {
            // When set, this overrides the version reported in titles, the user agent and IsNewer.
            string pretend = Environment.GetEnvironmentVariable("PNL_PRETEND_VERSION");
            if (!string.IsNullOrEmpty(pretend)) return pretend;
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("{0}.{1}.{2}", v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    public class Offer { public string Version, Download; }

    // Returns null when no page could be read.
    public static Offer Check()
    {
        // OR-ing adds TLS 1.2 without disabling protocols that are already enabled. The setting is
        // process-wide.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // PNL_UPDATE_PAGE, when set, is the one page tried.
        string only = Environment.GetEnvironmentVariable("PNL_UPDATE_PAGE");
        foreach (string page in string.IsNullOrEmpty(only) ? Pages : new[] { only })
        {
            try
            {
                string text;
                using (var web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.UserAgent] = "Kims-Night-Light/" + CurrentVersion;
                    web.Encoding = Encoding.UTF8;
                    text = web.DownloadString(page);
                }

                // For example, data-version="kims-night-light">V1.5.2< captures "1.5.2" with the V
                // removed.
                Match m = Regex.Match(text, "data-version=\"" + PageKey + "\">\\s*V?([^<\\s]+)\\s*<");
                // A page that reads but lacks the marker falls through to the next page.
                if (!m.Success) continue;

                // Download defaults to the page itself, which Install rejects because it does not
                // end in -Setup.exe.
                var offer = new Offer { Version = m.Groups[1].Value, Download = page };
                Match d = Regex.Match(text, "data-download=\"" + PageKey + "\" href=\"([^\"]+)\"");
                // Resolve against THIS page's url, so a relative link works for either mirror.
                if (d.Success && !d.Groups[1].Value.TrimEnd('/').EndsWith("downloads"))
                    offer.Download = new Uri(new Uri(page), d.Groups[1].Value).ToString();
                return offer;
            }
            catch (Exception) { continue; }
        }
        return null;
    }

    // Downloads the installer to the temp folder and starts it. Returns true on
    // success, otherwise false with a short reason in error.
    public static bool Install(Offer offer, out string error)
    {
        error = null;
        if (!offer.Download.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase))
        { error = "no installer on the page"; return false; }
        try
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string file = Path.Combine(Path.GetTempPath(),
                "Kims-Night-Light-V" + offer.Version.TrimStart('V', 'v') + "-Setup.exe");
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.UserAgent] = "Kims-Night-Light/" + CurrentVersion;
                web.DownloadFile(offer.Download, file);
            }
            // Files under 100000 bytes are rejected, and the file is left in the temp folder.
            if (new FileInfo(file).Length < 100000) { error = "the download was too small"; return false; }

            // Silent update - the installer is Inno Setup, these are its switches.
            Process.Start(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CURRENTUSER");
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    /// <summary>
    /// Up to four numeric parts are compared, with missing ones counted as 0. "1.5" against "1.4.9"
    /// is [1,5,0,0] against [1,4,9,0], which is newer. Equal versions return false.
    /// </summary>
    public static bool IsNewer(string remote)
    {
        int[] a = Parts(remote), b = Parts(CurrentVersion);
        for (int i = 0; i < 4; i++)
        {
            if (a[i] != b[i]) return a[i] > b[i];
        }
        return false;
    }

    static int[] Parts(string text)
    {
        var p = new int[4];
        MatchCollection m = Regex.Matches(text ?? "", @"\d+");
        // Only digit runs count, so "1.5-beta2" gives [1,5,2,0]. A run that overflows int parses
        // as 0.
        for (int i = 0; i < m.Count && i < 4; i++) int.TryParse(m[i].Value, out p[i]);
        return p;
    }
}

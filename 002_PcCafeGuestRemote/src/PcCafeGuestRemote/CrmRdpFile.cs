using System.Globalization;
using System.Text.RegularExpressions;
using ElbeDex;

namespace PcCafeGuestRemote;

// Turns CRM Remote's connection settings into an .rdp file.
internal static class CrmRdpFile
{
    // host and port are spliced into the `full address:s:` line, so an
    // unrestricted value would let a caller smuggle `connection type:i:3`
    // (or anything else) between the lines this function actually intended.
    internal static string Build(string host, int port, CrmRemotePreferences settings, Rectangle monitor, Rectangle working, bool includeAddress = true)
    {
        // The wire-bound settings from the central server must pass the same
        // whitelist a locally-edited settings object does, so a compromised
        // server cannot splice newlines or shell arguments into the generated
        // .rdp file.
        settings.Validate();
        // Validate the raw target here too, so line-breaking or shell-looking
        // text cannot reach the file.
        if (!Regex.IsMatch(host, @"\A[A-Za-z0-9](?:[A-Za-z0-9._-]{0,252}[A-Za-z0-9])?\z", RegexOptions.CultureInvariant) || port is < 1 or > 65535) throw new ArgumentException("원격 주소와 포트를 확인해 주세요.");
        // "unchanged" leaves window placement to the viewer, so no winposstr line is written.
        bool leaveWindow = settings.WindowMode == "unchanged";
        Rectangle windowBounds = WindowBounds(settings, working);
        int desktopWidth = settings.RdpWidth;
        int desktopHeight = settings.RdpHeight;
        // In fullscreen the window is the monitor, so "window" resolution uses the monitor size
        // too.
        if (settings.RdpResolution == "screen" || settings.RdpResolution == "window" && settings.WindowMode == "fullscreen")
        {
            desktopWidth = monitor.Width;
            desktopHeight = monitor.Height;
        }
        else if (settings.RdpResolution == "window")
        {
            desktopWidth = windowBounds.Width;
            desktopHeight = windowBounds.Height;
        }
        List<string> lines = [];
        // The RDP ActiveX control owns the address; writing `full address:s:`
        // as well makes the client resolve, connect and request the same
        // desktop size twice, which some Remote Desktop hosts reject.
        if (includeAddress) lines.Add($"full address:s:{host}:{port}");
        lines.AddRange(
        [
            $"screen mode id:i:{(settings.WindowMode == "fullscreen" ? 2 : 1)}",
            $"use multimon:i:{(settings.RdpMultiMonitor != false ? 1 : 0)}",
            $"smart sizing:i:{(settings.RdpSmartSizing != false ? 1 : 0)}",
            $"session bpp:i:{settings.RdpColorDepth}",
            $"redirectclipboard:i:{(settings.Clipboard != false ? 1 : 0)}",
            $"audiomode:i:{(settings.RdpAudio == "local" ? 0 : settings.RdpAudio == "remote" ? 1 : 2)}",
            $"keyboardhook:i:{(settings.RdpKeyboard == "local" ? 0 : settings.RdpKeyboard == "remote" ? 1 : 2)}",
            "audiocapturemode:i:0", "redirectprinters:i:0", "drivestoredirect:s:",
            "prompt for credentials:i:0",
            "authentication level:i:2",
            "enablecredsspsupport:i:1",
            "autoreconnection enabled:i:1"
        ]);
        if (!leaveWindow)
        {
            // Invariant formatting keeps the coordinates as plain integers regardless of the
            // user's culture.
            lines.Add(FormattableString.Invariant(
                $"winposstr:s:0,{(settings.WindowMode == "maximized" ? 3 : 1)},{windowBounds.Left},{windowBounds.Top},{windowBounds.Right},{windowBounds.Bottom}"));
        }
        // Multi-monitor RDP rejects an explicit desktop geometry (it defines its own, spanning every
        // selected monitor), and CRM Remote's "window size" resolution defines the remote desktop by the
        // very rectangle it then occupies; an explicit geometry with either is contradictory.
        if (!(settings.RdpMultiMonitor || (leaveWindow && settings.RdpResolution == "window")))
        {
            // Sizes are kept within 640..7680 by 480..4320, e.g. 300 wide becomes 640.
            lines.Add("desktopwidth:i:" + Math.Clamp(desktopWidth, 640, 7680).ToString(CultureInfo.InvariantCulture));
            lines.Add("desktopheight:i:" + Math.Clamp(desktopHeight, 480, 4320).ToString(CultureInfo.InvariantCulture));
        }
        // Lines end in CRLF, including the last one.
        return string.Join("\r\n", lines) + "\r\n";
    }

    internal static Rectangle WindowBounds(CrmRemotePreferences p, Rectangle working)
    {
        // The requested size is capped to the work area, then centred; e.g. 1200 in 1920 gives
        // Left = working.Left + 360.
        int width = Math.Min(p.WindowWidth, working.Width);
        int height = Math.Min(p.WindowHeight, working.Height);
        if (p.WindowMode == "maximized") { width = working.Width; height = working.Height; }
        return new(working.Left + (working.Width - width) / 2, working.Top + (working.Height - height) / 2, width, height);
    }
}

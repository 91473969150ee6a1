/*
 * Reduces any input-mode text to one of two fixed values, so modes compare by plain equality.
 */
using System;

namespace ElbeDex;

public static class RemoteControlInputModes
{
    public const string Default = "default";
    public const string VhfVirtualHid = "vhf-virtual-hid";

    /// <summary>Returns the virtual-HID mode only when explicitly requested; otherwise the default mode.</summary>
    public static string Normalize(string inputMode)
    {
        // Null, blank or unrecognised text yields the default; only the virtual-HID name, ignoring
        // case and outer spaces, matches.
        if (!(inputMode ?? string.Empty).Trim().Equals(VhfVirtualHid, StringComparison.OrdinalIgnoreCase))
        {
            return Default;
        }

        return VhfVirtualHid;
    }

    public static bool IsVhfVirtualHid(string inputMode) =>
        string.Equals(Normalize(inputMode), VhfVirtualHid, StringComparison.OrdinalIgnoreCase);
}

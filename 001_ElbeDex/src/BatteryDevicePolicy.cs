using System.Text.RegularExpressions;

namespace ElbeDex;

/// <summary>
/// Recognises known wired mice by name and Logitech wireless receivers by USB ids.
/// </summary>
public static class BatteryDevicePolicy
{
    private const string G304 = "G304 Lightspeed Wireless Gaming Mouse";
    private const string ProX2 = "PRO X 2";

    public static bool IsKnownWired(string name)
    {
        // Matches "G102" or "G 102" only when not part of a longer letter or digit run, so "G1020"
        // is rejected.
        return Regex.IsMatch(name ?? "", @"(^|[^a-z0-9])g\s*102($|[^a-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    // Maps Logitech (vendor 0x046D) receiver product ids to a device name and kind.
    internal static (string Name, string Kind)? IdentifyLogitechReceiver(ushort vendor, ushort product) => vendor switch
    {
        1133 => product switch
        {
            0xC53F => (G304, "mouse"),
            0xC54D => (ProX2, "headset"),
            _ => null
        },
        _ => null
    };

    /// <summary>
    /// Throws on a null name, unlike IsKnownWired.
    /// </summary>
    internal static bool IsLogitechProX2(string name) => string.Equals(name.Trim(), ProX2, StringComparison.OrdinalIgnoreCase);
}

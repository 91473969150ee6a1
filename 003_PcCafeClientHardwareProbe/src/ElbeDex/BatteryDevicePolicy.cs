/*
 * Classifies battery-reporting devices: a regex flags names containing "g 102" as wired, two
 * product IDs under vendor 0x046D map to a fixed name and kind, and a trimmed case-insensitive
 * comparison recognizes the headset name.
 */
using System;
using System.Text.RegularExpressions;

namespace ElbeDex
{
    public static class BatteryDevicePolicy
    {
        private const string G304 = "G304 Lightspeed Wireless Gaming Mouse";
        private const string ProX2 = "PRO X 2";

        public static bool IsKnownWired(string name)
        {
            // Non-alphanumerics or string ends must surround the token, so "G102" and "g 102"
            // match but "G1020" does not; null becomes empty and returns false.
            return Regex.IsMatch(
                name ?? "",
                @"(^|[^a-z0-9])g\s*102($|[^a-z0-9])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        internal static (string Name, string Kind)? IdentifyLogitechReceiver(
            ushort vendor,
            ushort product)
        {
            if (vendor != 0x046D) return null;
            switch (product)
            {
                case 0xC547: return (G304, "mouse");
                case 0xC53D: return (ProX2, "headset");
                default: return null;
            }
        }

        internal static bool IsLogitechProX2(string name)
        {
            return string.Equals(name.Trim(), ProX2, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Computes the hashed machine key once per process and keeps it in a static field, so later calls
 * return the same value. This includes an empty result when neither source yields anything.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace PcCafeMonitorAgent;

// Stable per-machine identity. Primary source: the Windows machine GUID.
// Fallback: the first Ethernet or Wi-Fi adapter MAC plus the computer name.
// The raw value is SHA-256 hashed before it is returned.
internal static class MachineIdentity
{
    private static string? _cached;

    public static string MachineKey()
    {
        if (_cached is not null)
        {
            return _cached;
        }

        var raw = ReadMachineGuid();
        if (raw.Length == 0)
        {
            // Only adapters with six-byte addresses are kept. Sorting by adapter Id makes the
            // choice repeatable instead of depending on enumeration order.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                              or NetworkInterfaceType.Wireless80211
                              && nic.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .OrderBy(nic => nic.Id, StringComparer.Ordinal)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault()
                ?? string.Empty;
            raw = mac.Length > 0 ? "mac:" + mac + "|" + Environment.MachineName : string.Empty;
        }

        _cached = raw.Length == 0
            ? string.Empty
            : Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("pccafe-monitor-agent|" + raw))).ToLowerInvariant();
        return _cached;
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process still reads the real key.
            // Any registry error yields an empty string, which sends MachineKey to the MAC
            // fallback.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            return (key?.GetValue("MachineGuid") as string ?? string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }
}

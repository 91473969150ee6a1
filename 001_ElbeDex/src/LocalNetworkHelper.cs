using System.Net.Sockets;

namespace ElbeDex;

/// <summary>
/// This machine's LAN addresses and the address rules used for the store server's endpoints and
/// allow lists.
/// </summary>
public static class LocalNetworkHelper
{
    /// <summary>
    /// IPv4 unicast addresses of adapters that are up, without loopback and link-local addresses.
    /// </summary>
    public static IReadOnlyList<string> GetActiveLocalIpAddresses()
    {
        var addresses = new List<string>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily == AddressFamily.InterNetwork &&
                        !IPAddress.IsLoopback(address) &&
                        !IsIPv4InRange(address, 169, 254, 16) &&
                        !addresses.Contains(address.ToString()))
                    {
                        addresses.Add(address.ToString());
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
        }

        return addresses;
    }

    /// <summary>
    /// HTTPS endpoints of this machine on the given port: the LAN addresses first, then loopback.
    /// </summary>
    public static IEnumerable<string> GetLocalSecureEndpoints(int port)
    {
        var safePort = port <= 0 ? LocalServerDefaults.Port : port;
        return GetActiveLocalIpAddresses()
            .Append(IPAddress.Loopback.ToString())
            .Select(address => $"https://{address}:{safePort}/");
    }

    /// <summary>
    /// Parses an IP literal and returns its canonical text; IPv4-mapped IPv6 becomes IPv4.
    /// </summary>
    public static bool TryNormalizeIpAddress(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (!IPAddress.TryParse((value ?? string.Empty).Trim(), out var address))
        {
            return false;
        }

        normalized = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        return true;
    }

    /// <summary>
    /// Keeps the valid addresses in canonical form, without duplicates, in their given order.
    /// </summary>
    public static IReadOnlyList<string> NormalizeIpAddressList(IEnumerable<string>? values)
    {
        var result = new List<string>();
        foreach (var value in values ?? [])
        {
            if (TryNormalizeIpAddress(value, out var normalized) &&
                !result.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(normalized);
            }
        }

        return result;
    }

    public static bool IsPrivateOrLoopback(IPAddress? address)
    {
        if (address is null)
        {
            return false;
        }

        address = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return IsIPv4InRange(address, 10, 0, 8) ||
                IsIPv4InRange(address, 172, 16, 12) ||
                IsIPv4InRange(address, 192, 168, 16) ||
                IsIPv4InRange(address, 169, 254, 16);
        }

        // fc00::/7 unique local and fe80::/10 link-local.
        return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
    }

    /// <summary>
    /// True for a globally routable unicast address: not private, loopback, link-local, shared
    /// (100.64/10), multicast, broadcast or unspecified.
    /// </summary>
    public static bool IsPublicUnicastAddress(IPAddress? address)
    {
        if (address is null)
        {
            return false;
        }

        address = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        if (IsPrivateOrLoopback(address))
        {
            return false;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return !IsIPv4InRange(address, 0, 0, 8) &&
                !IsIPv4InRange(address, 100, 64, 10) &&
                !IsIPv4InRange(address, 224, 0, 3) &&
                !address.Equals(IPAddress.Broadcast);
        }

        return address.AddressFamily == AddressFamily.InterNetworkV6 &&
            !address.IsIPv6Multicast &&
            !address.Equals(IPAddress.IPv6None);
    }

    private static bool IsIPv4InRange(IPAddress address, byte first, byte second, int prefixLength)
    {
        var value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
        var network = (uint)first << 24 | (uint)second << 16;
        var mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        return (value & mask) == (network & mask);
    }
}

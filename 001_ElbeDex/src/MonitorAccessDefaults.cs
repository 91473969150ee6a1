namespace ElbeDex;

/// <summary>
/// Rules shared by the monitor access grants: a grant is bound either to a PC's IP address or to a
/// mobile device key, "*mobile*" stands for every mobile grant, and "unlimited" is a fixed far date.
/// </summary>
public static class MonitorAccessDefaults
{
    public const string AllMobileGrants = "*mobile*";
    public const int MinDays = 1;
    public const int MaxDays = 365;
    public static readonly DateTime UnlimitedExpiresAtUtc = new(9999, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    public static int NormalizeDays(int days) => Math.Clamp(days, MinDays, MaxDays);

    /// <summary>
    /// An IP address (with or without a port) becomes its canonical text, an IPv4 address mapped into
    /// IPv6 becomes plain IPv4, and anything else is kept as a device key of safe characters only.
    /// </summary>
    public static string NormalizeAddress(string? address)
    {
        var raw = (address ?? string.Empty).Trim();
        if (raw.Length == 0 || string.Equals(raw, AllMobileGrants, StringComparison.Ordinal)) return raw;
        if (IPAddress.TryParse(raw, out var ip) || IPEndPoint.TryParse(raw, out var endPoint) && (ip = endPoint.Address) is not null)
        {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) ip.ScopeId = 0;
            return ip.ToString();
        }
        return InputSecurity.NormalizeIdentifier(raw, 128);
    }

    /// <summary>A normalized address that is neither empty, "*mobile*" nor an IP address.</summary>
    public static bool IsMobileDeviceKey(string? normalizedAddress) =>
        !string.IsNullOrEmpty(normalizedAddress)
        && !string.Equals(normalizedAddress, AllMobileGrants, StringComparison.Ordinal)
        && !IPAddress.TryParse(normalizedAddress, out _);
}

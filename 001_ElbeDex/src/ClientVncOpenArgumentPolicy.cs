/*
 * Checks the passwords and IP rule text received over the SYSTEM/USER IPC channel and turns them
 * into an argument list for the VNC server. TryBuildArgumentList validates the required control
 * password and the optional view-only password, then appends "--ip-access-control" with the value
 * built by BuildIpAccessControl. BuildIpAccessControl always starts with the fixed rules, adds up
 * to 16 normalized caller rules without duplicates, and ends with the deny rule. When
 * excludeLocalHostIps is set, the machine's own IPv4 addresses are looked up once per call and
 * refused as rules. All members are static and keep no state between calls.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ElbeDex;

/// <summary>
/// SYSTEM/USER IPC로 받은 값을 TightVNC 인자 배열로만 옮기기 전 검증합니다.
/// 클라이언트 PC의 로컬 IPv4는 요청 시 허용 대상에서 제외합니다.
/// </summary>
public static class ClientVncOpenArgumentPolicy
{
    private static readonly string[] AlwaysAllowedIpRules =
    [
        "203.0.113.10:0",
        "203.0.113.11:0",
    ];

    private const string DenyAllIpRule = "0.0.0.0-255.255.255.255:1";
    private const int MaxPasswordLength = 64;
    private const int MaxAllowRules = 16;

    /// <summary>
    /// Stops at the first failed check with an error code and an empty list. On success the list
    /// holds the control password, then the view-only password only if it is non-empty, then the
    /// flag and its value.
    /// </summary>
    public static bool TryBuildArgumentList(
        string controlPassword,
        string viewOnlyPassword,
        string ipAccessControl,
        out List<string> arguments,
        out string error,
        bool excludeLocalHostIps = false)
    {
        arguments = [];
        error = string.Empty;

        // Null and whitespace-only input both become empty here, so a blank control password is
        // reported as required rather than invalid.
        var control = (controlPassword ?? string.Empty).Trim();
        if (control.Length == 0)
        {
            error = "control-password-required";
            return false;
        }

        if (!IsAcceptablePassword(control))
        {
            error = "control-password-invalid";
            return false;
        }

        var view = (viewOnlyPassword ?? string.Empty).Trim();
        // An empty view-only password after trimming means none was given; it is not an error.
        if (view.Length > 0 && !IsAcceptablePassword(view))
        {
            error = "view-password-invalid";
            return false;
        }

        arguments.Add(control);
        if (view.Length > 0)
            arguments.Add(view);

        arguments.Add("--ip-access-control");
        // This step cannot fail, because bad IP tokens are silently dropped inside
        // BuildIpAccessControl.
        arguments.Add(BuildIpAccessControl(ipAccessControl, excludeLocalHostIps));
        return true;
    }

    /// <summary>
    /// 로컬 IPv4를 제외해도 빈 allow-list가 되지 않도록 항상 공용 IP를 남깁니다.
    /// </summary>
    public static string BuildIpAccessControl(string ipAccessControl, bool excludeLocalHostIps = false)
    {
        // The first occurrence of a rule keeps its position, and later copies are dropped
        // regardless of letter case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        // Null means no filtering; the network lookup happens only when exclusion is requested.
        var excludedAddresses = excludeLocalHostIps
            ? GetLocalIPv4Addresses()
            : null;

        void Add(string? rule)
        {
            if (string.IsNullOrWhiteSpace(rule))
                return;
            if (seen.Add(rule))
                ordered.Add(rule);
        }

        foreach (var rule in AlwaysAllowedIpRules)
            Add(rule);

        var tokens = (ipAccessControl ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var allowCount = 0;
        foreach (var token in tokens)
        {
            if (allowCount >= MaxAllowRules)
                break;

            if (TryNormalizeSingleAllowRule(token, excludedAddresses, out var normalized))
            {
                Add(normalized);
                allowCount++;
            }
        }

        // TightVNC 목록의 마지막 규칙에 deny all을 둔다. deny all이 allow rule 앞에 오면 바로 매칭되어 접속이 끊긴다.
        Add(DenyAllIpRule);
        // Empty or fully invalid input still yields the fixed rules followed by the deny rule.
        return string.Join(",", ordered);
    }

    private static bool TryNormalizeSingleAllowRule(
        string raw,
        HashSet<IPAddress>? excludedAddresses,
        out string normalized)
    {
        normalized = string.Empty;
        var value = (raw ?? string.Empty).Trim();
        // The last colon separates address and action; a colon at the start or end leaves one side
        // empty and is rejected.
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || colon >= value.Length - 1)
            return false;

        var addressPart = value[..colon].Trim();
        var actionPart = value[(colon + 1)..].Trim();
        // Only the action "0", which the fixed rules use, is accepted, so a caller can add entries
        // of that form only.
        if (!string.Equals(actionPart, "0", StringComparison.Ordinal))
            return false;

        // Ranges and prefix notation are refused, so each caller rule names exactly one address.
        if (addressPart.Contains('-', StringComparison.Ordinal) ||
            addressPart.Contains('/', StringComparison.Ordinal))
            return false;

        if (!IPAddress.TryParse(addressPart, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
            return false;

        // 네트워크 식별자·루프백·APIPA·멀티캐스트는 allow-list로 쓰지 않는다.
        var bytes = address.GetAddressBytes();
        if (bytes[0] == 0 ||
            bytes[0] == 127 ||
            IPAddress.IsLoopback(address) ||
            (bytes[0] == 169 && bytes[1] == 254) ||
            bytes[0] >= 224 ||
            (bytes.All(b => b == 255)))
            return false;

        // IPAddress compares by value, so any listed address equal to a local unicast IPv4 is
        // dropped.
        if (excludedAddresses is not null && excludedAddresses.Contains(address))
            return false;

        normalized = address + ":0";
        return true;
    }

    private static HashSet<IPAddress> GetLocalIPv4Addresses()
    {
        var addresses = new HashSet<IPAddress>();
        // If an exception occurs partway through, the addresses gathered so far are still
        // returned, so exclusion may cover only some local addresses.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    // Every reported interface is included whatever its state; IPv6 addresses are
                    // skipped.
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                        addresses.Add(unicast.Address);
                }
            }
        }
        catch
        {
            // 조회 실패 시 제외 없이 진행한다.
        }

        return addresses;
    }

    /// <summary>
    /// Accepts 1 to 64 characters after trimming, with no control characters; any other Unicode
    /// character is allowed.
    /// </summary>
    private static bool IsAcceptablePassword(string value)
    {
        if (value.Length == 0 || value.Length > MaxPasswordLength)
            return false;
        foreach (var ch in value)
        {
            if (char.IsControl(ch))
                return false;
        }

        return true;
    }
}

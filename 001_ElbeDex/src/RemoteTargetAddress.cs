/*
 * Checks a remote address string and returns it trimmed and without brackets, or the empty string
 * when it is rejected. Normalize first bounds the length and the character set, then picks one
 * check by the text's shape. Any colon means IPv6, and digits and dots alone mean IPv4. Anything
 * else is tried as a host name, unless allowHostName is false. Accepted text is returned as given
 * and is not rewritten into canonical address notation.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ElbeDex;

/// <summary>
/// Strictly classifies the remote address forms accepted for a seat: a host name,
/// a usable IPv4 literal or a usable IPv6 literal. Anything else normalizes to the
/// empty string.
/// </summary>
public static class RemoteTargetAddress
{
    public const int MaxLength = 64;

    public static string Normalize(string? value, bool allowHostName = true)
    {
        if (value is null || value.Length > 256) return string.Empty;
        string text = value.Trim([' ', '\t']);
        // Brackets are stripped only as a pair around at least one character, so "[::1]" is
        // checked as "::1", while "[]" stays as it is and fails the character check.
        if (text.Length > 2 && text[0] == '[' && text[^1] == ']') text = text[1..^1];

        if (text.Length == 0 || text.Length > MaxLength) return string.Empty;
        foreach (char character in text)
        {
            if (!IsAllowedCharacter(character)) return string.Empty;
        }

        if (text.Contains(':'))
        {
            return IsUsableIPv6(text) ? text : string.Empty;
        }

        if (IsDigitsAndDots(text))
        {
            return TryParseCanonicalIPv4(text, out byte[] octets) && IsUsableIPv4(octets)
                ? text
                : string.Empty;
        }

        return allowHostName && IsHostName(text)
            ? text
            : string.Empty;
    }

    private static bool IsAllowedCharacter(char character)
    {
        if (character is >= 'A' and <= 'Z') return true;
        if (character is >= 'a' and <= 'z') return true;
        if (character is >= '0' and <= '9') return true;
        return character is '.' or '-' or '_' or ':' or '%';
    }

    private static bool IsDigitsAndDots(string text)
    {
        foreach (char character in text)
        {
            if (character is not (>= '0' and <= '9') && character != '.') return false;
        }
        return true;
    }

    private static bool TryParseCanonicalIPv4(string text, out byte[] octets)
    {
        octets = new byte[4];
        string[] parts = text.Split('.');
        if (parts.Length != 4) return false;

        for (int index = 0; index < parts.Length; index++)
        {
            string part = parts[index];
            if (part.Length is 0 or > 3) return false;
            if (part.Length > 1 && part[0] == '0') return false;

            int value = 0;
            foreach (char digit in part)
            {
                value = (value * 10) + (digit - '0');
            }
            if (value > 255) return false;
            octets[index] = (byte)value;
        }
        return true;
    }

    private static bool IsUsableIPv4(byte[] octets)
        => octets[0] is not (0 or 127) and < 224;

    private static bool IsUsableIPv6(string text)
    {
        if (!IPAddress.TryParse(text, out IPAddress? address)
            || address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            return IsUsableIPv4(address.MapToIPv4().GetAddressBytes());
        }

        byte[] bytes = address.GetAddressBytes();
        // At least one nonzero byte is required among the first twelve, which rejects "::", "::1"
        // and every other address whose top 96 bits are zero; multicast is also rejected.
        // IPv4-mapped forms were already judged by the IPv4 rule above.
        return bytes.AsSpan(0, 12).IndexOfAnyExcept((byte)0) >= 0
            && !address.IsIPv6Multicast;
    }

    private static bool IsHostName(string text)
    {
        // localhost (and its subdomains) always resolves on the caller's own
        // machine, never a remote peer, so it is not accepted as a host name.
        if (text.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || text.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        bool hasLetter = false;
        foreach (string label in text.Split('.'))
        {
            // An empty label fails, so a leading, trailing or doubled dot rejects the whole name;
            // each label must be 1 to 63 characters and may not start or end with a hyphen.
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-') return false;
            foreach (char character in label)
            {
                if (character is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z')) hasLetter = true;
                else if (character is not (>= '0' and <= '9') and not '-' and not '_') return false;
            }
        }
        // At least one letter must appear somewhere in the name; digits, hyphens and underscores
        // alone are rejected, and '%' fails here.
        return hasLetter;
    }
}

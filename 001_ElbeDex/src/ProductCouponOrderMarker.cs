/*
 * Reads a coupon key out of an order line's option summary, in either the event form or the legacy
 * prefixed form, and compares it with an expected key, ignoring case.
 */
namespace ElbeDex;

public static class ProductCouponOrderMarker
{
    private const string EventPrefix = "이벤트 쿠폰 / ";
    private const string LegacyPrefix = "gamecoupon:";

    public static bool TryGetKey(string optionSummary, out string key)
    {
        key = string.Empty;
        if (optionSummary?.Any(char.IsControl) == true) return false;
        var value = (optionSummary ?? string.Empty).Trim();
        string candidate;
        if (value.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase))
            candidate = value[LegacyPrefix.Length..].Trim();
        else if (value.StartsWith(EventPrefix, StringComparison.Ordinal))
        {
            var separator = value.LastIndexOf(" / ", StringComparison.Ordinal);
            // The event prefix itself ends with " / ", so a second separator must follow it. The
            // key is the text after the last separator, so the prefix plus "Summer / ABC" gives
            // "ABC".
            if (separator < EventPrefix.Length) return false;
            candidate = value[(separator + 3)..].Trim();
        }
        else return false;
        if (!IsValidKey(candidate)) return false;
        key = candidate;
        return true;
    }

    public static bool Matches(string optionSummary, string key)
    {
        if (key?.Any(char.IsControl) == true) return false;
        var expected = (key ?? string.Empty).Trim();
        return IsValidKey(expected)
            && TryGetKey(optionSummary, out var actual)
            && actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A key must be 1 to 220 characters long and contain no control characters.
    /// </summary>
    private static bool IsValidKey(string key) => key.Length is > 0 and <= 220 && !key.Any(char.IsControl);
}

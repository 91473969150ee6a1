/*
 * Decides whether a guest-remote expiry stamp has passed, and treats text that does not parse as
 * already expired.
 */
using System;
using System.Globalization;

namespace ElbeDex;

public static class GuestRemoteModelHelpers
{
    public static bool IsExpired(string expiresAtUtc)
    {
        if (!DateTime.TryParse(
                expiresAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return true;
        }

        // A stamp with no offset or Z is taken as UTC rather than local time.
        var utc = parsed.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            : parsed.ToUniversalTime();
        return DateTime.UtcNow >= utc;
    }
}

/*
 * Builds the guest-facing view of a team-room reservation and guards access to it. PrepareAccess
 * issues or keeps a random per-entry token, BuildUrl puts that token and the store id into a link,
 * and CanRead later checks a presented token against the stored one within a seven-day window.
 * Project turns a queue entry, the store settings and the whole queue into the status record a
 * reader sees.
 */
using System.Security.Cryptography;

namespace ElbeDex;

public sealed record TeamRoomReservationLookupResult(
    TeamRoomReservationStatus Reservation);

public sealed record TeamRoomReservationStatus(
    string StoreName,
    bool Enabled,
    string? TicketNo,
    string? RoomName,
    int PartySize,
    string Status,
    int? Rank,
    int? Ahead,
    string RegisteredAtUtc,
    string CalledAtUtc,
    string CallExpiresAtUtc,
    string ObservedAtUtc);

public sealed record TeamRoomQueueOverview(
    string StoreName,
    bool Enabled,
    int WaitingCount,
    int CalledCount,
    string ObservedAtUtc,
    IReadOnlyList<TeamRoomReservationStatus> Entries);

public static class TeamRoomReservationStatusRules
{
    /// <summary>
    /// The length of 43 matches PrepareAccess output: 32 random bytes give 44 Base64 characters
    /// ending in one '=', and trimming that padding leaves 43.
    /// </summary>
    public static bool ValidToken(string? token) =>
        token is not null
            && token.Length == 43
            && token.All(static character =>
                char.IsAsciiLetterOrDigit(character)
                    || character is '-' or '_');

    public static bool ValidStore(string? store) =>
        store is not null
            && store.Length is >= 1 and <= 100
            && store.All(static character =>
                char.IsAsciiLetterOrDigit(character)
                    || character is '-' or '_');

    public static TeamRoomReservationAccess? PrepareAccess(
        TeamRoomQueueEntrySnapshot? previous,
        TeamRoomQueueEntrySnapshot current,
        DateTime now)
    {
        // A different member or normalized phone number means the old link must not carry over, so
        // a fresh token is issued.
        bool entryChanged = previous is not null && (
            previous.MemberId != current.MemberId
            || TeamRoomSmsPolicy.NormalizePhone(previous.PhoneNumber)
                != TeamRoomSmsPolicy.NormalizePhone(current.PhoneNumber));
        bool reactivated = previous is not null
            && !TeamRoomQueueStatuses.IsActive(previous.Status)
            && TeamRoomQueueStatuses.IsActive(current.Status);
        // An existing token is kept whenever nothing changed, even if the entry is now inactive.
        if (!entryChanged && !reactivated && previous?.ReservationAccess is { } existing)
            return existing;
        // A new token is only issued for active entries.
        if (!TeamRoomQueueStatuses.IsActive(current.Status)) return null;
        byte[] bytes = RandomNumberGenerator.GetBytes(32);
        // This produces URL-safe Base64 with no padding, so the token can go into a link
        // unescaped.
        string token = Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        return new TeamRoomReservationAccess(token, now.ToString("O"));
    }

    public static bool CanRead(
        TeamRoomQueueEntrySnapshot entry,
        string? token,
        DateTime now)
    {
        // Both tokens must pass the format check before they are compared.
        if (!ValidToken(token)
            || entry.ReservationAccess is not { } access
            || !ValidToken(access.Token)
            || !SecurityTokenComparer.FixedTimeEquals(token, access.Token)) {
            return false;
        }
        // The token is readable from its issue time until just before seven days later. For
        // example, a token issued on day 1 at 00:00 stops working on day 8 at 00:00. An unparsable
        // or future issue time denies access.
        DateTime? issuedAt = TeamRoomDefaults.ParseUtc(access.IssuedAtUtc);
        return issuedAt is { } issued
            && issued <= now
            && now < issued.AddDays(7);
    }

    public static string BuildUrl(
        string? publicBaseUrl,
        string? storeId,
        string? token)
    {
        // Any unusable input yields an empty string instead of an exception.
        if (!ValidToken(token)
            || !ValidStore(storeId)
            || !Uri.TryCreate(publicBaseUrl, UriKind.Absolute, out Uri? baseUrl)
            || baseUrl.Scheme != Uri.UriSchemeHttps
            || baseUrl.UserInfo.Length != 0
            || baseUrl.Query.Length != 0
            || baseUrl.Fragment.Length != 0) {
            return "";
        }
        Uri path = new(baseUrl, "/team-room");
        return path.AbsoluteUri + "#s=" + Uri.EscapeDataString(storeId!)
            + "&t=" + token;
    }

    public static TeamRoomReservationStatus Project(
        string storeName,
        TeamRoomSettingsSnapshot settings,
        TeamRoomQueueEntrySnapshot entry,
        IReadOnlyList<TeamRoomQueueEntrySnapshot> queue,
        DateTime now,
        IReadOnlyList<TeamRoomSnapshot>? rooms = null)
    {
        // Only waiting entries get a position. Rank is one more than Ahead, so two parties ahead
        // gives rank 3.
        int? ahead = entry.Status == "waiting"
            ? DranedorTeamRoomRules.Ahead(entry, queue, rooms)
            : null;
        // The call expiry is filled only while a call deadline is pending. Otherwise it is an
        // empty string.
        return new TeamRoomReservationStatus(
            InputSecurity.NormalizePlainText(storeName, 80, true),
            settings.Enabled,
            entry.TicketNo,
            entry.RoomName,
            entry.PartySize,
            entry.Status,
            ahead is null ? null : ahead.Value + 1,
            ahead,
            entry.RegisteredAtUtc,
            entry.CalledAtUtc,
            TeamRoomCallDeadline.IsPending(entry)
                ? TeamRoomCallDeadline.ExpiresAtUtc(settings, entry)?.ToString("O")
                    ?? ""
                : "",
            now.ToString("O"));
    }
}

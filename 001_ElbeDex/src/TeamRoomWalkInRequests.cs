/*
 * Detects retried walk-in enqueue requests. Fingerprint hashes the request's normalized fields
 * into a SHA-256 hex string. FindRetry finds the queue entry already holding the request's client
 * id and reports a conflict when that entry was stored with a different fingerprint, meaning the
 * same id arrived with different content.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

public static class TeamRoomWalkInRequests
{
    public static string Fingerprint(TeamRoomWalkInEnqueueRequest request)
    {
        // The seat is normalized first so it can be removed from the companion list; a request
        // that also lists its own seat as a companion then hashes the same as one that does not.
        var seat = TeamRoomAggregation.NormalizeSeatToken(request.PcNumber);
        var payload = new
        {
            RoomId = Norm(request.RoomId, TeamRoomDefaults.MaxRoomIdLength), CustomerName = Norm(request.CustomerName, TeamRoomDefaults.MaxNameLength),
            request.PartySize, PhoneNumber = Norm(request.PhoneNumber, TeamRoomDefaults.MaxPhoneLength), PcNumber = seat,
            CompanionSeats = TeamRoomDefaults.ExcludeSeatToken(TeamRoomDefaults.NormalizeSeatNumberList(request.CompanionSeats, TeamRoomDefaults.MaxCompanionCount), seat),
            Memo = Norm(request.Memo, TeamRoomDefaults.MaxMemoLength), RequestedBy = Norm(request.RequestedBy, 40),
            request.LinkSeatMember, ExpectedSeatMemberId = Norm(request.ExpectedSeatMemberId, ServiceDefaults.MemberRecordIdMaxLength)
        };
        // Anonymous-type properties serialize in declaration order, so equal inputs always give
        // the same JSON and the same hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload))));
    }

    public static TeamRoomQueueEntrySnapshot? FindRetry(IEnumerable<TeamRoomQueueEntrySnapshot> queue, TeamRoomWalkInEnqueueRequest request, out bool conflict)
    {
        var existing = queue.FirstOrDefault(entry => entry.WalkInRequestId == request.ClientRequestId);
        // No matching entry means no conflict. A match with an equal fingerprint is a plain retry
        // that can reuse the existing entry.
        conflict = existing is not null && !string.Equals(existing.WalkInRequestFingerprint, Fingerprint(request), StringComparison.Ordinal);
        return existing;
    }

    internal static string Norm(string? value, int limit) => InputSecurity.NormalizePlainText(value, limit, true)!;
}
public sealed record TeamRoomWidgetCandidate(TeamRoomSnapshot Room, bool CanAssign, string Reason);
public sealed record TeamRoomWidgetAutoPair(TeamRoomQueueEntrySnapshot Entry, TeamRoomSnapshot Room);

/*
 * Realtime seat events carry a Type with an optional seat list, single seat, blocked member login
 * attempt or error.
 */
namespace ElbeDex;

public sealed record SeatRealtimeEnvelope(
    string Type,
    List<SeatLayoutSnapshot>? Seats = null,
    SeatLayoutSnapshot? Seat = null,
    MemberLoginBlockAttemptSnapshot? LoginBlockAttempt = null,
    string? Error = null);

/// <summary>
/// The attempt time is held as a string.
/// </summary>
public sealed record MemberLoginBlockAttemptSnapshot(
    string PcNumber,
    string SeatDisplayName,
    string MemberId,
    string MemberName,
    string AttemptedAtUtc,
    string Message);

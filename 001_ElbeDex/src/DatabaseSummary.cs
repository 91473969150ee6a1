/*
 * Immutable record bundling a database path, seat and member counts, several optional timestamps,
 * and a key string.
 */
namespace ElbeDex;

public sealed record DatabaseSummary(
    string DatabasePath,
    int SeatCount,
    int MemberCount,
    DateTime? LastSeatLayoutSavedAt,
    DateTime? LastMembersSavedAt,
    DateTime? LastEncryptionKeyChangedAt,
    DateTime? DatabaseFileUpdatedAtUtc,
    string CurrentEncryptionKey);

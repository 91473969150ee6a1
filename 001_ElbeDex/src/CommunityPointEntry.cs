/*
 * Immutable record of one point change, with its timestamp kept as text.
 */
namespace ElbeDex;

public sealed record CommunityPointEntry(
    string EntryId,
    int Delta,
    string Reason,
    string Note,
    string CreatedAtUtc);

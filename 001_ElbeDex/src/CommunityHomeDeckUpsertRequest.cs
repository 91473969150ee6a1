/*
 * Deck input shaped like the snapshot, except that Title and CategoryCode default to null, not
 * empty.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CommunityHomeDeckUpsertRequest(
    string DeckId,
    string BoardId,
    int Size = 8,
    bool IsActive = true,
    string? Title = null,
    IReadOnlyList<string>? BoardIds = null,
    string? CategoryCode = null);

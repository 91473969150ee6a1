/*
 * Widget upsert input that can nest deck requests; ReplaceDecks defaults to false and
 * ExpectedRevision to null.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CommunityHomeWidgetUpsertRequest(
    string WidgetId,
    string? Title = null,
    bool IsActive = true,
    IReadOnlyList<CommunityHomeDeckUpsertRequest>? Decks = null,
    bool ReplaceDecks = false,
    string? ExpectedRevision = null);

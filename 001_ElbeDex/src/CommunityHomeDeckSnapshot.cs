/*
 * Immutable deck state with defaults: Size 8, active, empty strings, and null BoardIds.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CommunityHomeDeckSnapshot(
    string DeckId,
    string BoardId,
    int Size = 8,
    bool IsActive = true,
    string Title = "",
    string WidgetId = "",
    IReadOnlyList<string>? BoardIds = null,
    string CategoryCode = "");

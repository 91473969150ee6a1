/*
 * Declares board category records and an update request whose list may be null.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CommunityBoardCategory(
    string Code,
    string Label,
    bool IsActive = true);

public sealed record CommunityBoardCategoriesUpdateRequest(
    IReadOnlyList<CommunityBoardCategory>? Categories = null);

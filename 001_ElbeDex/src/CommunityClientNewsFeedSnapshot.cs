/*
 * Positional record bundling a feed's on/off flag, board ids, item limits, generation timestamp
 * text and post items.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CommunityClientNewsFeedSnapshot(
    Boolean Enabled,
    IReadOnlyList<String> BoardIds,
    Int32 MaxItems,
    Int32 SidebarItems,
    String GeneratedAtUtc,
    IReadOnlyList<CommunityClientNewsPostItem> Items);

/*
 * Immutable records hold news feed settings, a request form of them with every field optional, and
 * one post's display data.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Defaults: enabled, no board list, 12 items, 4 sidebar items, pinned posts included.
/// </summary>
public sealed record CommunityClientNewsSettingsSnapshot(
    bool Enabled = true,
    IReadOnlyList<string>? BoardIds = null,
    int MaxItems = 12,
    int SidebarItems = 4,
    bool IncludePinnedPosts = true,
    string UpdatedAtUtc = "",
    string UpdatedBy = "");

public sealed record CommunityClientNewsSettingsRequest(
    bool? Enabled = null,
    IReadOnlyList<string>? BoardIds = null,
    int? MaxItems = null,
    int? SidebarItems = null,
    bool? IncludePinnedPosts = null);

/// <summary>
/// Only the first ten values are required; counts start at 0, flags false.
/// </summary>
public sealed record CommunityClientNewsPostItem(
    string PostId,
    string BoardId,
    string BoardName,
    string CategoryLabel,
    string Title,
    string Summary,
    string BodyText,
    string AuthorName,
    string PublishedDate,
    string CreatedAtUtc,
    string ThumbnailUrl = "",
    int ViewCount = 0,
    int LikeCount = 0,
    int CommentCount = 0,
    bool IsPinned = false,
    bool IsNotice = false);

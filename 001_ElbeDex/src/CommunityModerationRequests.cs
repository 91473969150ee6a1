/*
 * Immutable request records carry the inputs for scheduling a community post, moderating posts
 * singly or in bulk, deleting comments, updating banned words and sending a notice to listed
 * members; the moderation flags are nullable, so a request can leave any of them out.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// The publish time arrives as a string; omitted optional text fields default to empty strings and
/// omitted Tags to null.
/// </summary>
public sealed record CommunityScheduleCreateRequest(
    string BoardId,
    string Title,
    string BodyDeltaJson,
    string TagCode,
    string PublishAtUtc,
    string ThumbnailUrl = "",
    string CategoryCode = "",
    IReadOnlyList<string>? Tags = null,
    bool IsSecret = false);

public sealed record CommunityAdminPostModerateRequest(
    bool? IsPinned = null,
    bool? IsNotice = null,
    bool? IsDeleted = null,
    string? MoveToBoardId = null,
    string? Reason = null);

/// <summary>
/// Mirrors the single-post request's optional fields and adds the list of target post ids.
/// </summary>
public sealed record CommunityAdminPostBulkModerateRequest(
    IReadOnlyList<long> PostIds,
    bool? IsPinned = null,
    bool? IsNotice = null,
    bool? IsDeleted = null,
    string? MoveToBoardId = null,
    string? Reason = null);

public sealed record CommunityAdminCommentDeleteRequest(string Reason);

public sealed record CommunityAdminBannedWordUpdateRequest(string Note, string Action);

public sealed record CommunityAdminNoticeBlastRequest(
    string Title,
    string Body,
    string LinkUrl,
    IReadOnlyList<string> MemberIds);

/*
 * Request records carrying a board's identity, display order, access roles, tags, categories,
 * type, permissions and form fields for creating or updating a central board.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CentralBoardUpsertRequest(
    string BoardId,
    string Name,
    string Description = "",
    int SortOrder = 0,
    bool IsActive = true,
    string WriteRole = "member",
    bool? ReadRequiresLogin = null,
    bool? NoticeOnly = null,
    string ReadRole = "public",
    IReadOnlyList<CommunityBoardTag>? Tags = null,
    IReadOnlyList<CommunityBoardCategory>? Categories = null,
    string? BoardType = null,
    CommunityBoardPermissions? Permissions = null,
    IReadOnlyList<CommunityFormField>? FormFields = null,
    bool? AllowSecretPosts = null);

/*
 * Defines a post snapshot record and the admin-state codes for posts, with a normalizer for
 * incoming state strings and a mapper to display labels.
 */
namespace ElbeDex;

/// <summary>
/// Every parameter after UpdatedAtUtc has a default, so callers may omit them; Attachments and Tags
/// default to null, not empty lists.
/// </summary>
public sealed record CommunityPostSnapshot(string PostId, string BoardId, string AuthorMemberId, string AuthorName,
    string Title, string BodyDeltaJson, string Summary, bool IsNotice, bool IsPinned, int ViewCount, int LikeCount,
    int CommentCount, string CreatedAtUtc, string UpdatedAtUtc, int DislikeCount = 0,
    IReadOnlyList<CommunityAttachmentSnapshot>? Attachments = null, string TagCode = "", bool IsDeleted = false,
    string ThumbnailUrl = "", string ThumbnailSmallUrl = "", string CategoryCode = "",
    IReadOnlyList<string>? Tags = null, string AdminState = "", string AdminNote = "",
    string WorkflowState = "", string FormDataJson = "", string LastEditorMemberId = "",
    int RevisionCount = 0, bool IsSecret = false, string RecipeJson = "", string RecipeCardJson = "");

public static class CommunityPostAdminStates
{
    public const string None = "";
    public const string Private = "private";
    public const string Blocked = "blocked";
    public const string Deleted = "deleted";
    public const string AuthorDeleted = "removed";

    /// <summary>
    /// Trims and lowercases first, so " Blocked " becomes "blocked"; anything else, including
    /// "removed", becomes None, so AuthorDeleted never comes out of here.
    /// </summary>
    public static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Private => Private,
            Blocked => Blocked,
            Deleted => Deleted,
            _ => None
        };
    }

    /// <summary>
    /// Matches case-sensitively with no trimming; None and any unmatched string get the public
    /// label.
    /// </summary>
    public static string Label(string? state)
    {
        return state switch
        {
            Private => "비공개",
            Blocked => "차단",
            Deleted => "삭제",
            AuthorDeleted => "작성자 삭제",
            _ => "공개"
        };
    }
}

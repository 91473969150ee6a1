/*
 * Defines the fixed board-type and board-action vocabularies with their Korean display labels,
 * plus the records that describe a board's settings and per-member permission grants. Board type
 * strings go through normalization before they are classified or labelled, so blank, null or
 * unknown types behave as the basic type.
 */
namespace ElbeDex;

public static class CommunityBoardTypes
{
    public const string Basic = "basic";
    public const string Qna = "qna";
    public const string Wiki = "wiki";
    public const string Form = "form";
    public const string Recipe = "recipe";

    public static readonly IReadOnlyList<string> All = new[] { Basic, Qna, Wiki, Form, Recipe };

    public static string Normalize(string value)
    {
        // Null becomes empty, then trimming and lowercasing let " QNA " match "qna"; anything not
        // in All, including the empty string, falls back to Basic, so "forum" yields "basic".
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return All.Contains(normalized) ? normalized : Basic;
    }

    public static bool IsPrivate(string value)
    {
        var normalized = Normalize(value);
        // Only qna and form boards count as private; because unknown values normalize to basic,
        // they are never private.
        return normalized == Qna || normalized == Form;
    }

    /// <summary>
    /// Normalizing first means an unknown or null type gets the basic label.
    /// </summary>
    public static string Label(string value) => Normalize(value) switch
    {
        Qna => "질문답변",
        Wiki => "위키",
        Form => "폼",
        Recipe => "레시피",
        _ => "기본",
    };
}

public static class CommunityBoardActions
{
    public const string List = "list";
    public const string Read = "read";
    public const string Write = "write";
    public const string Comment = "comment";
    public const string Edit = "edit";
    public const string Delete = "delete";

    public static readonly IReadOnlyList<string> All = new[] { List, Read, Write, Comment, Edit, Delete };

    /// <summary>
    /// Unlike the type label, actions are not normalized, so an unrecognized or differently cased
    /// action is returned unchanged as its own label.
    /// </summary>
    public static string Label(string action) => action switch
    {
        List => "목록 조회",
        Read => "읽기",
        Write => "쓰기",
        Comment => "댓글",
        Edit => "수정",
        Delete => "삭제",
        _ => action,
    };
}

public sealed record CommunityBoardGrant(
    string MemberId,
    IReadOnlyList<string>? Actions = null);

public sealed record CommunityBoardPermissions(
    string? ListRole = null,
    string? CommentRole = null,
    string? EditRole = null,
    string? DeleteRole = null,
    IReadOnlyList<CommunityBoardGrant>? Grants = null);

/// <summary>
/// BoardType is stored as given; the record itself does not normalize it.
/// </summary>
public sealed record CentralBoardSnapshot(
    string BoardId,
    string Name,
    string Description = "",
    int SortOrder = 0,
    bool IsActive = true,
    string WriteRole = "member",
    bool ReadRequiresLogin = false,
    bool NoticeOnly = false,
    string CreatedAtUtc = "",
    string UpdatedAtUtc = "",
    string ReadRole = "public",
    IReadOnlyList<CommunityBoardTag>? Tags = null,
    IReadOnlyList<CommunityBoardCategory>? Categories = null,
    string BoardType = CommunityBoardTypes.Basic,
    CommunityBoardPermissions? Permissions = null,
    IReadOnlyList<CommunityFormField>? FormFields = null,
    bool AllowSecretPosts = false);

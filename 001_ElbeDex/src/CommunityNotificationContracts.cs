/*
 * Defines notification records and kinds: a page pairs snapshot items with an unread count, and
 * the kinds class lists four kind strings with Korean user-facing labels.
 */
namespace ElbeDex;

public sealed record CommunityNotificationSnapshot(
    string NotificationId,
    string Kind,
    string Title,
    string Body,
    string LinkUrl,
    bool IsRead,
    string CreatedAtUtc);

public sealed record CommunityNotificationPage(IReadOnlyList<CommunityNotificationSnapshot> Items, int UnreadCount);

public sealed record CommunityNotificationReadRequest(string NotificationId);

public static class CommunityNotificationKinds
{
    public const string Comment = "comment";
    public const string Attendance = "attendance";
    public const string Notice = "notice";
    public const string Board = "board";

    public static readonly IReadOnlyList<string> All = [Comment, Attendance, Notice, Board];

    /// <summary>
    /// Matching ignores case, so "Comment" passes, and null returns false before Contains runs.
    /// </summary>
    public static bool IsKnown(string kind) => kind is not null && All.Contains(kind, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike IsKnown, these arms are case-sensitive, so "Comment" falls to the default arm and
    /// returns unchanged as "Comment".
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        Comment => "내 글에 댓글이 달렸을 때",
        Attendance => "출석체크 보상을 받았을 때",
        Notice => "공지와 신고 처리 결과",
        Board => "구독한 게시판에 새 글이 올라왔을 때",
        _ => kind,
    };
}

/// <summary>
/// 알림 종류별 스위치 한 번에 저장. kind 키는 CommunityNotificationKinds 와 동일.
/// </summary>
public sealed record CommunityNotificationSettingsRequest(IReadOnlyDictionary<string, bool> Settings);

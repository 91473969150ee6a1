/*
 * Holds the data records for community reports and admin business reviews, plus the fixed code
 * sets for report reasons and statuses. Reason and status inputs are trimmed and lowercased before
 * matching, so " Spam " passes validation and gets the spam label. Null or unknown reasons get the
 * "other" label, and null or unknown statuses read as pending.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public sealed record CommunityAdminBusinessReviewRequest(
    string MemberId,
    bool Approve,
    string Note,
    string? Action = null,
    string? Revision = null);

/// <summary>커뮤니티 신고 사유 코드.</summary>
public static class CommunityReportReasons
{
    public const string Spam = "spam";
    public const string Abuse = "abuse";
    public const string Adult = "adult";
    public const string Privacy = "privacy";
    public const string Fraud = "fraud";
    public const string Translation = "translation";
    public const string Other = "other";
    /// <summary>
    /// These seven codes are the only reasons IsValid accepts, so a new reason must be added here
    /// and also in Label.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Spam, Abuse, Adult, Privacy, Fraud, Translation, Other];

    /// <summary>
    /// Null becomes an empty string, which is not in All, so IsValid returns false for it.
    /// </summary>
    public static bool IsValid(string? reason) => All.Contains((reason ?? string.Empty).Trim().ToLowerInvariant());

    /// <summary>
    /// Other has no case of its own and falls to the default label, along with null and any
    /// unlisted value.
    /// </summary>
    public static string Label(string? reason) => (reason ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Spam => "광고·도배",
        Abuse => "욕설·비방",
        Adult => "음란물",
        Privacy => "개인정보 노출",
        Fraud => "사기·허위",
        Translation => "번역 문제",
        _ => "기타"
    };
}

/// <summary>커뮤니티 신고 처리 상태.</summary>
public static class CommunityReportStatuses
{
    public const string Pending = "pending";
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";

    /// <summary>
    /// Pending also falls to the default label, so an unknown status shows the same text as a
    /// waiting report.
    /// </summary>
    public static string Label(string? status) => (status ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Accepted => "조치함",
        Rejected => "반려",
        _ => "처리 대기"
    };
}

public sealed record CommunityReportCreateData(
    string TargetKind,
    long TargetId,
    string? BoardId,
    string? ReporterMemberId,
    string ReporterName,
    string Reason,
    string Detail,
    string EvidenceTitle,
    string EvidenceBody,
    string? EvidenceAuthorId,
    string EvidenceAuthorName);

public sealed record CommunityReportSnapshot(
    string ReportId,
    string TargetKind,
    string TargetId,
    string? BoardId,
    string ReporterMemberId,
    string ReporterName,
    string Reason,
    string Detail,
    string EvidenceTitle,
    string EvidenceBody,
    string EvidenceAuthorId,
    string EvidenceAuthorName,
    string Status,
    string HandledByName,
    string HandlerNote,
    string HandledAtUtc,
    string CreatedAtUtc);

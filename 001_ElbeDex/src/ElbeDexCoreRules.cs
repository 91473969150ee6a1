using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>
/// Central member account create request used by the hub/backend boundary.
/// </summary>
/// <param name="LoginId">Login ID shared with store-local accounts.</param>
/// <param name="DisplayName">Member display name.</param>
/// <param name="Password">Initial plain password for provisioning.</param>
/// <param name="IsActive">Whether the account can log in.</param>
/// <param name="StoreIds">Store IDs.</param>
/// <param name="AllowedStoreIds">Store IDs the member may use as current scope.</param>
/// <param name="Grade">Membership grade.</param>
/// <param name="CanManageSite">Backend site modification authority.</param>
public sealed record CentralMemberAccountCreateRequest(
    string LoginId,
    string DisplayName,
    string Password,
    bool IsActive,
    IReadOnlyList<string> StoreIds,
    IReadOnlyList<string>? AllowedStoreIds = null,
    string Grade = CentralMemberGrades.Member,
    bool CanManageSite = false);

/// <summary>
/// Central member account update request used by the hub/backend boundary.
/// </summary>
/// <param name="LoginId">Login ID shared with store-local accounts.</param>
/// <param name="DisplayName">Member display name.</param>
/// <param name="Password">Password override.</param>
/// <param name="IsActive">Whether the account can log in.</param>
/// <param name="StoreIds">Store IDs.</param>
/// <param name="AllowedStoreIds">Store IDs the member may use as current scope.</param>
/// <param name="Grade">Membership grade.</param>
/// <param name="CanManageSite">Backend site modification authority, separate from membership grade.</param>
/// <param name="PhoneNumber">Member phone number.</param>
public sealed record CentralMemberAccountUpdateRequest(
    string LoginId,
    string DisplayName,
    string Password,
    bool IsActive,
    IReadOnlyList<string> StoreIds,
    IReadOnlyList<string>? AllowedStoreIds = null,
    string Grade = CentralMemberGrades.Member,
    bool CanManageSite = false,
    string? PhoneNumber = null);

public static class CentralMemberGrades
{
    public const string Member = "member";
    public const string Verified = "verified";
    public const string Senior = "senior";
    public const string Partner = "partner";
    public const string Staff = "staff";
    public const string Admin = "admin";

    /// <summary>
    /// Order here is not a rank; Senior is listed before Verified. Membership checks use Contains
    /// only.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Member,
        Senior,
        Verified,
        Partner,
        Staff,
        Admin
    ];

    /// <summary>
    /// Unknown, blank or null grades fall back to member, so every grade check downstream sees one
    /// of the six constants.
    /// </summary>
    public static string Normalize(string? grade)
    {
        var normalized = (grade ?? string.Empty).Trim().ToLowerInvariant();
        return All.Contains(normalized) ? normalized : Member;
    }

    public static string Label(string? grade) => Normalize(grade) switch
    {
        Senior => "우수회원",
        Verified => "인증회원",
        Partner => "파트너",
        Staff => "운영진",
        Admin => "관리자",
        _ => "일반회원"
    };

    public static bool IsAdmin(string? grade) => string.Equals(Normalize(grade), Admin, StringComparison.Ordinal);

    public static bool IsBusinessApproved(string? grade) =>
        string.Equals(Normalize(grade), Verified, StringComparison.Ordinal);
}

public static class CentralMemberBusinessReview
{
    public const string None = "none";
    public const string Submitted = "submitted";
    public const string Reviewing = "reviewing";
    public const string Approved = "approved";
    public const string Rejected = "rejected";

    /// <summary>
    /// Only the three reviewer-set states are kept; none and submitted are never stored and come
    /// back empty, since Resolve derives them.
    /// </summary>
    public static string NormalizeStored(string? status)
    {
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is Reviewing or Approved or Rejected ? normalized : string.Empty;
    }

    /// <summary>
    /// Grades that keep a stored business approval; member and senior do not.
    /// </summary>
    public static bool GradeKeepsApproval(string? grade)
    {
        var normalized = CentralMemberGrades.Normalize(grade);
        return normalized is CentralMemberGrades.Verified or CentralMemberGrades.Partner or
            CentralMemberGrades.Staff or CentralMemberGrades.Admin;
    }

    /// <summary>
    /// Grade wins over the stored document: a verified grade reports approved even with no
    /// document, and no document otherwise means none.
    /// </summary>
    public static string Resolve(string? grade, CentralMemberBusinessDocumentSnapshot? document)
    {
        if (CentralMemberGrades.IsBusinessApproved(grade))
            return Approved;
        if (document is null)
            return None;
        // A stored approval only stands while the grade still carries it; after a downgrade to
        // member or senior the same document reads as submitted again. Empty or unknown stored
        // values also read as submitted.
        return NormalizeStored(document.ReviewStatus) switch
        {
            Approved => GradeKeepsApproval(grade) ? Approved : Submitted,
            Reviewing => Reviewing,
            Rejected => Rejected,
            _ => Submitted
        };
    }

    /// <summary>
    /// Reviewing and approved documents cannot be edited. Takes a resolved status, not a raw stored
    /// one.
    /// </summary>
    public static bool IsLocked(string? status) => status is Reviewing or Approved;

    /// <summary>
    /// True when either the grade or the resolved review status says approved.
    /// </summary>
    public static bool IsApproved(CentralMemberAccountViewSnapshot member) =>
        CentralMemberGrades.IsBusinessApproved(member.Grade) ||
        string.Equals(member.BusinessReviewStatus, Approved, StringComparison.Ordinal);

    /// <summary>
    /// Fingerprint of the submitted document fields: the three values joined by newlines, SHA-256
    /// hashed, first 8 bytes as 16 lowercase hex chars. Null fields join as empty, so changing any
    /// field changes the revision.
    /// </summary>
    public static string Revision(
        string? businessRegistrationNumber,
        string? businessName,
        string? documentUploadedAtUtc)
    {
        var input = $"{businessRegistrationNumber}\n{businessName}\n{documentUploadedAtUtc}";
        var bytes = Encoding.UTF8.GetBytes(input);
        return Convert.ToHexString(SHA256.HashData(bytes), 0, 8).ToLowerInvariant();
    }

    public static bool IsPending(string? status) => status is Submitted or Reviewing;

    /// <summary>
    /// Unknown or null status, including none, shows as not submitted.
    /// </summary>
    public static string Label(string? status) => status switch
    {
        Submitted => "검토 대기",
        Reviewing => "검토 중",
        Approved => "승인",
        Rejected => "반려",
        _ => "미제출"
    };
}

public static class CentralMemberAuthority
{
    /// <summary>
    /// Site authority is either delegated explicitly or implied by the admin grade; other grades
    /// need delegation.
    /// </summary>
    public static bool CanManageSite(string? grade, bool siteManagerDelegated)
    {
        return siteManagerDelegated || CentralMemberGrades.IsAdmin(grade);
    }
}

public sealed record CentralStoreLocalConnectionSnapshot(
    string StoreId,
    int ApiPort,
    string ApiToken,
    string CertificateThumbprint,
    IReadOnlyList<string> Endpoints,
    string UpdatedAtUtc,
    bool PublicApiEnabled = false,
    string PublicApiKey = "");

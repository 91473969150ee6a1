/*
 * Defines immutable records carrying the requests and results of email and identity verification,
 * plus string constants naming verification purposes. The start request's Purpose takes one of
 * those constants and defaults to store member signup.
 */
namespace ElbeDex;

public sealed record CentralEmailVerificationStartResult(
    bool Success,
    string Message,
    string VerificationId,
    string VerificationToken,
    string ExpiresAtUtc,
    string MaskedEmail);

public sealed record CentralEmailVerificationConfirmResult(
    bool Success,
    string Message,
    bool Verified,
    int RemainingAttempts);

public static class CentralIdentityVerificationPurposes
{
    public const string StoreMemberSignup = "member-signup";
    public const string PublicMemberSignup = "public-member-signup";
    public const string PublicMemberRecovery = "public-member-recovery";
    public const string OwnerLoginUnblock = "owner-login-unblock";

    /// <summary>
    /// Compares ignoring case and returns true for three of the four purposes, so
    /// "Owner-Login-Unblock" gives true, while store member signup and null give false.
    /// </summary>
    public static bool IsPublicMemberPurpose(string? purpose) =>
        string.Equals(purpose, PublicMemberSignup, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(purpose, PublicMemberRecovery, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(purpose, OwnerLoginUnblock, StringComparison.OrdinalIgnoreCase);
}

public sealed record CentralIdentityVerificationStartRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string Purpose = CentralIdentityVerificationPurposes.StoreMemberSignup);

/// <summary>
/// Store and LedgerEntry may be null.
/// </summary>
public sealed record CentralIdentityVerificationStartResult(
    bool Success,
    string Message,
    string VerificationId,
    string VerificationUrl,
    decimal ChargedCredits,
    CentralStoreSnapshot? Store,
    CentralCreditLedgerEntrySnapshot? LedgerEntry);

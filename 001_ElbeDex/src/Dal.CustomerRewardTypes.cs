/*
 * Immutable request and response records for querying, claiming and exchanging customer rewards,
 * plus an exception for a disabled exchange. Every request carries a verified member id and
 * credential revision, and the claim and exchange requests also carry an idempotency key. Records
 * compare by value.
 */
namespace ElbeDex;

public sealed record CustomerRewardRequest(
    string VerifiedMemberId,
    string CredentialRevision,
    string? Month = null,
    string? Kind = null,
    string? Cursor = null,
    string? State = null);

public sealed record CustomerRewardClaimRequest(
    string VerifiedMemberId,
    string CredentialRevision,
    string ClaimKey,
    string IdempotencyKey);

public sealed record CustomerRewardExchangeRequest(
    string VerifiedMemberId,
    string CredentialRevision,
    int Units,
    string IdempotencyKey);

public sealed record CustomerRewardClaimOutcome(
    string Result,
    string? RewardText);

public sealed record CustomerRewardClaimResponse(
    string ObservedAtUtc,
    string Result,
    string? RewardText,
    CustomerRewardSummary Summary);

public sealed record CustomerRewardExchangeResponse(
    string ObservedAtUtc,
    int MileageAfter,
    long RemainingSecondsAfter,
    int DailyRemainingMinutes);

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch this one.
/// </summary>
public sealed class CustomerRewardExchangeDisabledException : InvalidOperationException
{
    public CustomerRewardExchangeDisabledException()
    {
    }
}

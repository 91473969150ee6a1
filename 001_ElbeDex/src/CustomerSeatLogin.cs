/*
 * Immutable records carry seat login data: a login view, a QR challenge wrapping that view, a
 * member credential check with its result, and a balance request naming the verified member and
 * credential revision, with its result.
 */
using System;

namespace ElbeDex;

public sealed record CustomerSeatLoginView(
    String StoreId,
    String StoreName,
    Int32 SeatNumber,
    String ExpiresAtUtc,
    String Status,
    String Message);

public sealed record CustomerSeatLoginChallenge(
    String QrPayload,
    CustomerSeatLoginView Login,
    String Challenge);

public sealed record CustomerStoreMemberVerificationRequest(
    String MemberId,
    String Password);

public sealed record CustomerStoreMemberVerification(
    String VerifiedMemberId,
    String MemberDisplayName,
    String CredentialRevision,
    String RewardMemberRef = "");

public sealed record CustomerStoreBalanceRequest(
    String VerifiedMemberId,
    String CredentialRevision);

/// <summary>
/// RemainingSeconds is nullable, so a balance result can carry no remaining time at all.
/// </summary>
public sealed record CustomerStoreBalanceResult(
    Int64? RemainingSeconds,
    Boolean InUse,
    String ObservedAtUtc,
    String Message);

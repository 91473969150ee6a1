/*
 * Defines immutable records for a central member's login outcome, a password reset request and its
 * outcome, and the per-store connection details that a login result carries in its Stores list.
 */
using System.Collections.Generic;
using System.Net.Http.Json;

namespace ElbeDex;

public sealed record CentralMemberLoginResult(
    bool Success,
    string Message,
    string MemberId,
    string LoginId,
    string DisplayName,
    IReadOnlyList<CentralMemberStoreConnectionSnapshot> Stores);

public sealed record CentralMemberPasswordResetRequest(
    string VerificationId,
    string VerificationToken,
    string LoginId,
    string Password,
    string PasswordConfirm);

public sealed record CentralMemberPasswordResetResult(
    bool Success,
    string Message,
    string MemberId,
    string LoginId,
    string DisplayName,
    bool IsActive);

/// <summary>
/// DbServerRelinkPending is the only member with a default, so constructions that omit it get
/// false.
/// </summary>
public sealed record CentralMemberStoreConnectionSnapshot(
    string StoreId,
    string StoreName,
    string ComputerName,
    bool IsAllowed,
    string CounterServerEndpoint,
    int ApiPort,
    string ApiToken,
    string CertificateThumbprint,
    IReadOnlyList<string> Endpoints,
    string UpdatedAtUtc,
    bool DbServerRelinkPending = false);

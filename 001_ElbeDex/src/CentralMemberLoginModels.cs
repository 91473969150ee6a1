/*
 * Immutable records carry central member data: a login request with credentials and an optional
 * social-link flag, and a recovery lookup by verification id and token whose result lists
 * per-account snapshots.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CentralMemberLoginRequest(
    string LoginId,
    string Password,
    bool LinkSocial = false);

public sealed record CentralMemberRecoveryLookupRequest(
    string VerificationId,
    string VerificationToken);

public sealed record CentralMemberRecoveryAccountSnapshot(
    string LoginId,
    string MaskedLoginId,
    bool IsActive,
    string CreatedAtUtc);

public sealed record CentralMemberRecoveryLookupResult(
    bool Success,
    string Message,
    string DisplayName,
    IReadOnlyList<CentralMemberRecoveryAccountSnapshot> Accounts);

/*
 * Immutable records for member account recovery: a lookup result holding a recovery token and
 * account snapshots, plus a password reset request and its result.
 */
namespace ElbeDex;

public sealed record ClientMemberPasswordRecoveryResetRequest(
    string RecoveryToken,
    string MemberId,
    string NewPassword);

/// <summary>
/// MemberId defaults to empty when it is omitted.
/// </summary>
public sealed record ClientMemberPasswordRecoveryResetResult(
    bool Success,
    string Message,
    string MemberId = "");

public sealed record ClientMemberAccountRecoveryAccountSnapshot(
    string MemberId,
    string MemberName,
    string RegisteredDate,
    string ContactNumber);

public sealed record ClientMemberAccountRecoveryLookupResult(
    bool Success,
    string Message,
    string RecoveryToken,
    IReadOnlyList<ClientMemberAccountRecoveryAccountSnapshot> Accounts);

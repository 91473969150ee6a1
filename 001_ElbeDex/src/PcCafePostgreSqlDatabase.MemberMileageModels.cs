/*
 * Records pair a mileage transaction request with its result: member snapshot, log entry and
 * balance.
 */
namespace ElbeDex;

/// <summary>
/// Timestamps and IDs are strings defaulting to empty when omitted.
/// </summary>
public sealed record MemberMileageTransactionRequest(string MemberId, string TransactionKind, int Amount, string Source, string PcNumber, string Title, string Detail, string CreatedAtUtc = "", string ExpiresAtUtc = "", string TransactionId = "", string RefundOfLogId = "");

public sealed record MemberMileageTransactionResult(MemberProfileSnapshot Member, OperationLogSnapshot Log, int Balance);

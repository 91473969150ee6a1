/*
 * Immutable records for cancel-review queue entries and their list, the resolution input, abort
 * details including optional terminal results, and payment lookup results.
 */
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

/// <summary>
/// Approval fields, StartedAtUtc and ProviderId are nullable, so a review entry can exist without
/// them.
/// </summary>
public sealed record DranedorCancelReview(string RequestId, string IntentId, string SeatNumber, int Amount,
    string? ApprovalNumber, string? ApprovalDate, DateTime? StartedAtUtc, string? ProviderId, bool TeamRoom, int WaitSeconds);

public sealed record DranedorCancelReviewList(IReadOnlyList<DranedorCancelReview> Items);

/// <summary>
/// CancelApprovalNumber defaults to null when omitted.
/// </summary>
public sealed record DranedorCancelReviewResolve(string Outcome, string? CancelApprovalNumber = null);

/// <summary>
/// Only ReasonCode is required; ProviderId is nullable and every terminal field defaults to null
/// when omitted.
/// </summary>
public sealed record DranedorAbortRequest(string ReasonCode, string? ProviderId, int? TerminalReturnCode = null,
    string? TerminalMessage = null, string? TerminalResponseCode = null, long? TerminalAmount = null,
    string? TerminalTransactionId = null, string? TerminalApprovalNumber = null);

/// <summary>
/// Amount defaults to 0 when omitted.
/// </summary>
public sealed record DranedorPaymentLookup(bool IsDranedor, string? IntentId, string? Status, int Amount = 0);

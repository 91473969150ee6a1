/*
 * Defines the data shapes for bank-transfer refund requests, plus two helpers that coerce status
 * and reason-code strings into a fixed set of lowercase values. In each helper, the other methods
 * call Normalize first, so callers can pass raw, padded or mixed-case input. IsTransitionAllowed
 * sets the request lifecycle: requested goes to approved or rejected, approved goes to completed
 * or rejected, and rejected and completed are final.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record BankTransferRefundCandidateSnapshot(
    string OrderId,
    string OrderKind,
    string KindText,
    string SummaryText,
    string PaidAtText,
    int ConfirmedTransferAmount,
    int PreviouslyRefundedAmount,
    int RefundableAmount,
    string ActiveRequestId,
    string ActiveRequestStatus);

public sealed record BankTransferRefundRequestSubmission(
    string OrderId,
    int RequestedAmount,
    string ReasonCode,
    string ReasonDetail,
    string BankName,
    string AccountNumber,
    string AccountHolderName,
    string ContactNumber);

public sealed record BankTransferRefundRequestListSnapshot(
    IReadOnlyList<BankTransferRefundRequestSnapshot> Requests,
    int TotalCount);

/// <summary>
/// Every field except ExpectedStatus has a default, so a request can carry only the status it
/// expects to find.
/// </summary>
public sealed record BankTransferRefundRequestProcessRequest(
    string ExpectedStatus,
    int Amount = 0,
    string Memo = "",
    string PaymentReference = "",
    string ProcessedBy = "",
    string RefundMethod = "");

public static class BankTransferRefundRequestStatuses
{
    public const string Requested = "requested";
    public const string Approved = "approved";
    public const string Rejected = "rejected";
    public const string Completed = "completed";

    public static string Normalize(string? status)
    {
        // Trimming and lower-casing first turns " Approved " into "approved". Null, empty or
        // unknown input falls back to Requested.
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is Approved or Rejected or Completed
            ? normalized
            : Requested;
    }

    public static bool IsActive(string? status)
    {
        // Because unknown values normalize to Requested, an unrecognized status string counts as
        // active.
        return Normalize(status) is Requested or Approved;
    }

    public static bool IsTransitionAllowed(string? from, string? to)
    {
        var current = Normalize(from);
        var next = Normalize(to);
        // For example, "Approved" to "completed" is allowed, and "rejected" to anything is not. An
        // unknown target normalizes to Requested, which no branch accepts.
        return current switch
        {
            Requested => next is Approved or Rejected,
            Approved => next is Completed or Rejected,
            _ => false
        };
    }

    public static string ToDisplayText(string? status)
    {
        return Normalize(status) switch
        {
            Approved => "승인",
            Rejected => "거절",
            Completed => "환불완료",
            _ => "접수"
        };
    }
}

public static class BankTransferRefundReasonCodes
{
    public const string WrongPayment = "wrong-payment";
    public const string WrongAmount = "wrong-amount";
    public const string Duplicated = "duplicated";
    public const string NotUsing = "not-using";
    public const string Other = "other";

    public static string Normalize(string? reasonCode)
    {
        // Null, empty or unrecognized codes become Other rather than failing.
        var normalized = (reasonCode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is WrongPayment or WrongAmount or Duplicated or NotUsing or Other
            ? normalized
            : Other;
    }

    public static string ToDisplayText(string? reasonCode)
    {
        // The default arm covers Other, the fallback for every unrecognized code.
        return Normalize(reasonCode) switch
        {
            WrongPayment => "실수로 결제",
            WrongAmount => "금액 잘못 입금",
            Duplicated => "중복 결제",
            NotUsing => "이용하지 않게 됨",
            _ => "기타"
        };
    }
}

/*
 * Holds one payment transaction as a flat immutable record with its order, member, provider,
 * amount, card, response outcome and timestamps.
 */
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Timestamps are kept as strings. The last five parameters default to empty strings, so callers
/// may leave out raw summaries and source-device details.
/// </summary>
public sealed record VanPaymentTransactionSnapshot(
    string TransactionId,
    string LocalRequestId,
    string OrderId,
    string PcNumber,
    string MemberId,
    string MemberName,
    string ProviderId,
    string ProviderName,
    string Action,
    string PaymentMethod,
    int Amount,
    int InstallmentMonths,
    string OriginalTransactionId,
    string ApprovalNumber,
    string VanTraceNumber,
    string CardName,
    string CardMaskedNumber,
    string ResponseCode,
    string ResponseMessage,
    bool Success,
    string RequestedAtUtc,
    string CompletedAtUtc,
    string RawRequestSummary = "",
    string RawResponseSummary = "",
    string SourceDeviceKind = "",
    string SourceDeviceId = "",
    string SourceDeviceName = "");

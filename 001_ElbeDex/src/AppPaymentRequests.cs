/*
 * Three immutable records describe a payment cancel request, its acknowledgement by a target
 * device, and its completion result, with defaults filling any omitted fields.
 */
namespace ElbeDex;

/// <summary>
/// Status defaults to "pending" and the timestamp fields default to empty strings rather than null,
/// so an unset time reads as "".
/// </summary>
public sealed record AppPaymentCancelRequestSnapshot(
    string RequestId,
    string OrderId,
    int Amount,
    string PaymentMethod,
    string TargetDeviceKind = "app",
    string TargetDeviceId = "",
    string OriginalTransactionId = "",
    string ApprovalNumber = "",
    string ApprovalDate = "",
    string RequestedBy = "counter",
    string RequestedAtUtc = "",
    string Status = "pending",
    string ClaimedAtUtc = "",
    string CompletedAtUtc = "",
    string Message = "");

public sealed record AppPaymentCancelRequestAckSnapshot(
    string TargetDeviceKind = "app",
    string TargetDeviceId = "");

public sealed record AppPaymentCancelRequestCompleteSnapshot(
    string OrderId,
    bool Success,
    string Message = "",
    string RequestId = "");

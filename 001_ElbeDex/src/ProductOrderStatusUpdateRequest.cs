/*
 * Carries a requested order status with optional cancellation, prepayment and expected-status
 * fields.
 */
namespace ElbeDex;

public sealed record ProductOrderStatusUpdateRequest(
    string Status,
    string CancellationType = "",
    bool? IsPrepaid = null,
    ProductOrderRecordSnapshot? UpdatedOrder = null,
    string ExpectedStatus = "");

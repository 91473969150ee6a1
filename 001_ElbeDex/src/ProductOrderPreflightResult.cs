/*
 * Immutable record carrying one order, an AlreadyExists flag defaulting to false, and an optional
 * payment preview.
 */
namespace ElbeDex;

public sealed record ProductOrderPreflightResult(
    ProductOrderRecordSnapshot Order,
    bool AlreadyExists = false,
    ProductTimePaymentPreviewSnapshot? TimePaymentPreview = null);

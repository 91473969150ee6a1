/*
 * Groups a print job with its order, transaction and company snapshots and an optional receipt
 * title.
 */
namespace ElbeDex;

public sealed record WirelessReceiptPrintPayload(
    WirelessReceiptPrintJob Job,
    ProductOrderRecordSnapshot Order,
    VanPaymentTransactionSnapshot Transaction,
    CompanyInfoSettingsSnapshot Company,
    string ReceiptTitle = "");

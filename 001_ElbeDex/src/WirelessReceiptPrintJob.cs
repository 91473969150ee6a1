/*
 * Positional record with value equality that holds one print job's identifiers, copy counts,
 * amount, status and timestamps, all timestamps kept as strings.
 */
namespace ElbeDex;

/// <summary>
/// ClaimToken, SubmittedCopies and Message are optional trailing parameters, so callers may omit
/// them.
/// </summary>
public sealed record WirelessReceiptPrintJob(
    string JobId,
    string RequestId,
    string SourceDeviceId,
    string CounterId,
    string OrderId,
    int Copies,
    int Amount,
    string TransactionId,
    string Fingerprint,
    string Status,
    string CreatedAtUtc,
    string UpdatedAtUtc,
    string ClaimToken = "",
    int SubmittedCopies = 0,
    string Message = "");

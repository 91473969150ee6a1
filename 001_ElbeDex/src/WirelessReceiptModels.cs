/*
 * Immutable positional records with value equality that carry counter registration, counter
 * status, print request, worker request and print acknowledgement data; CounterId and WorkerSecret
 * recur together in three of them.
 */
namespace ElbeDex;

public sealed record WirelessReceiptCounterRegistration(
    string CounterId,
    string WorkerSecret,
    string DisplayName,
    string PrinterName,
    bool PrinterAvailable,
    string Message);

public sealed record WirelessReceiptCounter(
    string CounterId,
    string DisplayName,
    string PrinterName,
    bool Available,
    string Message,
    string LastSeenAtUtc);

/// <summary>
/// ExpectedTransactionId defaults to an empty string, so callers may leave out this last positional
/// argument.
/// </summary>
public sealed record WirelessReceiptPrintRequest(
    string RequestId,
    string SourceDeviceId,
    string CounterId,
    string OrderId,
    int Copies,
    int ExpectedAmount,
    string ExpectedTransactionId = "");

public sealed record WirelessReceiptWorkerRequest(
    string CounterId,
    string WorkerSecret);

public sealed record WirelessReceiptPrintAck(
    string CounterId,
    string WorkerSecret,
    string ClaimToken,
    string Status,
    int SubmittedCopies,
    string Message);

/*
 * Carries one wireless cash completion: device, operation, expected revision and received amount.
 */
namespace ElbeDex;

public sealed record WirelessCashCompleteRequest(
    string DeviceKind,
    string DeviceId,
    string OperationId,
    string ExpectedRevision,
    int ReceivedAmount,
    string RequestedAtUtc = "");

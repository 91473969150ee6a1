/*
 * Records a payment terminal's identity and the heartbeat a device sends. The identity in the
 * heartbeat is optional, and most identity fields default to empty strings.
 */
namespace ElbeDex;

public sealed record PaymentTerminalIdentity(
    string ProviderId,
    string CatId,
    string BusinessRegistrationNumber,
    string AppCatId = "",
    string Source = "",
    string RequestedCatId = "",
    string? ProductSerialNumber = null);

public sealed record PaymentTerminalRuntimeHeartbeatRequest(
    string DeviceId,
    string DeviceName,
    PaymentTerminalIdentity? PaymentIdentity = null);

/*
 * Immutable records describe a pairing PIN request and its result, sharing RequestId and PcNumber;
 * timestamps are strings and Provider defaults to Sunshine/Moonlight.
 */
namespace ElbeDex;

public sealed record RemoteControlPairingPinRequestSnapshot(
    string RequestId,
    string PcNumber,
    string Pin,
    string Host,
    string CreatedAtUtc,
    string Provider = RemoteControlProviders.SunshineMoonlight);

public sealed record RemoteControlPairingPinResultSnapshot(
    string RequestId,
    string PcNumber,
    bool Success,
    string Status,
    string Message,
    string CompletedAtUtc,
    string Provider = RemoteControlProviders.SunshineMoonlight);

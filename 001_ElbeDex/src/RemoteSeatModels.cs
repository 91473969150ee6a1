/*
 * Immutable records carry a guest remote-seat flow: a ticket-based connect request and its result,
 * then a PIN pairing request and result whose SessionId and PairingToken fields also appear in the
 * connect result.
 */
namespace ElbeDex;

public sealed record GuestRemoteConnectRequest(
    string Ticket);

/// <summary>
/// The last six fields default to empty strings, so a result needs only its first ten arguments.
/// </summary>
public sealed record GuestRemoteConnectResult(
    bool Success,
    string Status,
    string Message,
    string PcNumber,
    string Provider,
    string ConnectionHost,
    int ConnectionPort,
    string MoonlightAppName,
    string InputMode,
    string ExpiresAtUtc,
    string ConnectionUserName = "",
    string ConnectionPassword = "",
    string PreparedAtUtc = "",
    string SessionId = "",
    string PairingToken = "",
    string SeatCapabilityToken = "");

/// <summary>
/// An omitted Host is empty and an omitted InputMode is "default".
/// </summary>
public sealed record GuestRemotePairingPinRequest(
    string SessionId,
    string PairingToken,
    string PcNumber,
    string Pin,
    string Host = "",
    string InputMode = "default");

public sealed record GuestRemotePairingPinResult(
    bool Success,
    string Status,
    string Message,
    string PcNumber,
    string CompletedAtUtc,
    string ExpiresAtUtc);

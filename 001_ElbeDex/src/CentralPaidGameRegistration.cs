/*
 * Immutable records that carry a paid-game registration request from submission, through a stored
 * snapshot and a result, to a status update.
 */
namespace ElbeDex;

/// <summary>
/// RequestedBy and MachineName default to empty strings, so callers may omit them.
/// </summary>
public sealed record CentralPaidGameRegistrationSubmitRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string PcNumber,
    int ProcessId,
    string ProcessName,
    string CaptionName,
    string GameName,
    string RequestedBy = "",
    string MachineName = "");

/// <summary>
/// Timestamps are held as strings rather than date types, and RemoteAddress defaults to empty.
/// </summary>
public sealed record CentralPaidGameRegistrationRequestSnapshot(
    string RequestId,
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string PcNumber,
    int ProcessId,
    string ProcessName,
    string CaptionName,
    string GameName,
    string RequestedBy,
    string MachineName,
    string RequestedAtUtc,
    string LastRequestedAtUtc,
    int RequestCount,
    string Status,
    string Note,
    string RemoteAddress = "");

public sealed record CentralPaidGameRegistrationRequestResult(
    bool Success,
    string Message,
    CentralPaidGameRegistrationRequestSnapshot Request);

/// <summary>
/// Note defaults to empty, so a status can be changed without one.
/// </summary>
public sealed record CentralPaidGameRegistrationRequestStatusUpdateRequest(
    string Status,
    string Note = "");

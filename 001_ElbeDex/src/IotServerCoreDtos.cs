/*
 * Immutable record types carrying an IoT server core health report and the SmartThings OAuth and
 * device requests, each pairing a token or app snapshot with the authorization code, location or
 * device it targets.
 */
namespace ElbeDex;

/// <summary>
/// The last three parameters have defaults, so a positional construction that supplies only the
/// first seven yields a zero online count and both capability flags false.
/// </summary>
public sealed record IotServerCoreHealthSnapshot(
    string Service,
    string Status,
    int Port,
    string Owner,
    bool RfConnected,
    bool RfReady,
    string CheckedAtUtc,
    int RfWirelessOnlineCount = 0,
    bool SupportsRfCaptureBoardSelection = false,
    bool SupportsRfMinimumPulseCount = false);

public sealed record IotServerCoreSmartThingsAuthorizationCodeRequest(
    SmartThingsOAuthAppSnapshot App,
    string Code);

public sealed record IotServerCoreSmartThingsRefreshTokenRequest(
    SmartThingsOAuthAppSnapshot App,
    SmartThingsOAuthTokenSnapshot Token);

public sealed record IotServerCoreSmartThingsTokenRequest(SmartThingsOAuthTokenSnapshot Token);

public sealed record IotServerCoreSmartThingsDeviceListRequest(
    SmartThingsOAuthTokenSnapshot Token,
    string LocationId);

public sealed record IotServerCoreSmartThingsDeviceStatusRequest(
    SmartThingsOAuthTokenSnapshot Token,
    string DeviceId);

/*
 * Declares the remote support interfaces: a VNC upstream connection, a device host for consent and
 * session display, and a VNC server factory whose sessions expose a port. HVAC apply code strings
 * follow. Connections and sessions are IAsyncDisposable and are ended with DisposeAsync.
 */
namespace ElbeDex;

internal interface IVncUpstreamConnection : IAsyncDisposable {
    Stream Stream { get; }
    bool ClosedNormally { get; }
}

public enum RemoteSupportConsentDecision {
    /// <summary>
    /// Approved is 0, so a default RemoteSupportConsentDecision reads as Approved.
    /// </summary>
    Approved = 0,
    Denied = 1,
    TimedOut = 2,
    Unavailable = 3
}

public interface IRemoteSupportDeviceHost {
    Task<RemoteSupportConsentDecision> RequestConsentAsync(
        RemoteSupportConsentPrompt prompt,
        CancellationToken cancellationToken
    );
    /// <summary>
    /// Receives a disconnect delegate along with the notice, and HideSession later takes a request
    /// id as a string.
    /// </summary>
    Task<bool> ShowSessionAsync(
        RemoteSupportSessionNotice notice,
        Action disconnect,
        CancellationToken cancellationToken
    );
    void HideSession(string requestId);
    bool IsBusy { get; }
}

public interface IRemoteSupportVncServerFactory {
    bool IsAvailable { get; }
    Task<IRemoteSupportVncSession> StartAsync(
        string password,
        CancellationToken cancellationToken
    );
}

public interface IRemoteSupportVncSession : IAsyncDisposable {
    int Port { get; }
}

/// <summary>
/// Codes other than ok carry a climate. or skipped. prefix.
/// </summary>
public static class HvacApplyCodes {
    public const string ClimateConflict = "climate.conflict";
    public const string ClimateServerUpdateRequired = "climate.server-update-required";
    public const string ClimateHttp = "climate.http";
    public const string ClimateConnection = "climate.connection";
    public const string ClimateAccessDenied = "climate.access-denied";
    public const string ClimateUnconfirmed = "climate.unconfirmed";
    public const string ClimateUnknown = "climate.unknown";
    public const string ClimateWeatherRegister = "climate.weather-register";
    public const string Ok = "ok";
    public const string SkippedNotSupported = "skipped.not-supported";
}

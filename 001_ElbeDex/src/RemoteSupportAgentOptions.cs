/*
 * Init-only options and records for a remote support agent. The required members must be set when
 * the object is created: identity strings, an async connection resolver, a device host and a VNC
 * server factory. The optional members are nullable delegates or timings, or they carry defaults.
 * The records hold a consent prompt, a session notice and a store connection.
 */
namespace ElbeDex;

public sealed class RemoteSupportAgentOptions
{
    public required string AppId { get; init; }

    public required string MachineName { get; init; }

    public required string Version { get; init; }

    /// <summary>
    /// Resolved asynchronously and cancellable, so the store credentials can be fetched on demand
    /// instead of fixed at construction.
    /// </summary>
    public required Func<CancellationToken, Task<RemoteSupportConnection>> ResolveConnection { get; init; }

    public required IRemoteSupportDeviceHost Host { get; init; }

    public required IRemoteSupportVncServerFactory VncServer { get; init; }

    /// <summary>
    /// Receives a batch of store log entries and returns a list of strings asynchronously.
    /// </summary>
    public Func<IReadOnlyList<RemoteSupportStoreLogEntry>, CancellationToken, Task<IReadOnlyList<string>>>? StoreLogSink { get; init; }

    public Func<string, string, string, bool>? EnrollmentVerifier { get; init; }

    /// <summary>
    /// Defaults to 5 seconds when not set.
    /// </summary>
    public TimeSpan IndicatorTimeout { get; init; } = TimeSpan.FromSeconds(5);

    public Uri? CentralEndpoint { get; init; }

    public string? KeyDirectory { get; init; }

    public Func<int, TimeSpan>? RetryDelayOverride { get; init; }

    /// <summary>
    /// Defaults to 20 seconds when not set.
    /// </summary>
    public TimeSpan InitialDelayMax { get; init; } = TimeSpan.FromSeconds(20);

    public TimeSpan? HeartbeatInterval { get; init; }

    public TimeSpan? IdleTimeout { get; init; }

    public Action<string>? Log { get; init; }
}

/// <summary>
/// TargetLabel and ProxyTargetMachine default to empty strings, so callers can leave them out.
/// </summary>
public sealed record RemoteSupportConsentPrompt(
    string RequestId,
    string Requester,
    DateTime ReceivedAtLocal,
    DateTime DeadlineUtc,
    string TargetLabel = "",
    string ProxyTargetMachine = "");

public sealed record RemoteSupportSessionNotice(
    string RequestId,
    string Requester,
    bool Emergency,
    string Reason);

/// <summary>
/// EnrollToken defaults to an empty string, so a connection can be built from the store id and
/// token alone.
/// </summary>
public sealed record RemoteSupportConnection(
    string StoreId,
    string StoreToken,
    string EnrollToken = "");

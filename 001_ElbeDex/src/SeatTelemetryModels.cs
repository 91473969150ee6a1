/*
 * Heartbeat records: the client request needs only PcNumber, and every other field defaults to an
 * empty string or a null list. The snapshot adds the remote IP address and the time of the last
 * heartbeat.
 */
namespace ElbeDex;

public sealed record ClientSeatHeartbeatRequest(
    string PcNumber,
    string MachineName = "",
    string UserName = "",
    string SystemStartedAtUtc = "",
    IReadOnlyList<string>? LocalIpAddresses = null,
    IReadOnlyList<string>? MacAddresses = null,
    IReadOnlyList<ClientAudioRenderDeviceSnapshot>? AudioRenderDevices = null,
    IReadOnlyList<GamePerformanceCounter>? GamePerformance = null);

public sealed record ClientSeatHeartbeatSnapshot(
    string PcNumber,
    string RemoteIpAddress,
    string MachineName,
    string UserName,
    string LastHeartbeatAtUtc,
    string SystemStartedAtUtc = "");

/*
 * Outcome of starting a tunnel: session id, host, port and message.
 */
namespace ElbeDex;

public sealed record VncRemoteControlTunnelStartResult(
    bool Success,
    string SessionId,
    string Host,
    int Port,
    string Message);

/*
 * Holds the outcome of opening a VNC remote-control session: status, endpoint, passwords and text
 * timestamps.
 */
namespace ElbeDex;

/// <summary>
/// The final two parameters are optional; tunneling defaults off.
/// </summary>
public sealed record VncRemoteControlOpenResult(
    bool Success,
    bool Ready,
    string PcNumber,
    string Mode,
    string Provider,
    string Status,
    string Message,
    string RequestId,
    string Host,
    int Port,
    string Password,
    string ControlPassword,
    string ViewOnlyPassword,
    string IpAccessControl,
    string RequestedAtUtc,
    string CompletedAtUtc,
    string WebUrl,
    bool UseServerTunnel = false,
    string TunnelPath = "");

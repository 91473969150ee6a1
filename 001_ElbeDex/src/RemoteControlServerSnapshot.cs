namespace ElbeDex;

/// <summary>
/// Observable state of the bundled remote-control server on the center desk.
/// </summary>
public sealed record RemoteControlServerSnapshot(
    bool Enabled,
    bool BinariesAvailable,
    bool ServerProcessRunning,
    bool RelayForced,
    string Host,
    string? RelayHost,
    string? PublicKey,
    string BinaryDirectory,
    string DataDirectory,
    string Status,
    string? Error,
    string? StartedAtUtc);

/*
 * Supplies the default remote-control VNC port and the rules for accepting one. NormalizePort
 * quietly replaces a missing, out-of-range or reserved port with 12088, while TryValidatePort
 * rejects the same ports and returns a user-facing message explaining why.
 */
namespace ElbeDex;

public static class RemoteControlVncSettingsDefaults
{
    public const int DefaultPort = 12088;
    public const int MinPort = 1024;
    public const int MaxPort = 65535;

    /// <summary>
    /// Includes the local DB server's port, so neither method can ever hand the remote-control
    /// listener that port.
    /// </summary>
    public static IReadOnlyList<int> ReservedPorts { get; } = [LocalServerDefaults.Port, 3389, 5900, 5800];

    public static RemoteControlVncSettingsSnapshot CreateDefaultSettings()
    {
        return new RemoteControlVncSettingsSnapshot(DefaultPort);
    }

    public static RemoteControlVncSettingsSnapshot Normalize(RemoteControlVncSettingsSnapshot? settings)
    {
        return new RemoteControlVncSettingsSnapshot(NormalizePort(settings?.Port));
    }

    public static int NormalizePort(int? port)
    {
        if (!port.HasValue || port.Value < MinPort || port.Value > MaxPort)
        {
            return DefaultPort;
        }

        // For example, NormalizePort(5900) and NormalizePort(null) both return 12088, while
        // NormalizePort(15000) returns 15000.
        return ReservedPorts.Contains(port.Value) ? DefaultPort : port.Value;
    }

    public static bool TryValidatePort(int port, out string errorMessage)
    {
        if (port < MinPort || port > MaxPort)
        {
            errorMessage = $"원격제어 포트는 {MinPort}~{MaxPort} 사이로 입력해 주세요.";
            return false;
        }

        // Runs before the reserved-list check because the DB server port is also in ReservedPorts,
        // so this order gives it its own message.
        if (port == LocalServerDefaults.Port)
        {
            errorMessage = $"{LocalServerDefaults.Port} 포트는 DB서버가 쓰고 있어 원격제어에 쓸 수 없습니다.";
            return false;
        }

        if (ReservedPorts.Contains(port))
        {
            errorMessage = $"{port} 포트는 원격 접속 프로그램이 이미 쓰는 포트라 충돌합니다.";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }
}

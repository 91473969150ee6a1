/*
 * Two immutable records hold CCTV integration data: an overall status with device counts by state
 * and timestamps kept as strings, and one capture request.
 */
namespace ElbeDex;

public sealed record CctvIntegrationStatusSnapshot(
    bool IsRunning,
    int ConfiguredDeviceCount,
    int ConnectedDeviceCount,
    int ConnectingDeviceCount,
    int ErrorDeviceCount,
    int ActiveCaptureCount,
    string Summary,
    string Detail,
    string LastHeartbeatAtUtc,
    string LastEventAtUtc,
    string Version = "")
{
    /// <summary>
    /// One shared instance: not running, every count zero, timestamps empty and Version left at its
    /// empty default.
    /// </summary>
    public static CctvIntegrationStatusSnapshot Offline { get; } = new(
        IsRunning: false,
        ConfiguredDeviceCount: 0,
        ConnectedDeviceCount: 0,
        ConnectingDeviceCount: 0,
        ErrorDeviceCount: 0,
        ActiveCaptureCount: 0,
        Summary: "연동 프로그램 오프라인",
        Detail: "PcCafe CCTV 연동 프로그램의 실행 상태를 확인해 주세요.",
        LastHeartbeatAtUtc: string.Empty,
        LastEventAtUtc: string.Empty);
}

/// <summary>
/// A request built from only the first six values starts as "pending" with an empty error message.
/// </summary>
public sealed record CctvCaptureRequestSnapshot(
    string RequestId,
    string DeviceId,
    int CameraNumber,
    string TriggerKind,
    int DurationSeconds,
    string RequestedAtUtc,
    string Status = "pending",
    string ErrorMessage = "");

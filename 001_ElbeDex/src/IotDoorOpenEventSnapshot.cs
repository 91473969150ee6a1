/*
 * Immutable records carry door-open events per device, and a response wraps an optional list of
 * them.
 */
namespace ElbeDex;

public sealed record IotDoorOpenEventSnapshot(
    string DeviceId,
    string DeviceName,
    string OpenedAtUtc,
    string ClosedAtUtc,
    double DurationSeconds,
    bool IsOngoing);

public sealed record IotDoorOpenEventListResponse(
    List<IotDoorOpenEventSnapshot>? Events = null);

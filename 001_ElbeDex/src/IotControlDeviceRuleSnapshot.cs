/*
 * Immutable device rule that is disabled by default and powers on only when released, not when
 * controlled.
 */
namespace ElbeDex;

public sealed record IotControlDeviceRuleSnapshot(
    string DeviceId,
    string DeviceName = "",
    string DeviceKind = "unknown",
    bool IsEnabled = false,
    bool PowerOnWhenControlled = false,
    bool PowerOnWhenReleased = true);

/*
 * Immutable record capturing one device's power, selection, seat mapping, usage score and last
 * command outcome.
 */
namespace ElbeDex;

/// <summary>
/// Omitted last-command fields default to empty strings, and BelievedPowerOn defaults to null.
/// </summary>
public sealed record IotClimateAutomationDeviceStatusSnapshot(
    string DeviceId,
    string DisplayName,
    string Role,
    bool DesiredPowerOn,
    bool IsSelected,
    int ActiveMappedSeatCount,
    double UsageScore,
    string LastCommandAtUtc = "",
    string LastCommandResult = "",
    bool? BelievedPowerOn = null);

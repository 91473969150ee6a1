/*
 * Immutable records that hold a remote profile's buttons, its last known ceiling fan state and its
 * optional temperature automation. Timestamps are kept as strings.
 */
namespace ElbeDex;

public sealed record RfRemoteProfileSnapshot(
    string ProfileId,
    string Name,
    string Mode,
    List<RfRemoteButtonSnapshot> Buttons,
    string CreatedAtUtc,
    string UpdatedAtUtc,
    string BoardId = "usb-local",
    string AutomationProtectedUntilUtc = "",
    bool? CeilingFanIsRunning = null,
    string CeilingFanLastControlSource = "",
    string CeilingFanLastControlButtonId = "",
    string CeilingFanLastControlledAtUtc = "",
    RfFanTemperatureAutomationSnapshot? FanTemperatureAutomation = null);

/// <summary>
/// By default automation is off, and each on threshold sits two degrees above its off threshold,
/// for example indoor 26.0 against 24.0.
/// </summary>
public sealed record RfFanTemperatureAutomationSnapshot(
    bool IsEnabled = false,
    string TemperatureSource = "indoor",
    double IndoorOnTemperature = 26.0,
    double IndoorOffTemperature = 24.0,
    double OutdoorOnTemperature = 24.0,
    double OutdoorOffTemperature = 22.0,
    bool RequireOccupiedSeat = false,
    int MinimumCommandIntervalSeconds = 60);

/*
 * Immutable control settings; Devices defaults to null, so readers must handle a missing device
 * list.
 */
namespace ElbeDex;

public sealed record IotControlSettingsSnapshot(
    bool IsControlled = false,
    List<IotControlDeviceRuleSnapshot> Devices = null,
    string UpdatedAtUtc = "",
    string LastAppliedAtUtc = "",
    string LastError = "",
    bool StaffAttendanceAutomationEnabled = false);

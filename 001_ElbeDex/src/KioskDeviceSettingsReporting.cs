/*
 * Carries device settings between server and kiosk. The server sends a command with a desired
 * revision, and the kiosk reports its settings with the revision it applied. Saves name the
 * revision they expect, and a managed snapshot pairs runtime status with both report and command.
 */
namespace ElbeDex;

public sealed record KioskDeviceSettingsCommand(
    string Revision,
    KioskDeviceSettingsSnapshot Settings);

public sealed record KioskDeviceSettingsReport(
    KioskDeviceSettingsSnapshot Settings,
    string AppliedRevision = "",
    string Message = "");

public sealed record KioskDeviceSettingsSaveRequest(
    string ExpectedRevision,
    KioskDeviceSettingsSnapshot Settings);

public sealed record KioskManagedDeviceSnapshot(
    KioskRuntimeStatusSnapshot Runtime,
    KioskDeviceSettingsReport Report,
    KioskDeviceSettingsCommand Desired);

public static class KioskDeviceSettingsRules
{
    /// <summary>
    /// Settings are applied only when the kiosk is neither busy nor updating and has been idle at
    /// least three seconds; exactly three seconds qualifies.
    /// </summary>
    public static bool CanApply(bool isBusy, bool isUpdating, TimeSpan idleTime)
        => !isBusy && !isUpdating && idleTime >= TimeSpan.FromSeconds(3);
}

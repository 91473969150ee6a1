/*
 * Holds the kiosk home-screen and display settings with their defaults. Validate accepts a
 * snapshot only if its layout and orientation are among the listed strings and at least one of the
 * member or guest buttons is on. It returns the same instance or throws ArgumentException.
 */
namespace ElbeDex;

public sealed record KioskDeviceSettingsSnapshot(
    string HomeLayout = "default",
    string DisplayOrientationMode = "auto",
    bool StandbyScreenEnabled = true,
    bool HomeMemberButtonEnabled = true,
    bool HomeGuestButtonEnabled = true,
    bool HomeProductButtonEnabled = true,
    bool AverageRateDisplayEnabled = true)
{
    public static KioskDeviceSettingsSnapshot Validate(KioskDeviceSettingsSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Matching is exact and case-sensitive, so "Default" or "Portrait" is rejected.
        if (value.HomeLayout is not ("default" or "equipment-rental")
            || value.DisplayOrientationMode is not (
                "auto"
                or "landscape"
                or "portrait"))
        {
            throw new ArgumentException("화면 구성 또는 화면 방향을 확인해 주세요.");
        }

        // The product button and the other flags are not checked here; only the member and guest
        // buttons must not both be off.
        if (!value.HomeMemberButtonEnabled && !value.HomeGuestButtonEnabled)
        {
            throw new ArgumentException("회원 버튼과 비회원 버튼 중 하나 이상을 켜 주세요.");
        }
        return value;
    }
}

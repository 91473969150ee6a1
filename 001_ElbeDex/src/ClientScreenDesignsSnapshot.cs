/*
 * Records carry per-client screen settings: slide lists for the login, lock, reserved and
 * team-room screens, and visibility flags for login info and post-login buttons. Static helpers
 * turn a null snapshot into one with every flag visible. PreserveMissing keeps the existing
 * snapshot when the incoming one is null. Wifi and restroom-password visibility fall back to
 * operation-settings flags when the button snapshot leaves them unset.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record ClientScreenDesignsSnapshot(
    List<ClientScreenSlideSnapshot>? Login = null,
    List<ClientScreenSlideSnapshot>? Lock = null,
    List<ClientScreenSlideSnapshot>? Reserved = null,
    bool LoginUseSeatImages = false,
    bool LockUseSeatImages = false,
    bool ReservedUseSeatImages = false,
    List<ClientScreenSlideSnapshot>? TeamRoomLock = null,
    List<ClientScreenSlideSnapshot>? TeamRoomOpen = null);

public sealed record ClientLoginScreenInfoSnapshot(
    bool HardwareVisible = true,
    bool SeatChargeVisible = true,
    bool PaidGameVisible = true);

public static class ClientLoginScreenInfo
{
    public static ClientLoginScreenInfoSnapshot Effective(ClientLoginScreenInfoSnapshot? info)
    {
        // A non-null snapshot is returned unchanged; only null gets the all-visible default, which
        // matches the record's own defaults.
        return info is null
            ? new ClientLoginScreenInfoSnapshot(HardwareVisible: true, SeatChargeVisible: true, PaidGameVisible: true)
            : info;
    }

    public static ClientLoginScreenInfoSnapshot? PreserveMissing(
        ClientLoginScreenInfoSnapshot? existing,
        ClientLoginScreenInfoSnapshot? incoming)
    {
        // A non-null incoming snapshot replaces existing as a whole; fields are never merged one
        // by one.
        return incoming ?? existing;
    }
}

/// <summary>
/// The last two flags default to null so the Resolve methods can tell unset from an explicit false.
/// </summary>
public sealed record ClientPostLoginScreenButtonsSnapshot(
    bool TimeChargeVisible = true,
    bool ProductOrderVisible = true,
    bool EquipmentRentalVisible = true,
    bool SpeakerVisible = true,
    bool HeadsetVisible = true,
    bool EditProfileVisible = true,
    bool ParkingVisible = true,
    bool EnvironmentControlVisible = true,
    bool TeamRoomVisible = true,
    bool RefundRequestVisible = true,
    bool MessageVisible = true,
    bool ScreenLockVisible = true,
    bool UsageEndVisible = true,
    bool? WifiInfoVisible = null,
    bool? RestroomPasswordVisible = null);

public static class ClientPostLoginScreenButtons
{
    public static ClientPostLoginScreenButtonsSnapshot Effective(ClientPostLoginScreenButtonsSnapshot? buttons)
    {
        return buttons ?? new ClientPostLoginScreenButtonsSnapshot();
    }

    public static bool ResolveWifiInfoVisible(ClientOperationSettingsSnapshot settings)
    {
        return settings.PostLoginScreenButtons?.WifiInfoVisible ?? settings.WifiInfoDisplayEnabled;
    }

    public static bool ResolveRestroomPasswordVisible(ClientOperationSettingsSnapshot settings)
    {
        // Example: button flag null, WifiInfoDisplayEnabled true, RestroomPasswordDisplayEnabled
        // false gives false; an explicit true in the buttons snapshot wins over both settings.
        return settings.PostLoginScreenButtons?.RestroomPasswordVisible
            ?? (settings.WifiInfoDisplayEnabled && settings.RestroomPasswordDisplayEnabled);
    }

    public static ClientPostLoginScreenButtonsSnapshot? PreserveMissing(
        ClientPostLoginScreenButtonsSnapshot? existing,
        ClientPostLoginScreenButtonsSnapshot? incoming)
    {
        return incoming ?? existing;
    }
}

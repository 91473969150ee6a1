/*
 * Defines a positional record that groups a client's operation settings into one value, covering
 * admin password hash, parking, settlement, idle shutdown, restriction hours, messaging, Wi-Fi,
 * remote control, Steam and screen design. Only AdminPasswordHash must be supplied. Every other
 * parameter has a default, so callers can pass just the hash and set the rest by name. Nested
 * settings arrive as other snapshot records or lists. Several delay, lifetime and limit defaults
 * come from constants on separate settings classes rather than literals here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Record equality compares each property with its own Equals, so the List-typed members compare by
/// reference. Two snapshots whose rule lists hold equal items in different list instances are
/// therefore unequal. A with-expression copies the record but shares those same list instances, so
/// mutating a list through the copy also changes the original. Nullable members default to null,
/// which stays distinct from any concrete value, so AutoSettlementActionEnabled can be null, true
/// or false. Non-nullable members instead start from the literal or constant shown.
/// </summary>
public sealed record ClientOperationSettingsSnapshot(
    string AdminPasswordHash,
    string ParkingRegistrationMode = "사용안함",
    List<ParkingSupportRuleSnapshot>? ParkingSupportRules = null,
    ParkingGuidanceSettingsSnapshot? FreeParkingGuidance = null,
    ParkingGuidanceSettingsSnapshot? PaidParkingGuidance = null,
    bool PostSettlementActionEnabled = true,
    string PostSettlementAction = "화면닫기(로그인화면)",
    int PostSettlementDelayMinutes = 0,
    bool LoginScreenIdleShutdownEnabled = false,
    int LoginScreenIdleShutdownDelayMinutes = ClientLoginScreenIdleShutdownSettings.DefaultDelayMinutes,
    bool YouthRestrictionEnabled = true,
    string YouthRestrictionStartTime = "22:00",
    string YouthRestrictionEndTime = "09:00",
    bool GuestRestrictionEnabled = true,
    string GuestRestrictionStartTime = "01:30",
    string GuestRestrictionEndTime = "09:00",
    bool ClientMessageEnabled = true,
    bool ClientPauseEnabled = true,
    bool ClientScreenLockEnabled = true,
    bool ClientSeatMoveEnabled = true,
    bool UsageEndPopupAutoShutdownEnabled = false,
    int UsageEndPopupAutoShutdownDelayMinutes = ClientUsageEndPopupAutoShutdownSettings.DefaultDelayMinutes,
    bool DisconnectedUsageAutoShutdownEnabled = false,
    int DisconnectedUsageAutoShutdownDelayMinutes = ClientDisconnectedUsageShutdownSettings.DefaultDelayMinutes,
    string MemberSignUpTermsText = "",
    string MemberSignUpPrivacyConsentText = "",
    bool RecentEntryBadgeEnabled = true,
    int RecentEntryBadgeDisplayMinutes = RecentEntryBadgeSettings.DefaultDisplayMinutes,
    List<string>? DisconnectedUsageAutoShutdownExcludedSeatNumbers = null,
    bool WifiInfoDisplayEnabled = false,
    string WifiName = "WELVETOR FREE WIFI",
    string WifiPassword = "없음",
    string RestroomPassword = "0000",
    bool RestroomPasswordDisplayEnabled = true,
    bool ScreenLockRemoteControlEnabled = true,
    int ScreenLockRemoteControlLifetimeMinutes = ClientScreenLockRemoteControlSettings.DefaultLifetimeMinutes,
    bool ScreenLockRemoteControlHidModeAllowed = true,
    List<ClientPostLoginImageSnapshot>? PostLoginImages = null,
    bool YouthNightBlinkEnabled = false,
    bool SteamAutoUpdateBlockEnabled = false,
    bool SteamDownloadLimitEnabled = false,
    int SteamDownloadLimitMbps = ClientSteamDownloadLimitSettings.DefaultLimitMbps,
    bool? AutoSettlementActionEnabled = null,
    string? AutoSettlementAction = null,
    int? AutoSettlementDelayMinutes = null,
    ClientLinePopupDesignSnapshot? GeneralLinePopupDesign = null,
    string ScreenLockRemoteControlSmsMessage = "",
    bool ScreenLockRemoteControlSmsChargeToCustomer = false,
    int ScreenLockRemoteControlSmsChargeAmount = ClientScreenLockRemoteControlSettings.DefaultSmsChargeAmount,
    bool? YouthRestrictionAutoShutdownEnabled = null,
    bool? GuestRestrictionAutoShutdownEnabled = null,
    bool? IdentityCheckEnabled = null,
    bool? YouthRestrictionAnnouncementEnabled = null,
    string? YouthRestrictionAnnouncementText = null,
    bool? GuestRestrictionAnnouncementEnabled = null,
    string? GuestRestrictionAnnouncementText = null,
    ClientScreenDesignsSnapshot? ScreenDesigns = null,
    bool? SwapIpEnabled = null,
    ClientPostLoginScreenButtonsSnapshot? PostLoginScreenButtons = null,
    bool? RemoteControlRustDeskManagementEnabled = null,
    bool? RemoteControlSunshineManagementEnabled = null,
    ParkingBurdenSettingsSnapshot? ParkingBurden = null,
    bool? ClientLineSwitchEnabled = null,
    SeatAnnouncementSettingsSnapshot? SeatAnnouncements = null,
    ClientLoginScreenInfoSnapshot? LoginScreenInfo = null,
    bool? RestrictedHoursDefaultReservationEnabled = null,
    string? RestrictedHoursReservationTimeMode = null,
    string? RestrictedHoursReservationStartTime = null,
    string? RestrictedHoursReservationEndTime = null,
    int? PostLoginScreenDesignVersion = null);

/*
 * Normalizes stored client operation settings so every field lands in a known range or on a
 * default, and manages the admin password hash carried inside them. Normalize runs NormalizeCore,
 * which rebuilds the snapshot through either CreateFromPlainText or the positional constructor
 * depending on the stored hash form, then overlays the remaining optional fields with a `with`
 * expression. CreateFromPlainText calls Normalize on what it builds, so both entry points yield
 * the same shape. Passwords are trimmed, hashed with SHA-256 and compared in fixed time, and
 * client-facing copies swap the hash for an HMAC marker that verification refuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// Entry point for building, normalizing and verifying settings snapshots; other classes here, such
/// as ClientDisconnectedUsageShutdownSettings, call back into Normalize before reading a field.
/// </summary>
public static class ClientOperationSettingsDefaults
{
    /// <summary>
    /// Plain-text password hashed in whenever no hash is stored: CreateDefaultSettings, the
    /// blank-hash branch of NormalizeCore and the blank case of CreateServerValidatedMarker all
    /// fall back to it.
    /// </summary>
    public const string DefaultAdminPassword = "1234";
    public const string ServerValidationHeaderName = "X-PcCafe-Admin-Validation";
    public const string ServerValidationHeaderValue = "server-v1";
    /// <summary>
    /// This prefix itself begins with HashPrefix, so NormalizeCore keeps a marker verbatim as if it
    /// were a hash, and VerifyHash has to test for markers before its HashPrefix check to reject
    /// them.
    /// </summary>
    public const string ServerValidatedHashPrefix = "SHA256:SERVER_VALIDATED_";
    /// <summary>
    /// Tag that separates a stored hash from plain text; every prefix test on it ignores case.
    /// </summary>
    private const string HashPrefix = "SHA256:";

    /// <summary>
    /// Every field takes CreateFromPlainText's parameter default, and the hash is that of
    /// DefaultAdminPassword.
    /// </summary>
    public static ClientOperationSettingsSnapshot CreateDefaultSettings()
    {
        return CreateFromPlainText(DefaultAdminPassword);
    }

    /// <summary>
    /// NormalizeCore rebuilds the snapshot only from positional constructor values, so this
    /// with-block carries the remaining properties over from the input: nullable flags, designs,
    /// buttons and login info pass through unchanged, while texts, times, popup design and SMS
    /// fields go through their own normalizers.
    /// </summary>
    public static ClientOperationSettingsSnapshot Normalize(ClientOperationSettingsSnapshot? settings)
    {
        // A null input still runs this block: pass-through fields become null, ParkingBurden and
        // SeatAnnouncements stay null instead of being normalized, the SMS charge flag becomes
        // false, the charge amount starts from DefaultSmsChargeAmount, and the reservation window
        // is normalized with 22:00 and 09:00 as fallbacks.
        return NormalizeCore(settings) with
        {
            SwapIpEnabled = settings?.SwapIpEnabled,
            ClientLineSwitchEnabled = settings?.ClientLineSwitchEnabled,
            RemoteControlRustDeskManagementEnabled = settings?.RemoteControlRustDeskManagementEnabled,
            RemoteControlSunshineManagementEnabled = settings?.RemoteControlSunshineManagementEnabled,
            ParkingBurden = settings?.ParkingBurden is null ? null : ParkingBurdenPolicy.Normalize(settings.ParkingBurden),
            ScreenDesigns = settings?.ScreenDesigns,
            PostLoginScreenButtons = settings?.PostLoginScreenButtons,
            LoginScreenInfo = settings?.LoginScreenInfo,
            PostLoginScreenDesignVersion = settings?.PostLoginScreenDesignVersion,
            GeneralLinePopupDesign = ClientLinePopupDesignDefaults.Normalize(settings?.GeneralLinePopupDesign),
            ScreenLockRemoteControlSmsMessage = ClientScreenLockRemoteControlSettings.NormalizeSmsMessage(settings?.ScreenLockRemoteControlSmsMessage),
            ScreenLockRemoteControlSmsChargeToCustomer = settings?.ScreenLockRemoteControlSmsChargeToCustomer ?? false,
            ScreenLockRemoteControlSmsChargeAmount = ClientScreenLockRemoteControlSettings.NormalizeSmsChargeAmount(settings?.ScreenLockRemoteControlSmsChargeAmount ?? ClientScreenLockRemoteControlSettings.DefaultSmsChargeAmount),
            YouthRestrictionAutoShutdownEnabled = settings?.YouthRestrictionAutoShutdownEnabled,
            GuestRestrictionAutoShutdownEnabled = settings?.GuestRestrictionAutoShutdownEnabled,
            IdentityCheckEnabled = settings?.IdentityCheckEnabled,
            YouthRestrictionAnnouncementEnabled = settings?.YouthRestrictionAnnouncementEnabled,
            YouthRestrictionAnnouncementText = ClientEntryRestrictionAnnouncementPolicy.NormalizeStoredText(settings?.YouthRestrictionAnnouncementText),
            GuestRestrictionAnnouncementEnabled = settings?.GuestRestrictionAnnouncementEnabled,
            GuestRestrictionAnnouncementText = ClientEntryRestrictionAnnouncementPolicy.NormalizeStoredText(settings?.GuestRestrictionAnnouncementText),
            RestrictedHoursDefaultReservationEnabled = settings?.RestrictedHoursDefaultReservationEnabled,
            RestrictedHoursReservationTimeMode = RestrictedHoursReservationTimeModes.NormalizeStored(settings?.RestrictedHoursReservationTimeMode),
            RestrictedHoursReservationStartTime = RestrictedHoursReservationTimeModes.NormalizeStoredTime(settings?.RestrictedHoursReservationStartTime, "22:00"),
            RestrictedHoursReservationEndTime = RestrictedHoursReservationTimeModes.NormalizeStoredTime(settings?.RestrictedHoursReservationEndTime, "09:00"),
            SeatAnnouncements = settings?.SeatAnnouncements is null ? null : SeatAnnouncementScripts.Normalize(settings.SeatAnnouncements)
        };
    }

    /// <summary>
    /// Returns a snapshot by one of three paths, chosen by the stored hash: blank, unprefixed plain
    /// text, or already prefixed.
    /// </summary>
    private static ClientOperationSettingsSnapshot NormalizeCore(ClientOperationSettingsSnapshot? settings)
    {
        // A missing snapshot skips field-by-field work and yields the all-default settings.
        if (settings is null)
        {
            return CreateDefaultSettings();
        }

        // All derived values are computed once here so the three return paths below receive
        // identical arguments and differ only in how the password is handled.
        var parkingRegistrationMode = ParkingRegistrationModes.Normalize(settings.ParkingRegistrationMode);
        var postSettlementAction = ClientPostSettlementActions.Normalize(settings.PostSettlementAction);
        var postSettlementDelayMinutes = ClientPostSettlementActions.NormalizeDelayMinutes(settings.PostSettlementDelayMinutes);
        // Auto-settlement fields fall back to the post-settlement ones when unset; for example, a
        // null AutoSettlementAction with PostSettlementAction "reboot" gives Restart for both, and
        // a null delay inherits the clamped post-settlement delay.
        var autoSettlementActionEnabled = settings.AutoSettlementActionEnabled ?? settings.PostSettlementActionEnabled;
        var autoSettlementAction = ClientPostSettlementActions.Normalize(settings.AutoSettlementAction ?? postSettlementAction);
        var autoSettlementDelayMinutes = ClientPostSettlementActions.NormalizeDelayMinutes(settings.AutoSettlementDelayMinutes ?? postSettlementDelayMinutes);
        var loginScreenIdleShutdownDelayMinutes = ClientLoginScreenIdleShutdownSettings.NormalizeDelayMinutes(settings.LoginScreenIdleShutdownDelayMinutes);
        var usageEndPopupAutoShutdownDelayMinutes = ClientUsageEndPopupAutoShutdownSettings.NormalizeDelayMinutes(settings.UsageEndPopupAutoShutdownDelayMinutes);
        var disconnectedUsageAutoShutdownDelayMinutes = ClientDisconnectedUsageShutdownSettings.NormalizeDelayMinutes(settings.DisconnectedUsageAutoShutdownDelayMinutes);
        var recentEntryBadgeDisplayMinutes = RecentEntryBadgeSettings.NormalizeDisplayMinutes(settings.RecentEntryBadgeDisplayMinutes);
        var screenLockRemoteControlLifetimeMinutes = ClientScreenLockRemoteControlSettings.NormalizeLifetimeMinutes(settings.ScreenLockRemoteControlLifetimeMinutes);
        var disconnectedUsageAutoShutdownExcludedSeatNumbers = ClientDisconnectedUsageShutdownSettings.NormalizeExcludedSeatNumbers(settings.DisconnectedUsageAutoShutdownExcludedSeatNumbers);
        // Default restriction windows are 22:00 to 09:00 for youth and 01:30 to 09:00 for guests;
        // both wrap past midnight.
        var youthRestrictionStartTime = ClientAccessRestrictionSettings.NormalizeTime(settings.YouthRestrictionStartTime, "22:00");
        var youthRestrictionEndTime = ClientAccessRestrictionSettings.NormalizeTime(settings.YouthRestrictionEndTime, "09:00");
        var guestRestrictionStartTime = ClientAccessRestrictionSettings.NormalizeTime(settings.GuestRestrictionStartTime, "01:30");
        var guestRestrictionEndTime = ClientAccessRestrictionSettings.NormalizeTime(settings.GuestRestrictionEndTime, "09:00");
        var parkingSupportRules = ParkingSettingsDefaults.NormalizeSupportRules(settings.ParkingSupportRules);
        // NormalizeFeeGuidance receives both stored guidance values and returns one, which is then
        // passed for both the free and the paid positions below.
        var parkingGuidance = ParkingSettingsDefaults.NormalizeFeeGuidance(settings.FreeParkingGuidance, settings.PaidParkingGuidance);
        var memberSignUpTermsText = ClientMemberSignUpAgreementDefaults.NormalizeTermsText(settings.MemberSignUpTermsText);
        var memberSignUpPrivacyConsentText = ClientMemberSignUpAgreementDefaults.NormalizePrivacyConsentText(settings.MemberSignUpPrivacyConsentText);
        var wifiName = ClientWifiInfoSettings.NormalizeWifiName(settings.WifiName);
        var wifiPassword = ClientWifiInfoSettings.NormalizeWifiPassword(settings.WifiPassword);
        var restroomPassword = ClientWifiInfoSettings.NormalizeRestroomPassword(settings.RestroomPassword);
        var postLoginImages = ClientPostLoginImageSettings.NormalizeImages(settings.PostLoginImages);
        var steamDownloadLimitMbps = ClientSteamDownloadLimitSettings.NormalizeLimitMbps(settings.SteamDownloadLimitMbps);

        // A blank hash is replaced by the hash of DefaultAdminPassword, so the default password
        // verifies afterwards.
        if (string.IsNullOrWhiteSpace(settings.AdminPasswordHash))
        {
            return CreateFromPlainText(
                DefaultAdminPassword,
                parkingRegistrationMode,
                parkingSupportRules,
                parkingGuidance,
                parkingGuidance,
                settings.PostSettlementActionEnabled,
                postSettlementAction,
                postSettlementDelayMinutes,
                settings.LoginScreenIdleShutdownEnabled,
                loginScreenIdleShutdownDelayMinutes,
                settings.YouthRestrictionEnabled,
                youthRestrictionStartTime,
                youthRestrictionEndTime,
                settings.GuestRestrictionEnabled,
                guestRestrictionStartTime,
                guestRestrictionEndTime,
                settings.ClientMessageEnabled,
                settings.ClientPauseEnabled,
                settings.ClientScreenLockEnabled,
                settings.ClientSeatMoveEnabled,
                settings.UsageEndPopupAutoShutdownEnabled,
                usageEndPopupAutoShutdownDelayMinutes,
                settings.DisconnectedUsageAutoShutdownEnabled,
                disconnectedUsageAutoShutdownDelayMinutes,
                memberSignUpTermsText,
                memberSignUpPrivacyConsentText,
                settings.RecentEntryBadgeEnabled,
                recentEntryBadgeDisplayMinutes,
                disconnectedUsageAutoShutdownExcludedSeatNumbers,
                settings.WifiInfoDisplayEnabled,
                wifiName,
                wifiPassword,
                restroomPassword,
                settings.RestroomPasswordDisplayEnabled,
                settings.ScreenLockRemoteControlEnabled,
                screenLockRemoteControlLifetimeMinutes,
                settings.ScreenLockRemoteControlHidModeAllowed,
                postLoginImages,
                settings.YouthNightBlinkEnabled,
                settings.SteamAutoUpdateBlockEnabled,
                settings.SteamDownloadLimitEnabled,
                steamDownloadLimitMbps,
                autoSettlementActionEnabled,
                autoSettlementAction,
                autoSettlementDelayMinutes);
        }

        // A stored value without the SHA256: prefix, matched in any case, is treated as a plain
        // password and hashed; for example "abcd" becomes "SHA256:" followed by the uppercase hex
        // of SHA-256("abcd").
        var normalizedHash = settings.AdminPasswordHash.Trim();
        if (!normalizedHash.StartsWith(HashPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return CreateFromPlainText(
                normalizedHash,
                parkingRegistrationMode,
                parkingSupportRules,
                parkingGuidance,
                parkingGuidance,
                settings.PostSettlementActionEnabled,
                postSettlementAction,
                postSettlementDelayMinutes,
                settings.LoginScreenIdleShutdownEnabled,
                loginScreenIdleShutdownDelayMinutes,
                settings.YouthRestrictionEnabled,
                youthRestrictionStartTime,
                youthRestrictionEndTime,
                settings.GuestRestrictionEnabled,
                guestRestrictionStartTime,
                guestRestrictionEndTime,
                settings.ClientMessageEnabled,
                settings.ClientPauseEnabled,
                settings.ClientScreenLockEnabled,
                settings.ClientSeatMoveEnabled,
                settings.UsageEndPopupAutoShutdownEnabled,
                usageEndPopupAutoShutdownDelayMinutes,
                settings.DisconnectedUsageAutoShutdownEnabled,
                disconnectedUsageAutoShutdownDelayMinutes,
                memberSignUpTermsText,
                memberSignUpPrivacyConsentText,
                settings.RecentEntryBadgeEnabled,
                recentEntryBadgeDisplayMinutes,
                disconnectedUsageAutoShutdownExcludedSeatNumbers,
                settings.WifiInfoDisplayEnabled,
                wifiName,
                wifiPassword,
                restroomPassword,
                settings.RestroomPasswordDisplayEnabled,
                settings.ScreenLockRemoteControlEnabled,
                screenLockRemoteControlLifetimeMinutes,
                settings.ScreenLockRemoteControlHidModeAllowed,
                postLoginImages,
                settings.YouthNightBlinkEnabled,
                settings.SteamAutoUpdateBlockEnabled,
                settings.SteamDownloadLimitEnabled,
                steamDownloadLimitMbps,
                autoSettlementActionEnabled,
                autoSettlementAction,
                autoSettlementDelayMinutes);
        }

        // A prefixed value, including a server-validated marker, is kept verbatim after trimming;
        // it is never re-hashed.
        return new ClientOperationSettingsSnapshot(
            normalizedHash,
            parkingRegistrationMode,
            parkingSupportRules,
            parkingGuidance,
            parkingGuidance,
            settings.PostSettlementActionEnabled,
            postSettlementAction,
            postSettlementDelayMinutes,
            settings.LoginScreenIdleShutdownEnabled,
            loginScreenIdleShutdownDelayMinutes,
            settings.YouthRestrictionEnabled,
            youthRestrictionStartTime,
            youthRestrictionEndTime,
            settings.GuestRestrictionEnabled,
            guestRestrictionStartTime,
            guestRestrictionEndTime,
            settings.ClientMessageEnabled,
            settings.ClientPauseEnabled,
            settings.ClientScreenLockEnabled,
            settings.ClientSeatMoveEnabled,
            settings.UsageEndPopupAutoShutdownEnabled,
            usageEndPopupAutoShutdownDelayMinutes,
            settings.DisconnectedUsageAutoShutdownEnabled,
            disconnectedUsageAutoShutdownDelayMinutes,
            memberSignUpTermsText,
            memberSignUpPrivacyConsentText,
            settings.RecentEntryBadgeEnabled,
            recentEntryBadgeDisplayMinutes,
            disconnectedUsageAutoShutdownExcludedSeatNumbers,
            settings.WifiInfoDisplayEnabled,
            wifiName,
            wifiPassword,
            restroomPassword,
            settings.RestroomPasswordDisplayEnabled,
            settings.ScreenLockRemoteControlEnabled,
            screenLockRemoteControlLifetimeMinutes,
            settings.ScreenLockRemoteControlHidModeAllowed,
            postLoginImages,
            settings.YouthNightBlinkEnabled,
            settings.SteamAutoUpdateBlockEnabled,
            settings.SteamDownloadLimitEnabled,
            steamDownloadLimitMbps,
            autoSettlementActionEnabled,
            autoSettlementAction,
            autoSettlementDelayMinutes);
    }

    /// <summary>
    /// Sets settings to the defaults first so the out value is assigned on every failure path; on
    /// success errorMessage is the empty string rather than null.
    /// </summary>
    public static bool TryCreateFromPlainText(
        string password,
        out ClientOperationSettingsSnapshot settings,
        out string? errorMessage)
    {
        settings = CreateDefaultSettings();
        var normalizedPassword = NormalizePassword(password);

        // Validation runs on the trimmed text, so a password made only of spaces fails here.
        if (string.IsNullOrWhiteSpace(normalizedPassword))
        {
            errorMessage = "관리자 비밀번호를 입력해 주세요.";
            return false;
        }

        // Length counts UTF-16 chars after trimming, so 64 is the longest accepted and 65 is
        // rejected.
        if (normalizedPassword.Length > 64)
        {
            errorMessage = "관리자 비밀번호는 64자 이하로 입력해 주세요.";
            return false;
        }

        // Leading and trailing whitespace is already gone, so this catches control chars inside
        // the text, such as a tab or newline between words.
        if (normalizedPassword.Any(char.IsControl))
        {
            errorMessage = "관리자 비밀번호에 사용할 수 없는 문자가 포함되어 있습니다.";
            return false;
        }

        settings = CreateFromPlainText(normalizedPassword);
        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Performs no validation: each argument goes through its own normalizer, and an empty or null
    /// password is hashed as the empty string. TryCreateFromPlainText is the checked variant.
    /// </summary>
    public static ClientOperationSettingsSnapshot CreateFromPlainText(
        string password,
        string? parkingRegistrationMode = null,
        IEnumerable<ParkingSupportRuleSnapshot>? parkingSupportRules = null,
        ParkingGuidanceSettingsSnapshot? freeParkingGuidance = null,
        ParkingGuidanceSettingsSnapshot? paidParkingGuidance = null,
        bool postSettlementActionEnabled = true,
        string? postSettlementAction = null,
        int postSettlementDelayMinutes = 0,
        bool loginScreenIdleShutdownEnabled = false,
        int loginScreenIdleShutdownDelayMinutes = ClientLoginScreenIdleShutdownSettings.DefaultDelayMinutes,
        bool youthRestrictionEnabled = true,
        string? youthRestrictionStartTime = null,
        string? youthRestrictionEndTime = null,
        bool guestRestrictionEnabled = true,
        string? guestRestrictionStartTime = null,
        string? guestRestrictionEndTime = null,
        bool clientMessageEnabled = true,
        bool clientPauseEnabled = true,
        bool clientScreenLockEnabled = true,
        bool clientSeatMoveEnabled = true,
        bool usageEndPopupAutoShutdownEnabled = false,
        int usageEndPopupAutoShutdownDelayMinutes = ClientUsageEndPopupAutoShutdownSettings.DefaultDelayMinutes,
        bool disconnectedUsageAutoShutdownEnabled = false,
        int disconnectedUsageAutoShutdownDelayMinutes = ClientDisconnectedUsageShutdownSettings.DefaultDelayMinutes,
        string? memberSignUpTermsText = null,
        string? memberSignUpPrivacyConsentText = null,
        bool recentEntryBadgeEnabled = true,
        int recentEntryBadgeDisplayMinutes = RecentEntryBadgeSettings.DefaultDisplayMinutes,
        IEnumerable<string>? disconnectedUsageAutoShutdownExcludedSeatNumbers = null,
        bool wifiInfoDisplayEnabled = false,
        string? wifiName = null,
        string? wifiPassword = null,
        string? restroomPassword = null,
        bool restroomPasswordDisplayEnabled = true,
        bool screenLockRemoteControlEnabled = true,
        int screenLockRemoteControlLifetimeMinutes = ClientScreenLockRemoteControlSettings.DefaultLifetimeMinutes,
        bool screenLockRemoteControlHidModeAllowed = true,
        IEnumerable<ClientPostLoginImageSnapshot>? postLoginImages = null,
        bool youthNightBlinkEnabled = false,
        bool steamAutoUpdateBlockEnabled = false,
        bool steamDownloadLimitEnabled = false,
        int steamDownloadLimitMbps = ClientSteamDownloadLimitSettings.DefaultLimitMbps,
        bool? autoSettlementActionEnabled = null,
        string? autoSettlementAction = null,
        int? autoSettlementDelayMinutes = null)
    {
        // The single merged guidance value is stored in both the free and the paid positions of
        // the snapshot.
        var normalizedFreeGuidance = ParkingSettingsDefaults.NormalizeFeeGuidance(freeParkingGuidance, paidParkingGuidance);

        // Normalize does not loop back here, because the hash now carries the prefix and
        // NormalizeCore takes its constructor path. Values are normalized twice, so every
        // normalizer applied must give the same result when run on its own output.
        return Normalize(new ClientOperationSettingsSnapshot(
            HashPassword(NormalizePassword(password)),
            ParkingRegistrationModes.Normalize(parkingRegistrationMode),
            ParkingSettingsDefaults.NormalizeSupportRules(parkingSupportRules),
            normalizedFreeGuidance,
            normalizedFreeGuidance,
            postSettlementActionEnabled,
            ClientPostSettlementActions.Normalize(postSettlementAction),
            ClientPostSettlementActions.NormalizeDelayMinutes(postSettlementDelayMinutes),
            loginScreenIdleShutdownEnabled,
            ClientLoginScreenIdleShutdownSettings.NormalizeDelayMinutes(loginScreenIdleShutdownDelayMinutes),
            youthRestrictionEnabled,
            ClientAccessRestrictionSettings.NormalizeTime(youthRestrictionStartTime, "22:00"),
            ClientAccessRestrictionSettings.NormalizeTime(youthRestrictionEndTime, "09:00"),
            guestRestrictionEnabled,
            ClientAccessRestrictionSettings.NormalizeTime(guestRestrictionStartTime, "01:30"),
            ClientAccessRestrictionSettings.NormalizeTime(guestRestrictionEndTime, "09:00"),
            clientMessageEnabled,
            clientPauseEnabled,
            clientScreenLockEnabled,
            clientSeatMoveEnabled,
            usageEndPopupAutoShutdownEnabled,
            ClientUsageEndPopupAutoShutdownSettings.NormalizeDelayMinutes(usageEndPopupAutoShutdownDelayMinutes),
            disconnectedUsageAutoShutdownEnabled,
            ClientDisconnectedUsageShutdownSettings.NormalizeDelayMinutes(disconnectedUsageAutoShutdownDelayMinutes),
            ClientMemberSignUpAgreementDefaults.NormalizeTermsText(memberSignUpTermsText),
            ClientMemberSignUpAgreementDefaults.NormalizePrivacyConsentText(memberSignUpPrivacyConsentText),
            recentEntryBadgeEnabled,
            RecentEntryBadgeSettings.NormalizeDisplayMinutes(recentEntryBadgeDisplayMinutes),
            ClientDisconnectedUsageShutdownSettings.NormalizeExcludedSeatNumbers(disconnectedUsageAutoShutdownExcludedSeatNumbers),
            wifiInfoDisplayEnabled,
            ClientWifiInfoSettings.NormalizeWifiName(wifiName),
            ClientWifiInfoSettings.NormalizeWifiPassword(wifiPassword),
            ClientWifiInfoSettings.NormalizeRestroomPassword(restroomPassword),
            restroomPasswordDisplayEnabled,
            screenLockRemoteControlEnabled,
            ClientScreenLockRemoteControlSettings.NormalizeLifetimeMinutes(screenLockRemoteControlLifetimeMinutes),
            screenLockRemoteControlHidModeAllowed,
            ClientPostLoginImageSettings.NormalizeImages(postLoginImages),
            youthNightBlinkEnabled,
            steamAutoUpdateBlockEnabled,
            steamDownloadLimitEnabled,
            ClientSteamDownloadLimitSettings.NormalizeLimitMbps(steamDownloadLimitMbps),
            autoSettlementActionEnabled ?? postSettlementActionEnabled,
            ClientPostSettlementActions.Normalize(autoSettlementAction ?? postSettlementAction),
            ClientPostSettlementActions.NormalizeDelayMinutes(autoSettlementDelayMinutes ?? postSettlementDelayMinutes)));
    }

    /// <summary>
    /// Normalizing first means a null snapshot, a blank hash or a plain-text stored value are all
    /// turned into a prefixed hash before comparison; with null settings the default password
    /// verifies.
    /// </summary>
    public static bool Verify(ClientOperationSettingsSnapshot? settings, string? password)
    {
        var normalized = Normalize(settings);
        return VerifyHash(normalized.AdminPasswordHash, password);
    }

    /// <summary>
    /// Trims and ignores case, so " sha256:server_validated_..." counts as a marker; null or blank
    /// input never does.
    /// </summary>
    public static bool IsServerValidatedMarker(string? passwordHash)
    {
        return !string.IsNullOrWhiteSpace(passwordHash)
            && passwordHash.Trim().StartsWith(ServerValidatedHashPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds an HMAC-SHA256 over "client-admin-password-v1|" plus the trimmed hash, keyed with the
    /// trimmed secretKey or, when that is blank, a fixed built-in key string. The result is the
    /// prefix plus 64 uppercase hex digits from the 32-byte tag. The same hash and key always give
    /// the same marker, and changing the password changes it.
    /// </summary>
    public static string CreateServerValidatedMarker(string? passwordHash, string? secretKey)
    {
        // A blank hash is replaced by the default password's hash, matching what Normalize would
        // store for it.
        var normalizedHash = string.IsNullOrWhiteSpace(passwordHash)
            ? HashPassword(DefaultAdminPassword)
            : passwordHash.Trim();
        var keyBytes = System.Text.Encoding.UTF8.GetBytes(
            string.IsNullOrWhiteSpace(secretKey)
                ? "pccafe-client-operation-settings-redaction"
                : secretKey.Trim());
        var payloadBytes = System.Text.Encoding.UTF8.GetBytes("client-admin-password-v1|" + normalizedHash);
        var signatureBytes = System.Security.Cryptography.HMACSHA256.HashData(keyBytes, payloadBytes);
        return ServerValidatedHashPrefix + System.Convert.ToHexString(signatureBytes);
    }

    /// <summary>
    /// Produces the copy meant for clients: the real hash is replaced by a marker that VerifyHash
    /// rejects, and the Wi-Fi and restroom passwords are blanked unless their display resolves to
    /// visible. Passing in an earlier output wraps its marker again and gives a different marker.
    /// </summary>
    public static ClientOperationSettingsSnapshot CreateClientVisibleSettings(
        ClientOperationSettingsSnapshot? settings,
        string? secretKey = null)
    {
        var normalized = Normalize(settings);
        // Visibility comes from ClientPostLoginScreenButtons rather than the stored flags, and the
        // resolved values are written back so the flags and the blanked fields agree.
        var wifiInfoDisplayEnabled = ClientPostLoginScreenButtons.ResolveWifiInfoVisible(normalized);
        var restroomPasswordDisplayEnabled = ClientPostLoginScreenButtons.ResolveRestroomPasswordVisible(normalized);

        return normalized with
        {
            AdminPasswordHash = CreateServerValidatedMarker(normalized.AdminPasswordHash, secretKey),
            WifiInfoDisplayEnabled = wifiInfoDisplayEnabled,
            RestroomPasswordDisplayEnabled = restroomPasswordDisplayEnabled,
            WifiPassword = wifiInfoDisplayEnabled ? normalized.WifiPassword : string.Empty,
            RestroomPassword = restroomPasswordDisplayEnabled ? normalized.RestroomPassword : string.Empty
        };
    }

    /// <summary>
    /// Returns false for any server-validated marker, so client copies made by
    /// CreateClientVisibleSettings can never verify a password. A blank hash stands for the default
    /// password, and an unprefixed value is treated as plain text and hashed before comparison.
    /// </summary>
    public static bool VerifyHash(string? passwordHash, string? password)
    {
        if (IsServerValidatedMarker(passwordHash))
        {
            return false;
        }

        var normalizedHash = string.IsNullOrWhiteSpace(passwordHash)
            ? CreateDefaultSettings().AdminPasswordHash
            : passwordHash.Trim();

        if (!normalizedHash.StartsWith(HashPrefix, StringComparison.OrdinalIgnoreCase))
        {
            normalizedHash = HashPassword(normalizedHash);
        }

        // Comparison is byte-exact on the text form, so a stored hash matches only when written
        // exactly as HashPassword writes it, with the SHA256: prefix in that case and uppercase
        // hex.
        var expected = normalizedHash;
        var actual = HashPassword(NormalizePassword(password));
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expected);
        var actualBytes = System.Text.Encoding.UTF8.GetBytes(actual);
        // FixedTimeEquals takes time independent of where the bytes first differ; both operands
        // are always 71 bytes here, since each is the prefix plus 64 hex digits.
        return expectedBytes.Length == actualBytes.Length
               && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, formatted by Convert.ToHexString as uppercase hex; the result
    /// is always 7 + 64 = 71 chars.
    /// </summary>
    private static string HashPassword(string password)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password));
        return HashPrefix + Convert.ToHexString(hash);
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is dropped, so " 1234 " hashes and verifies
    /// the same as "1234".
    /// </summary>
    private static string NormalizePassword(string? password)
    {
        return (password ?? string.Empty).Trim();
    }
}

/// <summary>
/// Canonical post-settlement action labels; Normalize maps English and short aliases onto these
/// three so stored settings only ever hold one of them.
/// </summary>
public static class ClientPostSettlementActions
{
    public const string CloseScreen = "화면닫기(로그인화면)";
    public const string Shutdown = "시스템종료";
    public const string Restart = "재부팅";

    public static IReadOnlyList<string> All { get; } = new[]
    {
        CloseScreen,
        Shutdown,
        Restart
    };

    /// <summary>
    /// Resolution order: blank input, then alias groups, then the canonical labels themselves, and
    /// finally CloseScreen for anything unrecognised. For example, "REBOOT" becomes Restart and
    /// "halt" becomes CloseScreen.
    /// </summary>
    public static string Normalize(string? action)
    {
        var normalized = (action ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return CloseScreen;
        }

        if (string.Equals(normalized, "close", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "close-screen", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "login", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "login-screen", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "화면닫기", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "로그인화면", StringComparison.OrdinalIgnoreCase))
        {
            return CloseScreen;
        }

        if (string.Equals(normalized, "shutdown", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "poweroff", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "power-off", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "종료", StringComparison.OrdinalIgnoreCase))
        {
            return Shutdown;
        }

        if (string.Equals(normalized, "restart", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "reboot", StringComparison.OrdinalIgnoreCase))
        {
            return Restart;
        }

        // Matching the canonical labels keeps Normalize idempotent, which NormalizeCore relies on
        // when it normalizes an already normalized action.
        foreach (var candidate in All)
        {
            if (string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return CloseScreen;
    }

    /// <summary>
    /// Unlike the other delay helpers, zero is allowed and there is no default substitution: 12
    /// becomes 5 and -3 becomes 0.
    /// </summary>
    public static int NormalizeDelayMinutes(int delayMinutes)
    {
        return Math.Clamp(delayMinutes, 0, 5);
    }
}

/// <summary>
/// Non-positive delays are taken as the default before clamping to 1..30, so 0 gives 30 and 45
/// gives 30.
/// </summary>
public static class ClientLoginScreenIdleShutdownSettings
{
    public const int MinDelayMinutes = 1;
    public const int MaxDelayMinutes = 30;
    public const int DefaultDelayMinutes = 30;

    /// <summary>
    /// Because values of zero or less become the default, MinDelayMinutes only takes effect as the
    /// lower clamp bound and never for zero.
    /// </summary>
    public static int NormalizeDelayMinutes(int delayMinutes)
    {
        return Math.Clamp(delayMinutes <= 0 ? DefaultDelayMinutes : delayMinutes, MinDelayMinutes, MaxDelayMinutes);
    }
}

/// <summary>
/// Non-positive delays become 5, then the value is clamped to 1..10; for example 15 gives 10.
/// </summary>
public static class ClientUsageEndPopupAutoShutdownSettings
{
    public const int MinDelayMinutes = 1;
    public const int MaxDelayMinutes = 10;
    public const int DefaultDelayMinutes = 5;

    public static int NormalizeDelayMinutes(int delayMinutes)
    {
        return Math.Clamp(delayMinutes <= 0 ? DefaultDelayMinutes : delayMinutes, MinDelayMinutes, MaxDelayMinutes);
    }
}

/// <summary>
/// Non-positive delays become 10 and are clamped to 1..60; the excluded-seat list is capped at 1000
/// entries.
/// </summary>
public static class ClientDisconnectedUsageShutdownSettings
{
    public const int MinDelayMinutes = 1;
    public const int MaxDelayMinutes = 60;
    public const int DefaultDelayMinutes = 10;
    public const int MaxExcludedSeatCount = 1000;

    public static int NormalizeDelayMinutes(int delayMinutes)
    {
        return Math.Clamp(delayMinutes <= 0 ? DefaultDelayMinutes : delayMinutes, MinDelayMinutes, MaxDelayMinutes);
    }

    /// <summary>
    /// Each entry is normalized and blanks are dropped. Duplicates are removed ignoring case,
    /// keeping the first spelling seen. Entries sort by their digit value, then by text, so "10",
    /// "2" and "B2" come out as 2, B2, 10. The 1000 cap applies after sorting, so the
    /// lowest-numbered seats are kept.
    /// </summary>
    public static List<string> NormalizeExcludedSeatNumbers(IEnumerable<string>? seatNumbers)
    {
        return (seatNumbers ?? Array.Empty<string>())
            .Select(NormalizeSeatNumber)
            .Where(seatNumber => !string.IsNullOrWhiteSpace(seatNumber))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ResolveSeatSortNumber)
            .ThenBy(seatNumber => seatNumber, StringComparer.OrdinalIgnoreCase)
            .Take(MaxExcludedSeatCount)
            .ToList();
    }

    /// <summary>
    /// Normalizes the settings and the list again so raw stored data can be passed in; null
    /// settings give an empty list and return false. The candidate iterator is lazy, so checking
    /// stops at the first match.
    /// </summary>
    public static bool IsExcludedSeat(ClientOperationSettingsSnapshot? settings, string? pcNumber, string? displaySeatNumber = null)
    {
        var normalized = ClientOperationSettingsDefaults.Normalize(settings);
        // A case-insensitive set, so "b2" in the list excludes a seat reported as "B2".
        var excluded = NormalizeExcludedSeatNumbers(normalized.DisconnectedUsageAutoShutdownExcludedSeatNumbers)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (excluded.Count == 0)
        {
            return false;
        }

        // A seat is excluded if any candidate form of either its PC number or its display number
        // is listed.
        foreach (var candidate in CreateSeatNumberCandidates(pcNumber, displaySeatNumber))
        {
            if (excluded.Contains(candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same normalization for stored list entries and for lookup candidates, so both sides
    /// compare in one form.
    /// </summary>
    public static string NormalizeSeatNumber(string? seatNumber)
    {
        return InputSecurity.NormalizeIdentifier(seatNumber, 64, string.Empty).Trim();
    }

    /// <summary>
    /// For each non-blank input, yields the normalized text and then the text returned by
    /// SeatDisplayFormatter.ExtractSeatNumberText, normalized again. The same value may be yielded
    /// twice, which only costs an extra set lookup.
    /// </summary>
    private static IEnumerable<string> CreateSeatNumberCandidates(string? pcNumber, string? displaySeatNumber)
    {
        foreach (var raw in new[] { pcNumber, displaySeatNumber })
        {
            var normalized = NormalizeSeatNumber(raw);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            yield return normalized;

            var digitOnly = NormalizeSeatNumber(SeatDisplayFormatter.ExtractSeatNumberText(normalized));
            if (!string.IsNullOrWhiteSpace(digitOnly))
            {
                yield return digitOnly;
            }
        }
    }

    /// <summary>
    /// Concatenates every digit in the text, so "A1-2" sorts as 12. Text with no digits, or with
    /// more digits than fit in an int, fails TryParse and gets int.MaxValue, which sorts it after
    /// all numbered seats.
    /// </summary>
    private static int ResolveSeatSortNumber(string? seatNumber)
    {
        var digits = new string((seatNumber ?? string.Empty).Where(char.IsDigit).ToArray());
        return int.TryParse(digits, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : int.MaxValue;
    }
}

/// <summary>
/// Trims Wi-Fi and restroom texts, replaces blanks with the defaults, and cuts each text to 80
/// chars.
/// </summary>
public static class ClientWifiInfoSettings
{
    public const int MaxWifiNameLength = 80;
    public const int MaxWifiPasswordLength = 80;
    public const int MaxRestroomPasswordLength = 80;
    public const string DefaultWifiName = "WELVETOR FREE WIFI";
    public const string DefaultWifiPassword = "없음";
    public const string DefaultRestroomPassword = "3567";

    public static string NormalizeWifiName(string? value)
    {
        return NormalizeText(value, DefaultWifiName, MaxWifiNameLength);
    }

    public static string NormalizeWifiPassword(string? value)
    {
        return NormalizeText(value, DefaultWifiPassword, MaxWifiPasswordLength);
    }

    public static string NormalizeRestroomPassword(string? value)
    {
        return NormalizeText(value, DefaultRestroomPassword, MaxRestroomPasswordLength);
    }

    /// <summary>
    /// Falls back before truncating, so the default is length-capped too; a 100-char name keeps its
    /// first 80 chars, and whitespace-only input yields the fallback.
    /// </summary>
    private static string NormalizeText(string? value, string fallback, int maxLength)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = fallback;
        }

        return normalized.Length <= maxLength
            ? normalized
            : normalized[..maxLength];
    }
}

/*
 * Central table of seat voice announcements: each kind is a string key with a default script and,
 * for every key but the parking-fee notice, a bundled WAV file name. Normalize cleans operator
 * settings by keeping only known keys, dropping empty or default-equal overrides, and ordering
 * everything by Keys. At play time IsEnabled checks the disabled list and CustomText finds an
 * override. SpokenText or AiText then choose between the override, the default text and bundled
 * audio. Text cleanup and audio hashing are delegated to ClientEntryRestrictionAnnouncementPolicy.
 */
namespace ElbeDex;

/// <summary>
/// 좌석 음성멘트의 종류별 기본 문구와 번들 WAV 파일명을 한 곳에 모읍니다.
/// </summary>
public static class SeatAnnouncementScripts
{
    /// <summary>
    /// These values are the identifiers stored in settings and compared ordinally. Changing one
    /// makes Normalize drop existing entries that still carry the old value.
    /// </summary>
    public const string LoginSuccess = "login-success";
    public const string LoginMemberNotFound = "login-member-not-found";
    public const string LoginWrongPassword = "login-wrong-password";
    public const string LoginNoRemainingTime = "login-no-remaining-time";
    public const string Remaining30Minutes = "remaining-30";
    public const string Remaining15Minutes = "remaining-15";
    public const string Remaining10Minutes = "remaining-10";
    public const string Remaining5Minutes = "remaining-5";
    public const string Remaining4Minutes = "remaining-4";
    public const string Remaining3Minutes = "remaining-3";
    public const string Remaining2Minutes = "remaining-2";
    public const string Remaining1Minute = "remaining-1";
    public const string ProductOrderSubmitted = "order-submitted";
    public const string ProductOrderCanceled = "order-canceled";
    public const string MessageArrived = "message-arrived";
    public const string ScreenLockGuidance = "screen-lock-guidance";
    public const string UsageEndGuidance = "usage-end-guidance";
    public const string BankTransferTimeCharged = "bank-time-charged";
    public const string BankTransferTimeChargedActive = "bank-time-charged-active";
    public const string BankTransferApprovalReminder = "bank-approval-reminder";
    public const string ParkingFeeDue = "parking-fee-due";

    /// <summary>
    /// 음성멘트 문구의 최대 글자 수입니다.
    /// </summary>
    public const int MaxTextLength = 120;

    /// <summary>
    /// 알려진 종류와 그 표시 순서입니다. 목록에 없는 종류의 설정은 무시됩니다.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        LoginSuccess,
        LoginMemberNotFound,
        LoginWrongPassword,
        LoginNoRemainingTime,
        Remaining30Minutes,
        Remaining15Minutes,
        Remaining10Minutes,
        Remaining5Minutes,
        Remaining4Minutes,
        Remaining3Minutes,
        Remaining2Minutes,
        Remaining1Minute,
        ProductOrderSubmitted,
        ProductOrderCanceled,
        MessageArrived,
        ScreenLockGuidance,
        UsageEndGuidance,
        BankTransferTimeCharged,
        BankTransferTimeChargedActive,
        BankTransferApprovalReminder,
        ParkingFeeDue
    ];

    /// <summary>
    /// The match is case-sensitive and null is never known, so "Login-Success" is rejected.
    /// </summary>
    public static bool IsKnownKey(string? key)
        => key != null && Keys.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// 주차 부담금 안내를 뺀 알려진 종류는 번들 WAV를 가집니다.
    /// 주차 부담금 안내는 번들 WAV 없이 문구로 합성해 재생합니다.
    /// </summary>
    public static bool HasBundledAudio(string? key)
        => IsKnownKey(key) && key != ParkingFeeDue;

    /// <summary>
    /// ParkingFeeDue and unknown keys fall to an empty name, which agrees with HasBundledAudio
    /// returning false for them.
    /// </summary>
    public static string BundledAudioFileName(string key) => key switch
    {
        LoginSuccess => "login_success.wav",
        LoginMemberNotFound => "login_member_not_found.wav",
        LoginWrongPassword => "login_wrong_password.wav",
        LoginNoRemainingTime => "login_no_remaining_time.wav",
        Remaining30Minutes => "remaining_30_minutes.wav",
        Remaining15Minutes => "remaining_15_minutes.wav",
        Remaining10Minutes => "remaining_10_minutes.wav",
        Remaining5Minutes => "remaining_5_minutes.wav",
        Remaining4Minutes => "remaining_4_minutes.wav",
        Remaining3Minutes => "remaining_3_minutes.wav",
        Remaining2Minutes => "remaining_2_minutes.wav",
        Remaining1Minute => "remaining_1_minute.wav",
        ProductOrderSubmitted => "product_order_submitted.wav",
        ProductOrderCanceled => "product_order_canceled.wav",
        MessageArrived => "message_arrived.wav",
        ScreenLockGuidance => "screen_lock_guidance.wav",
        UsageEndGuidance => "usage_end_guidance.wav",
        BankTransferTimeCharged => "time_charge_bank_transfer_approved.wav",
        BankTransferTimeChargedActive => "time_charge_bank_transfer_approved_active.wav",
        BankTransferApprovalReminder => "bank_transfer_approval_reminder.wav",
        _ => string.Empty
    };

    /// <summary>
    /// Normalize and CustomText compare overrides against these strings, so editing a default
    /// changes which stored texts count as custom. Unknown keys give an empty string.
    /// </summary>
    public static string DefaultText(string key) => key switch
    {
        LoginSuccess => "사용을 시작합니다. 매장에 방문해 주셔서 감사합니다.",
        LoginMemberNotFound => "존재하지 않는 아이디입니다. 아이디를 확인해 주세요.",
        LoginWrongPassword => "비밀번호가 틀렸습니다. 비밀번호 찾기를 하시거나 비밀번호 1234",
        LoginNoRemainingTime => "시간이 부족합니다. 선불기기에서 시간을 충전하시거나 자리에서 페이로 결제 바랍니다.",
        Remaining30Minutes => "남은 시간이 30분 남았습니다.",
        Remaining15Minutes => "남은 시간이 15분 남았습니다.",
        Remaining10Minutes => "남은 시간이 10분 남았습니다. 시간을 모두 사용하시면 시스템이 종료됩니다.",
        Remaining5Minutes => "남은 시간이 5분 남았습니다. 시간을 충전하시고 이용해 주세요.",
        Remaining4Minutes => "남은 시간이 4분 남았습니다. 시간을 충전하시고 이용해 주세요.",
        Remaining3Minutes => "남은 시간이 3분 남았습니다. 시간을 충전하시고 이용해 주세요.",
        Remaining2Minutes => "남은 시간이 2분 남았습니다. 시간을 충전하시고 이용해 주세요.",
        Remaining1Minute => "남은 시간이 1분 남았습니다. 시간을 충전하시고 이용해 주세요.",
        ProductOrderSubmitted => "상품 주문이 완료되었습니다. 정성껏 준비해 드리겠습니다.",
        ProductOrderCanceled => "상품 주문이 취소되었습니다. 재고 부족이나 기타 사유로 취소되었으니 재주문 부탁드립니다.",
        MessageArrived => "메시지가 도착했습니다.",
        ScreenLockGuidance => "화면을 잠금하시면 설정하신 시간 동안 게임이 꺼지지 않고 화면이 잠겨집니다. 종료 시 PC가 자동 종료됩니다.",
        UsageEndGuidance => "자리 이동하실 때는 다른 자리에서 로그인하시고, 주차 등록이 필요하시면 주차 등록 신청 후 정산하시기 바랍니다.",
        BankTransferTimeCharged => "계좌이체 입금이 확인되어 시간이 충전되셨습니다. 로그인하시고 이용하세요.",
        BankTransferTimeChargedActive => "입금이 확인되어 시간 충전되었습니다. 즐거운 시간 되세요.",
        BankTransferApprovalReminder => "계좌이체 충전 시 입금하시고 승인 요청 확인을 누르지 않으면 결제가 안 됩니다. 반드시 이용 약관 동의 후 승인 요청 버튼 눌러 주세요.",
        ParkingFeeDue => "잔여시간이 부족해 주차 부담금이 결제되지 않았습니다. 카운터에서 주차권을 결제하시면 주차 등록을 해 드립니다.",
        _ => string.Empty
    };

    /// <summary>
    /// 문구를 공통 규칙으로 정규화하고 최대 글자 수로 자릅니다.
    /// </summary>
    public static string NormalizeText(string? text)
    {
        // The shared normalization runs before the length cut, so the limit applies to the cleaned
        // text.
        var normalized = ClientEntryRestrictionAnnouncementPolicy.NormalizeText(text);
        // A 130-character text keeps its first 120 characters, and trailing whitespace is then
        // trimmed, so the result can be shorter than 120.
        return normalized.Length <= MaxTextLength
            ? normalized
            : normalized[..MaxTextLength].TrimEnd();
    }

    /// <summary>
    /// Null settings or null lists give a snapshot with two empty lists.
    /// </summary>
    public static SeatAnnouncementSettingsSnapshot Normalize(SeatAnnouncementSettingsSnapshot? settings)
    {
        // This set holds the disabled keys that are known; unknown keys are dropped.
        var disabled = new HashSet<string>(
            (settings?.DisabledKeys ?? [])
                .Where(IsKnownKey),
            StringComparer.Ordinal);

        // Later entries for the same key overwrite or remove earlier ones, so the last entry in
        // the input decides.
        var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var script in settings?.Scripts ?? [])
        {
            // Null entries and keys outside Keys are skipped.
            if (script is null || !IsKnownKey(script.Key))
                continue;

            var text = NormalizeText(script.Text);
            // An override that is empty after normalization, or identical to the default, clears
            // any earlier value for that key. For example, [(k, "A"), (k, "")] leaves no override
            // for k.
            if (text.Length == 0 || string.Equals(text, DefaultText(script.Key), StringComparison.Ordinal))
                byKey.Remove(script.Key);
            else
                byKey[script.Key] = text;
        }

        // Both lists are rebuilt in Keys order with no duplicates, so the input order never
        // reaches the result.
        return new SeatAnnouncementSettingsSnapshot(
            DisabledKeys: Keys.Where(disabled.Contains).ToList(),
            Scripts: Keys
                .Where(byKey.ContainsKey)
                .Select(key => new SeatAnnouncementScriptSnapshot(key, byKey[key]))
                .ToList());
    }

    public static bool IsEnabled(SeatAnnouncementSettingsSnapshot? settings, string key)
    {
        var disabled = settings?.DisabledKeys;
        // A null or empty list means every key is enabled. The key is not checked against Keys, so
        // an unknown key counts as enabled unless it is listed.
        return disabled is null || disabled.Count == 0 || !disabled.Contains(key, StringComparer.Ordinal);
    }

    public static string CustomText(SeatAnnouncementSettingsSnapshot? settings, string key)
    {
        var scripts = settings?.Scripts;
        // Without any scripts there is no override, and callers fall back to the default.
        if (scripts is not { Count: > 0 })
            return string.Empty;

        // The last matching entry wins, the same rule Normalize applies to duplicates.
        var text = NormalizeText(scripts.LastOrDefault(script =>
                script is not null
                && string.Equals(script.Key, key, StringComparison.Ordinal))
            ?.Text);
        // A stored text equal to the default still counts as no override, even if the settings
        // were never normalized.
        return string.Equals(text, DefaultText(key), StringComparison.Ordinal)
            ? string.Empty
            : text;
    }

    public static string SpokenText(SeatAnnouncementSettingsSnapshot? settings, string key)
    {
        var custom = CustomText(settings, key);
        // Returns the override when one exists; otherwise returns the default, which is empty for
        // unknown keys.
        return custom.Length > 0 ? custom : DefaultText(key);
    }

    public static string AiText(SeatAnnouncementSettingsSnapshot? settings, string key)
    {
        var custom = CustomText(settings, key);
        // Without an override, keys that have a bundled WAV give an empty result, and the
        // remaining keys give their default text. For example, ParkingFeeDue with no override gets
        // its default text, while LoginSuccess gets an empty string.
        return custom.Length > 0
            ? custom
            : IsKnownKey(key) && HasBundledAudio(key) ? string.Empty : DefaultText(key);
    }

    /// <summary>
    /// The hash rule itself stays in ClientEntryRestrictionAnnouncementPolicy.
    /// </summary>
    public static string AudioHash(string? text)
        => ClientEntryRestrictionAnnouncementPolicy.BuildAudioHash(text);
}

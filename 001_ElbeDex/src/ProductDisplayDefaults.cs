/*
 * Holds the defaults, limits and normalization rules for product display settings: season
 * headlines, bank-transfer account rules, scheduled product notices, the bank-transfer privacy
 * consent text and the custom font scale. Each Normalize method accepts null or malformed input
 * and returns a bounded, filled-in value, falling back to the constants declared here, so callers
 * can store or render the result without further checks. Bank account rules pass through
 * NormalizeBankAccountRules, which also marks a single default rule whenever any rule remains, and
 * MergeLegacyBankAccountIntoRules calls it twice. The notice helpers all build on
 * NormalizeProductNoticePost and renormalize their input before deciding visibility or formatting
 * text.
 */
using System.Text.RegularExpressions;

namespace ElbeDex;

public static class ProductDisplayDefaults
{
    public const bool DefaultShowSoldOutProductsInClient = true;
    public const bool DefaultProductNoticeEnabled = false;
    /// <summary>
    /// Priority given to the rule synthesized from legacy single-account fields. The bank-rule
    /// limits below bound how many rules are kept and clamp priority to ±10000 and minimum usage
    /// minutes to 0..10,000,000.
    /// </summary>
    public const int DefaultBankAccountRulePriority = 100;
    public const int MaxBankAccountRuleCount = 100;
    public const int MaxBankAccountRulePriority = 10000;
    public const int MaxBankAccountRuleUsageMinutes = 10000000;
    public const int MaxProductNoticePostCount = 50;
    /// <summary>
    /// Canonical lowercase day IDs stored in ScheduleDays. NormalizeProductNoticeScheduleDay maps
    /// English and Korean spellings onto these values.
    /// </summary>
    public const string ProductNoticeScheduleDayMonday = "mon";
    public const string ProductNoticeScheduleDayTuesday = "tue";
    public const string ProductNoticeScheduleDayWednesday = "wed";
    public const string ProductNoticeScheduleDayThursday = "thu";
    public const string ProductNoticeScheduleDayFriday = "fri";
    public const string ProductNoticeScheduleDaySaturday = "sat";
    public const string ProductNoticeScheduleDaySunday = "sun";

    /// <summary>
    /// Default notice display window, which covers the whole day. The window is also reset to these
    /// values whenever a start time falls after its end time.
    /// </summary>
    public const string DefaultProductNoticeScheduleStartTime = "00:00";
    public const string DefaultProductNoticeScheduleEndTime = "23:59";

    /// <summary>
    /// Display time modes compared with the unmanned-time flag in
    /// IsProductNoticeDisplayTimeModeActive. Any unrecognized mode normalizes to "all".
    /// </summary>
    public const string ProductNoticeDisplayTimeModeAll = "all";
    public const string ProductNoticeDisplayTimeModeUnmanned = "unmanned";
    public const string ProductNoticeDisplayTimeModeManned = "manned";
    public const string DefaultProductNoticeDisplayTimeMode = ProductNoticeDisplayTimeModeAll;
    /// <summary>
    /// Monday-first order used to sort normalized schedule days, to supply all seven days when none
    /// are valid, and to detect the every-day case in FormatProductNoticeScheduleDays.
    /// </summary>
    private static readonly string[] ProductNoticeScheduleDayOrder =
    [
        ProductNoticeScheduleDayMonday,
        ProductNoticeScheduleDayTuesday,
        ProductNoticeScheduleDayWednesday,
        ProductNoticeScheduleDayThursday,
        ProductNoticeScheduleDayFriday,
        ProductNoticeScheduleDaySaturday,
        ProductNoticeScheduleDaySunday
    ];
    /// <summary>
    /// Font scale presets. A custom scale is kept within 0.9..1.5 by NormalizeCustomFontScale.
    /// </summary>
    public const double NormalFontScale = 1.0;
    public const double SeniorFontScale = 1.45;
    public const double DefaultCustomFontScale = 1.12;
    public const double MinCustomFontScale = 0.9;
    public const double MaxCustomFontScale = 1.5;

    public const string DefaultBankTransferPrivacyConsentTitle = "계좌이체 개인정보 수집·이용 동의";
    public const string DefaultBankTransferPrivacyConsentContent =
        "계좌이체 개인정보 수집·이용 동의\r\n\r\n" +
        "제1조(처리 주체와 목적)\r\n개인정보처리자는 결제를 이용하는 해당 PC방의 운영자입니다. 매장 운영자는 계좌이체 입금 확인, 주문·시간충전 처리, 중복·오입금 확인, 취소·환불과 문의 응대를 위해 아래 정보를 처리합니다. 매장 상호와 연락처는 매장 안내 또는 카운터에서 확인할 수 있습니다.\r\n\r\n" +
        "제2조(수집·이용 항목)\r\n입금자명, 입금 금액·일시, 은행 알림에 포함된 은행명과 계좌 표시정보, 주문·시간충전 식별정보, 회원 또는 좌석 식별정보를 처리합니다. 입금 알림 자동 확인을 사용하는 매장에서는 운영자가 연결한 휴대전화의 은행 앱 알림 제목·본문, 앱 이름·패키지명, 알림 시각, 기기 식별값·이름도 처리합니다. 알림에 포함되지 않은 송금인의 전체 계좌번호를 별도로 조회하지 않습니다. 환불을 신청하는 경우에는 신청 화면에서 안내한 환불계좌·예금주 등 필요한 정보를 따로 입력받습니다.\r\n\r\n" +
        "제3조(입금 확인 과정)\r\n운영자가 알림 접근과 전송에 동의하고 연결한 휴대전화에서 은행 앱의 입금 알림을 읽어 해당 매장 DB서버로 직접 전달하고, 카운터에서 신청한 금액·입금자명 등과 대조합니다. 이 프로그램이 은행 로그인 비밀번호, 계좌 비밀번호, 보안카드·인증번호를 요구하지는 않습니다. 연결 기기의 운영자는 은행 알림에 결제와 관계없는 정보가 포함되지 않도록 수집 앱과 알림 설정을 확인해야 합니다.\r\n\r\n" +
        "제4조(보유·이용 기간)\r\n자동 입금 확인용 알림과 입금 확인 내역은 기준 시각(수집·입금 시각)으로부터 14일이 지난 자료를 프로그램의 정리 과정에서 삭제합니다. 주문·시간충전·정산·환불 기록과 법령에 따라 보관해야 하는 거래 기록은 이 14일 정리 대상과 다르며, 매장 개인정보 처리방침과 관련 법령에서 정한 기간에 따라 보관합니다. 목적을 달성하고 별도 보관 근거가 없는 개인정보는 지체 없이 파기합니다.\r\n\r\n" +
        "제5조(거부와 권리 행사)\r\n동의를 거부할 수 있습니다. 거부하면 입금자 정보 대조가 필요한 계좌이체 결제·시간충전을 이용할 수 없으며, 매장에서 제공하는 다른 결제수단은 이용할 수 있습니다. 열람·정정·삭제·처리정지·동의 철회는 해당 매장 카운터 또는 매장 개인정보 문의 담당자에게 요청해 주세요. 법령상 보관 의무가 있는 정보는 그 의무가 끝날 때까지 삭제가 제한될 수 있습니다. 타인 명의로 입금할 때에는 입금자에게 이 안내를 전달하고 적법한 이용 권한을 확인해 주세요. 이 동의가 다른 사람의 동의를 대신하지는 않습니다.\r\n\r\n" +
        "위 필수 항목과 목적, 보유 기간, 거부 시 영향을 확인하고 해당 계좌이체 결제를 위한 개인정보 수집·이용에 동의합니다.";

    public const string DefaultAutumnHeadline = "엔플에 가을이 · 가을빛으로 물든 메뉴 · 잠깐의 휴식, 따뜻한 한 입";
    /// <summary>
    /// Maximum headline length in UTF-16 chars. NormalizeSeasonHeadline applies it to both the
    /// autumn and the Chuseok headline.
    /// </summary>
    public const int MaxAutumnHeadlineLength = 160;
    public const string DefaultChuseokHeadline = "엔플에 추석이 · 더도 말고 덜도 말고 한가위만 같아라 · 송편 · 모듬전 · 식혜 · 약과";

    public static string NormalizeAutumnHeadline(string? value)
    {
        return NormalizeSeasonHeadline(value, DefaultAutumnHeadline);
    }

    public static string NormalizeChuseokHeadline(string? value)
    {
        return NormalizeSeasonHeadline(value, DefaultChuseokHeadline);
    }

    /// <summary>
    /// Chooses the Chuseok headline only when the layout is a Chuseok layout; every other layout,
    /// null included, gets the autumn headline. A null settings object falls back to the matching
    /// default text.
    /// </summary>
    public static string ResolveSeasonHeadline(ProductDisplaySettingsSnapshot? settings, string? layout)
    {
        if (!ProductOrderLayouts.IsChuseokLayout(layout))
        {
            return NormalizeAutumnHeadline(settings?.AutumnHeadline);
        }

        return NormalizeChuseokHeadline(settings?.ChuseokHeadline);
    }

    /// <summary>
    /// Collapses every whitespace run to a single space and trims the result. Blank input returns
    /// the fallback, and anything longer than 160 chars is cut to 160.
    /// </summary>
    private static string NormalizeSeasonHeadline(string? value, string fallback)
    {
        var normalized = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        if (normalized.Length == 0)
        {
            return fallback;
        }

        if (normalized.Length <= MaxAutumnHeadlineLength)
        {
            return normalized;
        }

        // If char 160 (index 159) is a high surrogate, the cut is made at 159 so a surrogate pair
        // is never split. For example, an emoji occupying indexes 159–160 is dropped whole instead
        // of leaving half a pair.
        var cutLength = char.IsHighSurrogate(normalized[MaxAutumnHeadlineLength - 1])
            ? MaxAutumnHeadlineLength - 1
            : MaxAutumnHeadlineLength;
        return normalized[..cutLength].TrimEnd();
    }

    /// <summary>
    /// Arguments are positional, so their order must match the ProductDisplaySettingsSnapshot
    /// constructor. Bank rules, notices and other optional parts start as null, and the consent
    /// text starts as the built-in default.
    /// </summary>
    public static ProductDisplaySettingsSnapshot CreateDefaultSettings()
    {
        return new ProductDisplaySettingsSnapshot(
            string.Empty,
            "normal",
            DefaultCustomFontScale,
            false,
            "default",
            DefaultShowSoldOutProductsInClient,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            DefaultBankTransferPrivacyConsentTitle,
            DefaultBankTransferPrivacyConsentContent,
            DefaultProductNoticeEnabled,
            null,
            null,
            true,
            DefaultAutumnHeadline,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Returns at most 100 cleaned rules, each with a unique ID. When the input yields no rules, a
    /// rule built from the legacy bank fields is used instead, provided any of them is non-blank.
    /// When the result is non-empty, exactly one rule is marked default and that rule is widened to
    /// match every usage scope and customer.
    /// </summary>
    public static IReadOnlyList<BankAccountRuleSnapshot> NormalizeBankAccountRules(
        IEnumerable<BankAccountRuleSnapshot>? rules,
        string? legacyBankName = null,
        string? legacyBankAccountHolderName = null,
        string? legacyBankAccountNumber = null)
    {
        var normalized = new List<BankAccountRuleSnapshot>();
        var usedRuleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sourceIndex = 0;
        foreach (var rule in rules ?? Array.Empty<BankAccountRuleSnapshot>())
        {
            // Null rules are skipped without consuming an index. Once 100 rules are kept, the
            // remaining input is ignored, but the loop still runs through it.
            if (rule is null || normalized.Count >= MaxBankAccountRuleCount)
            {
                continue;
            }

            sourceIndex++;
            // Fallback ID built from the 1-based position and a fresh GUID, for example
            // "bank-account-3-<32 hex chars>". It is used both when NormalizeIdentifier falls back
            // and when the normalized ID repeats one seen earlier.
            var fallbackRuleId = $"bank-account-{sourceIndex}-{Guid.NewGuid():N}";
            var ruleId = InputSecurity.NormalizeIdentifier(rule.RuleId, 80, fallbackRuleId);
            // IDs are compared case-insensitively, so "Main" and "main" collide and the second
            // rule receives its generated fallback ID.
            if (!usedRuleIds.Add(ruleId))
            {
                ruleId = fallbackRuleId;
                usedRuleIds.Add(ruleId);
            }

            var ruleName = InputSecurity.NormalizePlainText(rule.RuleName, 80, false);
            if (string.IsNullOrWhiteSpace(ruleName))
            {
                // A blank name becomes a numbered label from the same position counter, e.g. the
                // third kept rule gets the suffix 3.
                ruleName = $"입금계좌 {sourceIndex}";
            }

            normalized.Add(rule with
            {
                RuleId = ruleId,
                RuleName = ruleName,
                BankName = InputSecurity.NormalizePlainText(rule.BankName, 60, false),
                BankAccountHolderName = InputSecurity.NormalizePlainText(rule.BankAccountHolderName, 60, false),
                BankAccountNumber = InputSecurity.NormalizePlainText(rule.BankAccountNumber, 120, false),
                UsageScope = BankAccountRuleUsageScopes.Normalize(rule.UsageScope),
                CustomerType = BankAccountRuleCustomerTypes.Normalize(rule.CustomerType),
                MembershipGrade = InputSecurity.NormalizePlainText(rule.MembershipGrade, 60, false),
                MinimumTotalUsageMinutes = Math.Clamp(rule.MinimumTotalUsageMinutes, 0, MaxBankAccountRuleUsageMinutes),
                Priority = Math.Clamp(rule.Priority, -MaxBankAccountRulePriority, MaxBankAccountRulePriority)
            });
        }

        // Legacy fallback. The synthesized rule uses the fixed ID "legacy-default", a scope and
        // customer type of All, no grade, zero minutes and the default priority 100.
        if (normalized.Count == 0)
        {
            var fallbackBankName = InputSecurity.NormalizePlainText(legacyBankName, 60, false);
            var fallbackHolderName = InputSecurity.NormalizePlainText(legacyBankAccountHolderName, 60, false);
            var fallbackAccountNumber = InputSecurity.NormalizePlainText(legacyBankAccountNumber, 120, false);
            if (!string.IsNullOrWhiteSpace(fallbackBankName)
                || !string.IsNullOrWhiteSpace(fallbackHolderName)
                || !string.IsNullOrWhiteSpace(fallbackAccountNumber))
            {
                normalized.Add(new BankAccountRuleSnapshot(
                    "legacy-default",
                    "기본 계좌",
                    fallbackBankName,
                    fallbackHolderName,
                    fallbackAccountNumber,
                    true,
                    true,
                    BankAccountRuleUsageScopes.All,
                    BankAccountRuleCustomerTypes.All,
                    string.Empty,
                    0,
                    DefaultBankAccountRulePriority));
            }
        }

        // Default selection order: the first rule already flagged default, otherwise the first
        // enabled rule with an account number, otherwise the first rule. With no rules, the index
        // stays -1 and no rule is marked.
        var defaultIndex = normalized.FindIndex(rule => rule.IsDefault);
        if (defaultIndex < 0)
        {
            defaultIndex = normalized.FindIndex(rule => rule.IsEnabled && IsConfiguredBankAccountRule(rule));
        }
        if (defaultIndex < 0 && normalized.Count > 0)
        {
            defaultIndex = 0;
        }

        for (var i = 0; i < normalized.Count; i++)
        {
            var item = normalized[i];
            var isDefault = i == defaultIndex;
            // Rewrites every rule so that only the chosen index keeps IsDefault. The default also
            // loses its scope, customer, grade and usage-minute restrictions, so it can serve as
            // the catch-all.
            normalized[i] = item with
            {
                IsDefault = isDefault,
                UsageScope = isDefault ? BankAccountRuleUsageScopes.All : item.UsageScope,
                CustomerType = isDefault ? BankAccountRuleCustomerTypes.All : item.CustomerType,
                MembershipGrade = isDefault ? string.Empty : item.MembershipGrade,
                MinimumTotalUsageMinutes = isDefault ? 0 : item.MinimumTotalUsageMinutes
            };
        }

        return normalized;
    }

    /// <summary>
    /// A rule counts as configured only when its account number is non-blank. Bank and holder names
    /// are not checked.
    /// </summary>
    public static bool IsConfiguredBankAccountRule(BankAccountRuleSnapshot? rule)
    {
        return rule is not null
               && !string.IsNullOrWhiteSpace(rule.BankAccountNumber);
    }

    /// <summary>
    /// Returns the first rule that is enabled, flagged default and configured, or null. Unlike the
    /// normalizer, it does not fall back to another rule.
    /// </summary>
    public static BankAccountRuleSnapshot? ResolveDefaultBankAccountRule(IEnumerable<BankAccountRuleSnapshot>? rules)
    {
        return (rules ?? [])
            .ToList()
            .FirstOrDefault(rule => rule.IsEnabled && rule.IsDefault && IsConfiguredBankAccountRule(rule));
    }

    /// <summary>
    /// Writes legacy single-account fields into the current default rule, or into the first rule
    /// when none is flagged. The rule is forced enabled and default, and the list is then
    /// renormalized so the new values are length-limited and the default-only constraints are
    /// reapplied.
    /// </summary>
    public static IReadOnlyList<BankAccountRuleSnapshot> MergeLegacyBankAccountIntoRules(
        IEnumerable<BankAccountRuleSnapshot>? existingRules,
        string? bankName,
        string? bankAccountHolderName,
        string? bankAccountNumber)
    {
        var normalized = NormalizeBankAccountRules(existingRules).ToList();
        if (normalized.Count == 0)
        {
            // With no existing rules, the result is the legacy-only rule, or an empty list when
            // all three legacy fields are blank.
            return NormalizeBankAccountRules(null, bankName, bankAccountHolderName, bankAccountNumber);
        }

        var defaultIndex = normalized.FindIndex(rule => rule.IsDefault);
        if (defaultIndex < 0)
        {
            defaultIndex = 0;
        }

        normalized[defaultIndex] = normalized[defaultIndex] with
        {
            BankName = bankName ?? string.Empty,
            BankAccountHolderName = bankAccountHolderName ?? string.Empty,
            BankAccountNumber = bankAccountNumber ?? string.Empty,
            IsEnabled = true,
            IsDefault = true
        };
        return NormalizeBankAccountRules(normalized);
    }

    /// <summary>
    /// Cleans each notice, drops those with a blank title, collapses duplicate IDs, then sorts and
    /// keeps at most 50.
    /// </summary>
    public static IReadOnlyList<ProductNoticePostSnapshot> NormalizeProductNoticePosts(IEnumerable<ProductNoticePostSnapshot>? notices)
    {
        var normalized = new List<ProductNoticePostSnapshot>();
        // Each notice's position supplies the sort order it receives when its own order is not
        // positive: 10, 20, 30 and so on. The counter also advances for notices later dropped.
        var fallbackSortOrder = 10;

        foreach (var notice in notices ?? [])
        {
            var normalizedNotice = NormalizeProductNoticePost(notice, fallbackSortOrder);
            fallbackSortOrder += 10;
            if (string.IsNullOrWhiteSpace(normalizedNotice.Title))
            {
                continue;
            }

            // A notice whose ID repeats an earlier one, compared case-insensitively, replaces that
            // earlier entry, so the last occurrence wins.
            var duplicateIndex = normalized.FindIndex(item => string.Equals(item.NoticeId, normalizedNotice.NoticeId, StringComparison.OrdinalIgnoreCase));
            if (duplicateIndex >= 0)
            {
                normalized[duplicateIndex] = normalizedNotice;
            }
            else
            {
                normalized.Add(normalizedNotice);
            }
        }

        // Sorted by ascending SortOrder, then PublishedDate descending, compared as text rather
        // than parsed dates, then Title. Take(50) applies after sorting, so the lowest sort orders
        // survive.
        return normalized
            .OrderBy(notice => notice.SortOrder)
            .ThenByDescending(notice => notice.PublishedDate, StringComparer.OrdinalIgnoreCase)
            .ThenBy(notice => notice.Title, StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxProductNoticePostCount)
            .ToList();
    }

    /// <summary>
    /// A null notice becomes a blank, visible, unscheduled notice. Its title is blank, so
    /// NormalizeProductNoticePosts would drop it.
    /// </summary>
    public static ProductNoticePostSnapshot NormalizeProductNoticePost(ProductNoticePostSnapshot? notice, int fallbackSortOrder = 10)
    {
        notice ??= new ProductNoticePostSnapshot(
            Guid.NewGuid().ToString("N"),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            fallbackSortOrder,
            true,
            false,
            null,
            DefaultProductNoticeScheduleStartTime,
            DefaultProductNoticeScheduleEndTime,
            ProductNoticeDisplayTimeModeAll);

        var normalizedNoticeId = InputSecurity.NormalizeIdentifier(notice.NoticeId, 80, Guid.NewGuid().ToString("N"));
        // Zero or negative sort orders are replaced by the caller's fallback.
        var normalizedSortOrder = notice.SortOrder <= 0 ? fallbackSortOrder : notice.SortOrder;
        var normalizedScheduleStartTime = NormalizeProductNoticeScheduleTime(
            notice.ScheduleStartTime,
            DefaultProductNoticeScheduleStartTime);
        var normalizedScheduleEndTime = NormalizeProductNoticeScheduleTime(
            notice.ScheduleEndTime,
            DefaultProductNoticeScheduleEndTime);

        // Windows cannot span midnight. If the start falls after the end, e.g. 22:00–06:00, both
        // reset to 00:00–23:59 and the notice shows all day.
        if (TryParseProductNoticeScheduleTime(normalizedScheduleStartTime, out var startTime)
            && TryParseProductNoticeScheduleTime(normalizedScheduleEndTime, out var endTime)
            && startTime > endTime)
        {
            normalizedScheduleStartTime = DefaultProductNoticeScheduleStartTime;
            normalizedScheduleEndTime = DefaultProductNoticeScheduleEndTime;
        }

        return notice with
        {
            NoticeId = normalizedNoticeId,
            Title = InputSecurity.NormalizePlainText(notice.Title, 100, false),
            Summary = string.Empty,
            Body = InputSecurity.NormalizeRichTextPayload(notice.Body, 6 * 1024 * 1024),
            PublishedDate = InputSecurity.NormalizePlainText(notice.PublishedDate, 20, false),
            SortOrder = normalizedSortOrder,
            UseSchedule = notice.UseSchedule,
            ScheduleDays = NormalizeProductNoticeScheduleDays(notice.ScheduleDays),
            ScheduleStartTime = normalizedScheduleStartTime,
            ScheduleEndTime = normalizedScheduleEndTime,
            DisplayTimeMode = NormalizeProductNoticeDisplayTimeMode(notice.DisplayTimeMode)
        };
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive, and Korean aliases are accepted. Any other value,
    /// including null, maps to "all".
    /// </summary>
    public static string NormalizeProductNoticeDisplayTimeMode(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            ProductNoticeDisplayTimeModeUnmanned or "무인" or "무인시간" => ProductNoticeDisplayTimeModeUnmanned,
            ProductNoticeDisplayTimeModeManned
            or "유인"
            or "무인외"
            or "무인외시간" => ProductNoticeDisplayTimeModeManned,
            _ => ProductNoticeDisplayTimeModeAll
        };
    }

    /// <summary>
    /// An unmanned-mode notice is active only during unmanned time, and a manned-mode notice only
    /// outside it. All-mode notices are always active.
    /// </summary>
    public static bool IsProductNoticeDisplayTimeModeActive(string? mode, bool isUnmannedTimeActive)
    {
        return NormalizeProductNoticeDisplayTimeMode(mode) switch
        {
            ProductNoticeDisplayTimeModeUnmanned => isUnmannedTimeActive,
            ProductNoticeDisplayTimeModeManned => !isUnmannedTimeActive,
            _ => true
        };
    }

    /// <summary>
    /// Human-readable Korean label for the normalized mode, used in
    /// FormatProductNoticeScheduleSummary.
    /// </summary>
    public static string FormatProductNoticeDisplayTimeMode(string? mode)
    {
        return NormalizeProductNoticeDisplayTimeMode(mode) switch
        {
            ProductNoticeDisplayTimeModeUnmanned => "무인시간",
            ProductNoticeDisplayTimeModeManned => "무인외 시간",
            _ => "전체 시간"
        };
    }

    /// <summary>
    /// Unrecognized entries are dropped and duplicates removed. An empty result means all seven
    /// days rather than none, and the output is sorted Monday to Sunday, e.g. ["일", "mon", "Mon"]
    /// becomes ["mon", "sun"].
    /// </summary>
    public static IReadOnlyList<string> NormalizeProductNoticeScheduleDays(IEnumerable<string>? days)
    {
        var normalized = new List<string>();
        foreach (var item in days ?? [])
        {
            var day = NormalizeProductNoticeScheduleDay(item);
            if (!string.IsNullOrWhiteSpace(day) && !normalized.Any(existing => string.Equals(existing, day, StringComparison.OrdinalIgnoreCase)))
            {
                normalized.Add(day);
            }
        }

        if (normalized.Count == 0)
        {
            return ProductNoticeScheduleDayOrder.ToList();
        }

        return normalized
            .OrderBy(day => Array.IndexOf(ProductNoticeScheduleDayOrder, day))
            .ToList();
    }

    /// <summary>
    /// Reformats a valid time as two-digit "hh:mm", otherwise returns the fallback. If the fallback
    /// is also invalid, "00:00" is returned instead. The input is normalized with a limit of 5, the
    /// length of "hh:mm".
    /// </summary>
    public static string NormalizeProductNoticeScheduleTime(string? value, string fallback)
    {
        var fallbackText = TryParseProductNoticeScheduleTime(fallback, out var fallbackTime)
            ? fallbackTime.ToString("hh\\:mm", System.Globalization.CultureInfo.InvariantCulture)
            : DefaultProductNoticeScheduleStartTime;

        return TryParseProductNoticeScheduleTime(InputSecurity.NormalizePlainText(value, 5, false), out var parsedTime)
            ? parsedTime.ToString("hh\\:mm", System.Globalization.CultureInfo.InvariantCulture)
            : fallbackText;
    }

    /// <summary>
    /// Accepts only the exact "hh:mm" form, after trimming, within 00:00 to 23:59. Anything else
    /// returns false.
    /// </summary>
    public static bool TryParseProductNoticeScheduleTime(string? value, out TimeSpan time)
    {
        if (!TimeSpan.TryParseExact(
            (value ?? string.Empty).Trim(),
            "hh\\:mm",
            System.Globalization.CultureInfo.InvariantCulture,
            out time))
        {
            return false;
        }

        return time >= TimeSpan.Zero && time <= new TimeSpan(23, 59, 0);
    }

    /// <summary>
    /// Renormalizes the notice first, so raw stored values are handled the same way as saved ones.
    /// It checks visibility, display mode, schedule day and time window in that order.
    /// </summary>
    public static bool IsProductNoticeActiveNow(
        ProductNoticePostSnapshot? notice,
        DateTime localNow,
        bool isUnmannedTimeActive)
    {
        var normalizedNotice = NormalizeProductNoticePost(notice);
        if (!normalizedNotice.IsVisible)
        {
            return false;
        }

        if (!IsProductNoticeDisplayTimeModeActive(normalizedNotice.DisplayTimeMode, isUnmannedTimeActive))
        {
            return false;
        }

        if (!normalizedNotice.UseSchedule)
        {
            return true;
        }

        var currentDay = GetProductNoticeScheduleDayId(localNow.DayOfWeek);
        var scheduledDays = NormalizeProductNoticeScheduleDays(normalizedNotice.ScheduleDays);
        if (!scheduledDays.Any(day => string.Equals(day, currentDay, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Defensive reset to the full day if the stored times are unparseable or inverted.
        // Normalization should already have prevented both cases.
        if (!TryParseProductNoticeScheduleTime(normalizedNotice.ScheduleStartTime, out var startTime)
            || !TryParseProductNoticeScheduleTime(normalizedNotice.ScheduleEndTime, out var endTime)
            || startTime > endTime)
        {
            startTime = TimeSpan.Zero;
            endTime = new TimeSpan(23, 59, 0);
        }

        // Seconds are dropped and both ends are inclusive. With 09:00–18:00, 18:00:45 counts as
        // 18:00 and is active, while 18:01 is not.
        var currentTime = new TimeSpan(localNow.Hour, localNow.Minute, 0);
        return currentTime >= startTime && currentTime <= endTime;
    }
    /// <summary>
    /// True when at least one notice that survives normalization uses a schedule. Notices with
    /// blank titles are dropped first and never count.
    /// </summary>
    public static bool ContainsScheduledProductNotices(IEnumerable<ProductNoticePostSnapshot>? notices)
    {
        return NormalizeProductNoticePosts(notices).Any(notice => notice.UseSchedule);
    }

    /// <summary>
    /// Unscheduled notices show the mode plus an always-public label. Scheduled ones show the mode,
    /// the day text and the start~end window.
    /// </summary>
    public static string FormatProductNoticeScheduleSummary(ProductNoticePostSnapshot? notice)
    {
        var normalized = NormalizeProductNoticePost(notice);
        var modeText = FormatProductNoticeDisplayTimeMode(normalized.DisplayTimeMode);
        if (!normalized.UseSchedule)
        {
            return $"{modeText} / 항상 공개";
        }

        return $"{modeText} / {FormatProductNoticeScheduleDays(normalized.ScheduleDays)} {normalized.ScheduleStartTime}~{normalized.ScheduleEndTime}";
    }

    /// <summary>
    /// Collapses common sets into one Korean word: all seven days become every day, Monday to
    /// Friday becomes weekdays, and Saturday plus Sunday becomes weekend. Other sets are listed as
    /// comma-separated short day names in Monday-first order. Empty input normalizes to all seven
    /// days and therefore reads as every day.
    /// </summary>
    public static string FormatProductNoticeScheduleDays(IEnumerable<string>? days)
    {
        var normalizedDays = NormalizeProductNoticeScheduleDays(days);
        if (normalizedDays.Count == ProductNoticeScheduleDayOrder.Length
            && ProductNoticeScheduleDayOrder.All(day => normalizedDays.Any(selected => string.Equals(selected, day, StringComparison.OrdinalIgnoreCase))))
        {
            return "매일";
        }

        // This count check is reliable because normalization has already removed duplicates and
        // invalid days.
        if (normalizedDays.Count == 5
            && normalizedDays.All(day => day is ProductNoticeScheduleDayMonday or ProductNoticeScheduleDayTuesday or ProductNoticeScheduleDayWednesday or ProductNoticeScheduleDayThursday or ProductNoticeScheduleDayFriday))
        {
            return "평일";
        }

        if (normalizedDays.Count == 2
            && normalizedDays.All(day => day is ProductNoticeScheduleDaySaturday or ProductNoticeScheduleDaySunday))
        {
            return "주말";
        }

        return string.Join(", ", normalizedDays.Select(ToProductNoticeScheduleDayDisplayName));
    }

    /// <summary>
    /// Trimmed, lowercased match against the ID, the full English name, and the full and
    /// one-character Korean names. Anything else returns an empty string, which callers discard.
    /// </summary>
    private static string NormalizeProductNoticeScheduleDay(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            ProductNoticeScheduleDayMonday or "월요일" or "monday" or "월" => ProductNoticeScheduleDayMonday,
            ProductNoticeScheduleDayTuesday or "화요일" or "tuesday" or "화" => ProductNoticeScheduleDayTuesday,
            ProductNoticeScheduleDayWednesday or "수요일" or "wednesday" or "수" => ProductNoticeScheduleDayWednesday,
            ProductNoticeScheduleDayThursday or "목요일" or "thursday" or "목" => ProductNoticeScheduleDayThursday,
            ProductNoticeScheduleDayFriday or "금요일" or "friday" or "금" => ProductNoticeScheduleDayFriday,
            ProductNoticeScheduleDaySaturday or "토요일" or "saturday" or "토" => ProductNoticeScheduleDaySaturday,
            ProductNoticeScheduleDaySunday or "일요일" or "sunday" or "일" => ProductNoticeScheduleDaySunday,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Sunday is the default arm, so every DayOfWeek value maps to some ID.
    /// </summary>
    private static string GetProductNoticeScheduleDayId(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Monday => ProductNoticeScheduleDayMonday,
            DayOfWeek.Tuesday => ProductNoticeScheduleDayTuesday,
            DayOfWeek.Wednesday => ProductNoticeScheduleDayWednesday,
            DayOfWeek.Thursday => ProductNoticeScheduleDayThursday,
            DayOfWeek.Friday => ProductNoticeScheduleDayFriday,
            DayOfWeek.Saturday => ProductNoticeScheduleDaySaturday,
            _ => ProductNoticeScheduleDaySunday
        };
    }

    private static string ToProductNoticeScheduleDayDisplayName(string day)
    {
        // Input is renormalized, so aliases such as "monday" also produce a short Korean name.
        // Unknown values yield an empty string.
        return NormalizeProductNoticeScheduleDay(day) switch
        {
            ProductNoticeScheduleDayMonday => "월",
            ProductNoticeScheduleDayTuesday => "화",
            ProductNoticeScheduleDayWednesday => "수",
            ProductNoticeScheduleDayThursday => "목",
            ProductNoticeScheduleDayFriday => "금",
            ProductNoticeScheduleDaySaturday => "토",
            ProductNoticeScheduleDaySunday => "일",
            _ => string.Empty
        };
    }

    public static string NormalizeBankTransferPrivacyConsentTitle(string? title)
    {
        // Titles are limited to 80 chars, and a blank title reverts to the built-in default.
        var normalized = InputSecurity.NormalizePlainText(title, 80, false);
        return string.IsNullOrWhiteSpace(normalized)
            ? DefaultBankTransferPrivacyConsentTitle
            : normalized;
    }

    public static string NormalizeBankTransferPrivacyConsentContent(string? content)
    {
        // Content is limited to 4000 chars with the multi-line flag set. Blank content reverts to
        // the built-in default text.
        var normalized = InputSecurity.NormalizePlainText(content, 4000, true);
        return string.IsNullOrWhiteSpace(normalized)
            ? DefaultBankTransferPrivacyConsentContent
            : normalized;
    }

    /// <summary>
    /// NaN and infinities return the default 1.12. Other values are clamped to 0.9..1.5 and rounded
    /// to two decimals, e.g. 1.456 becomes 1.46 and 3.0 becomes 1.5.
    /// </summary>
    public static double NormalizeCustomFontScale(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return DefaultCustomFontScale;
        }

        return Math.Round(Math.Clamp(value, MinCustomFontScale, MaxCustomFontScale), 2);
    }
}

/*
 * Handles member deletion timing, grade-based discounts and grade icons. MemberDeletionPolicy
 * stamps a deletion request with round-trip timestamps and a purge date 30 days later. IsPurgeDue,
 * PurgeExpired and ActiveOnly read those strings back through TryParseUtc to filter member lists.
 * MemberGradeSettingsDocument rebuilds a settings document without bad or duplicate grades. It
 * resolves a discount percentage by case-insensitive grade name, either from the document's text
 * inputs or from rate snapshots, and caps rate-plan discounts at 99. MemberGradeIconCatalog limits
 * icon keys to a fixed set and maps them to asset paths and display names.
 */
using System.Globalization;

namespace ElbeDex;

public static class MemberDeletionPolicy
{
    /// <summary>
    /// Grace period between a deletion request and the scheduled purge; MarkDeletionRequested adds
    /// it to the request time, so a request at time T schedules the purge at T plus 30 days.
    /// </summary>
    public const int DefaultGraceDays = 30;
    public const string CounterDeletionReason = "counter-delete";
    public const string ClientWithdrawalReason = "client-withdrawal";
    public const string DormantCleanupReason = "dormant-cleanup";

    /// <summary>
    /// Returns a copy made with a record with-expression. Both timestamps are written in round-trip
    /// "O" format so TryParseUtc can read them back exactly. A blank or whitespace reason falls
    /// back to CounterDeletionReason, and any other reason is stored trimmed.
    /// </summary>
    public static MemberProfileSnapshot MarkDeletionRequested(
        MemberProfileSnapshot member,
        string reason,
        DateTime? requestedAtUtc = null)
    {
        // Converting to UTC first keeps the stored times comparable with the UTC purge checks; a
        // value whose Kind is Unspecified is treated as local by ToUniversalTime.
        var requestedAt = (requestedAtUtc ?? DateTime.UtcNow).ToUniversalTime();
        var scheduledAt = requestedAt.AddDays(DefaultGraceDays);
        return member with
        {
            DeletionRequestedAtUtc = requestedAt.ToString("O", CultureInfo.InvariantCulture),
            DeleteScheduledAtUtc = scheduledAt.ToString("O", CultureInfo.InvariantCulture),
            DeletionReason = string.IsNullOrWhiteSpace(reason) ? CounterDeletionReason : reason.Trim()
        };
    }

    /// <summary>
    /// Either timestamp being non-blank counts as requested, so a member that has only a schedule
    /// still reads as pending deletion. A null member does not count as requested.
    /// </summary>
    public static bool IsDeletionRequested(MemberProfileSnapshot? member)
    {
        return member is not null
            && (!string.IsNullOrWhiteSpace(member.DeletionRequestedAtUtc)
                || !string.IsNullOrWhiteSpace(member.DeleteScheduledAtUtc));
    }

    /// <summary>
    /// A purge is due once the scheduled time is at or before now. A null member, a missing
    /// schedule or text that TryParseUtc cannot read all give false, so such members are not purged
    /// by PurgeExpired.
    /// </summary>
    public static bool IsPurgeDue(MemberProfileSnapshot? member, DateTime? nowUtc = null)
    {
        if (member is null || !TryParseUtc(member.DeleteScheduledAtUtc, out var scheduledAt))
        {
            return false;
        }

        var now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        return scheduledAt <= now;
    }

    /// <summary>
    /// Builds a new list of the members whose purge is not due and sets purged to true if at least
    /// one was dropped; the input sequence is not changed. Null entries are kept because IsPurgeDue
    /// returns false for them, and a null sequence yields an empty list.
    /// </summary>
    public static IReadOnlyList<MemberProfileSnapshot> PurgeExpired(
        IEnumerable<MemberProfileSnapshot> members,
        DateTime? nowUtc,
        out bool purged)
    {
        // Now is fixed once, so every member in the pass is judged against the same instant.
        var now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        var retained = new List<MemberProfileSnapshot>();
        purged = false;
        foreach (var member in members ?? Array.Empty<MemberProfileSnapshot>())
        {
            if (IsPurgeDue(member, now))
            {
                purged = true;
                continue;
            }

            retained.Add(member);
        }

        return retained;
    }

    /// <summary>
    /// Lazily filters out members with a pending deletion. Null entries pass through because
    /// IsDeletionRequested returns false for null.
    /// </summary>
    public static IEnumerable<MemberProfileSnapshot> ActiveOnly(IEnumerable<MemberProfileSnapshot> members)
    {
        return (members ?? Array.Empty<MemberProfileSnapshot>())
            .Where(member => !IsDeletionRequested(member));
    }

    /// <summary>
    /// Parses with RoundtripKind so a trailing Z or an offset keeps its meaning, then converts to
    /// UTC. Text with neither parses as Unspecified and is converted as if it were local time. On
    /// failure utcValue is DateTime.MinValue.
    /// </summary>
    public static bool TryParseUtc(string? value, out DateTime utcValue)
    {
        utcValue = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(value)
            || !DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return false;
        }

        utcValue = parsed.ToUniversalTime();
        return true;
    }
}

/// <summary>서버에 저장하는 회원구분 설정 전체 문서입니다.</summary>
public sealed class MemberGradeSettingsDocument
{
    public const int MaxRatePlanDiscountPercent = 99;

    public int SchemaVersion { get; set; }
    public List<MemberGradeSettingsSnapshot> Grades { get; set; } = new();

    /// <summary>
    /// Builds a new document, but the accepted grade objects are the same instances and are
    /// modified in place. Grades keep their input order. A grade is dropped if it is null, if its
    /// trimmed name is empty or longer than 40 characters, or if the name matches an earlier one
    /// ignoring case, so the first occurrence wins. A null document yields version 0 and no grades.
    /// </summary>
    public static MemberGradeSettingsDocument Normalize(MemberGradeSettingsDocument? document)
    {
        var normalized = new MemberGradeSettingsDocument
        {
            SchemaVersion = Math.Max(0, document?.SchemaVersion ?? 0)
        };
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var grade in document?.Grades ?? new List<MemberGradeSettingsSnapshot>())
        {
            var gradeName = (grade?.GradeName ?? string.Empty).Trim();
            if (grade is null || gradeName.Length == 0 || gradeName.Length > 40 || !seenNames.Add(gradeName))
            {
                continue;
            }

            grade.GradeName = gradeName;
            // Rank is renumbered from 0 by position among the kept grades, so with grades A, a
            // blank name and B the ranks become 0 and 1 and the gaps left by dropped entries
            // close.
            grade.Rank = normalized.Grades.Count;
            // Unknown icon keys are blanked rather than causing the grade to be dropped.
            grade.IconKey = MemberGradeIconCatalog.NormalizeIconKey(grade.IconKey);
            normalized.Grades.Add(grade);
        }

        return normalized;
    }

    /// <summary>회원구분 이름으로 상품구매 할인율을 구합니다.</summary>
    public static int ResolveProductPurchaseDiscountPercent(
        MemberGradeSettingsDocument? document,
        string? gradeName) =>
        ResolveDiscountPercentCore(
            document,
            gradeName,
            grade => grade.ProductPurchaseDiscountRateInput);

    /// <summary>회원구분 이름으로 요금제 충전 할인율을 구합니다 (최대 99%).</summary>
    public static int ResolveRatePlanPurchaseDiscountPercent(
        MemberGradeSettingsDocument? document,
        string? gradeName) =>
        Math.Min(
            MaxRatePlanDiscountPercent,
            ResolveDiscountPercentCore(
                document,
                gradeName,
                grade => grade.RatePlanPurchaseDiscountRateInput));

    /// <summary>
    /// The base price is floored at 0 and the discount is clamped to 0 through 99, and a zero on
    /// either side returns the base unchanged. Otherwise the discounted result is floored at 1, so
    /// a positive price never reaches zero.
    /// </summary>
    public static int ApplyRatePlanDiscount(int basePrice, int discountPercent)
    {
        var normalizedBase = Math.Max(0, basePrice);
        var normalizedDiscount = Math.Clamp(discountPercent, 0, MaxRatePlanDiscountPercent);
        if (normalizedBase == 0 || normalizedDiscount == 0)
        {
            return normalizedBase;
        }

        var discounted = MemberProductDiscountDefaults.ApplyPercentDiscount(normalizedBase, normalizedDiscount);
        return Math.Max(1, discounted);
    }

    /// <summary>
    /// Returns the rate of the first grade whose trimmed name equals the trimmed requested name,
    /// ignoring case; later duplicates are never read. Commas are stripped before integer parsing,
    /// so "1,5" reads as 15, while "12.5" or other non-integer text yields 0. Parsed values are
    /// clamped to 0 through 100. A null document, a blank name or no match also yields 0.
    /// </summary>
    private static int ResolveDiscountPercentCore(
        MemberGradeSettingsDocument? document,
        string? gradeName,
        Func<MemberGradeSettingsSnapshot, string> rateSelector)
    {
        var normalizedName = (gradeName ?? string.Empty).Trim();
        if (document is null || normalizedName.Length == 0)
        {
            return 0;
        }

        foreach (var grade in document.Grades ?? new List<MemberGradeSettingsSnapshot>())
        {
            if (grade is null)
            {
                continue;
            }

            var candidate = (grade.GradeName ?? string.Empty).Trim();
            if (!string.Equals(candidate, normalizedName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var rawRate = rateSelector(grade) ?? string.Empty;
            var normalizedRate = rawRate
                .Replace(",", string.Empty, StringComparison.Ordinal)
                .Trim();
            return int.TryParse(
                normalizedRate,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed)
                ? Math.Clamp(parsed, 0, 100)
                : 0;
        }

        return 0;
    }

    /// <summary>저장된 회원구분 스냅샷 목록에서 상품구매 할인율%를 구합니다.</summary>
    public static int ResolveProductPurchaseDiscountPercent(
        IReadOnlyList<MemberGradeProductDiscountRateSnapshot>? rates,
        string? gradeName) =>
        ResolveRateSnapshotPercentCore(
            rates,
            gradeName,
            rate => rate.DiscountPercent);

    /// <summary>저장된 회원구분 스냅샷 목록에서 요금제 충전 할인율%를 구합니다 (최대 99%).</summary>
    public static int ResolveRatePlanPurchaseDiscountPercent(
        IReadOnlyList<MemberGradeProductDiscountRateSnapshot>? rates,
        string? gradeName) =>
        Math.Min(
            MaxRatePlanDiscountPercent,
            ResolveRateSnapshotPercentCore(
                rates,
                gradeName,
                rate => rate.RatePlanDiscountPercent));

    /// <summary>
    /// Uses the same matching rule as ResolveDiscountPercentCore, applied to rate snapshots: the
    /// first trimmed, case-insensitive name match wins and its selected percent is clamped to 0
    /// through 100. Null input, a blank name or no match gives 0.
    /// </summary>
    private static int ResolveRateSnapshotPercentCore(
        IReadOnlyList<MemberGradeProductDiscountRateSnapshot>? rates,
        string? gradeName,
        Func<MemberGradeProductDiscountRateSnapshot, int> percentSelector)
    {
        var normalizedName = (gradeName ?? string.Empty).Trim();
        if (rates is null || normalizedName.Length == 0)
        {
            return 0;
        }

        foreach (var rate in rates)
        {
            if (rate is null)
                continue;
            var candidate = (rate.GradeName ?? string.Empty).Trim();
            if (!string.Equals(candidate, normalizedName, StringComparison.OrdinalIgnoreCase))
                continue;
            return Math.Clamp(percentSelector(rate), 0, 100);
        }

        return 0;
    }
}

/// <summary>Counter PC가 회원가입 때 한 번만 받는 회원구분별 상품구매 할인율 목록입니다.</summary>
public sealed record MemberGradeProductDiscountRateSnapshot(
    string GradeName,
    int DiscountPercent,
    int RatePlanDiscountPercent = 0);

/// <summary>회원가입 인증 응답이 전달하는 회원구분별 할인율 스냅샷입니다.</summary>
public sealed record MemberGradeProductDiscountRatesResponse(
    List<MemberGradeProductDiscountRateSnapshot>? Grades = null);

/// <summary>DB-backed 회원구분 설정 한 행입니다.</summary>
public sealed class MemberGradeSettingsSnapshot
{
    public int Rank { get; set; }
    public string GradeName { get; set; } = string.Empty;
    public string UsageTimeThresholdHoursInput { get; set; } = "0";
    public string ProductPurchaseThresholdAmountInput { get; set; } = "0";
    public string PcUsageDiscountRateInput { get; set; } = "0";
    public string ProductPurchaseDiscountRateInput { get; set; } = "0";
    public string RatePlanPurchaseDiscountRateInput { get; set; } = "0";
    public string BonusMinutesInput { get; set; } = "0";
    public bool IsUsageTimeAutoUpgradeEnabled { get; set; }
    public bool IsProductPurchaseAutoUpgradeEnabled { get; set; }
    public bool IsPrioritySeatEnabled { get; set; }
    public bool IsEventBenefitEnabled { get; set; }
    public string IconKey { get; set; } = string.Empty;
}

public static class MemberGradeIconCatalog
{
    public const string AssetPathPrefix = "/Assets/GradeIcons/";

    /// <summary>
    /// Fixed list of allowed icon keys with their display names; KnownIconKeys is built from it
    /// once, ignoring case.
    /// </summary>
    public static readonly IReadOnlyList<MemberGradeIconDefinition> Icons =
    [
        new("bronze", "브론즈"),
        new("silver", "실버"),
        new("gold", "골드"),
        new("platinum", "플래티넘"),
        new("diamond", "다이아"),
        new("vip", "VIP"),
        new("premium", "프리미엄"),
        new("star", "스타")
    ];

    public static readonly IReadOnlySet<string> KnownIconKeys = Icons
        .Select(icon => icon.Key)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trims and lowercases the key so stored keys are canonical, and any key outside the catalog
    /// becomes empty. For example " Gold " becomes "gold".
    /// </summary>
    public static string NormalizeIconKey(string? iconKey)
    {
        var normalized = (iconKey ?? string.Empty).Trim().ToLowerInvariant();
        return KnownIconKeys.Contains(normalized) ? normalized : string.Empty;
    }

    /// <summary>
    /// For example "Gold" gives "/Assets/GradeIcons/gold.png", while an unknown or blank key gives
    /// an empty string.
    /// </summary>
    public static string GetIconAssetPath(string? iconKey)
    {
        var normalized = NormalizeIconKey(iconKey);
        return normalized.Length == 0 ? string.Empty : $"{AssetPathPrefix}{normalized}.png";
    }

    /// <summary>
    /// An unknown or blank key normalizes to empty, matches no catalog entry and falls through to
    /// the "없음" label.
    /// </summary>
    public static string GetDisplayName(string? iconKey)
    {
        var normalized = NormalizeIconKey(iconKey);
        foreach (var icon in Icons)
        {
            if (string.Equals(icon.Key, normalized, StringComparison.OrdinalIgnoreCase))
                return icon.DisplayName;
        }

        return "없음";
    }

    public sealed record MemberGradeIconDefinition(string Key, string DisplayName);
}

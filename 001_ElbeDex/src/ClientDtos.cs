/*
 * Holds the time-window, age, identity-status and parking-fee rules that turn raw settings and
 * member text into yes/no decisions and amounts. Clock strings are parsed into times of day and
 * checked against windows that may wrap past midnight. Member checks prefer a parsed birth date
 * and fall back to marker words in the age category or verification status. Parking settings are
 * clamped into fixed ranges before any fee is computed, so every calculation works on normalized
 * values.
 */
namespace ElbeDex;

public static class ClientAccessRestrictionSettings
{
    public const string DefaultYouthStartTime = "22:00";
    public const string DefaultYouthEndTime = "09:00";
    public const string DefaultGuestStartTime = "01:30";
    public const string DefaultGuestEndTime = "09:00";

    /// <summary>
    /// Exact formats tried first; one- and two-digit hours are both accepted, so "9:05" and "09:05"
    /// parse alike.
    /// </summary>
    private static readonly string[] TimeFormats =
    [
        @"h\:mm",
        @"hh\:mm"
    ];

    /// <summary>
    /// Always yields two-digit "hh:mm" text; if the fallback cannot be parsed either,
    /// ParseFallback's zero makes the result "00:00".
    /// </summary>
    public static string NormalizeTime(string? value, string fallback)
    {
        return TryParseTime(value, out var time)
            ? time.ToString(@"hh\:mm")
            : NormalizeFallbackTime(fallback);
    }

    /// <summary>
    /// Unparsable start or end times fall back to the youth defaults. An equal start and end means
    /// the whole day is restricted. When start is after end the window wraps midnight: with
    /// 22:00–09:00, 23:00 and 08:59 are restricted, 12:00 is not.
    /// </summary>
    public static bool IsNowRestricted(bool enabled, string? startTime, string? endTime, DateTime? localNow = null)
    {
        if (!enabled)
        {
            return false;
        }

        var now = (localNow ?? DateTime.Now).TimeOfDay;
        var start = TryParseTime(startTime, out var parsedStart) ? parsedStart : ParseFallback(DefaultYouthStartTime);
        var end = TryParseTime(endTime, out var parsedEnd) ? parsedEnd : ParseFallback(DefaultYouthEndTime);

        if (start == end)
        {
            return true;
        }

        return start < end
            ? now >= start && now < end
            : now >= start || now < end;
    }

    /// <summary>
    /// Same window as IsNowRestricted but opened `lead` earlier, for advance warnings. With
    /// 22:00–09:00 and a 30-minute lead, warningStart is 21:30 and 21:45 counts as inside.
    /// </summary>
    public static bool IsWithinRestrictionWindow(bool enabled, string? startTime, string? endTime, TimeSpan lead, DateTime? localNow = null)
    {
        if (!enabled)
        {
            return false;
        }

        if (lead <= TimeSpan.Zero)
        {
            return IsNowRestricted(enabled, startTime, endTime, localNow);
        }

        var start = TryParseTime(startTime, out var parsedStart) ? parsedStart : ParseFallback(DefaultYouthStartTime);
        var end = TryParseTime(endTime, out var parsedEnd) ? parsedEnd : ParseFallback(DefaultYouthEndTime);

        if (start == end)
        {
            return true;
        }

        // Window length in ticks, wrapped into one day: 22:00–09:00 gives 11 hours rather than a
        // negative span.
        var restrictedSpan = Modulo(end.Ticks - start.Ticks, TimeSpan.TicksPerDay);
        // If the window plus its lead covers 24 hours or more, no moment is outside it.
        if (restrictedSpan + lead.Ticks >= TimeSpan.TicksPerDay)
        {
            return true;
        }

        // Subtracting the lead can go below midnight; Modulo wraps it, so 00:15 minus 30 minutes
        // becomes 23:45.
        var warningStart = TimeSpan.FromTicks(Modulo(start.Ticks - lead.Ticks, TimeSpan.TicksPerDay));
        var now = (localNow ?? DateTime.Now).TimeOfDay;
        return warningStart < end
            ? now >= warningStart && now < end
            : now >= warningStart || now < end;
    }

    /// <summary>
    /// Remainder kept in [0, divisor), unlike C#'s %, which keeps the sign of the dividend: -3 mod
    /// 24 gives 21.
    /// </summary>
    private static long Modulo(long value, long divisor)
    {
        var result = value % divisor;
        return result < 0 ? result + divisor : result;
    }

    private static string NormalizeFallbackTime(string fallback)
    {
        return ParseFallback(fallback).ToString(@"hh\:mm");
    }

    private static TimeSpan ParseFallback(string fallback)
    {
        return TryParseTime(fallback, out var time) ? time : TimeSpan.Zero;
    }

    /// <summary>
    /// A parsed value must lie in [0, 1 day); the general TryParse also accepts forms with a day
    /// part, which this range check then rejects. On failure `time` is reset to zero.
    /// </summary>
    private static bool TryParseTime(string? value, out TimeSpan time)
    {
        var text = (value ?? string.Empty).Trim();
        if (TimeSpan.TryParseExact(text, TimeFormats, System.Globalization.CultureInfo.InvariantCulture, out time))
        {
            return time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);
        }

        if (TimeSpan.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out time))
        {
            return time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);
        }

        time = TimeSpan.Zero;
        return false;
    }
}

public static class YouthRestrictionPolicy
{
    public const int AdultEligibleAgeByYear = 19;

    /// <summary>
    /// Adulthood is judged by calendar year only, not by the birthday: in year Y, anyone born in
    /// Y-19 or earlier counts as adult.
    /// </summary>
    public static int GetAdultEligibleBirthYear(DateTime? localNow = null)
    {
        return (localNow?.Date ?? DateTime.Today).Year - AdultEligibleAgeByYear;
    }

    public static bool IsYouthBirthDate(DateTime birthDate, DateTime? localNow = null)
    {
        return birthDate.Year > GetAdultEligibleBirthYear(localNow);
    }

    /// <summary>
    /// Tries "yyyy-MM-dd", then "yyyyMMdd", then a general invariant-culture parse, stopping at the
    /// first success.
    /// </summary>
    public static bool TryParseBirthDate(string? value, out DateTime birthDate)
    {
        var text = (value ?? string.Empty).Trim();
        return DateTime.TryParseExact(
                   text,
                   "yyyy-MM-dd",
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None,
                   out birthDate)
               || DateTime.TryParseExact(
                   text,
                   "yyyyMMdd",
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None,
                   out birthDate)
               || DateTime.TryParse(
                   text,
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeLocal,
                   out birthDate);
    }
}

public static class MemberIdentityVerificationPolicy
{
    private const string IdentityVerificationConfirmedStatus = "본인인증 확인됨";
    private const string IdentityVerificationUnconfirmedStatus = "본인인증 확인안됨";

    /// <summary>
    /// Settings are normalized before use, so missing or malformed times get their defaults.
    /// </summary>
    public static bool IsYouthRestrictionActive(ClientOperationSettingsSnapshot settings, DateTime? localNow = null)
    {
        var normalized = ClientOperationSettingsDefaults.Normalize(settings);
        return ClientAccessRestrictionSettings.IsNowRestricted(
            normalized.YouthRestrictionEnabled,
            normalized.YouthRestrictionStartTime,
            normalized.YouthRestrictionEndTime,
            localNow);
    }

    public static bool ShouldBlockRestrictedUnverifiedOrNonAdultMember(
        MemberProfileSnapshot member,
        ClientOperationSettingsSnapshot settings,
        DateTime? localNow = null)
    {
        return ShouldBlockRestrictedUnverifiedOrNonAdultMember(
            member.VerificationStatus,
            member.BirthDate,
            member.AgeCategory,
            settings,
            localNow);
    }

    /// <summary>
    /// Blocks only while the youth window is active, and then blocks anyone not both verified and
    /// adult. A member with no parsable birth date and no recognized age category is not adult, so
    /// such a member is blocked.
    /// </summary>
    public static bool ShouldBlockRestrictedUnverifiedOrNonAdultMember(
        string? verificationStatus,
        string? birthDate,
        string? ageCategory,
        ClientOperationSettingsSnapshot settings,
        DateTime? localNow = null)
    {
        if (!IsYouthRestrictionActive(settings, localNow))
        {
            return false;
        }

        return !IsIdentityVerifiedStatus(verificationStatus) || !IsAdultMember(birthDate, ageCategory, localNow);
    }

    /// <summary>
    /// Empty text or any negative marker returns false before the positive checks, so a status
    /// holding both kinds of markers counts as unverified.
    /// </summary>
    public static bool IsIdentityVerifiedStatus(string? status)
    {
        var text = (status ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text)
            || text.Contains(IdentityVerificationUnconfirmedStatus, StringComparison.Ordinal)
            || text.Contains("확인안됨", StringComparison.Ordinal)
            || text.Contains("미확인", StringComparison.Ordinal)
            || text.Contains("미인증", StringComparison.Ordinal))
        {
            return false;
        }

        // Positive when the confirmed constant, "NICE" in any case, the bare verification word, or
        // that word beside a completion marker appears.
        var identityCompleteText = text.Contains(IdentityVerificationConfirmedStatus, StringComparison.Ordinal)
                                   || text.Contains("NICE", StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(text, "본인인증", StringComparison.Ordinal)
                                   || (text.Contains("본인인증", StringComparison.Ordinal)
                                       && (text.Contains("완료", StringComparison.Ordinal)
                                           || text.Contains("확인됨", StringComparison.Ordinal)));
        // A generic completion phrase also counts, but never when the text mentions SMS or text
        // messaging, nor a phone without the verification word or NICE.
        var smsCompleteText = !text.Contains("SMS", StringComparison.OrdinalIgnoreCase)
                              && !text.Contains("문자", StringComparison.Ordinal)
                              && !(text.Contains("휴대전화", StringComparison.Ordinal)
                                   && !text.Contains("본인인증", StringComparison.Ordinal)
                                   && !text.Contains("NICE", StringComparison.OrdinalIgnoreCase))
                              && (text.Contains("인증 완료", StringComparison.Ordinal)
                                  || text.Contains("인증완료", StringComparison.Ordinal));
        return identityCompleteText || smsCompleteText;
    }

    public static bool IsAdultMember(MemberProfileSnapshot member, DateTime? localNow = null)
    {
        return IsAdultMember(member.BirthDate, member.AgeCategory, localNow);
    }

    /// <summary>
    /// A parsable birth date decides alone and the age category is ignored. Otherwise youth markers
    /// win over adult markers, and a category with neither yields false.
    /// </summary>
    public static bool IsAdultMember(string? birthDate, string? ageCategory, DateTime? localNow = null)
    {
        if (YouthRestrictionPolicy.TryParseBirthDate(birthDate, out var parsedBirthDate))
        {
            return !YouthRestrictionPolicy.IsYouthBirthDate(parsedBirthDate, localNow);
        }

        var normalizedAgeCategory = (ageCategory ?? string.Empty).Trim();
        if (ContainsYouthAgeCategory(normalizedAgeCategory))
        {
            return false;
        }

        return normalizedAgeCategory.Contains("성인", StringComparison.Ordinal)
               || normalizedAgeCategory.Contains("Adult", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsYouthMember(MemberProfileSnapshot member, DateTime? localNow = null)
    {
        return IsYouthMember(member.BirthDate, member.AgeCategory, localNow);
    }

    /// <summary>
    /// Unlike IsAdultMember, an unknown member here yields false, so a member can be neither youth
    /// nor adult.
    /// </summary>
    public static bool IsYouthMember(string? birthDate, string? ageCategory, DateTime? localNow = null)
    {
        if (YouthRestrictionPolicy.TryParseBirthDate(birthDate, out var parsedBirthDate))
        {
            return YouthRestrictionPolicy.IsYouthBirthDate(parsedBirthDate, localNow);
        }

        return ContainsYouthAgeCategory((ageCategory ?? string.Empty).Trim());
    }

    private static bool ContainsYouthAgeCategory(string normalizedAgeCategory)
    {
        return normalizedAgeCategory.Contains("청소년", StringComparison.Ordinal)
               || normalizedAgeCategory.Contains("미성년", StringComparison.Ordinal)
               || normalizedAgeCategory.Contains("Youth", StringComparison.OrdinalIgnoreCase)
               || normalizedAgeCategory.Contains("Minor", StringComparison.OrdinalIgnoreCase);
    }
}

public static class ParkingRegistrationModes
{
    public const string Disabled = "사용안함";
    public const string Free = "무료주차";
    public const string Manual = "수동등록";
    public const string Automatic = "자동등록";

    public static IReadOnlyList<string> All { get; } = [Disabled, Free, Manual, Automatic];

    /// <summary>
    /// Listed alias spellings are mapped first, then any case-insensitive match to a canonical
    /// mode; anything else, including null or empty, becomes Disabled.
    /// </summary>
    public static string Normalize(string? mode)
    {
        var text = (mode ?? string.Empty).Trim();
        if (string.Equals(text, "사용 안함", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "?ъ슜?덊븿", StringComparison.OrdinalIgnoreCase))
        {
            return Disabled;
        }

        if (string.Equals(text, "臾대즺二쇱감", StringComparison.OrdinalIgnoreCase))
        {
            return Free;
        }

        if (string.Equals(text, "수동등록 사용함", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "수동등록 사용", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "?섎룞?깅줉", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "?섎룞?깅줉 ?ъ슜??", StringComparison.OrdinalIgnoreCase))
        {
            return Manual;
        }

        if (string.Equals(text, "자동등록 사용함", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "자동등록 사용", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "?먮룞?깅줉", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "?먮룞?깅줉 ?ъ슜??", StringComparison.OrdinalIgnoreCase))
        {
            return Automatic;
        }

        foreach (var value in All)
        {
            if (string.Equals(value, text, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return Disabled;
    }
}

public static class ParkingSettingsDefaults
{
    public const int DefaultFreeOvertimeHourlyAmount = 0;
    public const int DefaultPaidOvertimeHourlyAmount = 1500;

    /// <summary>
    /// Drops rules with a negative minimum or no support time. Among rules sharing a minimum, the
    /// one with the most support minutes is kept, and the result is sorted by minimum ascending.
    /// Null input gives an empty list.
    /// </summary>
    public static List<ParkingSupportRuleSnapshot> NormalizeSupportRules(IEnumerable<ParkingSupportRuleSnapshot>? rules)
    {
        if (rules is null)
        {
            return new List<ParkingSupportRuleSnapshot>();
        }

        return rules
            .Where(rule => rule.MinimumUsageMinutes >= 0 && rule.SupportMinutes > 0)
            .Select(rule => new ParkingSupportRuleSnapshot(
                Math.Max(0, rule.MinimumUsageMinutes),
                Math.Max(1, rule.SupportMinutes)))
            .GroupBy(rule => rule.MinimumUsageMinutes)
            .Select(group => group.OrderByDescending(rule => rule.SupportMinutes).First())
            .OrderBy(rule => rule.MinimumUsageMinutes)
            .ToList();
    }

    /// <summary>
    /// Null settings give zero minutes and the supplied default hourly amount; negative values are
    /// raised to zero.
    /// </summary>
    public static ParkingGuidanceSettingsSnapshot NormalizeGuidance(ParkingGuidanceSettingsSnapshot? settings, int defaultOvertimeHourlyAmount)
    {
        return new ParkingGuidanceSettingsSnapshot(
            Math.Max(0, settings?.MinimumUsageMinutes ?? 0),
            Math.Max(0, settings?.MaxSupportMinutes ?? 0),
            Math.Max(0, settings?.OvertimeHourlyAmount ?? defaultOvertimeHourlyAmount));
    }

    /// <summary>
    /// Uses the primary settings when any field is positive, else the fallback when it has one,
    /// else the primary unchanged. The paid default hourly amount applies only when the chosen
    /// settings are null.
    /// </summary>
    public static ParkingGuidanceSettingsSnapshot NormalizeFeeGuidance(
        ParkingGuidanceSettingsSnapshot primarySettings,
        ParkingGuidanceSettingsSnapshot? fallbackSettings = null)
    {
        var source = HasConfiguredGuidance(primarySettings)
            ? primarySettings
            : HasConfiguredGuidance(fallbackSettings)
                ? fallbackSettings!
                : primarySettings;

        return NormalizeGuidance(source, DefaultPaidOvertimeHourlyAmount);
    }

    private static bool HasConfiguredGuidance(ParkingGuidanceSettingsSnapshot? settings)
    {
        return settings is not null &&
               (settings.MinimumUsageMinutes > 0
                || settings.MaxSupportMinutes > 0
                || settings.OvertimeHourlyAmount > 0);
    }
}

public static class ParkingBurdenTypes
{
    public const string None = "none";
    public const string Percent = "percent";
    public const string Flat = "flat";

    /// <summary>
    /// Trimmed, lowercased text; only "percent" and "flat" survive, everything else becomes "none".
    /// </summary>
    public static string Normalize(string? type)
    {
        var normalized = (type ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is Percent or Flat ? normalized : None;
    }
}

public sealed record ParkingBurdenSettingsSnapshot(
    string Type = ParkingBurdenTypes.None,
    int Percent = 0,
    int LotUnitMinutes = 10,
    int LotUnitAmount = 0,
    int FlatUnitMinutes = 30,
    int FlatUnitAmount = 0,
    int MaxAmount = 0);

public static class ParkingBurdenPolicy
{
    public const int MaxUnitMinutes = 600;
    public const int MaxUnitAmount = 1_000_000;
    public const int MaxBurdenAmount = 1_000_000;

    /// <summary>
    /// Unit minutes are clamped to at least 1, which keeps the ceiling divisions in CalculateLotFee
    /// and Calculate from dividing by zero.
    /// </summary>
    public static ParkingBurdenSettingsSnapshot Normalize(ParkingBurdenSettingsSnapshot? settings)
    {
        if (settings is null)
        {
            return new ParkingBurdenSettingsSnapshot();
        }

        return new ParkingBurdenSettingsSnapshot(
            ParkingBurdenTypes.Normalize(settings.Type),
            Math.Clamp(settings.Percent, 0, 100),
            Math.Clamp(settings.LotUnitMinutes, 1, MaxUnitMinutes),
            Math.Clamp(settings.LotUnitAmount, 0, MaxUnitAmount),
            Math.Clamp(settings.FlatUnitMinutes, 1, MaxUnitMinutes),
            Math.Clamp(settings.FlatUnitAmount, 0, MaxUnitAmount),
            Math.Clamp(settings.MaxAmount, 0, MaxBurdenAmount));
    }

    /// <summary>
    /// Percent mode needs both a percentage and a lot unit price, since its fee derives from the
    /// lot fee; flat mode needs only a unit amount.
    /// </summary>
    public static bool IsActive(ParkingBurdenSettingsSnapshot? settings)
    {
        var normalized = Normalize(settings);
        return normalized.Type switch
        {
            ParkingBurdenTypes.Percent => normalized.Percent > 0 && normalized.LotUnitAmount > 0,
            ParkingBurdenTypes.Flat => normalized.FlatUnitAmount > 0,
            _ => false
        };
    }

    /// <summary>
    /// Charges whole started units: 25 minutes with a 10-minute unit at 500 gives (25+9)/10 = 3
    /// units, 1500. The arithmetic is done in long.
    /// </summary>
    public static long CalculateLotFee(ParkingBurdenSettingsSnapshot? settings, int supportMinutes)
    {
        var normalized = Normalize(settings);
        if (supportMinutes <= 0 || normalized.LotUnitAmount <= 0)
        {
            return 0L;
        }

        return (supportMinutes + normalized.LotUnitMinutes - 1L) / normalized.LotUnitMinutes * normalized.LotUnitAmount;
    }

    /// <summary>
    /// Percent mode takes the percentage of the lot fee rounded up to the next 100: a lot fee of
    /// 2500 at 30% gives 75000+9999 = 84999, /10000 = 8, ×100 = 800. Flat mode charges per started
    /// unit: 45 minutes with a 30-minute unit at 1000 gives 2000.
    /// </summary>
    public static int Calculate(ParkingBurdenSettingsSnapshot? settings, int supportMinutes)
    {
        var normalized = Normalize(settings);
        if (supportMinutes <= 0)
        {
            return 0;
        }

        long amount = normalized.Type switch
        {
            ParkingBurdenTypes.Percent => (CalculateLotFee(normalized, supportMinutes) * normalized.Percent + 9999L) / 10000L * 100L,
            ParkingBurdenTypes.Flat => (supportMinutes + normalized.FlatUnitMinutes - 1L) / normalized.FlatUnitMinutes * normalized.FlatUnitAmount,
            _ => 0L
        };

        // The clamp to MaxBurdenAmount keeps the value within int range before the casts; a
        // positive MaxAmount then caps it further.
        amount = Math.Clamp(amount, 0L, MaxBurdenAmount);
        return normalized.MaxAmount <= 0
            ? (int)amount
            : (int)Math.Min(amount, normalized.MaxAmount);
    }

    /// <summary>
    /// Inactive settings give a fixed "none" text. Amounts use N0, so thousands separators follow
    /// the current culture.
    /// </summary>
    public static string DescribeRule(ParkingBurdenSettingsSnapshot? settings)
    {
        var normalized = Normalize(settings);
        if (!IsActive(normalized))
        {
            return "없음";
        }

        var rule = normalized.Type == ParkingBurdenTypes.Percent
            ? $"지원 시간 주차요금의 {normalized.Percent}%"
            : $"지원 시간 {FormatMinutes(normalized.FlatUnitMinutes)}마다 {normalized.FlatUnitAmount:N0}원";
        return normalized.MaxAmount <= 0
            ? rule
            : $"{rule} · 최대 {normalized.MaxAmount:N0}원";
    }

    /// <summary>
    /// 90 gives "1시간 30분", 120 gives "2시간", 45 gives "45분"; zero or negative gives "0분".
    /// </summary>
    public static string FormatMinutes(int minutes)
    {
        if (minutes <= 0)
        {
            return "0분";
        }

        var hours = minutes / 60;
        var remain = minutes % 60;
        return hours > 0 && remain > 0
            ? $"{hours}시간 {remain}분"
            : hours > 0
                ? $"{hours}시간"
                : $"{remain}분";
    }
}

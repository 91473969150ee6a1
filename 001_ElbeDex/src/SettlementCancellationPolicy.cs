/*
 * Decides whether a seat settlement can be canceled or resumed at login, and how many seat minutes
 * come back when it is. Both Evaluate overloads and EvaluateLoginResume pass through EvaluateCore.
 * EvaluateCore checks, in order, the cancel marker, automatic depletion, the parsed remaining
 * time, the settlement timestamp and the window against a UTC "now" supplied by the caller, and
 * returns the first failing reason. The restoration resolvers build on ResolveBaseChargeMinutes
 * and split the base charge into restored and carried minutes, which the resume-seat helpers then
 * combine with coupon minutes. The only shared state is static readonly configuration.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElbeDex;

/// <summary>
/// In both resolvers CarriedSettledMinutes equals BaseChargeMinutes minus RestoreMinutes, floored
/// at zero.
/// </summary>
public readonly record struct SettlementCancellationRestoration(
    int ActualUsedMinutes,
    int BaseChargeMinutes,
    int RestoreMinutes,
    int CarriedSettledMinutes);

/// <summary>
/// Results that fail before the time checks carry DateTime.MinValue in both dates; only the future,
/// expired and eligible results carry a real settled time and deadline.
/// </summary>
public readonly record struct SettlementCancellationEligibility(
    bool CanCancel,
    SettlementCancellationEligibilityReason Reason,
    DateTime SettledAtUtc,
    DateTime CancellationDeadlineUtc);

public sealed class SettlementResumeUnavailableException : InvalidOperationException
{
    public SettlementResumeUnavailableException(string message) : base(message) { }
}

public static class SettlementCancellationPolicy
{
    /// <summary>
    /// Default window, also used when a caller passes a zero or negative window.
    /// </summary>
    public static readonly TimeSpan CancellationWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Staff names that mark a settlement as not made by staff. They are compared ordinally after
    /// trimming, so they must match exactly; a null or blank name is also treated as non-staff.
    /// </summary>
    private static readonly string[] NonStaffSettlementStaffNames =
    {
        "-",
        "클라이언트",
        "DB 서버 자동 종료"
    };

    /// <summary>
    /// Digits with optional commas followed by 시간 or 시. Match returns only the first hit, so only
    /// one hour figure per text is counted.
    /// </summary>
    private static readonly Regex RemainingHoursRegex = new(
        "(?<value>[\\d,]+)\\s*(?:시간|시)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same shape for 분; again only the first match is used.
    /// </summary>
    private static readonly Regex RemainingMinutesRegex = new(
        "(?<value>[\\d,]+)\\s*분",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static bool IsStaffOperatedSettlement(string? staffName)
    {
        var normalizedStaffName = (staffName ?? string.Empty).Trim();

        return !string.IsNullOrWhiteSpace(normalizedStaffName) &&
               !NonStaffSettlementStaffNames.Contains(normalizedStaffName, StringComparer.Ordinal);
    }

    /// <summary>
    /// A null snapshot yields MissingSettlement. Otherwise it delegates with the default window and
    /// no restorable minutes, so a zero remaining balance yields NoRemainingTime.
    /// </summary>
    public static SettlementCancellationEligibility Evaluate(
        SeatSettlementDetailSnapshot? settlement,
        DateTime databaseUtcNow)
    {
        if (settlement == null)
        {
            return CreateIneligible(SettlementCancellationEligibilityReason.MissingSettlement);
        }

        return Evaluate(
            settlement.SettledAtUtc,
            settlement.RemainingAfterText,
            settlement.IsAutoTimeDepletedSettlement,
            settlement.CanceledAtUtc,
            databaseUtcNow);
    }

    /// <summary>
    /// Returns sales-base seat minutes that would be restored by cancel/resume.
    /// Cash and mileage are sale consideration, not seat-time inventory.
    /// </summary>
    public static int ResolveBaseChargeMinutes(SeatSettlementDetailSnapshot? settlement)
    {
        if (settlement == null)
        {
            return 0;
        }

        // Negative parts count as zero; for example, 30 settled plus 60 deducted gives 90.
        var baseChargeMinutes = Math.Max(0, settlement.BaseSettledMinutes) +
                                Math.Max(0, settlement.BaseDeductedMinutes);
        if (baseChargeMinutes > 0)
        {
            return baseChargeMinutes;
        }

        // Used only when the base fields sum to zero. For example, charge 120 minus paid game 20,
        // seat charge 10 and products 15+5 gives 70. A null list or null items count as zero.
        var productDeductedMinutes = (settlement.ProductOrderDetails ?? Array.Empty<SeatSettlementProductOrderDetailSnapshot>())
            .Sum(item => Math.Max(0, item?.DeductedMinutes ?? 0));

        return Math.Max(0,
            Math.Max(0, settlement.ChargeMinutes) -
            Math.Max(0, settlement.PaidGameDeductedMinutes) -
            Math.Max(0, settlement.SeatChargeDeductedMinutes) -
            productDeductedMinutes);
    }

    public static SettlementCancellationRestoration ResolveLoginResumeRestoration(
        SeatSettlementDetailSnapshot? settlement)
    {
        if (settlement == null)
        {
            return new SettlementCancellationRestoration(0, 0, 0, 0);
        }

        var actual = Math.Max(0, settlement.ActualUsedMinutes);
        var baseChargeMinutes = ResolveBaseChargeMinutes(settlement);
        // Restores only for members with a minimum charge and no automatic depletion: the base
        // charge beyond actual use, capped at BaseDeductedMinutes. For example, base 60, actual 25
        // and deducted 60 give a clamp of 35 into 0..60, so 35 is restored and 25 carried.
        var restoreMinutes =
            settlement.AppliesMinimumCharge &&
            !settlement.IsGuestUser &&
            !settlement.IsAutoTimeDepletedSettlement
                ? Math.Clamp(baseChargeMinutes - actual, 0, Math.Max(0, settlement.BaseDeductedMinutes))
                : 0;

        return new SettlementCancellationRestoration(
            actual,
            baseChargeMinutes,
            restoreMinutes,
            Math.Max(0, baseChargeMinutes - restoreMinutes));
    }

    public static SettlementCancellationRestoration ResolveStaffCancellationRestoration(
        SeatSettlementDetailSnapshot? settlement)
    {
        if (settlement == null)
        {
            return new SettlementCancellationRestoration(0, 0, 0, 0);
        }

        var actualUsedMinutes = Math.Max(0, settlement.ActualUsedMinutes);
        var baseChargeMinutes = ResolveBaseChargeMinutes(settlement);
        // Restores BaseDeductedMinutes up to the base charge, whatever the actual use was. For
        // example, base 90 (30 settled, 60 deducted) restores 60 and carries 30.
        var restoreMinutes = settlement.IsAutoTimeDepletedSettlement
            ? 0
            : Math.Clamp(settlement.BaseDeductedMinutes, 0, baseChargeMinutes);

        return new SettlementCancellationRestoration(
            actualUsedMinutes,
            baseChargeMinutes,
            restoreMinutes,
            Math.Max(0, baseChargeMinutes - restoreMinutes));
    }

    public static int ResolveResumeSeatElapsedMinutes(int actualUsedMinutes, int carriedSettledMinutes)
    {
        // Elapsed time is the larger of actual use and carried minutes, with negatives taken as
        // zero.
        return Math.Max(Math.Max(0, actualUsedMinutes), Math.Max(0, carriedSettledMinutes));
    }

    public static int ResolveResumeSeatRemainingMinutes(
        int carriedSettledMinutes,
        int couponRemainingMinutes,
        int actualUsedMinutes)
    {
        var elapsedMinutes = ResolveResumeSeatElapsedMinutes(actualUsedMinutes, carriedSettledMinutes);
        // For example, carried 25, coupon 100 and actual 40 give elapsed 40 and 85 remaining. When
        // actual use is below the carried minutes, the coupon minutes stay whole.
        return Math.Max(0, Math.Max(0, carriedSettledMinutes) + Math.Max(0, couponRemainingMinutes) - elapsedMinutes);
    }

    public static SettlementCancellationEligibility EvaluateLoginResume(
        SeatSettlementDetailSnapshot? settlement,
        DateTime databaseUtcNow,
        string resumePcNumber,
        int restorableMinutes = 0)
    {
        if (settlement == null)
        {
            return CreateIneligible(SettlementCancellationEligibilityReason.MissingSettlement);
        }

        // Restorable minutes let a settlement that left zero balance still qualify. The default
        // window always applies here.
        var eligibility = EvaluateCore(
            settlement.SettledAtUtc,
            settlement.RemainingAfterText,
            restorableMinutes,
            settlement.IsAutoTimeDepletedSettlement,
            settlement.CanceledAtUtc,
            databaseUtcNow,
            CancellationWindow);
        if (!eligibility.CanCancel)
        {
            return eligibility;
        }

        // Runs after the core checks, so their reasons take precedence. The `with` copy keeps the
        // settled time and deadline.
        if (IsStaffOperatedSettlement(settlement.StaffName))
        {
            return eligibility with
            {
                CanCancel = false,
                Reason = SettlementCancellationEligibilityReason.StaffSettlement
            };
        }

        // A blank resume PC number is reported as DifferentResumeSeat; the number is not compared
        // with the settlement's seat here.
        if (string.IsNullOrWhiteSpace((resumePcNumber ?? string.Empty).Trim()))
        {
            return eligibility with
            {
                CanCancel = false,
                Reason = SettlementCancellationEligibilityReason.DifferentResumeSeat
            };
        }

        return eligibility;
    }

    public static SettlementCancellationEligibility Evaluate(
        string? settledAtUtc,
        string? remainingAfterText,
        bool isAutoTimeDepletedSettlement,
        string? canceledAtUtc,
        DateTime databaseUtcNow,
        TimeSpan? cancellationWindow = null)
    {
        return EvaluateCore(
            settledAtUtc,
            remainingAfterText,
            0,
            isAutoTimeDepletedSettlement,
            canceledAtUtc,
            databaseUtcNow,
            cancellationWindow);
    }

    private static SettlementCancellationEligibility EvaluateCore(
        string? settledAtUtc,
        string? remainingAfterText,
        int restorableMinutes,
        bool isAutoTimeDepletedSettlement,
        string? canceledAtUtc,
        DateTime databaseUtcNow,
        TimeSpan? cancellationWindow)
    {
        // Check order decides which reason is reported when several apply.
        if (!string.IsNullOrWhiteSpace(canceledAtUtc))
        {
            return CreateIneligible(SettlementCancellationEligibilityReason.AlreadyCanceled);
        }

        if (isAutoTimeDepletedSettlement)
        {
            return CreateIneligible(SettlementCancellationEligibilityReason.AutomaticTimeDepletion);
        }

        if (!TryParseRemainingMinutes(remainingAfterText, out var remainingMinutes))
        {
            return CreateIneligible(SettlementCancellationEligibilityReason.InvalidRemainingTime);
        }

        // Parsed minutes are never negative, and a negative restorable value counts as zero. For
        // example, remaining 0 with restorable 35 passes.
        if (remainingMinutes + Math.Max(0, restorableMinutes) <= 0)
        {
            return CreateIneligible(SettlementCancellationEligibilityReason.NoRemainingTime);
        }

        if (!TryParseUtc(settledAtUtc, out var settledAt))
        {
            return CreateIneligible(SettlementCancellationEligibilityReason.InvalidSettlementTime);
        }

        var utcNow = NormalizeUtc(databaseUtcNow);
        var window = cancellationWindow ?? CancellationWindow;
        // A zero or negative window falls back to ten minutes.
        if (window <= TimeSpan.Zero)
        {
            window = CancellationWindow;
        }

        var deadline = settledAt.Add(window);
        // A settlement stamped after "now" is rejected. The deadline itself is inclusive: "now"
        // equal to the deadline is still eligible.
        if (utcNow < settledAt)
        {
            return new SettlementCancellationEligibility(
                false,
                SettlementCancellationEligibilityReason.SettlementTimeIsInFuture,
                settledAt,
                deadline);
        }

        if (utcNow > deadline)
        {
            return new SettlementCancellationEligibility(
                false,
                SettlementCancellationEligibilityReason.CancellationWindowExpired,
                settledAt,
                deadline);
        }

        return new SettlementCancellationEligibility(
            true,
            SettlementCancellationEligibilityReason.Eligible,
            settledAt,
            deadline);
    }

    public static bool CanCancel(SeatSettlementDetailSnapshot? settlement, DateTime databaseUtcNow)
    {
        return Evaluate(settlement, databaseUtcNow).CanCancel;
    }

    public static bool IsCanceled(SeatSettlementDetailSnapshot? settlement)
    {
        return !string.IsNullOrWhiteSpace(settlement?.CanceledAtUtc);
    }

    public static bool IsBlockedByTimeDepletion(bool isAutoTimeDepletedSettlement, string? remainingAfterText)
    {
        // Unparseable text returns false here (not blocked), while EvaluateCore reports the same
        // text as InvalidRemainingTime.
        return isAutoTimeDepletedSettlement || (TryParseRemainingMinutes(remainingAfterText, out var remainingMinutes) && remainingMinutes <= 0);
    }

    public static bool TryParseRemainingMinutes(string? text, out int minutes)
    {
        minutes = 0;
        var normalizedText = (text ?? string.Empty).Trim();
        // Blank text and "-" both fail, leaving minutes at 0.
        if (string.IsNullOrWhiteSpace(normalizedText) || normalizedText == "-")
        {
            return false;
        }

        // Tries TimeSpan formats first, with invariant and then current culture. Fractional
        // minutes are floored and negatives become 0. For example, "01:30:45" gives 90. A bare
        // number such as "5" is read by TimeSpan as five days, 7200 minutes.
        if (TimeSpan.TryParse(normalizedText, CultureInfo.InvariantCulture, out var timeSpan) ||
            TimeSpan.TryParse(normalizedText, CultureInfo.CurrentCulture, out timeSpan))
        {
            minutes = Math.Max(0, (int)Math.Floor(timeSpan.TotalMinutes));
            return true;
        }

        // Korean unit text is summed in a long. For example, "2시간 15분" gives 120+15=135, which is
        // then clamped into int range.
        long totalMinutes = 0;
        var matched = false;

        if (TryParseRemainingNumber(RemainingHoursRegex.Match(normalizedText), out var hours))
        {
            totalMinutes += hours * 60L;
            matched = true;
        }

        if (TryParseRemainingNumber(RemainingMinutesRegex.Match(normalizedText), out var parsedMinutes))
        {
            totalMinutes += parsedMinutes;
            matched = true;
        }

        if (!matched)
        {
            return false;
        }

        minutes = (int)Math.Clamp(totalMinutes, 0L, int.MaxValue);
        return true;
    }

    private static SettlementCancellationEligibility CreateIneligible(SettlementCancellationEligibilityReason reason)
    {
        // MinValue dates mark that no timestamp was evaluated.
        return new SettlementCancellationEligibility(false, reason, DateTime.MinValue, DateTime.MinValue);
    }

    private static bool TryParseUtc(string? text, out DateTime utcTime)
    {
        // RoundtripKind keeps a trailing Z as Utc. Offset strings come back as Local and are
        // converted; strings with no offset are Unspecified.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            utcTime = DateTime.MinValue;
            return false;
        }

        utcTime = NormalizeUtc(parsed);
        return true;
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // An Unspecified value is stamped as UTC without shifting the clock.
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }

    private static bool TryParseRemainingNumber(Match match, out int value)
    {
        value = 0;
        if (!match.Success)
        {
            return false;
        }

        // Commas are stripped, so "1,200분" gives 1200. A value beyond int range fails, and that
        // unit is left out of the total.
        return int.TryParse(
            match.Groups["value"].Value.Replace(",", string.Empty, StringComparison.Ordinal),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out value);
    }
}

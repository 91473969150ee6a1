/*
 * Estimates the live remaining time from coupon snapshots, elapsed usage and already-settled
 * minutes, then rounds it and formats it for display. Calculate passes the elapsed and settled
 * minutes to TimeBillingCalculator's projection. It compares coupon seconds before and after
 * settlement and subtracts the usage not yet settled. DisplayMinutes and Format turn the result
 * into whole minutes and an hours:minutes string.
 */
namespace ElbeDex;

public sealed record LiveRemainingTimeSnapshot(
    double RemainingSeconds,
    double UsedSeconds,
    string SessionEntryTime,
    string SampledAtUtc);

public static class LiveRemainingTime
{
    public static TimeSpan Calculate(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        TimeSpan usedTime,
        int settledMinutes,
        IEnumerable<int> pendingAmounts,
        DateTime now,
        out TimeRemainingProjection projection)
    {
        var couponList = coupons as IReadOnlyList<TimeCouponSnapshot> ?? coupons.ToList();
        var normalizedUsedTime = usedTime < TimeSpan.Zero ? TimeSpan.Zero : usedTime;
        // Only completed minutes count as used. With usedTime of 5m30s this gives 5, and
        // phaseCompensation handles the leftover 30 seconds.
        var pendingMinutes = Math.Max(0, (int)Math.Floor(normalizedUsedTime.TotalMinutes));
        // A settled count above the elapsed minutes is capped, and a negative one becomes zero, so
        // settling 3 of 5 minutes leaves 2 pending.
        var settled = Math.Clamp(settledMinutes, 0, pendingMinutes);
        projection = TimeBillingCalculator.CreateRemainingProjection(
            couponList,
            ownerType,
            ownerId,
            actualUsedMinutes: pendingMinutes,
            minimumChargeMinutes: 0,
            settledMinutes: settled,
            pendingAmounts,
            now: now);
        var couponRemainingSeconds = TimeBillingCalculator.GetRemainingSeconds(
            couponList,
            ownerType,
            ownerId,
            now);
        var settledRemainingSeconds = TimeBillingCalculator.GetRemainingSeconds(
            projection.BaseSettledCoupons,
            ownerType,
            ownerId,
            now);
        var settledCouponDeductionSeconds = TimeBillingCalculator.GetRemainingSeconds(
            projection.PendingDeduction.Coupons,
            ownerType,
            ownerId,
            now);
        var settledUsageCreditSeconds = Math.Max(
            0,
            couponRemainingSeconds - settledRemainingSeconds);

        // Unsettled minutes in seconds, reduced by how far the coupons' remaining seconds exceed
        // those of the projection's base settled coupons. With 2 unsettled minutes and no
        // difference, this is 120.
        var pendingMinuteSeconds = Math.Max(
            0,
            (pendingMinutes - settled) * 60L - settledUsageCreditSeconds);
        // Do not credit already elapsed seconds inside a pending minute.  That portion may
        // still be charged when the minute completes.
        var phaseCompensation = normalizedUsedTime
            - TimeSpan.FromMinutes(pendingMinutes);

        // Continuing the example with 600 deduction seconds gives 600 - 120 - 30 = 450 seconds,
        // and the result never drops below zero.
        var remainingSeconds = TimeSpan.FromSeconds(settledCouponDeductionSeconds)
            - TimeSpan.FromSeconds(pendingMinuteSeconds)
            - phaseCompensation;
        return remainingSeconds < TimeSpan.Zero ? TimeSpan.Zero : remainingSeconds;
    }

    public static int DisplayMinutes(TimeSpan remaining)
    {
        // Rounds up, so 450 seconds shows as 8 minutes.
        return Math.Max(0, (int)Math.Ceiling(remaining.TotalMinutes));
    }

    public static string Format(TimeSpan remaining, bool compact = false)
    {
        var minutes = DisplayMinutes(remaining);
        var hourFormat = compact ? "0" : "00";
        // 8 minutes prints "00:08", or "0:08" when compact, and 90 minutes prints "01:30".
        return $"{(minutes / 60).ToString(hourFormat, System.Globalization.CultureInfo.InvariantCulture)}:{(minutes % 60):00}";
    }
}

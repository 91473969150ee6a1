/*
 * Resolve turns a client-reported remaining time into two figures: time left after pending product
 * reservations, and a seat figure cross-checked against a fresh recomputation from the settled
 * coupons. MeetsMinimumRemaining and ToDisplayMinutes then test and format such values, and both
 * treat negatives as zero.
 */
using System;

namespace ElbeDex;

/// <summary>
/// 좌석 실시간 잔여시간에서 아직 DB에 차감되지 않은 승인대기 정액상품 예약분을 제외합니다.
/// 좌석 잔여시간은 현장 세션의 시간마다 차감되는 비율 단가와 다른 유예 정책을 반영할 수 있으므로
/// 승인대기 상품 잔여시간의 보조 상한으로만 사용하고 전체 잔여시간에 직접 합치지 않습니다.
/// </summary>
public static class ProductTimePaymentLiveRemainingPolicy {
    public static readonly TimeSpan SeatRemainingProjectionTolerance = TimeSpan.FromMinutes(1);

    public static ProductTimePaymentLiveRemaining Resolve(
        TimeSpan reportedRemaining,
        TimeRemainingProjection projection,
        string ownerType,
        string ownerId,
        DateTime localNow) {
        var reported = ClampNonNegative(reportedRemaining);
        var reserved = Math.Max(0, projection.PendingDeduction.DeductedMinutes);
        // Example: reported 90 min with 30 reserved gives 60. A persisted expectation of 50 then
        // wins below, so the result is the smaller of the two, 50.
        var beforeReservation = ClampNonNegative(reported - TimeSpan.FromMinutes(reserved));
        var persistent = TimeSpan.FromMinutes(Math.Max(0, projection.ExpectedRemainingMinutes));
        var afterPendingCharges = persistent < beforeReservation ? persistent : beforeReservation;

        var seatSnapshot = TimeSpan.FromMinutes(Math.Max(0,
            TimeBillingCalculator.GetRemainingMinutes(projection.BaseSettledCoupons, ownerType, ownerId, localNow)));
        // The recomputed snapshot replaces the reported value only when it is more than one minute
        // lower. For example, 58 against 60 picks 58, while 59.5 against 60 keeps 60.
        var seatRemaining = seatSnapshot + SeatRemainingProjectionTolerance < reported
            ? seatSnapshot
            : reported;
        return new ProductTimePaymentLiveRemaining(afterPendingCharges, seatRemaining);
    }

    public static bool MeetsMinimumRemaining(
        TimeSpan remainingAfterPayment,
        int minimumRemainingMinutes) {
        var minimum = Math.Max(0, minimumRemainingMinutes);
        // A zero or negative minimum always passes.
        return minimum <= 0 || remainingAfterPayment >= TimeSpan.FromMinutes(minimum);
    }

    /// <summary>
    /// Whole minutes are truncated, so 2 min 59 s shows as 2.
    /// </summary>
    public static int ToDisplayMinutes(TimeSpan remaining) =>
        remaining <= TimeSpan.Zero
            ? 0
            : Math.Max(0, (int)Math.Floor(remaining.TotalMinutes));

    private static TimeSpan ClampNonNegative(TimeSpan value) =>
        value < TimeSpan.Zero ? TimeSpan.Zero : value;
}

public sealed record ProductTimePaymentLiveRemaining(
    TimeSpan RemainingAfterPendingCharges,
    TimeSpan SeatRemaining);

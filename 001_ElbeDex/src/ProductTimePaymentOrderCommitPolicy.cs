/*
 * TryPrepare first expires lapsed coupons. It then deducts the full order amount oldest-first and
 * checks the time left against a minimum. On success it returns coupon copies with bumped
 * MutationVersion and the order stamped as prepaid with the deduction totals. Each failure returns
 * false with a Korean message and a short failure code; the overload without the code discards it.
 * The request policy compares an incoming order with the previously stored one to decide whether
 * client-sent deduction and mileage fields may be kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// 정액상품 결제 승인 직전에 DB에서 다시 읽은 동일성을 넘어
/// 결제 시점의 회원권/쿠폰 로트·만료시각·사용시간 단가로 잔액과 차감계획을 만드는 규칙입니다.
/// </summary>
public static class ProductTimePaymentOrderCommitPolicy {
    public static bool TryPrepare(
        ProductOrderRecordSnapshot order,
        IReadOnlyList<TimeCouponSnapshot>? ownerCoupons,
        string ownerType,
        string ownerId,
        DateTime localNow,
        int minimumRemainingMinutes,
        out ProductTimePaymentOrderPreparation preparation,
        out string error) =>
        TryPrepare(
            order,
            ownerCoupons,
            ownerType,
            ownerId,
            localNow,
            minimumRemainingMinutes,
            out preparation,
            out error,
            out _);

    public static bool TryPrepare(
        ProductOrderRecordSnapshot order,
        IReadOnlyList<TimeCouponSnapshot>? ownerCoupons,
        string ownerType,
        string ownerId,
        DateTime localNow,
        int minimumRemainingMinutes,
        out ProductTimePaymentOrderPreparation preparation,
        out string error,
        out string failureCode) {
        failureCode = string.Empty;
        var normalizedOrder = ProductOrderDefaults.NormalizeRecord(order);
        var sourceCoupons = ownerCoupons ?? Array.Empty<TimeCouponSnapshot>();
        // A placeholder is assigned before any check, so every false return still carries the
        // normalized order, the original coupons and zero totals.
        preparation = new ProductTimePaymentOrderPreparation(
            normalizedOrder,
            sourceCoupons,
            0,
            0,
            0);
        error = string.Empty;
        // Negative totals clamp to zero and are rejected the same way as zero.
        var amount = Math.Max(0, normalizedOrder.TotalAmount);
        if (amount <= 0) {
            error = "시간결제 주문금액이 올바르지 않습니다.";
            failureCode = "amount-invalid";
            return false;
        }

        // Expiry runs before deduction so lapsed lots cannot pay. This expired list is also the
        // "before" side passed to DescribeCouponDeductions.
        var expiredCoupons = TimeBillingCalculator.ExpireExpiredCoupons(
            sourceCoupons,
            ownerType,
            ownerId,
            localNow);
        var deduction = TimeBillingCalculator.DeductValueAmountExactOldestFirst(
            expiredCoupons,
            ownerType,
            ownerId,
            amount,
            "product-payment",
            localNow);
        // Partial coverage is refused: deducting 8,000 of a 10,000 order fails and reports both
        // amounts. A deduction of zero seconds fails as well.
        if (deduction.DeductedSeconds <= 0 || deduction.DeductedAmount < amount) {
            error = $"시간결제 잔액이 부족합니다. 차감가능 {Math.Max(0, deduction.DeductedAmount):N0}원 / " +
                    $"주문금액 {amount:N0}원";
            failureCode = "insufficient";
            return false;
        }

        // Remaining time is computed from the post-deduction coupons. With a minimum of 30, an
        // expected 29 minutes fails with "minimum-remaining"; a negative minimum acts as zero.
        var remainingMinutes = TimeBillingCalculator.GetRemainingMinutes(
            deduction.Coupons,
            ownerType,
            ownerId,
            localNow);
        var minimum = Math.Max(0, minimumRemainingMinutes);
        if (remainingMinutes < minimum) {
            error = $"시간결제 후 잔여시간이 최소 {minimum:N0}분 이상이어야 합니다. " +
                    $"예상 잔여시간 {TimeBillingCalculator.FormatRemainingTimeText(remainingMinutes)}";
            failureCode = "minimum-remaining";
            return false;
        }

        // 전송/표시용 쿠폰 사본은 차감 후 MutationVersion을 증가시킵니다.
        var deductionSources = sourceCoupons
            .Where(coupon => !string.IsNullOrWhiteSpace(coupon.CouponId))
            .GroupBy(coupon => coupon.CouponId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last(),
                StringComparer.OrdinalIgnoreCase);
        // Sources are keyed by CouponId case-insensitively, and for duplicate ids the last entry
        // is kept. A deducted coupon that differs from its source gets max(source, coupon)+1, so 4
        // and 4 become 5. Unchanged coupons and those without a source keep their version.
        var deductedCoupons = deduction.Coupons
            .Select(coupon => deductionSources.TryGetValue(coupon.CouponId, out var source)
                && !Equals(source, coupon)
                ? coupon with { MutationVersion = Math.Max(source.MutationVersion, coupon.MutationVersion) + 1L }
                : coupon)
            .ToList();

        // The stamped order is normalized again. Its deduction descriptions come from the
        // un-versioned deduction.Coupons, not from the bumped copies.
        var prepaidOrder = ProductOrderDefaults.NormalizeRecord(normalizedOrder with {
            IsPrepaid = true,
            TimePaymentOwnerType = ownerType,
            TimePaymentOwnerId = ownerId,
            TimePaymentDeductedMinutes = deduction.DeductedMinutes,
            TimePaymentDeductedAmount = deduction.DeductedAmount,
            TimePaymentDeductedSeconds = deduction.DeductedSeconds,
            TimePaymentCouponDeductions = TimeBillingCalculator.DescribeCouponDeductions(
                expiredCoupons,
                deduction.Coupons)
        });
        // Only this success path fills in non-zero minutes, amount and remaining minutes.
        preparation = new ProductTimePaymentOrderPreparation(
            prepaidOrder,
            deductedCoupons,
            deduction.DeductedMinutes,
            deduction.DeductedAmount,
            remainingMinutes);
        return true;
    }
}

/// <summary>
/// 쿠폰/회원권 전체 덮어쓰기에는 참가하지 않지만 서버 결제한 주문 레코드는 안전하게 받아들입니다.
/// 오래된 클라이언트의 사용요약/예상차감 덮어쓰기는 저장할 때 이전 결제본과 비교해 제거합니다.
/// </summary>
public static class ProductTimePaymentOrderRequestPolicy {
    /// <summary>
    /// Prefill means any positive minutes, amount or seconds. An order without prefill passes. An
    /// order with prefill passes only when a previous order exists and all three values match after
    /// clamping negatives to zero; for example, 30/10,000/1,800 against the same stored values
    /// passes, but any order with prefill and no previous order fails.
    /// </summary>
    public static bool IsDeductionPrefillAcceptable(
        ProductOrderRecordSnapshot order,
        ProductOrderRecordSnapshot? previousOrder) {
        var hasPrefill = Math.Max(0, order.TimePaymentDeductedMinutes) > 0
            || Math.Max(0, order.TimePaymentDeductedAmount) > 0
            || Math.Max(0, order.TimePaymentDeductedSeconds) > 0;
        return !hasPrefill || (previousOrder is not null
            && Math.Max(0, previousOrder.TimePaymentDeductedMinutes)
               == Math.Max(0, order.TimePaymentDeductedMinutes)
            && Math.Max(0, previousOrder.TimePaymentDeductedAmount)
               == Math.Max(0, order.TimePaymentDeductedAmount)
            && Math.Max(0, previousOrder.TimePaymentDeductedSeconds)
               == Math.Max(0, order.TimePaymentDeductedSeconds));
    }

    /// <summary>
    /// 오래된 클라이언트가 정액상품의 일반 마일리지 적립분과 상품 예약분을 함께 다시 보낼 수 없게 합니다.
    /// 결제로 확정된 기존 조합은 보존합니다.
    /// </summary>
    public static bool IsMileageCombinationAcceptable(
        ProductOrderRecordSnapshot order,
        ProductOrderRecordSnapshot? previousOrder) =>
        previousOrder is not null
        || (Math.Max(0, order.MileageUsedAmount) <= 0
            && !(order.ProductMileageUsedAmount > 0));
}

/// <summary>
/// Result of TryPrepare: OwnerCoupons holds the version-bumped copies after success, or the
/// unchanged source list after failure.
/// </summary>
public sealed record ProductTimePaymentOrderPreparation(
    ProductOrderRecordSnapshot Order,
    IReadOnlyList<TimeCouponSnapshot> OwnerCoupons,
    int DeductedMinutes,
    int DeductedAmount,
    int RemainingMinutes);

/*
 * Decides whether a time coupon payment can be canceled and which status to show. Resolve checks
 * its cases in a fixed order (already canceled, any usage, voided or depleted, expired, currently
 * in use), and the first match wins. Only a coupon that passes every check gets a cancelable
 * state, and its refund is the price floored at zero. ResolveRefundableTimeChargeAmount repeats
 * the untouched-payment test but skips the expiry and in-use checks.
 */
namespace ElbeDex;

/// <summary>
/// 시간권 결제 취소 가능 여부와 표시 상태를 담습니다.
/// </summary>
public sealed record TimeCouponCancelState(
    string StatusText,
    bool CanCancel,
    string DisabledReason,
    bool IsCanceled = false,
    int RefundableAmount = 0);

public static class TimeCouponCancelPolicy
{
    public static TimeCouponCancelState Resolve(
        TimeCouponSnapshot coupon,
        bool isCurrentlyInUse,
        DateTime localNow)
    {
        // A non-blank cancellation timestamp counts as canceled even when the flag is false.
        if (coupon.IsPaymentCanceled || !string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc))
        {
            return new TimeCouponCancelState(
                "취소완료",
                false,
                "이미 취소된 결제입니다.",
                true);
        }

        // Usage is tested before voiding, so a coupon that is both partly used and voided gets a
        // usage message.
        if (coupon.UsedMinutes > 0 ||
            coupon.UsedAmount > 0 ||
            coupon.RemainingMinutes < coupon.GrantedMinutes)
        {
            // In use counts only with minutes left. For example, a coupon that is in use with 0
            // remaining minutes reports as used up.
            return isCurrentlyInUse && coupon.RemainingMinutes > 0
                ? new TimeCouponCancelState("사용중", false, "현재 사용 중인 시간권은 취소할 수 없습니다.")
                : new TimeCouponCancelState("사용완료", false, "이미 사용된 시간권은 취소할 수 없습니다.");
        }

        if (coupon.VoidedMinutes > 0 ||
            coupon.VoidedAmount > 0 ||
            coupon.RemainingMinutes <= 0)
        {
            return new TimeCouponCancelState("사용완료", false, "이미 종료되었거나 무효 처리된 시간권은 취소할 수 없습니다.");
        }

        // Expiry is reached only after the usage and voiding checks have passed.
        if (TimeBillingCalculator.IsCouponExpired(coupon, localNow))
        {
            return new TimeCouponCancelState("만료", false, "만료된 시간권은 결제 취소할 수 없습니다.");
        }

        // The refundable amount is the price clamped at zero. For example, a price of -500 refunds
        // 0.
        return isCurrentlyInUse
            ? new TimeCouponCancelState("사용중", false, "현재 사용 중인 시간권은 취소할 수 없습니다.")
            : new TimeCouponCancelState(
                "사용전",
                true,
                "취소할 수 있습니다.",
                RefundableAmount: Math.Max(0, coupon.Price));
    }

    public static int ResolveRefundableTimeChargeAmount(TimeCouponSnapshot? coupon)
    {
        if (coupon is null)
        {
            return 0;
        }

        // All conditions must hold. Any usage, voiding, lost minutes or cancellation makes the
        // refund 0.
        var untouchedPayment = coupon.UsedMinutes <= 0 &&
            coupon.UsedAmount <= 0 &&
            coupon.RemainingMinutes >= coupon.GrantedMinutes &&
            coupon.VoidedMinutes <= 0 &&
            coupon.VoidedAmount <= 0 &&
            !coupon.IsPaymentCanceled &&
            string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc);

        return untouchedPayment ? Math.Max(0, coupon.Price) : 0;
    }
}

namespace ElbeDex;

/// <summary>
/// 손님이 시간권/기간권 구매 화면에서 실제로 주문한 조건을 저장된 이용요금 스냅샷과 일치시킵니다.
/// </summary>
public static class TimeChargeOrderPlanPolicy
{
    /// <summary>
    /// Negative ordered values are floored to zero. A zero duration keeps the saved duration, card
    /// duration and transfer source. A zero valid-days keeps the saved value unless
    /// conditionsRecorded is true, in which case zero is stored as ordered.
    /// </summary>
    public static RatePlanSnapshot ApplyOrderedConditions(
        RatePlanSnapshot savedPlan,
        int orderedDurationMinutes,
        int orderedValidDays,
        int orderedTotalAmount,
        bool conditionsRecorded = false)
    {
        var normalizedDurationMinutes = Math.Max(0, orderedDurationMinutes);
        var normalizedValidDays = Math.Max(0, orderedValidDays);
        var normalizedTotalAmount = Math.Max(0, orderedTotalAmount);

        return savedPlan with
        {
            DurationMinutes = normalizedDurationMinutes > 0 ? normalizedDurationMinutes : savedPlan.DurationMinutes,
            Price = normalizedTotalAmount,
            CardDurationMinutes = normalizedDurationMinutes > 0 ? null : savedPlan.CardDurationMinutes,
            TransferDurationSource = normalizedDurationMinutes > 0 ? "cash" : savedPlan.TransferDurationSource,
            ValidDays = conditionsRecorded || normalizedValidDays > 0 ? normalizedValidDays : savedPlan.ValidDays
        };
    }

    /// <summary>
    /// 시간권/기간권 가격 차감으로 사용 금액이 줄어든 만큼 환불할 마일리지 금액을 계산합니다.
    /// 유지되는 마일리지 사용금액은 원 마일리지 사용금액과 변경 후 주문금액 중 작은 값으로 제한합니다.
    /// </summary>
    public static int ResolveTrimmedMileageRefundAmount(
        int originalMileageUsedAmount,
        int updatedTotalAmount,
        bool alreadyRefunded)
    {
        // An earlier refund must not be paid out again, so this returns zero whatever the amounts
        // are.
        if (alreadyRefunded)
        {
            return 0;
        }

        var originalUsedAmount = Math.Max(0, originalMileageUsedAmount);
        // Example: 5000 used and the order trimmed to 3000 keeps 3000 and refunds 2000. If the
        // total rises to 8000, all 5000 is kept and nothing is refunded.
        var retainedUsedAmount = Math.Clamp(originalUsedAmount, 0, Math.Max(0, updatedTotalAmount));
        return Math.Max(0, originalUsedAmount - retainedUsedAmount);
    }
}

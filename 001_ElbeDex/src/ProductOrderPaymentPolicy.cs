/*
 * Defines the fixed image sizes and prompt text for slide and menu artwork, and the rules that
 * decide whether a product order counts as paid. ProductOrderPaymentPolicy copies an order
 * snapshot into a ProductOrderPaymentFacts value, then layers predicates on it. Status and kind
 * checks feed mileage arithmetic, which feeds the delivery-only and payment-completed tests, which
 * finally decide IsUnpaidInProgress. ClientUsageEndAutomaticReasons holds the one automatic
 * usage-end reason it recognises.
 */
using System;

namespace ElbeDex
{
    public readonly record struct ProductOrderLayoutImageSize(
        int Width,
        int Height);

    public static class ProductOrderLayoutCanvasProfile
    {
        /// <summary>
        /// Returns 1536 x 1024 for every input, the same size and 3:2 ratio that
        /// BuildSlideCanvasInstruction states in its prompt text.
        /// </summary>
        public static ProductOrderLayoutImageSize GetSlideHeroImageTargetSize(string layout)
        {
            return new ProductOrderLayoutImageSize(1536, 1024);
        }

        /// <summary>
        /// The pixel size in this text must stay in step with GetSlideHeroImageTargetSize, or the
        /// requested canvas and the target size will disagree.
        /// </summary>
        public static string BuildSlideCanvasInstruction(string layout)
        {
            return "Generate a complete landscape slide at 1536 x 1024 px (3:2). " +
                   "Keep all food and requested text inside the canvas with comfortable margins. " +
                   "The complete image will be displayed without cropping or stretching.";
        }

        public static ProductOrderLayoutImageSize GetMenuBackgroundImageTargetSize(string layout)
        {
            // 메뉴 배경은 전체 화면이 밋밋한 넓은 사진이 아니라 오른쪽 하단 식당 텍스처 안에 식재료/음식들을
            // 고르게 흩뿌린 vector/line art 카탈로그가 되어야 한다. 이 이미지는 300x200 비율보다
            // 살짝 넓은 약 1.85:1 텍스처이며, 실제 UI 타일에는 전재료 노출을 위해 contain-fit으로 넣는다.
            return new ProductOrderLayoutImageSize(1920, 1040);
        }
    }

    /// <summary>
    /// A flat copy of the order fields the payment rules read, so each policy method can take it by
    /// in-reference without touching the snapshot.
    /// </summary>
    public readonly record struct ProductOrderPaymentFacts(
        string Status,
        string OrderKind,
        string PaymentMethod,
        bool IsPrepaid,
        int TimePaymentDeductedMinutes,
        int TimePaymentDeductedAmount,
        bool TimePaymentRefunded,
        int MileageUsedAmount,
        bool MileagePaymentRefunded,
        int TotalAmount,
        string SeatLabel,
        string OrderedByMemberId,
        // 확장 필드. 기존 12개 필드의 positional record 시그니처를 그대로 유지하기 위해
        // 뒤에 기본값 있는 파라미터로 추가했다. 기존 다른 visit 호출부는 수정 없이 컴파일된다.
        int ProductMileageUsedAmount = 0,
        int ProductMileageRefundedAmount = 0);

    public static class ProductOrderPaymentPolicy
    {
        private const string TimePaymentMethodText = "시간결제";
        private const string ServicePaymentMethodText = "서비스";
        private const string StaffMealSeatLabel = "직원식사";
        private const string StaffMemberIdPrefix = "staff:";

        /// <summary>
        /// Copies the fields one to one, including the two product-mileage fields, so snapshots
        /// carry them instead of falling back to the zero defaults.
        /// </summary>
        public static ProductOrderPaymentFacts CreateFacts(ProductOrderRecordSnapshot order)
        {
            return new ProductOrderPaymentFacts(
                order.Status,
                order.OrderKind,
                order.PaymentMethod,
                order.IsPrepaid,
                order.TimePaymentDeductedMinutes,
                order.TimePaymentDeductedAmount,
                order.TimePaymentRefunded,
                order.MileageUsedAmount,
                order.MileagePaymentRefunded,
                order.TotalAmount,
                order.SeatLabel,
                order.OrderedByMemberId,
                order.ProductMileageUsedAmount,
                order.ProductMileageRefundedAmount);
        }

        public static bool IsCanceled(in ProductOrderPaymentFacts facts)
        {
            return string.Equals(Normalize(facts.Status), "canceled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only these three normalised statuses count as in progress, so completed, canceled, empty
        /// or unknown statuses make IsUnpaidInProgress false.
        /// </summary>
        public static bool IsInProgress(in ProductOrderPaymentFacts facts)
        {
            var status = Normalize(facts.Status);
            return status == "ordered" || status == "preparing" || status == "selling";
        }


        public static bool IsTimeChargeOrder(in ProductOrderPaymentFacts facts)
        {
            return string.Equals(facts.OrderKind, "time-charge", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsParkingRegistration(in ProductOrderPaymentFacts facts)
        {
            return string.Equals(facts.OrderKind, "parking-registration", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsParkingFeeOrder(in ProductOrderPaymentFacts facts)
        {
            return string.Equals(facts.OrderKind, "parking-fee", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEquipmentRentalOrder(in ProductOrderPaymentFacts facts)
        {
            return string.Equals(facts.OrderKind, "equipment-rental", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A staff meal is either the explicit staff-meal kind or an order that meets all three
        /// label, member-prefix and payment-text conditions below.
        /// </summary>
        public static bool IsStaffMealOrder(in ProductOrderPaymentFacts facts)
        {
            if (string.Equals(facts.OrderKind, "staff-meal", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // 직원 식사 주문은 좌석과 결제 영역 라벨을 '직원식사'로 고정하고,
            // 대상 계정은 OrderedByMemberId에 staff: 접두사로 저장한다. 별도 OrderKind를 도입하지 않은
            // 기존 주문까지 포함해 서비스 판매와 결제 완료 판단을 동일하게 유지한다.
            return string.Equals(
                       (facts.SeatLabel ?? string.Empty).Trim(),
                       StaffMealSeatLabel,
                       StringComparison.OrdinalIgnoreCase)
                   && (facts.OrderedByMemberId ?? string.Empty).Trim().StartsWith(
                       StaffMemberIdPrefix,
                       StringComparison.OrdinalIgnoreCase)
                   && (facts.PaymentMethod ?? string.Empty).Contains(
                       ServicePaymentMethodText,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// A refund overrides every other signal. For example, 30 deducted minutes with
        /// TimePaymentRefunded set still gives false.
        /// </summary>
        public static bool IsTimePaymentOrder(in ProductOrderPaymentFacts facts)
        {
            return !facts.TimePaymentRefunded && (
                facts.TimePaymentDeductedMinutes > 0 ||
                facts.TimePaymentDeductedAmount > 0 ||
                (facts.PaymentMethod ?? string.Empty).Contains(TimePaymentMethodText, StringComparison.Ordinal));
        }

        /// <summary>
        /// Caps general mileage at the non-negative total. Example: total 10,000 with 12,000 used
        /// gives 10,000, and total -500 gives 0.
        /// </summary>
        public static int AppliedMileageAmount(in ProductOrderPaymentFacts facts)
        {
            return facts.MileagePaymentRefunded
                ? 0
                : Math.Clamp(facts.MileageUsedAmount, 0, Math.Max(0, facts.TotalAmount));
        }

        /// <summary>
        /// The upper clamp bound is never negative because AppliedMileageAmount never exceeds
        /// Max(0, TotalAmount), so Math.Clamp cannot throw here. Example: total 10,000, mileage
        /// 6,000, product mileage 5,000 with 2,000 refunded gives 3,000 within a 4,000 cap.
        /// </summary>
        public static int AppliedProductMileageAmount(in ProductOrderPaymentFacts facts)
        {
            // 환급액은 주문 전체 기준으로 누적한다. 환급된 만큼 원금에서 빼고,
            // 남은 결제 대상보다 크면 그 금액까지만, 음수 없이 적용한다.
            return Math.Clamp(
                Math.Max(0, facts.ProductMileageUsedAmount) -
                Math.Clamp(facts.ProductMileageRefundedAmount, 0, Math.Max(0, facts.ProductMileageUsedAmount)),
                0,
                Math.Max(0, facts.TotalAmount) - AppliedMileageAmount(facts));
        }

        /// <summary>
        /// Subtracts both mileage kinds from the non-negative total. With the numbers in the
        /// example above, 10,000 - 6,000 - 3,000 leaves 1,000 due.
        /// </summary>
        public static int PaymentDueAmount(in ProductOrderPaymentFacts facts)
        {
            return Math.Max(
                0,
                Math.Max(0, facts.TotalAmount) - AppliedMileageAmount(facts) - AppliedProductMileageAmount(facts));
        }

        /// <summary>
        /// A zero-total order is never counted as mileage-paid, even though its due amount is also
        /// zero.
        /// </summary>
        public static bool IsFullyMileagePaid(in ProductOrderPaymentFacts facts)
        {
            return (AppliedMileageAmount(facts) > 0 || AppliedProductMileageAmount(facts) > 0) &&
                   facts.TotalAmount > 0 &&
                   PaymentDueAmount(facts) <= 0;
        }

        /// <summary>
        /// True when a non-excluded order was already settled by unadjusted prepayment, time
        /// payment, or full mileage. Parking-fee orders are not excluded here.
        /// </summary>
        public static bool IsDeliveryOnlyOrder(in ProductOrderPaymentFacts facts)
        {
            // Any refund cancels the prepaid shortcut, so such an order must instead qualify
            // through time payment or full mileage.
            var paymentAdjusted = facts.TimePaymentRefunded ||
                                  facts.MileagePaymentRefunded ||
                                  facts.ProductMileageRefundedAmount > 0;
            return !IsTimeChargeOrder(facts) &&
                   !IsParkingRegistration(facts) &&
                   !IsEquipmentRentalOrder(facts) &&
                   !IsStaffMealOrder(facts) &&
                   ((facts.IsPrepaid && !paymentAdjusted) || IsTimePaymentOrder(facts) || IsFullyMileagePaid(facts));
        }

        /// <summary>
        /// Cancelation wins over everything; otherwise either an explicit completed status or the
        /// delivery-only test marks the order as paid.
        /// </summary>
        public static bool IsPaymentCompleted(in ProductOrderPaymentFacts facts)
        {
            return !IsCanceled(facts) &&
                   (string.Equals(Normalize(facts.Status), "completed", StringComparison.OrdinalIgnoreCase) ||
                    IsDeliveryOnlyOrder(facts));
        }

        /// <summary>
        /// All conditions must hold. Example: an ordered, non-prepaid drink order of 5,000 with no
        /// mileage is blocking, but the same order with 5,000 of applied mileage is not.
        /// </summary>
        public static bool IsUnpaidInProgress(in ProductOrderPaymentFacts facts)
        {
            // 주차비는 언제든 추가되는 예약 주문이며 새 Loss를 차감하지 않는다. 따라서 아직 정산하지 않은
            // 주차비 주문만으로는 이용시간 정산·시간 환급·이용 종료를 막지 않는다. 음료/음식 주문은 기존처럼
            // 미결제가 남아 있으면 정산과 이용 종료를 차단한다.
            return !IsParkingFeeOrder(facts) &&
                   IsInProgress(facts) &&
                   !IsCanceled(facts) &&
                   !IsPaymentCompleted(facts) &&
                   PaymentDueAmount(facts) > 0;
        }

        /// <summary>
        /// Convenience overload for callers that hold a snapshot; it builds the facts each time it
        /// is called.
        /// </summary>
        public static bool IsUnpaidInProgress(ProductOrderRecordSnapshot order)
        {
            return IsUnpaidInProgress(CreateFacts(order));
        }

        /// <summary>
        /// The amount is left out of the message when it is zero or negative. N0 formats it with
        /// the current culture's thousands separators.
        /// </summary>
        public static string CreateUnpaidUsageEndBlockMessage(int orderCount, int dueAmount)
        {
            return dueAmount <= 0
                ? $"결제하지 않은 주문 {orderCount}건이 있어 사용을 종료할 수 없습니다. 카운터에서 결제한 뒤 다시 시도해 주세요."
                : $"결제하지 않은 주문 {orderCount}건({dueAmount:N0}원)이 있어 사용을 종료할 수 없습니다. 카운터에서 결제한 뒤 다시 시도해 주세요.";
        }

        /// <summary>
        /// Null becomes empty, and trimming plus invariant lowercasing let the status comparisons
        /// above ignore spacing and case.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }
    }

    public static class ClientUsageEndAutomaticReasons
    {
        public const string EntryRestriction = "entry-restriction";

        /// <summary>
        /// Only the entry-restriction reason is recognised, compared case-insensitively; null or
        /// any other text gives false.
        /// </summary>
        public static bool IsKnown(string reason)
        {
            return string.Equals(reason, EntryRestriction, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Moves a source guest's unused, currently usable time coupons to a target guest by voiding the
 * originals and creating new coupons for the target. TryCreateMutation normalizes both guest
 * numbers and keeps only the coupons each guest owns. It rejects the transfer if nothing is usable
 * or any usable coupon has been used at all. Otherwise it builds the rewritten source list and the
 * freshly created target coupons. Nothing is stored here: the returned mutation carries both lists
 * plus totals from TimeBillingCalculator for the caller to apply.
 */
using System.Globalization;

namespace ElbeDex;

/// <summary>
/// Validated mutation prepared before a guest pass is inherited by another guest.
/// </summary>
public sealed record GuestPassInheritanceMutation(
    IReadOnlyList<TimeCouponSnapshot> UpdatedSourceCoupons,
    IReadOnlyList<TimeCouponSnapshot> UpdatedTargetCoupons,
    int TransferredMinutes,
    int TransferredValueAmount,
    int TransferredCouponCount,
    int TargetRemainingMinutes,
    int TargetRemainingValueAmount);

public static class GuestPassInheritancePolicy
{
    /// <summary>
    /// Payment method stamped on every coupon created by inheritance; those coupons also carry a
    /// price of zero.
    /// </summary>
    public const string TransferPaymentMethod = "이용권 승계";

    /// <summary>
    /// Returns false with a user-facing error and an empty mutation on any rejection; on success
    /// the error stays empty. The returned lists hold only coupons owned by the two guests, so
    /// coupons of other owners passed in are dropped.
    /// </summary>
    public static bool TryCreateMutation(
        IEnumerable<TimeCouponSnapshot> sourceCoupons,
        IEnumerable<TimeCouponSnapshot> targetCoupons,
        string sourceGuestNumber,
        string targetGuestNumber,
        string? targetPcNumber,
        DateTime localNow,
        out GuestPassInheritanceMutation mutation,
        out string error)
    {
        // Out parameters must be assigned before any early return, so every failure path yields
        // this all-empty mutation.
        mutation = new GuestPassInheritanceMutation(
            Array.Empty<TimeCouponSnapshot>(),
            Array.Empty<TimeCouponSnapshot>(),
            0,
            0,
            0,
            0,
            0);
        error = string.Empty;
        string sourceNumber = TimeBillingCalculator.NormalizeOwnerId("Guest", sourceGuestNumber);
        string targetNumber = TimeBillingCalculator.NormalizeOwnerId("Guest", targetGuestNumber);
        if (string.IsNullOrWhiteSpace(sourceNumber) || string.IsNullOrWhiteSpace(targetNumber))
        {
            error = "비회원 번호를 확인할 수 없습니다.";
            return false;
        }

        // Compared after normalization, so two spellings that normalize to the same id count as
        // the same guest.
        if (string.Equals(sourceNumber, targetNumber, StringComparison.OrdinalIgnoreCase))
        {
            error = "현재 좌석과 다른 비회원 이용권을 선택해 주세요.";
            return false;
        }

        // A null input sequence is treated as empty.
        var sourceOwnedCoupons = (sourceCoupons ?? [])
            .Where(coupon => IsOwnedByGuest(coupon, sourceNumber))
            .ToList();
        var targetOwnedCoupons = (targetCoupons ?? [])
            .Where(coupon => IsOwnedByGuest(coupon, targetNumber))
            .ToList();
        // Usability at localNow is decided by TimeBillingCalculator.IsCouponUsable; source coupons
        // that fail it stay with the source unchanged.
        var transferableCoupons = sourceOwnedCoupons
            .Where(coupon => TimeBillingCalculator.IsCouponUsable(coupon, localNow))
            .ToList();
        if (transferableCoupons.Count == 0)
        {
            error = "선택한 비회원 이용권에 승계할 잔여시간이 없습니다.";
            return false;
        }

        // All-or-nothing: one usable coupon with any positive used minutes or amount rejects the
        // whole transfer. Negative values are clamped to zero, so they do not count as usage.
        if (transferableCoupons.Any(coupon =>
                Math.Max(0, coupon.UsedMinutes) > 0 ||
                Math.Max(0, coupon.UsedAmount) > 0))
        {
            error = "이미 사용한 이력이 있는 비회원 이용권은 승계할 수 없습니다.";
            return false;
        }

        string inheritedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Inherited coupons take the seat-move password resolved from the target's existing
        // coupons and the target number.
        string targetSeatMovePassword = TimeBillingCalculator.ResolveGuestSeatMovePassword(
            targetOwnedCoupons,
            targetNumber);
        string sourceNote = $"비회원 이용권 승계 {sourceNumber}→{targetNumber}";
        string targetNote = $"비회원 이용권 승계 / 원본 비회원 {sourceNumber}";
        // Case-insensitive id set, matching the ignore-case comparisons used for owners.
        var transferableCouponIds = transferableCoupons
            .Select(coupon => coupon.CouponId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keeps source order; only transferable coupons are rewritten, and all others are returned
        // as they are.
        var updatedSourceCoupons = sourceOwnedCoupons
            .Select(coupon =>
            {
                if (!transferableCouponIds.Contains(coupon.CouponId))
                {
                    return coupon;
                }

                int remainingMinutes = Math.Max(0, coupon.RemainingMinutes);
                int remainingValueAmount = TimeBillingCalculator.GetRemainingValueAmount(coupon);
                // Remaining time moves into the voided totals, capped at granted minutes and the
                // coupon's value amount. For example, granted 120, voided 10 and remaining 90 give
                // voided 100; with voided 40 the sum of 130 is capped at 120. MutationVersion goes
                // up by one, with a negative version treated as 0.
                return coupon with
                {
                    RemainingMinutes = 0,
                    RemainingSecondsRemainder = 0,
                    VoidedMinutes = Math.Min(Math.Max(0, coupon.GrantedMinutes), Math.Max(0, coupon.VoidedMinutes) + remainingMinutes),
                    VoidedAmount = Math.Min(TimeBillingCalculator.GetCouponValueAmount(coupon), Math.Max(0, coupon.VoidedAmount) + remainingValueAmount),
                    LastUsedAtLocal = inheritedAt,
                    Note = AppendNote(coupon.Note, sourceNote),
                    MutationVersion = Math.Max(0L, coupon.MutationVersion) + 1L,
                };
            })
            .ToList();

        // Each inherited coupon gets a new id and is granted exactly the source's remaining
        // minutes and value. It keeps the source's plan, purchase time, expiry and normalized
        // usage scope, and is tied to the trimmed target PC number.
        var inheritedCoupons = transferableCoupons
            .Select(coupon =>
            {
                int remainingMinutes = Math.Max(0, coupon.RemainingMinutes);
                int remainingValueAmount = TimeBillingCalculator.GetRemainingValueAmount(coupon);
                return new TimeCouponSnapshot(
                    CouponId: Guid.NewGuid().ToString("N"),
                    OwnerType: "Guest",
                    OwnerId: targetNumber,
                    PlanId: coupon.PlanId,
                    PlanType: coupon.PlanType,
                    PlanName: coupon.PlanName,
                    GrantedMinutes: remainingMinutes,
                    RemainingMinutes: remainingMinutes,
                    Price: 0,
                    PaymentMethod: TransferPaymentMethod,
                    PurchasedAtLocal: coupon.PurchasedAtLocal,
                    ExpiresAtLocal: coupon.ExpiresAtLocal,
                    Note: AppendNote(coupon.Note, targetNote),
                    ValueAmount: remainingValueAmount,
                    UsageScope: TimeCouponUsageScopes.Normalize(coupon.UsageScope),
                    SeatNumber: (targetPcNumber ?? string.Empty).Trim(),
                    SeatMovePassword: targetSeatMovePassword);
            })
            .ToList();
        // The target's existing coupons come first, followed by the inherited ones.
        var updatedTargetCoupons = new List<TimeCouponSnapshot>(targetOwnedCoupons.Count + inheritedCoupons.Count);
        updatedTargetCoupons.AddRange(targetOwnedCoupons);
        updatedTargetCoupons.AddRange(inheritedCoupons);
        // Transfer totals sum only the new coupons. The target totals are recomputed over the
        // whole target list at localNow, so they also include coupons the target already held.
        mutation = new GuestPassInheritanceMutation(
            updatedSourceCoupons,
            updatedTargetCoupons,
            TransferredMinutes: inheritedCoupons.Sum(coupon => Math.Max(0, coupon.RemainingMinutes)),
            TransferredValueAmount: inheritedCoupons.Sum(TimeBillingCalculator.GetRemainingValueAmount),
            TransferredCouponCount: inheritedCoupons.Count,
            TargetRemainingMinutes: TimeBillingCalculator.GetRemainingMinutes(
                updatedTargetCoupons,
                "Guest",
                targetNumber,
                localNow),
            TargetRemainingValueAmount: TimeBillingCalculator.GetRemainingValueAmount(
                updatedTargetCoupons,
                "Guest",
                targetNumber,
                localNow));
        return true;
    }

    /// <summary>
    /// The owner type must be "Guest" (case-insensitive), and the normalized owner id must equal
    /// the already-normalized guest number.
    /// </summary>
    private static bool IsOwnedByGuest(TimeCouponSnapshot coupon, string guestNumber)
    {
        return string.Equals(coupon.OwnerType, "Guest", StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                TimeBillingCalculator.NormalizeOwnerId(coupon.OwnerType, coupon.OwnerId),
                guestNumber,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins notes with " / " after trimming. If the addition is blank or already contained
    /// (case-insensitive), the base note is returned unchanged, so repeated inheritance does not
    /// duplicate the marker.
    /// </summary>
    private static string AppendNote(string? originalNote, string noteToAppend)
    {
        string baseNote = (originalNote ?? string.Empty).Trim();
        string appended = (noteToAppend ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(baseNote))
        {
            return appended;
        }

        return string.IsNullOrWhiteSpace(appended) ||
               baseNote.Contains(appended, StringComparison.OrdinalIgnoreCase)
            ? baseNote
            : $"{baseNote} / {appended}";
    }
}

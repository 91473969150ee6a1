using System;

namespace ElbeDex;

public static class GuestTimeChargeWaitingTicket
{
    public static KioskGuestWaitingTicketSnapshot? Create(TimeCouponSnapshot coupon, DateTime localNow)
    {
        // A coupon becomes a waiting ticket only when it is still usable and no
        // minute/amount use has been recorded; the seat-move PIN is copied from the coupon itself.
        if (!string.Equals(coupon.OwnerType, "Guest", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(coupon.CouponId) ||
            !TimeBillingCalculator.IsCouponUsable(coupon, localNow) ||
            coupon.UsedMinutes != 0 || coupon.UsedAmount != 0 ||
            coupon.VoidedMinutes != 0 || coupon.VoidedAmount != 0 ||
            !string.IsNullOrWhiteSpace(coupon.LastUsedAtLocal))
        {
            return null;
        }

        // Only five-character normalized guest IDs produce a ticket. Other lengths return null.
        var ownerId = TimeBillingCalculator.NormalizeOwnerId(coupon.OwnerType, coupon.OwnerId);
        if (ownerId.Length != 5) return null;

        // The ticket ID has the "time-charge-" prefix, so one coupon always maps to the same
        // ticket.
        return new KioskGuestWaitingTicketSnapshot(
            $"time-charge-{coupon.CouponId}",
            coupon.CouponId,
            ownerId,
            coupon.PlanName,
            coupon.RemainingMinutes,
            coupon.Price,
            coupon.PaymentMethod,
            coupon.PurchasedAtLocal,
            DateTime.UtcNow.ToString("O"),
            coupon.SeatMovePassword);
    }
}

/*
 * Finds guest barcodes whose time coupons have never been drawn on and turns each into one refund
 * row. IsAssignedToSeat checks whether a guest number currently sits on any seat. Build groups
 * guest-owned coupons by normalized owner id and drops any group showing use. It sums the
 * untouched, usable coupons into a waiting ticket keyed by the guest number and returns rows
 * sorted by purchase time, then guest number.
 */
namespace ElbeDex;

public static class UnusedGuestPolicy
{
    public static bool IsAssignedToSeat(string guestNumber, IEnumerable<SeatLayoutSnapshot> seats)
    {
        return seats.Any(seat =>
        {
            // The assigned member's id wins over the seat's own MemberId; the empty fallback keeps
            // StartsWith from seeing null.
            var memberId = seat.AssignedMember?.MemberId ?? seat.MemberId ?? "";
            var isGuest = memberId.StartsWith("GUEST-", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(seat.AssignedMember?.MembershipType, "비회원", StringComparison.OrdinalIgnoreCase);
            // A seat counts if its id has the GUEST- prefix or the member's type is the non-member
            // label, and the normalized id must equal guestNumber exactly (ordinal,
            // case-sensitive).
            return isGuest && TimeBillingCalculator.NormalizeOwnerId("Guest", memberId) == guestNumber;
        });
    }

    public static IReadOnlyList<UnusedGuestSnapshot> Build(IEnumerable<TimeCouponSnapshot> coupons, DateTime now)
    {
        var result = new List<UnusedGuestSnapshot>();
        // 비회원에게 한 번도 시간 차감이 일어나지 않은 미사용 시간권을 대상으로 합니다. 목록에는 쿠폰 일련번호 하나를 대표 번호로 쓰되
        // 실제 환불은 해당 비회원 바코드에 묶인 모든 미사용 시간권을 회수합니다.
        foreach (var group in coupons
                     .Where(c => string.Equals(c.OwnerType, "Guest", StringComparison.OrdinalIgnoreCase))
                     .GroupBy(c => TimeBillingCalculator.NormalizeOwnerId("Guest", c.OwnerId), StringComparer.OrdinalIgnoreCase))
        {
            // Any trace of use disqualifies the whole barcode: used minutes or amount, or a
            // last-used time on a coupon that was never voided. A coupon with a last-used time but
            // nonzero voided minutes does not block the group on its own.
            if (group.Key.Length != 5 || group.Any(c => c.UsedMinutes > 0 || c.UsedAmount > 0 || (!string.IsNullOrWhiteSpace(c.LastUsedAtLocal) && c.VoidedMinutes == 0 && c.VoidedAmount == 0)))
            {
                continue;
            }
            // Voided or expired coupons are dropped here, so they neither block the refund nor add
            // to its totals.
            var unused = group
                .Where(c => TimeBillingCalculator.IsCouponUsable(c, now) && !string.IsNullOrWhiteSpace(c.CouponId) && c.UsedMinutes == 0 && c.UsedAmount == 0 && c.VoidedMinutes == 0 && c.VoidedAmount == 0 && string.IsNullOrWhiteSpace(c.LastUsedAtLocal))
                .OrderBy(c => c.PurchasedAtLocal, StringComparer.Ordinal)
                .ThenBy(c => c.CouponId, StringComparer.Ordinal)
                .ToList();
            if (unused.Count == 0)
            {
                continue;
            }
            // The list is already in this order, so this is its first element, the oldest
            // purchase.
            var representative = unused.OrderBy(c => c.PurchasedAtLocal, StringComparer.Ordinal).ThenBy(c => c.CouponId, StringComparer.Ordinal).First();
            // 대표 쿠폰의 구매 시각을 유지해 환불 줄이 기존 비회원 충전 티켓
            // 순서(오래된 건 먼저 → 최신 건 나중) 규칙을 그대로 따르게 합니다.
            var ticket = GuestTimeChargeWaitingTicket.Create(representative, now) with
            {
                TicketId = "unused-guest-" + group.Key,
                DurationMinutes = (int)Math.Min(int.MaxValue, unused.Sum(c => c.RemainingMinutes)),
                Amount = (int)Math.Min(int.MaxValue, unused.Sum(c => c.Price))
            };
            // All collected coupon ids travel with the row, so a refund reclaims every one, not
            // just the representative.
            result.Add(new UnusedGuestSnapshot(ticket, unused.Select(c => c.CouponId).ToArray()));
        }
        return result.OrderBy(g => g.Ticket.PurchasedAtLocal, StringComparer.Ordinal).ThenBy(g => g.Ticket.GuestNumber, StringComparer.Ordinal).ToList();
    }
}

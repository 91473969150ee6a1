/*
 * Converts remaining-time text to whole minutes and refreshes member snapshots with it. Apply
 * groups member-owned coupons by normalized owner id, and ResolveMinutes computes each member's
 * minutes from that coupon history when any exists, otherwise from the stored text. The result is
 * formatted back into text.
 */
namespace ElbeDex;

public static class MemberRemainingTime
{
    public static int? ParseMinutes(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        var match = System.Text.RegularExpressions.Regex.Match(
            text,
            @"^(?:(\d+)\s*시간\s*)?(\d+)\s*분$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // The hours-and-minutes form accepts a minutes value of 60 or more, while the colon form
        // rejects it below.
        var hasHourPart = match.Success;
        if (!match.Success)
        {
            match = System.Text.RegularExpressions.Regex.Match(
                text,
                @"^(\d+):(\d{1,2})$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
        if (!match.Success || !long.TryParse(match.Groups[2].Value, out var minutes))
            return null;
        if (!hasHourPart && minutes >= 60)
            return null;

        var hours = 0L;
        if (match.Groups[1].Success && !long.TryParse(match.Groups[1].Value, out hours))
            return null;
        // 35,791,394 is int.MaxValue / 60 rounded down, so hours * 60 fits in an int, and the
        // second test keeps the sum in range too; for example "2:05" gives 125.
        if (hours > 35_791_394L || minutes > int.MaxValue - hours * 60L)
            return null;
        return (int)(hours * 60L + minutes);
    }

    public static int ResolveMinutes(
        IReadOnlyList<TimeCouponSnapshot> coupons,
        string? ownerType,
        string? ownerId,
        string? storedRemainingTime,
        DateTime now)
    {
        if (!TimeBillingCalculator.HasCouponHistory(coupons, ownerType, ownerId))
            return Math.Max(0, ParseMinutes(storedRemainingTime) ?? 0);

        return TimeBillingCalculator.GetRemainingMinutes(coupons, ownerType, ownerId, now);
    }

    public static List<MemberProfileSnapshot> Apply(
        IReadOnlyList<MemberProfileSnapshot> members,
        IReadOnlyList<TimeCouponSnapshot> coupons,
        DateTime now)
    {
        // Only coupons whose owner type is "Member" (any case) are grouped, and keys match
        // ignoring case.
        var byOwner = coupons
            .Where(c => string.Equals(c.OwnerType, "Member", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => TimeBillingCalculator.NormalizeOwnerId(c.OwnerType, c.OwnerId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<TimeCouponSnapshot>)g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Each member is copied with only RemainingTime replaced, and a member with no grouped
        // coupons gets an empty coupon list.
        return members.Select(member => member with
        {
            RemainingTime = TimeBillingCalculator.FormatRemainingTimeText(ResolveMinutes(
                byOwner.GetValueOrDefault(TimeBillingCalculator.NormalizeOwnerId("Member", member.MemberId)) ?? Array.Empty<TimeCouponSnapshot>(),
                "Member",
                member.MemberId,
                member.RemainingTime,
                now))
        }).ToList();
    }
}

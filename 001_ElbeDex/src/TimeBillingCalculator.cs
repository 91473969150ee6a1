/*
 * Tracks prepaid time coupons: it decides which rate plans are on sale, creates coupons from
 * plans, totals an owner's remaining minutes, seconds and money value, and deducts or restores
 * time by purchase order or by money amount. Every member is static and works on immutable
 * snapshot records. The list-level mutators return a new list in which each changed coupon is
 * replaced by a `with` copy at its original position, so callers must keep the returned list.
 * Owner matching normalizes both the queried and the stored owner, so a guest ID with or without
 * the "GUEST-" prefix matches. Money value is a share of ValueAmount (or Price) in proportion to
 * minutes or seconds. The settlement preview computes a target charge, and the remaining
 * projection then applies base deductions oldest-first, followed by each pending value deduction.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace ElbeDex;

/// <summary>
/// Holds no state except one constant. Every method reads its inputs and returns new values or new
/// snapshots.
/// </summary>
public static class TimeBillingCalculator
{
    /// <summary>
    /// Caps the length of a normalized owner ID. For guests it limits how many digits are kept; for
    /// members it is passed to the member identifier normalizer.
    /// </summary>
    private const int MaxOwnerIdLength = 100;

    /// <summary>
    /// Keeps the plans whose PlanType matches case-insensitively and which are on sale at `now`.
    /// The result is sorted by duration and then by price, so the shortest and then the cheapest
    /// plan comes first. `now` defaults to the local clock; tests can pass a fixed time instead.
    /// </summary>
    public static IReadOnlyList<RatePlanSnapshot> GetAvailablePlans(IEnumerable<RatePlanSnapshot> plans, string planType, DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        return plans
            .Where(plan => string.Equals(plan.PlanType, planType, StringComparison.OrdinalIgnoreCase))
            .Where(plan => IsPlanAvailable(plan, localNow))
            .OrderBy(plan => plan.DurationMinutes)
            .ThenBy(plan => plan.Price)
            .ToList();
    }

    /// <summary>
    /// A plan must be active. Guest plans skip the weekday and time-of-day checks entirely. Other
    /// plans must match an allowed weekday (an empty list allows every day) and fall inside the
    /// inclusive sale window.
    /// </summary>
    public static bool IsPlanAvailable(RatePlanSnapshot plan, DateTime localNow)
    {
        if (!plan.IsActive)
        {
            return false;
        }

        if (string.Equals(plan.PlanType, TimePlanTypes.Guest, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!IsAllowedSaleDay(plan, localNow.DayOfWeek))
        {
            return false;
        }

        // The comparison uses the full time of day including seconds, and both ends are inclusive.
        // Example: with a window of 09:00 to 18:00, 18:00:00 is on sale but 18:00:30 is not.
        var now = localNow.TimeOfDay;
        // A missing or unparseable start time counts as midnight, and a missing end time counts as
        // 23:59, so a plan with no times set is on sale for almost the whole day.
        var start = ParseTime(plan.SaleStartTime, TimeSpan.Zero);
        var end = ParseTime(plan.SaleEndTime, new TimeSpan(23, 59, 0));
        return now >= start && now <= end;
    }

    /// <summary>
    /// Builds a fresh coupon with full remaining time. Granted and remaining minutes come from the
    /// payment-method-dependent minute resolution, and the money value equals the plan price.
    /// </summary>
    public static TimeCouponSnapshot CreateCoupon(
        RatePlanSnapshot plan,
        string ownerType,
        string ownerId,
        string paymentMethod,
        DateTime? purchasedAt = null,
        string note = "",
        string usageScope = TimeCouponUsageScopes.All,
        string seatNumber = "")
    {
        // The purchase time drives the expiry and is also written as the coupon's purchase
        // timestamp, which later decides oldest-first and newest-first order.
        var localPurchasedAt = purchasedAt ?? DateTime.Now;
        // When ValidDays is zero or negative there is no expiry; it is stored as an empty string,
        // and IsCouponExpired treats that as never expiring. Otherwise the coupon expires exactly
        // ValidDays after purchase, to the second.
        DateTime? expiresAt = plan.ValidDays <= 0 ? null : localPurchasedAt.AddDays(plan.ValidDays);
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        // The ID is normalized against the already normalized type, so a guest ID such as
        // "GUEST-0042" is stored as "0042".
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        // Only guest coupons get a random four-digit seat-move password; member coupons get an
        // empty string.
        var seatMovePassword = string.Equals(normalizedOwnerType, TimePlanTypes.Guest, StringComparison.OrdinalIgnoreCase)
            ? GenerateGuestSeatMovePassword()
            : string.Empty;
        // A blank payment method is replaced by a fixed default label; any other value is trimmed
        // and kept as given.
        var normalizedPaymentMethod = string.IsNullOrWhiteSpace(paymentMethod) ? "현금" : paymentMethod.Trim();
        // The resolved minutes depend on both the plan and the normalized payment method.
        // GrantedMinutes and RemainingMinutes below both start at this value.
        var paymentTimeMinutes = RatePlanPaymentTime.ResolveMinutes(plan, normalizedPaymentMethod);
        // The coupon ID is a new GUID in "N" format, which is 32 hex digits without hyphens.
        // Timestamps use the invariant "yyyy-MM-dd HH:mm:ss" format that the parse helpers read
        // back, and that format also sorts correctly as plain text.
        return new TimeCouponSnapshot(
            CouponId: Guid.NewGuid().ToString("N"),
            OwnerType: normalizedOwnerType,
            OwnerId: normalizedOwnerId,
            PlanId: plan.PlanId,
            PlanType: plan.PlanType,
            PlanName: plan.PlanName,
            GrantedMinutes: paymentTimeMinutes,
            RemainingMinutes: paymentTimeMinutes,
            Price: Math.Max(0, plan.Price),
            PaymentMethod: normalizedPaymentMethod,
            PurchasedAtLocal: localPurchasedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ExpiresAtLocal: expiresAt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty,
            Note: note ?? string.Empty,
            UsageScope: TimeCouponUsageScopes.Normalize(usageScope),
            SeatNumber: (seatNumber ?? string.Empty).Trim(),
            SeatMovePassword: seatMovePassword,
            ValueAmount: Math.Max(0, plan.Price));
    }

    /// <summary>
    /// Accepts only a trimmed value of exactly four characters that are all digits; anything else
    /// becomes empty. "0427" stays as it is, while "427", " 12345" and "12a4" all become "".
    /// </summary>
    public static string NormalizeGuestSeatMovePassword(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length == 4 && text.All(char.IsDigit)
            ? text
            : string.Empty;
    }

    /// <summary>
    /// GetInt32 excludes its upper bound, so the value is 0 to 9999. "D4" zero-pads it, so 7
    /// becomes "0007", and the result always passes NormalizeGuestSeatMovePassword.
    /// </summary>
    public static string GenerateGuestSeatMovePassword()
    {
        return RandomNumberGenerator.GetInt32(0, 10000).ToString("D4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lets a returning guest keep one password across purchases. It takes the newest of the
    /// guest's coupons that holds a valid four-digit password, and generates a new one only if none
    /// exists.
    /// </summary>
    public static string ResolveGuestSeatMovePassword(IEnumerable<TimeCouponSnapshot> coupons, string guestNumber)
    {
        var normalizedGuestNumber = NormalizeOwnerId(TimePlanTypes.Guest, guestNumber);
        // A null coupon sequence counts as empty. Purchase timestamps are compared as ordinal
        // strings, which orders them by time because the stored format is zero-padded from year
        // down to seconds.
        var existingPassword = (coupons ?? Array.Empty<TimeCouponSnapshot>())
            .Where(coupon => IsCouponOwner(coupon, TimePlanTypes.Guest, normalizedGuestNumber))
            .OrderByDescending(coupon => coupon.PurchasedAtLocal, StringComparer.Ordinal)
            .Select(coupon => NormalizeGuestSeatMovePassword(coupon.SeatMovePassword))
            .FirstOrDefault(password => !string.IsNullOrWhiteSpace(password));
        return string.IsNullOrWhiteSpace(existingPassword)
            ? GenerateGuestSeatMovePassword()
            : existingPassword!;
    }

    /// <summary>
    /// Anything other than a case-insensitive match for the guest type, including null, empty or
    /// unknown values, is treated as a member.
    /// </summary>
    private static string NormalizeOwnerType(string? ownerType)
    {
        return string.Equals(ownerType, TimePlanTypes.Guest, StringComparison.OrdinalIgnoreCase)
            ? TimePlanTypes.Guest
            : TimePlanTypes.Member;
    }

    /// <summary>
    /// Guests never have a minimum charge. For members, a negative minimum becomes 0 and very large
    /// values are clamped to 525600.
    /// </summary>
    public static int ResolveSettlementMinimumChargeMinutes(string? ownerType, int minimumChargeMinutes)
    {
        return string.Equals(NormalizeOwnerType(ownerType), TimePlanTypes.Guest, StringComparison.OrdinalIgnoreCase)
            ? 0
            : Math.Clamp(minimumChargeMinutes, 0, 525600);
    }

    /// <summary>
    /// Member IDs go to the shared member-identifier normalizer with the length cap. Guest IDs are
    /// trimmed, lose an optional "GUEST-" prefix (in any letter case), and keep only their digits,
    /// up to 100 of them.
    /// </summary>
    public static string NormalizeOwnerId(string? ownerType, string? ownerId)
    {
        if (!string.Equals(NormalizeOwnerType(ownerType), TimePlanTypes.Guest, StringComparison.OrdinalIgnoreCase))
        {
            return InputSecurity.NormalizeMemberIdentifier(ownerId, MaxOwnerIdLength);
        }

        var value = (ownerId ?? string.Empty).Trim();
        if (value.StartsWith("GUEST-", StringComparison.OrdinalIgnoreCase))
        {
            // Six is the length of the "GUEST-" prefix.
            value = value[6..];
        }

        // Removes every non-digit but keeps leading zeros. Example: " guest-0042 " becomes "0042"
        // and "12a3" becomes "123", so "42" and "0042" are different owners.
        return new string(value.Where(char.IsDigit).Take(MaxOwnerIdLength).ToArray());
    }

    /// <summary>
    /// Compares the stored owner type directly, but runs the stored ID through the same
    /// normalization, so coupons saved with a prefixed or padded guest ID still match the
    /// normalized query ID.
    /// </summary>
    private static bool IsCouponOwner(TimeCouponSnapshot coupon, string normalizedOwnerType, string normalizedOwnerId)
    {
        return string.Equals(coupon.OwnerType, normalizedOwnerType, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(NormalizeOwnerId(coupon.OwnerType, coupon.OwnerId), normalizedOwnerId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds up only whole minutes from usable coupons (not canceled, not expired, with some time
    /// left). A coupon holding only a seconds remainder counts as usable here but adds 0.
    /// </summary>
    public static int GetRemainingMinutes(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId, DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons
            .Where(coupon => IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            .Where(coupon => IsCouponUsable(coupon, localNow))
            .Sum(coupon => Math.Max(0, coupon.RemainingMinutes));
    }

    /// <summary>
    /// Uses seconds rather than minutes, so an owner with only 0 minutes 30 seconds left still has
    /// remaining time.
    /// </summary>
    public static bool HasRemainingTime(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId, DateTime? now = null)
    {
        return GetRemainingSeconds(coupons, ownerType, ownerId, now) > 0;
    }

    /// <summary>
    /// Each coupon adds its whole minutes times 60 plus its remainder, clamped to 0..59, and the
    /// sum is a long. Example: coupons of 10 min 15 s and 0 min 40 s give 600 + 15 + 40 = 655.
    /// </summary>
    public static long GetRemainingSeconds(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId, DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons
            .Where(coupon => IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            .Where(coupon => IsCouponUsable(coupon, localNow))
            .Sum(coupon => Math.Max(0, coupon.RemainingMinutes) * 60L + Math.Clamp(coupon.RemainingSecondsRemainder, 0, 59));
    }

    /// <summary>
    /// Counts any coupon the owner ever held, including canceled, expired and fully used ones.
    /// </summary>
    public static bool HasCouponHistory(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId)
    {
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons.Any(coupon => IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId));
    }

    /// <summary>
    /// Adds each usable coupon's remaining value. That value is worked out per coupon from its own
    /// price share, so coupons with different per-minute prices add up correctly.
    /// </summary>
    public static int GetRemainingValueAmount(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId, DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons
            .Where(coupon => IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            .Where(coupon => IsCouponUsable(coupon, localNow))
            .Sum(GetRemainingValueAmount);
    }

    /// <summary>
    /// Same total as GetRemainingMinutes, but only from coupons whose usage scope allows paying for
    /// products.
    /// </summary>
    public static int GetRemainingProductPaymentMinutes(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId, DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons
            .Where(coupon => IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            .Where(coupon => IsCouponUsableForProductPayment(coupon, localNow))
            .Sum(coupon => Math.Max(0, coupon.RemainingMinutes));
    }

    /// <summary>
    /// Value counterpart of GetRemainingProductPaymentMinutes, limited to coupons whose scope
    /// allows product payment.
    /// </summary>
    public static int GetRemainingProductPaymentValueAmount(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId, DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons
            .Where(coupon => IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            .Where(coupon => IsCouponUsableForProductPayment(coupon, localNow))
            .Sum(GetRemainingValueAmount);
    }

    /// <summary>
    /// Does not look at usability, so expired or canceled product-payment coupons still count as
    /// history.
    /// </summary>
    public static bool HasProductPaymentCouponHistory(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId)
    {
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons.Any(coupon =>
            IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId)
            && TimeCouponUsageScopes.AllowsProductPayment(coupon.UsageScope));
    }

    /// <summary>
    /// Adds the recorded used amount over all the owner's coupons, whatever their state; negative
    /// stored amounts count as zero.
    /// </summary>
    public static int GetUsedValueAmount(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId)
    {
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons
            .Where(coupon => IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            .Sum(coupon => Math.Max(0, coupon.UsedAmount));
    }

    /// <summary>
    /// Adds the recorded used minutes over all the owner's coupons, whatever their state; negative
    /// stored values count as zero.
    /// </summary>
    public static int GetUsedMinutes(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId)
    {
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons
            .Where(coupon => IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            .Sum(coupon => Math.Max(0, coupon.UsedMinutes));
    }

    /// <summary>
    /// Estimates the money value of a session lasting `usageMinutes`. It walks the owner's coupons
    /// oldest-first and bills each coupon's share of the session against its own price. A
    /// non-positive usage returns 0 without looking at any coupon.
    /// </summary>
    public static int CalculateSessionUsageValueAmount(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int usageMinutes,
        DateTime? sessionStartLocal = null,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var targetMinutes = Math.Max(0, usageMinutes);
        if (targetMinutes <= 0)
        {
            return 0;
        }

        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        // Without an explicit start, the session is taken to have started `usageMinutes` before
        // now.
        var sessionStart = sessionStartLocal ?? localNow.AddMinutes(-targetMinutes);
        // The five-minute grace lets a coupon that ran out during or just before this session
        // still be billed. A coupon at zero remaining counts only if it was last used no earlier
        // than five minutes before the session start.
        var sessionCutoff = sessionStart.AddMinutes(-5);
        // The primary candidates are owned, not canceled, with granted minutes, and either holding
        // time or recently used. They are ordered by purchase time, then by original position, so
        // equal timestamps keep input order.
        var orderedCoupons = (coupons ?? Array.Empty<TimeCouponSnapshot>())
            .Select((coupon, index) => (coupon, index))
            .Where(item =>
                IsCouponOwner(item.coupon, normalizedOwnerType, normalizedOwnerId)
                && !item.coupon.IsPaymentCanceled
                && string.IsNullOrWhiteSpace(item.coupon.PaymentCanceledAtUtc)
                && Math.Max(0, item.coupon.GrantedMinutes) > 0
                && (Math.Max(0, item.coupon.RemainingMinutes) > 0 || ParseLastUsedTime(item.coupon) >= sessionCutoff))
            .OrderBy(item => ParsePurchaseTime(item.coupon))
            .ThenBy(item => item.index)
            .ToList();
        // If no coupon qualifies, for example when all are exhausted and idle for longer, the
        // method falls back to every owned non-canceled coupon with granted time, newest first.
        if (orderedCoupons.Count == 0)
        {
            orderedCoupons = (coupons ?? Array.Empty<TimeCouponSnapshot>())
                .Select((coupon, index) => (coupon, index))
                .Where(item =>
                    IsCouponOwner(item.coupon, normalizedOwnerType, normalizedOwnerId)
                    && !item.coupon.IsPaymentCanceled
                    && string.IsNullOrWhiteSpace(item.coupon.PaymentCanceledAtUtc)
                    && Math.Max(0, item.coupon.GrantedMinutes) > 0)
                .OrderByDescending(item => ParsePurchaseTime(item.coupon))
                .ThenByDescending(item => item.index)
                .ToList();
        }

        var total = 0;
        foreach (var item in orderedCoupons)
        {
            var coupon = item.coupon;
            if (targetMinutes <= 0)
            {
                break;
            }

            var granted = Math.Max(0, coupon.GrantedMinutes);
            // The minutes a coupon can absorb are the larger of its remaining and used minutes,
            // capped at its grant. When both are zero, the whole grant is used.
            var used = Math.Clamp(Math.Max(Math.Max(0, coupon.RemainingMinutes), Math.Max(0, coupon.UsedMinutes)), 0, granted);
            if (used <= 0)
            {
                used = granted;
            }

            // Example: the target is 90 minutes. Coupon A (granted 60, price 6000, used 60) bills
            // 60 minutes at the full 6000. Coupon B (granted 120, price 10000, remaining 100) then
            // bills the last 30 minutes as 10000*30/120 = 2500, for a total of 8500.
            var billable = Math.Min(targetMinutes, used);
            if (billable <= 0)
            {
                continue;
            }

            // When a coupon absorbs its whole grant, its full value is charged, so rounding cannot
            // leave part of the price unbilled.
            total += CalculateValueAmount(
                GetCouponValueAmount(coupon),
                granted,
                billable,
                forceFullAmount: billable >= granted);
            targetMinutes -= billable;
        }

        return Math.Max(0, total);
    }

    /// <summary>
    /// Detects time without money behind it: the owner has whole minutes left but their total
    /// remaining value is zero, as with zero-priced coupons.
    /// </summary>
    public static bool HasUnbillablePositiveRemainingTime(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        // Materializes the sequence once, because the two totals below each enumerate it.
        var couponList = coupons.ToList();
        return GetRemainingMinutes(couponList, ownerType, ownerId, localNow) > 0
            && GetRemainingValueAmount(couponList, ownerType, ownerId, localNow) <= 0;
    }

    /// <summary>
    /// True when at least one usable owned coupon has zero value yet still holds granted and
    /// remaining minutes.
    /// </summary>
    public static bool HasZeroValueRemainingTime(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId, DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        return coupons.Any(coupon =>
            IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId)
            && IsCouponUsable(coupon, localNow)
            && GetCouponValueAmount(coupon) <= 0
            && coupon.GrantedMinutes > 0
            && coupon.RemainingMinutes > 0
            && GetRemainingValueAmount(coupon) <= 0);
    }

    /// <summary>
    /// Materializes the coupons once, then applies the same discard rule as
    /// ShouldDiscardUnbillablePendingValueDeduction.
    /// </summary>
    public static bool ShouldDiscardPaidGamePendingValueDeduction(IEnumerable<TimeCouponSnapshot> coupons, string ownerType, string ownerId, DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        return ShouldDiscardUnbillablePendingValueDeduction(coupons.ToList(), ownerType, ownerId, localNow);
    }

    /// <summary>
    /// A pending value deduction is kept whenever any billable value remains. With no billable
    /// value, it is discarded if unbillable time remains or a paid coupon was bought moments after
    /// a zero-value coupon came into use.
    /// </summary>
    public static bool ShouldDiscardUnbillablePendingValueDeduction(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var couponList = coupons.ToList();
        if (HasBillableRemainingValue(couponList, ownerType, ownerId, localNow))
        {
            return false;
        }

        return HasUnbillablePositiveRemainingTime(couponList, ownerType, ownerId, localNow)
            || HasRecentlyInheritedUnbillablePendingValueDeduction(couponList, ownerType, ownerId, localNow);
    }

    private static bool HasBillableRemainingValue(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        DateTime localNow)
    {
        return GetRemainingValueAmount(coupons, ownerType, ownerId, localNow) > 0;
    }

    /// <summary>
    /// Looks for a specific sequence. First, the newest purchase time among zero-value coupons that
    /// are partly used and still hold minutes. Second, whether a paid, completely untouched coupon
    /// with minutes was bought after that and less than five minutes before now.
    /// </summary>
    private static bool HasRecentlyInheritedUnbillablePendingValueDeduction(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        DateTime localNow)
    {
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        var ownedCoupons = coupons
            .Where(coupon =>
                IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId)
                && !coupon.IsPaymentCanceled
                && string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc))
            .ToList();

        // Coupons with unparseable purchase times parse to DateTime.MinValue. They therefore look
        // the same as "no such coupon" in the sentinel check below.
        var latestActiveZeroValuePurchase = ownedCoupons
            .Where(coupon =>
                GetCouponValueAmount(coupon) <= 0
                && coupon.GrantedMinutes > 0
                && coupon.RemainingMinutes > 0
                && coupon.UsedMinutes > 0)
            .Select(ParsePurchaseTime)
            .DefaultIfEmpty(DateTime.MinValue)
            .Max();
        // With no partly used zero-value coupon there is nothing to inherit from, so the answer is
        // false.
        if (latestActiveZeroValuePurchase == DateTime.MinValue)
        {
            return false;
        }

        // Example: a zero-value coupon is bought at 10:00 and in use, and a paid coupon is bought
        // at 10:07. At 10:10 the gap is 3 minutes, so the result is true; at 10:12 it is false. A
        // paid purchase time later than now is also rejected.
        return ownedCoupons
            .Where(coupon =>
                GetCouponValueAmount(coupon) > 0
                && coupon.RemainingMinutes > 0
                && coupon.UsedAmount <= 0
                && coupon.UsedMinutes <= 0)
            .Select(ParsePurchaseTime)
            .Any(purchasedAt =>
                purchasedAt > latestActiveZeroValuePurchase
                && localNow >= purchasedAt
                && localNow - purchasedAt < TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Clamps the reported settled minutes into the range 0..actualUsedMinutes. Example: reported
    /// 70 with 60 actually used gives 60; reported -5 gives 0.
    /// </summary>
    public static int ReconcileSessionSettledMinutes(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int actualUsedMinutes,
        int reportedSettledMinutes,
        int sessionStartUsedValueAmount)
    {
        return Math.Clamp(Math.Max(0, reportedSettledMinutes), 0, Math.Max(0, actualUsedMinutes));
    }

    /// <summary>
    /// Negative input shows as zero. Hours are not padded and minutes are padded to two digits,
    /// each followed by its unit suffix. Example: 125 gives hours 2 and minutes 05.
    /// </summary>
    public static string FormatRemainingTimeText(int totalMinutes)
    {
        var safeMinutes = Math.Max(0, totalMinutes);
        var hours = safeMinutes / 60;
        var minutes = safeMinutes % 60;
        return $"{hours}시간 {minutes:00}분";
    }

    /// <summary>
    /// Shows a plan's DurationMinutes in the same hours-and-minutes form as remaining time.
    /// </summary>
    public static string FormatPlanDurationText(RatePlanSnapshot plan)
    {
        return FormatRemainingTimeText(plan.DurationMinutes);
    }

    /// <summary>
    /// Works out what closing a session would charge without changing the input. `settled` counts
    /// minutes already taken from coupons, so the original total is settled plus remaining. The
    /// charge is raised to the minimum when usage falls short, but never beyond that total.
    /// </summary>
    public static TimeSettlementPreview CreateSettlementPreview(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int actualUsedMinutes,
        int minimumChargeMinutes,
        int settledMinutes = 0,
        DateTime? now = null)
    {
        var actualUsed = Math.Max(0, actualUsedMinutes);
        var minimumCharge = ResolveSettlementMinimumChargeMinutes(ownerType, minimumChargeMinutes);
        var settled = Math.Max(0, settledMinutes);
        // Only whole minutes of usable coupons count, so a trailing seconds remainder is not part
        // of the total.
        var originalRemainingMinutes = GetRemainingMinutes(coupons, ownerType, ownerId, now);
        var originalRemainingValueAmount = GetRemainingValueAmount(coupons, ownerType, ownerId, now);
        var originalUsedValueAmount = GetUsedValueAmount(coupons, ownerType, ownerId);
        // Example for a member: 20 minutes used, a 60-minute minimum, 10 already settled and 100
        // remaining. The total is 110 and the target charge is 60, so the adjustment is 40, the
        // refund is 50, and a further 50 minutes are deducted.
        var totalGranted = Math.Max(0, settled + originalRemainingMinutes);
        var targetChargeStored = minimumCharge > 0 && actualUsed < minimumCharge
            ? minimumCharge
            : actualUsed;
        // The total caps the charge. With only 30 minutes remaining in the example above, the
        // total is 40, so the target becomes 40, the refund is 0 and AllRemainingUsed is true.
        var targetCharge = Math.Min(totalGranted, targetChargeStored);
        var chargeAdjustment = Math.Max(0, targetCharge - actualUsed);
        var refundMinutes = Math.Max(0, totalGranted - targetCharge);
        var additionalDeductionMinutes = Math.Max(0, targetCharge - settled);
        // The extra deduction runs on a copy oldest-first, only to measure how the value changes.
        // ApplySettlementPreviewBaseDeductions repeats the same deduction when the result is
        // actually needed.
        var afterBaseCoupons = additionalDeductionMinutes > 0
            ? DeductMinutesOldestFirst(coupons, ownerType, ownerId, additionalDeductionMinutes, now)
            : coupons.ToList();
        var afterBaseRemainingValueAmount = GetRemainingValueAmount(afterBaseCoupons, ownerType, ownerId, now);
        var afterBaseUsedValueAmount = GetUsedValueAmount(afterBaseCoupons, ownerType, ownerId);
        // The base deducted value is the growth in the owner's used amount caused by that
        // simulated deduction, never negative.
        var baseDeductedValueAmount = Math.Max(0, afterBaseUsedValueAmount - originalUsedValueAmount);
        // Set only when the minimum charge actually pushed the target above what was used, so part
        // of the remaining time pays for the minimum.
        var usesRemainingTime = minimumCharge > 0 && actualUsed < minimumCharge && targetCharge > actualUsed;
        var allRemainingUsed = totalGranted > 0 && refundMinutes == 0;
        return new TimeSettlementPreview(
            ActualUsedMinutes: actualUsed,
            MinimumChargeMinutes: minimumCharge,
            OriginalTotalMinutes: totalGranted,
            TargetChargeMinutes: targetCharge,
            ChargeAdjustmentMinutes: chargeAdjustment,
            RefundMinutes: refundMinutes,
            OriginalRemainingValueAmount: originalRemainingValueAmount,
            AfterBaseRemainingValueAmount: afterBaseRemainingValueAmount,
            OriginalUsedValueAmount: originalUsedValueAmount,
            AfterBaseUsedValueAmount: afterBaseUsedValueAmount,
            BaseDeductedValueAmount: baseDeductedValueAmount,
            UsesRemainingTime: usesRemainingTime,
            AllRemainingUsed: allRemainingUsed);
    }

    /// <summary>
    /// Wraps the single pending amount in a one-element array and calls the list overload with
    /// every other argument unchanged.
    /// </summary>
    public static TimeRemainingProjection CreateRemainingProjection(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int actualUsedMinutes,
        int minimumChargeMinutes,
        int settledMinutes,
        int pendingDeductionAmount,
        int? currentDisplayRemainingMinutes = null,
        DateTime? now = null,
        bool deductPendingValueNewestFirst = false,
        bool preventFirstPendingValueOverDeduction = false)
    {
        return CreateRemainingProjection(
            coupons,
            ownerType,
            ownerId,
            actualUsedMinutes,
            minimumChargeMinutes,
            settledMinutes,
            new[] { pendingDeductionAmount },
            currentDisplayRemainingMinutes,
            now,
            deductPendingValueNewestFirst,
            preventFirstPendingValueOverDeduction);
    }

    /// <summary>
    /// Builds a projection in three layers on the same list. First the settlement preview, then its
    /// base deductions oldest-first, then each pending value amount in order, each applied to the
    /// result of the one before. `now` is fixed once so every step uses the same clock.
    /// </summary>
    public static TimeRemainingProjection CreateRemainingProjection(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int actualUsedMinutes,
        int minimumChargeMinutes,
        int settledMinutes,
        IEnumerable<int> pendingDeductionAmounts,
        int? currentDisplayRemainingMinutes = null,
        DateTime? now = null,
        bool deductPendingValueNewestFirst = false,
        bool preventFirstPendingValueOverDeduction = false)
    {
        var localNow = now ?? DateTime.Now;
        var couponList = coupons.ToList();
        var settlementPreview = CreateSettlementPreview(
            couponList,
            ownerType,
            ownerId,
            actualUsedMinutes,
            minimumChargeMinutes,
            settledMinutes,
            localNow);
        var observedBaseCoupons = ApplySettlementPreviewBaseDeductions(
            couponList,
            ownerType,
            ownerId,
            settledMinutes,
            settlementPreview,
            localNow);

        var pendingDeductionTotal = 0;
        var baseCoupons = observedBaseCoupons;
        var pendingDeductedMinutes = 0;
        var pendingDeductedAmount = 0;
        // A null list of pending amounts counts as empty. Negative amounts are raised to 0, added
        // to the total as 0, and skipped.
        var pendingAmounts = (pendingDeductionAmounts ?? Array.Empty<int>()).ToList();
        for (var pendingIndex = 0; pendingIndex < pendingAmounts.Count; pendingIndex++)
        {
            var rawPendingAmount = pendingAmounts[pendingIndex];
            var pendingAmount = Math.Max(0, rawPendingAmount);
            pendingDeductionTotal += pendingAmount;
            if (pendingAmount <= 0)
            {
                continue;
            }

            // Exact deductions never take more value than requested. The flag chooses whether the
            // newest or the oldest purchases are drained first, and all usage scopes are eligible.
            var pendingDeduction = deductPendingValueNewestFirst
                ? DeductValueAmountExactNewestFirst(baseCoupons, ownerType, ownerId, pendingAmount, localNow)
                : DeductValueAmountExactOldestFirstAll(baseCoupons, ownerType, ownerId, pendingAmount, localNow);
            baseCoupons = pendingDeduction.Coupons;
            pendingDeductedMinutes += pendingDeduction.DeductedMinutes;
            pendingDeductedAmount += pendingDeduction.DeductedAmount;
        }

        var afterPendingDeduction = new TimeCouponValueDeductionResult(
            baseCoupons,
            pendingDeductedMinutes,
            pendingDeductedAmount);

        var projectedRemainingMinutes = Math.Max(0, GetRemainingMinutes(afterPendingDeduction.Coupons, ownerType, ownerId, localNow));
        // The caller's currently displayed value can only lower the shown remaining minutes.
        // Example: projected 45 with a displayed 40 gives 40; with a displayed 50 it gives 45.
        var resolvedDisplayRemainingMinutes = currentDisplayRemainingMinutes.HasValue
            ? Math.Min(projectedRemainingMinutes, Math.Max(0, currentDisplayRemainingMinutes.Value))
            : projectedRemainingMinutes;

        return new TimeRemainingProjection(
            SettlementPreview: settlementPreview,
            BaseSettledCoupons: observedBaseCoupons,
            PendingDeduction: afterPendingDeduction,
            PendingDeductionTotal: pendingDeductionTotal,
            ExpectedRemainingMinutes: projectedRemainingMinutes,
            ProjectedRemainingValueAmount: Math.Max(0, GetRemainingValueAmount(afterPendingDeduction.Coupons, ownerType, ownerId, localNow)),
            DisplayRemainingMinutes: Math.Max(0, resolvedDisplayRemainingMinutes),
            ResolvedRemainingMinutes: Math.Max(0, GetRemainingMinutes(couponList, ownerType, ownerId, localNow)));
    }

    /// <summary>
    /// Turns the preview's target charge into real deductions: the target minus the minutes already
    /// settled is deducted oldest-first. Example: a target of 60 with 10 settled deducts 50. When
    /// there is nothing to deduct, the list is returned unchanged as a copy.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> ApplySettlementPreviewBaseDeductions(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int settledMinutes,
        TimeSettlementPreview preview,
        DateTime? now = null)
    {
        var baseDeductionMinutes = Math.Max(0, preview.TargetChargeMinutes - Math.Max(0, settledMinutes));
        if (baseDeductionMinutes <= 0)
        {
            return coupons.ToList();
        }

        return DeductMinutesOldestFirst(coupons, ownerType, ownerId, baseDeductionMinutes, now);
    }

    /// <summary>
    /// Shortens the remaining time for a running per-minute charge that draws on the same money.
    /// The remaining time after pending minutes is treated as the current spending rate, the
    /// continuous rate is added to it, and the remaining money is divided by the combined rate.
    /// </summary>
    public static TimeSpan CalculateContinuousDeductionAwareRemainingTime(
        TimeSpan currentRemainingTime,
        int remainingValueAmount,
        int pendingDeductionMinutes,
        int pendingDeductionAmount,
        decimal continuousChargeAmountPerMinute)
    {
        if (currentRemainingTime <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // Pending minutes are subtracted first. If they use up all the current time, nothing
        // remains.
        var sessionCappedRemainingTime = currentRemainingTime - TimeSpan.FromMinutes(Math.Max(0, pendingDeductionMinutes));
        if (sessionCappedRemainingTime <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        var continuousChargePerMinute = Math.Max(0m, continuousChargeAmountPerMinute);
        if (continuousChargePerMinute <= 0m)
        {
            return sessionCappedRemainingTime;
        }

        // Pending money is subtracted from the remaining value. With no money left, the continuous
        // charge cannot shorten anything, so the time limited by the session is returned.
        var continuousRemainingAmount = Math.Max(0, remainingValueAmount - Math.Max(0, pendingDeductionAmount));
        if (continuousRemainingAmount <= 0m)
        {
            return sessionCappedRemainingTime;
        }

        var currentTotalMinutes = Math.Max(0m, (decimal)sessionCappedRemainingTime.TotalMinutes);
        if (currentTotalMinutes <= 0m)
        {
            return TimeSpan.Zero;
        }

        // Example: 100 minutes against 10000 gives a current rate of 100 per minute. Adding a
        // continuous 50 per minute makes 150, so 10000 / 150 = 66.67 minutes.
        var currentChargePerMinute = (decimal)continuousRemainingAmount / currentTotalMinutes;
        if (currentChargePerMinute <= 0m)
        {
            return sessionCappedRemainingTime;
        }

        // The result is clamped so it can never be longer than the time limited by the session.
        var continuousAwareMinutes = (double)Math.Clamp(
            (decimal)continuousRemainingAmount / (currentChargePerMinute + continuousChargePerMinute),
            0m,
            currentTotalMinutes);
        return TimeSpan.FromMinutes(continuousAwareMinutes);
    }

    /// <summary>
    /// Guest plans always show a fixed on-sale label. Other plans show their weekdays in input
    /// order (or a no-restriction label when the CSV is blank), followed by the start~end window.
    /// </summary>
    public static string FormatSaleScheduleText(RatePlanSnapshot plan)
    {
        if (string.Equals(plan.PlanType, TimePlanTypes.Guest, StringComparison.OrdinalIgnoreCase))
        {
            return "항상 판매";
        }

        var days = string.IsNullOrWhiteSpace(plan.SaleDaysCsv)
            ? "요일 제한 없음"
            : string.Join(", ", ParseSaleDays(plan.SaleDaysCsv).Select(GetKoreanDayName));
        // Both times pass through NormalizeTime, so an unparseable value shows as 00:00.
        return $"{days} / {NormalizeTime(plan.SaleStartTime)}~{NormalizeTime(plan.SaleEndTime)}";
    }

    /// <summary>
    /// Guest plans show a fixed immediate-use label. Other plans show their number of valid days,
    /// or a no-expiry label when ValidDays is zero or negative.
    /// </summary>
    public static string FormatValidityText(RatePlanSnapshot plan)
    {
        if (string.Equals(plan.PlanType, TimePlanTypes.Guest, StringComparison.OrdinalIgnoreCase))
        {
            return "즉시 사용";
        }

        return plan.ValidDays > 0 ? $"{plan.ValidDays}일" : "유효기간 없음";
    }

    /// <summary>
    /// The plain deduction name maps to the oldest-first order.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> DeductMinutes(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int usedMinutes,
        DateTime? now = null)
    {
        return DeductMinutesOldestFirst(coupons, ownerType, ownerId, usedMinutes, now);
    }

    /// <summary>
    /// Deducts whole minutes, draining the earliest purchases first.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> DeductMinutesOldestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int usedMinutes,
        DateTime? now = null)
    {
        return DeductMinutesByPurchaseOrder(coupons, ownerType, ownerId, usedMinutes, newestFirst: false, now);
    }

    /// <summary>
    /// Deducts whole minutes, draining the latest purchases first.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> DeductMinutesNewestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int usedMinutes,
        DateTime? now = null)
    {
        return DeductMinutesByPurchaseOrder(coupons, ownerType, ownerId, usedMinutes, newestFirst: true, now);
    }

    /// <summary>
    /// Gives settled minutes back, starting with the coupons used most recently; ties go to the
    /// older purchase, then to the earlier position. Canceled and expired coupons receive nothing.
    /// Each refill is limited by the coupon's used minutes and by the room left under its grant
    /// minus voided minutes.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> RestoreSettlementBaseMinutes(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int restoreMinutes,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var restoreMinuteBudget = Math.Max(0, restoreMinutes);
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        var finalizedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var list = coupons.ToList();
        // A zero budget, or an owner ID that normalizes to empty (for example a guest ID with no
        // digits), returns the list unchanged.
        if (restoreMinuteBudget <= 0 || string.IsNullOrWhiteSpace(normalizedOwnerId))
        {
            return list;
        }

        var candidates = list
            .Select((coupon, index) => new { Index = index, Coupon = coupon })
            .Where(item =>
                IsCouponOwner(item.Coupon, normalizedOwnerType, normalizedOwnerId)
                && !item.Coupon.IsPaymentCanceled
                && string.IsNullOrWhiteSpace(item.Coupon.PaymentCanceledAtUtc)
                && !IsCouponExpired(item.Coupon, localNow))
            .OrderByDescending(item => ParseLastUsedTime(item.Coupon))
            .ThenBy(item => ParsePurchaseTime(item.Coupon))
            .ThenBy(item => item.Index)
            .ToList();
        var updates = new Dictionary<int, TimeCouponSnapshot>();

        foreach (var item in candidates)
        {
            if (restoreMinuteBudget <= 0)
            {
                break;
            }

            var coupon = item.Coupon;
            var grantedMinutes = Math.Max(0, coupon.GrantedMinutes - Math.Max(0, coupon.VoidedMinutes));
            var remainingMinutes = Math.Min(grantedMinutes, Math.Max(0, coupon.RemainingMinutes));
            // Example: granted 60, voided 0, remaining 10, used 50 and a budget of 30. The room is
            // 50 and the used minutes are 50, so 30 is restored and 0 of the budget remains.
            var restoreForCoupon = Math.Min(restoreMinuteBudget, Math.Min(Math.Max(0, coupon.UsedMinutes), Math.Max(0, grantedMinutes - remainingMinutes)));
            if (restoreForCoupon <= 0)
            {
                continue;
            }

            restoreMinuteBudget -= restoreForCoupon;
            // In that example the new remaining is 40 and the used minutes become 20. The used
            // amount is recalculated as price*20/60, and it is forced to the full price only for a
            // coupon with voided value that is now empty.
            var newRemaining = Math.Min(grantedMinutes, remainingMinutes + restoreForCoupon);
            var newUsedMinutes = Math.Max(0, coupon.GrantedMinutes - newRemaining - Math.Max(0, coupon.VoidedMinutes));
            var newUsedAmount = CalculateValueAmount(
                GetCouponValueAmount(coupon),
                coupon.GrantedMinutes,
                newUsedMinutes,
                forceFullAmount: coupon.VoidedAmount > 0 && newRemaining == 0);
            updates[item.Index] = coupon with
            {
                RemainingMinutes = newRemaining,
                UsedMinutes = newUsedMinutes,
                UsedAmount = newUsedAmount,
                LastUsedAtLocal = finalizedAt,
                MutationVersion = Math.Max(0, coupon.MutationVersion) + 1
            };
        }

        // Changes are looked up by original index, so the output keeps the input order and length.
        return list.Select((coupon, index) =>
                updates.TryGetValue(index, out var updated) ? updated : coupon)
            .ToList();
    }

    /// <summary>
    /// Adds up only increases in remaining seconds between two snapshots of the same coupons,
    /// matched by ID case-insensitively. When IDs repeat in `before`, the first one wins. Coupons
    /// missing from `before` and coupons that lost time add nothing.
    /// </summary>
    public static int CountRestoredSeconds(
        IEnumerable<TimeCouponSnapshot> before,
        IEnumerable<TimeCouponSnapshot> after)
    {
        var beforeByCouponId = before
            .Where(coupon => !string.IsNullOrWhiteSpace(coupon.CouponId))
            .GroupBy(coupon => coupon.CouponId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => GetRemainingSeconds(group.First()), StringComparer.OrdinalIgnoreCase);

        var restored = 0;
        foreach (var coupon in after)
        {
            if (!string.IsNullOrWhiteSpace(coupon.CouponId)
                && beforeByCouponId.TryGetValue(coupon.CouponId, out var oldMinutes))
            {
                // Example: a coupon with 300 seconds before and 420 after adds 120; one that went
                // from 420 to 300 adds 0.
                restored += Math.Max(0, GetRemainingSeconds(coupon) - oldMinutes);
            }
        }

        return restored;
    }

    /// <summary>
    /// Does the same as CountRestoredSeconds with whole RemainingMinutes, ignoring seconds
    /// remainders.
    /// </summary>
    public static int CountRestoredMinutes(
        IEnumerable<TimeCouponSnapshot> before,
        IEnumerable<TimeCouponSnapshot> after)
    {
        var beforeByCouponId = before
            .Where(coupon => !string.IsNullOrWhiteSpace(coupon.CouponId))
            .GroupBy(coupon => coupon.CouponId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => Math.Max(0, group.First().RemainingMinutes), StringComparer.OrdinalIgnoreCase);

        var restored = 0;
        foreach (var coupon in after)
        {
            if (!string.IsNullOrWhiteSpace(coupon.CouponId)
                && beforeByCouponId.TryGetValue(coupon.CouponId, out var oldMinutes))
            {
                restored += Math.Max(0, Math.Max(0, coupon.RemainingMinutes) - oldMinutes);
            }
        }

        return restored;
    }

    /// <summary>
    /// Cancels a coupon's payment. All remaining time moves into the voided minutes, and the unused
    /// value (total minus used amount) is added to the voided amount, capped at the total. Expiry
    /// and last-use are set to now. Example: value 10000, used 4000 and voided 0 gives a voided
    /// amount of 6000.
    /// </summary>
    public static TimeCouponSnapshot MarkCouponPaymentCanceled(TimeCouponSnapshot coupon, DateTime localNow)
    {
        var finalizedAtLocal = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The cancel time is stored in round-trip "O" format. It is converted from local time,
        // because DateTime.ToUniversalTime treats an unspecified kind as local.
        var canceledAtUtc = localNow.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        var remainingMinutes = Math.Max(0, coupon.RemainingMinutes);
        var totalValueAmount = GetCouponValueAmount(coupon);
        var remainingValueAmount = Math.Max(0, totalValueAmount - Math.Max(0, coupon.UsedAmount));
        return coupon with
        {
            RemainingMinutes = 0,
            RemainingSecondsRemainder = 0,
            VoidedMinutes = Math.Max(0, coupon.VoidedMinutes) + remainingMinutes,
            VoidedAmount = Math.Min(totalValueAmount, Math.Max(0, coupon.VoidedAmount) + remainingValueAmount),
            ExpiresAtLocal = finalizedAtLocal,
            LastUsedAtLocal = finalizedAtLocal,
            IsPaymentCanceled = true,
            PaymentCanceledAtUtc = canceledAtUtc,
            MutationVersion = Math.Max(0, coupon.MutationVersion) + 1
        };
    }

    /// <summary>
    /// Returns the same value as the per-coupon GetRemainingValueAmount.
    /// </summary>
    public static int GetUnusedCouponValueAmount(TimeCouponSnapshot coupon)
    {
        return GetRemainingValueAmount(coupon);
    }

    /// <summary>
    /// Compares snapshots taken before and after a deduction and records, for each coupon ID
    /// present in both, how many seconds, minutes and how much value it lost. Coupons that did not
    /// lose time are left out.
    /// </summary>
    public static IReadOnlyList<ProductTimePaymentCouponDeductionSnapshot> DescribeCouponDeductions(
        IEnumerable<TimeCouponSnapshot> before,
        IEnumerable<TimeCouponSnapshot> after)
    {
        var beforeByCouponId = before
            .Where(coupon => !string.IsNullOrWhiteSpace(coupon.CouponId))
            .GroupBy(coupon => coupon.CouponId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var deductions = new List<ProductTimePaymentCouponDeductionSnapshot>();
        foreach (var afterCoupon in after)
        {
            if (string.IsNullOrWhiteSpace(afterCoupon.CouponId)
                || !beforeByCouponId.TryGetValue(afterCoupon.CouponId, out var beforeCoupon))
            {
                continue;
            }

            // Seconds and minutes are worked out separately because a partial minute can move one
            // without the other. Example: 5 min 30 s to 5 min 0 s loses 30 seconds and 0 minutes,
            // while 5 min 0 s to 4 min 30 s loses 30 seconds and 1 minute.
            var deductedSeconds = Math.Max(0, GetRemainingSeconds(beforeCoupon) - GetRemainingSeconds(afterCoupon));
            var deductedMinutes = Math.Max(0, beforeCoupon.RemainingMinutes) - Math.Max(0, afterCoupon.RemainingMinutes);
            if (deductedSeconds <= 0 && deductedMinutes <= 0)
            {
                continue;
            }

            var deductedAmount = GetRemainingValueAmount(beforeCoupon) - GetRemainingValueAmount(afterCoupon);
            deductions.Add(new ProductTimePaymentCouponDeductionSnapshot(
                CouponId: afterCoupon.CouponId,
                Minutes: deductedMinutes,
                Amount: Math.Max(0, deductedAmount),
                Seconds: deductedSeconds));
        }

        return deductions;
    }

    /// <summary>
    /// Reverses recorded deductions. The recorded seconds are added back to each matching coupon
    /// that is still owned, not canceled and not expired, up to its grant minus voided minutes.
    /// WithRemainingSeconds then recalculates the used fields.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> RestoreMinutesToDeductedCoupons(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        IReadOnlyList<ProductTimePaymentCouponDeductionSnapshot> deductions,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        var list = coupons.ToList();
        // A null or empty deduction list, or a blank normalized owner, returns the list unchanged.
        if (deductions is null || deductions.Count <= 0 || string.IsNullOrWhiteSpace(normalizedOwnerId))
        {
            return list;
        }

        var deductedSecondsByCoupon = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var deduction in deductions)
        {
            if (string.IsNullOrWhiteSpace(deduction.CouponId))
            {
                continue;
            }

            // Recorded seconds are preferred. Older records with only minutes are converted at 60
            // seconds each, and entries for the same coupon are added together.
            var restoredSeconds = deduction.Seconds > 0
                ? deduction.Seconds
                : Math.Max(0, deduction.Minutes) * 60;
            if (restoredSeconds <= 0)
            {
                continue;
            }

            deductedSecondsByCoupon[deduction.CouponId] = deductedSecondsByCoupon.GetValueOrDefault(deduction.CouponId) + restoredSeconds;
        }

        var finalizedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var updated = new List<TimeCouponSnapshot>(list.Count);
        foreach (var coupon in list)
        {
            if (string.IsNullOrWhiteSpace(coupon.CouponId)
                || !deductedSecondsByCoupon.TryGetValue(coupon.CouponId, out var restoreSeconds)
                || !IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId)
                || !CanReceiveRestoredMinutes(coupon, localNow))
            {
                updated.Add(coupon);
                continue;
            }

            var grantedSeconds = Math.Max(0, coupon.GrantedMinutes - Math.Max(0, coupon.VoidedMinutes)) * 60;
            var currentRemainingSeconds = Math.Min(grantedSeconds, GetRemainingSeconds(coupon));
            // Example: granted 60 with none voided caps the coupon at 3600 seconds. From 3000
            // seconds, restoring 900 gives 3600, and the other 300 seconds are dropped.
            var newRemainingSeconds = Math.Min(grantedSeconds, currentRemainingSeconds + Math.Min(restoreSeconds, Math.Max(0, grantedSeconds - currentRemainingSeconds)));
            if (newRemainingSeconds <= currentRemainingSeconds)
            {
                updated.Add(coupon);
                continue;
            }

            updated.Add(WithRemainingSeconds(coupon, newRemainingSeconds) with
            {
                LastUsedAtLocal = finalizedAt,
                MutationVersion = Math.Max(0, coupon.MutationVersion) + 1
            });
        }

        return updated;
    }

    /// <summary>
    /// Works like RestoreSettlementBaseMinutes, but ties on last use go to the newer purchase and
    /// then to the later position. The eligibility and owner checks happen inside the loop, not
    /// before ordering.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> RestoreMinutesNewestUsedFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int restoreMinutes,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var restoreMinuteBudget = Math.Max(0, restoreMinutes);
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        var finalizedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var list = coupons.ToList();
        if (restoreMinuteBudget <= 0 || string.IsNullOrWhiteSpace(normalizedOwnerId))
        {
            return list;
        }

        var candidates = list
            .Select((coupon, index) => (coupon, index))
            .OrderByDescending(item => ParseLastUsedTime(item.coupon))
            .ThenByDescending(item => ParsePurchaseTime(item.coupon))
            .ThenByDescending(item => item.index)
            .ToList();
        var updates = new Dictionary<int, TimeCouponSnapshot>();

        foreach (var item in candidates)
        {
            var coupon = item.coupon;
            if (restoreMinuteBudget <= 0
                || !IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId)
                || !CanReceiveRestoredMinutes(coupon, localNow))
            {
                continue;
            }

            var grantedMinutes = Math.Max(0, coupon.GrantedMinutes - Math.Max(0, coupon.VoidedMinutes));
            var remainingMinutes = Math.Min(grantedMinutes, Math.Max(0, coupon.RemainingMinutes));
            // The refill per coupon is the smallest of the remaining budget, the coupon's used
            // minutes, and the room below its grant minus voided minutes.
            var restoreForCoupon = Math.Min(restoreMinuteBudget, Math.Min(Math.Max(0, coupon.UsedMinutes), Math.Max(0, grantedMinutes - remainingMinutes)));
            if (restoreForCoupon <= 0)
            {
                continue;
            }

            restoreMinuteBudget -= restoreForCoupon;
            var newRemaining = Math.Min(grantedMinutes, remainingMinutes + restoreForCoupon);
            var newUsedMinutes = Math.Max(0, coupon.GrantedMinutes - newRemaining - Math.Max(0, coupon.VoidedMinutes));
            var newUsedAmount = CalculateValueAmount(
                GetCouponValueAmount(coupon),
                coupon.GrantedMinutes,
                newUsedMinutes,
                forceFullAmount: coupon.VoidedAmount > 0 && newRemaining == 0);
            updates[item.index] = coupon with
            {
                RemainingMinutes = newRemaining,
                UsedMinutes = newUsedMinutes,
                UsedAmount = newUsedAmount,
                LastUsedAtLocal = finalizedAt,
                MutationVersion = Math.Max(0, coupon.MutationVersion) + 1
            };
        }

        return list.Select((coupon, index) =>
                updates.TryGetValue(index, out var updated) ? updated : coupon)
            .ToList();
    }

    /// <summary>
    /// Shared minute deduction. Purchase timestamps order the coupons (unparseable ones count as
    /// earliest), with the original position breaking ties. Each usable owned coupon then gives up
    /// whole minutes until the budget is spent. `coupons` is enumerated twice, so it must yield the
    /// same items in the same order both times.
    /// </summary>
    private static IReadOnlyList<TimeCouponSnapshot> DeductMinutesByPurchaseOrder(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int usedMinutes,
        bool newestFirst,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var deductMinuteBudget = Math.Max(0, usedMinutes);
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        var finalizedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var ordered = coupons
            .Select((coupon, index) => (coupon, index))
            .ToList();
        var candidates = (newestFirst
            ? ordered.OrderByDescending(item => ParsePurchaseTime(item.coupon)).ThenByDescending(item => item.index)
            : ordered.OrderBy(item => ParsePurchaseTime(item.coupon)).ThenBy(item => item.index))
            .ToList();
        var updates = new Dictionary<int, TimeCouponSnapshot>();

        foreach (var item in candidates)
        {
            if (deductMinuteBudget <= 0)
            {
                break;
            }

            var coupon = item.coupon;
            if (!IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId) || !IsCouponUsable(coupon, localNow))
            {
                continue;
            }

            var remainingSeconds = GetRemainingSeconds(coupon);
            // A partial minute uses up a full minute of budget. Example: a coupon with 150 s
            // rounds up to 3 minutes; with a budget of 5 it drops to 0 seconds and 2 minutes of
            // budget remain, while with a budget of 2 it keeps 30 seconds.
            var deductedMinutes = Math.Min((remainingSeconds + 59) / 60, deductMinuteBudget);
            deductMinuteBudget -= deductedMinutes;
            updates[item.index] = WithRemainingSeconds(coupon, Math.Max(0, remainingSeconds - deductedMinutes * 60)) with
            {
                LastUsedAtLocal = finalizedAt
            };
        }

        return coupons.Select((coupon, index) =>
                updates.TryGetValue(index, out var updated) ? updated : coupon)
            .ToList();
    }

    /// <summary>
    /// Deducts at most the target amount, in whole minutes, oldest purchases first.
    /// </summary>
    public static TimeCouponValueDeductionResult DeductValueAmountOldestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        DateTime? now = null)
    {
        return DeductValueAmountByPurchaseOrder(coupons, ownerType, ownerId, targetAmount, newestFirst: false, allowFinalOverDeduction: false, now: now);
    }

    /// <summary>
    /// Deducts at most the target amount, in whole minutes, newest purchases first.
    /// </summary>
    public static TimeCouponValueDeductionResult DeductValueAmountNewestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        DateTime? now = null)
    {
        return DeductValueAmountByPurchaseOrder(coupons, ownerType, ownerId, targetAmount, newestFirst: true, allowFinalOverDeduction: false, now: now);
    }

    /// <summary>
    /// Deducts exactly the requested value, working in seconds, from all usage scopes, newest
    /// purchases first.
    /// </summary>
    public static TimeCouponValueDeductionResult DeductValueAmountExactNewestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        DateTime? now = null)
    {
        return DeductValueAmountExact(coupons, ownerType, ownerId, targetAmount, TimeCouponUsageScopes.All, newestFirst: true, now);
    }

    /// <summary>
    /// Deducts exactly the requested value, working in seconds, from all usage scopes, oldest
    /// purchases first.
    /// </summary>
    public static TimeCouponValueDeductionResult DeductValueAmountExactOldestFirstAll(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        DateTime? now = null)
    {
        return DeductValueAmountExact(coupons, ownerType, ownerId, targetAmount, TimeCouponUsageScopes.All, newestFirst: false, now);
    }

    /// <summary>
    /// Works like DeductValueAmountExactOldestFirstAll, but only coupons usable for the given scope
    /// take part.
    /// </summary>
    public static TimeCouponValueDeductionResult DeductValueAmountExactOldestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        string usageScope,
        DateTime? now = null)
    {
        return DeductValueAmountExact(coupons, ownerType, ownerId, targetAmount, usageScope, newestFirst: false, now);
    }

    /// <summary>
    /// Deducts money at second precision. Each coupon gives the smaller of the outstanding target
    /// and its remaining value. The seconds removed are its whole remaining time when all of its
    /// value is taken, and otherwise the seconds that the amount buys at the coupon's price rate.
    /// </summary>
    private static TimeCouponValueDeductionResult DeductValueAmountExact(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        string usageScope,
        bool newestFirst,
        DateTime? now)
    {
        var localNow = now ?? DateTime.Now;
        var list = coupons.ToList();
        var remainingTargetAmount = Math.Max(0, targetAmount);
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        // A non-positive target or a blank normalized owner returns the list unchanged with zero
        // totals.
        if (remainingTargetAmount <= 0 || string.IsNullOrWhiteSpace(normalizedOwnerId))
        {
            return new TimeCouponValueDeductionResult(list, 0, 0);
        }

        var candidates = list
            .Select((coupon, index) => new { Index = index, Coupon = coupon })
            .Where(item => IsCouponOwner(item.Coupon, normalizedOwnerType, normalizedOwnerId)
                && IsCouponUsableForScope(item.Coupon, usageScope, localNow)
                && CanDeductValueFromCoupon(item.Coupon));
        var ordered = (newestFirst
            ? candidates.OrderByDescending(item => ParsePurchaseTime(item.Coupon)).ThenByDescending(item => item.Index)
            : candidates.OrderBy(item => ParsePurchaseTime(item.Coupon)).ThenBy(item => item.Index))
            .ToList();
        var finalizedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var updates = new Dictionary<int, TimeCouponSnapshot>();
        var deductedSeconds = 0;
        var deductedAmount = 0;

        foreach (var item in ordered)
        {
            if (remainingTargetAmount <= 0)
            {
                break;
            }

            var coupon = item.Coupon;
            var currentSeconds = GetRemainingSeconds(coupon);
            if (currentSeconds <= 0)
            {
                continue;
            }

            var availableAmount = GetRemainingValueAmount(coupon);
            if (availableAmount <= 0)
            {
                continue;
            }

            var amountToDeduct = Math.Min(remainingTargetAmount, availableAmount);
            // Example: a coupon worth 6000 over 3600 seconds, full, with a target of 1500.
            // 1500*3600/6000 = 900 seconds are removed, leaving 2700.
            var secondsToDeduct = amountToDeduct >= availableAmount
                ? currentSeconds
                : Math.Min(currentSeconds, ResolveSecondsForValueAmount(coupon, amountToDeduct));
            if (secondsToDeduct <= 0)
            {
                continue;
            }

            var updatedCoupon = WithRemainingSeconds(coupon, currentSeconds - secondsToDeduct) with
            {
                LastUsedAtLocal = finalizedAt
            };
            updates[item.Index] = updatedCoupon;
            deductedSeconds += secondsToDeduct;
            deductedAmount += amountToDeduct;
            remainingTargetAmount -= amountToDeduct;
        }

        var updated = list.Select((coupon, index) =>
                updates.TryGetValue(index, out var updatedCoupon) ? updatedCoupon : coupon)
            .ToList();
        // The reported minutes come from the total seconds, rounded half away from zero: 90 s
        // gives 2 and 89 s gives 1.
        var deductedMinutes = (int)Math.Round(deductedSeconds / 60m, MidpointRounding.AwayFromZero);
        return new TimeCouponValueDeductionResult(updated, deductedMinutes, deductedAmount, deductedSeconds);
    }

    /// <summary>
    /// May take more than the target from the last coupon it touches, because it deducts whole
    /// minutes until the value reaches the target. Works oldest purchases first.
    /// </summary>
    public static TimeCouponValueDeductionResult DeductValueAmountAtLeastOldestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        DateTime? now = null)
    {
        return DeductValueAmountByPurchaseOrder(coupons, ownerType, ownerId, targetAmount, newestFirst: false, allowFinalOverDeduction: true, now: now);
    }

    /// <summary>
    /// Works like DeductValueAmountAtLeastOldestFirst, but drains the newest purchases first.
    /// </summary>
    public static TimeCouponValueDeductionResult DeductValueAmountAtLeastNewestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        DateTime? now = null)
    {
        return DeductValueAmountByPurchaseOrder(coupons, ownerType, ownerId, targetAmount, newestFirst: true, allowFinalOverDeduction: true, now: now);
    }

    /// <summary>
    /// Works like the oldest-first at-least overload, but only coupons usable for the given scope
    /// take part.
    /// </summary>
    public static TimeCouponValueDeductionResult DeductValueAmountAtLeastOldestFirst(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        string usageScope,
        DateTime? now = null)
    {
        return DeductValueAmountByPurchaseOrder(coupons, ownerType, ownerId, targetAmount, newestFirst: false, allowFinalOverDeduction: true, usageScope: usageScope, now: now);
    }

    /// <summary>
    /// Deducts money in whole minutes. For each eligible coupon, a binary search finds how many
    /// minutes to take. The money actually charged is the rise in its used amount, recalculated at
    /// that coupon's own price rate.
    /// </summary>
    private static TimeCouponValueDeductionResult DeductValueAmountByPurchaseOrder(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int targetAmount,
        bool newestFirst,
        bool allowFinalOverDeduction,
        string usageScope = TimeCouponUsageScopes.All,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var list = coupons.ToList();
        var remainingTargetAmount = Math.Max(0, targetAmount);
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        var finalizedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        if (remainingTargetAmount <= 0)
        {
            return new TimeCouponValueDeductionResult(list, 0, 0);
        }

        var ordered = list
            .Select((coupon, index) => new { Index = index, Coupon = coupon })
            .ToList();
        var candidates = (newestFirst
            ? ordered.OrderByDescending(item => ParsePurchaseTime(item.Coupon)).ThenByDescending(item => item.Index)
            : ordered.OrderBy(item => ParsePurchaseTime(item.Coupon)).ThenBy(item => item.Index))
            .ToList();
        var updates = new Dictionary<int, TimeCouponSnapshot>();
        var deductedMinutes = 0;
        var deductedAmount = 0;

        foreach (var item in candidates)
        {
            if (remainingTargetAmount <= 0)
            {
                break;
            }

            var coupon = item.Coupon;
            if (!IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId)
                || !IsCouponUsableForScope(coupon, usageScope, localNow)
                || !CanDeductValueFromCoupon(coupon))
            {
                continue;
            }

            var oldRemaining = Math.Max(0, coupon.RemainingMinutes);
            if (oldRemaining <= 0)
            {
                continue;
            }

            // The used minutes are derived from the grant, the remaining minutes and the voided
            // minutes instead of being read from UsedMinutes, so the starting amount matches the
            // formula used after the deduction.
            var currentUsedMinutes = Math.Max(0, coupon.GrantedMinutes - oldRemaining - Math.Max(0, coupon.VoidedMinutes));
            var oldAmount = CalculateValueAmount(
                GetCouponValueAmount(coupon),
                coupon.GrantedMinutes,
                currentUsedMinutes,
                forceFullAmount: false);
            // Example: a coupon priced 6000 for 60 minutes with nothing used charges 100 per
            // minute. For a target of 250, exact mode takes 2 minutes (200) and leaves 50 for the
            // next coupon, while at-least mode takes 3 minutes (300).
            var deductedMinutesFromCoupon = allowFinalOverDeduction
                ? FindValueDeductionMinutesAtLeast(coupon, currentUsedMinutes, oldRemaining, remainingTargetAmount)
                : FindValueDeductionMinutes(coupon, currentUsedMinutes, oldRemaining, remainingTargetAmount);
            if (deductedMinutesFromCoupon <= 0)
            {
                continue;
            }

            var newRemaining = Math.Max(0, oldRemaining - deductedMinutesFromCoupon);
            var newUsedMinutes = Math.Max(0, coupon.GrantedMinutes - newRemaining - Math.Max(0, coupon.VoidedMinutes));
            var newUsedAmount = CalculateValueAmount(
                GetCouponValueAmount(coupon),
                coupon.GrantedMinutes,
                newUsedMinutes,
                forceFullAmount: coupon.VoidedAmount > 0 && newRemaining == 0);
            // A coupon whose chosen minutes add no money after rounding is left unchanged, and
            // none of its minutes count.
            var reducedAmount = Math.Max(0, newUsedAmount - oldAmount);
            if (reducedAmount <= 0)
            {
                continue;
            }

            // In at-least mode the reduction can be larger than the outstanding target, so the
            // target is clamped at zero and the loop stops.
            remainingTargetAmount = Math.Max(0, remainingTargetAmount - reducedAmount);
            deductedMinutes += deductedMinutesFromCoupon;
            deductedAmount += reducedAmount;

            updates[item.Index] = coupon with
            {
                RemainingMinutes = newRemaining,
                UsedMinutes = newUsedMinutes,
                UsedAmount = newUsedAmount,
                LastUsedAtLocal = finalizedAt
            };
        }

        var result = list.Select((coupon, index) =>
                updates.TryGetValue(index, out var updated) ? updated : coupon)
            .ToList();
        return new TimeCouponValueDeductionResult(result, deductedMinutes, deductedAmount);
    }

    /// <summary>
    /// Expires the overdue coupons of every owner.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> ExpireExpiredCoupons(IEnumerable<TimeCouponSnapshot> coupons, DateTime? now = null)
    {
        return ExpireExpiredCouponsCore(coupons, ownerType: null, ownerId: null, now);
    }

    /// <summary>
    /// Expires the overdue coupons of one owner only.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> ExpireExpiredCoupons(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        DateTime? now = null)
    {
        return ExpireExpiredCouponsCore(coupons, ownerType, ownerId, now);
    }

    /// <summary>
    /// Zeroes the time of expired coupons that still hold seconds. The minutes move into the voided
    /// minutes and the unused value into the voided amount, capped at the coupon value. Running it
    /// again changes nothing, because an expired coupon now has no seconds and the note is appended
    /// only once.
    /// </summary>
    private static IReadOnlyList<TimeCouponSnapshot> ExpireExpiredCouponsCore(
        IEnumerable<TimeCouponSnapshot> coupons,
        string? ownerType,
        string? ownerId,
        DateTime? now)
    {
        var localNow = now ?? DateTime.Now;
        // A blank owner type turns off owner filtering; the normalized ID is only used when an
        // owner type is given.
        var normalizedOwnerType = string.IsNullOrWhiteSpace(ownerType)
            ? string.Empty
            : NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        var expiredAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return coupons.Select(coupon =>
        {
            if (!string.IsNullOrWhiteSpace(normalizedOwnerType) && !IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            {
                return coupon;
            }

            // Coupons that are not expired, or that are already empty (including canceled ones,
            // which were zeroed at cancel), pass through unchanged.
            if (!IsCouponExpired(coupon, localNow) || GetRemainingSeconds(coupon) <= 0)
            {
                return coupon;
            }

            var remainingMinutes = Math.Max(0, coupon.RemainingMinutes);
            var remainingValueAmount = GetRemainingValueAmount(coupon);
            return coupon with
            {
                RemainingMinutes = 0,
                RemainingSecondsRemainder = 0,
                VoidedMinutes = Math.Max(0, coupon.VoidedMinutes) + remainingMinutes,
                VoidedAmount = Math.Min(GetCouponValueAmount(coupon), Math.Max(0, coupon.VoidedAmount) + remainingValueAmount),
                LastUsedAtLocal = string.IsNullOrWhiteSpace(coupon.LastUsedAtLocal)
                    ? expiredAt
                    : coupon.LastUsedAtLocal,
                Note = AppendNote(coupon.Note, "기간 만료")
            };
        }).ToList();
    }

    /// <summary>
    /// Empties every owned coupon, whatever its state. VoidedAmount is set, not added, to the
    /// coupon value minus its used amount. Example: value 10000 with 3500 used gives 6500. Expiry
    /// is set to now so later checks treat the coupon as expired.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> InvalidateCoupons(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        string reason,
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        var finalizedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return coupons.Select(coupon =>
        {
            if (!IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId))
            {
                return coupon;
            }

            return coupon with
            {
                RemainingMinutes = 0,
                RemainingSecondsRemainder = 0,
                VoidedMinutes = coupon.VoidedMinutes + Math.Max(0, coupon.RemainingMinutes),
                VoidedAmount = Math.Max(0, GetCouponValueAmount(coupon) - coupon.UsedAmount),
                ExpiresAtLocal = finalizedAt,
                LastUsedAtLocal = string.IsNullOrWhiteSpace(coupon.LastUsedAtLocal)
                    ? finalizedAt
                    : coupon.LastUsedAtLocal,
                Note = AppendNote(coupon.Note, reason)
            };
        }).ToList();
    }

    /// <summary>
    /// Clears an owner's leftover balance once it has dropped to at most `maximumRemainingMinutes`
    /// whole minutes (default 1). Active coupons are marked as fully used rather than voided.
    /// Example: 0 min 40 s left is cleared, while 2 minutes left is not touched with the default.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> ClearTinyRemainingBalance(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        int maximumRemainingMinutes = 1,
        string reason = "자동 정산 잔여 정리",
        DateTime? now = null)
    {
        var localNow = now ?? DateTime.Now;
        var list = coupons.ToList();
        var normalizedOwnerType = NormalizeOwnerType(ownerType);
        var normalizedOwnerId = NormalizeOwnerId(normalizedOwnerType, ownerId);
        if (string.IsNullOrWhiteSpace(normalizedOwnerId))
        {
            return list;
        }

        var remainingMinutes = GetRemainingMinutes(list, normalizedOwnerType, normalizedOwnerId, localNow);
        var remainingSeconds = GetRemainingSeconds(list, normalizedOwnerType, normalizedOwnerId, localNow);
        // This value total leaves out canceled and expired coupons, but unlike
        // GetRemainingValueAmount over usable coupons it does not require remaining seconds.
        var remainingValueAmount = list
            .Where(coupon =>
                IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId)
                && !coupon.IsPaymentCanceled
                && string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc)
                && !IsCouponExpired(coupon, localNow))
            .Sum(GetRemainingValueAmount);
        // Nothing is done when too much time remains, or when there is no time and no value at
        // all, so an empty owner gets no note added.
        if (remainingMinutes > Math.Max(0, maximumRemainingMinutes)
            || (remainingMinutes <= 0 && remainingSeconds <= 0 && remainingValueAmount <= 0))
        {
            return list;
        }

        var finalizedAt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var clearReason = string.IsNullOrWhiteSpace(reason) ? "자동 정산 잔여 정리" : reason.Trim();
        return list.Select(coupon =>
        {
            if (!IsCouponOwner(coupon, normalizedOwnerType, normalizedOwnerId)
                || coupon.IsPaymentCanceled
                || !string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc)
                || IsCouponExpired(coupon, localNow))
            {
                return coupon;
            }

            var couponRemainingMinutes = Math.Max(0, coupon.RemainingMinutes);
            var couponRemainingSeconds = GetRemainingSeconds(coupon);
            var couponRemainingValue = GetRemainingValueAmount(coupon);
            if (couponRemainingMinutes <= 0 && couponRemainingSeconds <= 0 && couponRemainingValue <= 0)
            {
                return coupon;
            }

            // Each coupon is closed as sold. The used minutes become the larger of the recorded
            // use and the grant minus voided minutes, and the used value is taken the same way
            // against the value minus the voided amount.
            var soldMinutes = Math.Max(Math.Max(0, coupon.UsedMinutes), Math.Max(0, coupon.GrantedMinutes - Math.Max(0, coupon.VoidedMinutes)));
            var soldValueAmount = Math.Max(Math.Max(0, coupon.UsedAmount), Math.Max(0, GetCouponValueAmount(coupon) - Math.Max(0, coupon.VoidedAmount)));
            return coupon with
            {
                RemainingMinutes = 0,
                RemainingSecondsRemainder = 0,
                UsedMinutes = soldMinutes,
                UsedAmount = soldValueAmount,
                LastUsedAtLocal = finalizedAt,
                Note = AppendNote(coupon.Note, clearReason)
            };
        }).ToList();
    }

    /// <summary>
    /// Example: 3 minutes with a 45-second remainder is 225. A remainder outside 0..59 is clamped,
    /// and negative minutes count as zero.
    /// </summary>
    public static int GetRemainingSeconds(TimeCouponSnapshot coupon)
    {
        return Math.Max(0, coupon.RemainingMinutes) * 60 + Math.Clamp(coupon.RemainingSecondsRemainder, 0, 59);
    }

    /// <summary>
    /// Based on the full grant; voided minutes are not subtracted here.
    /// </summary>
    public static int GetGrantedSeconds(TimeCouponSnapshot coupon)
    {
        return Math.Max(0, coupon.GrantedMinutes) * 60;
    }

    /// <summary>
    /// Gives a share of the price proportional to seconds, rounded half away from zero. Example: a
    /// price of 1000 over 3600 s is 500 for 1800 s and 0 for 1 s. An unknown grant, or a target at
    /// or above it, yields the full price.
    /// </summary>
    public static int CalculateValueAmountBySeconds(int totalPrice, int grantedSeconds, int targetSeconds)
    {
        var price = Math.Max(0, totalPrice);
        var granted = Math.Max(0, grantedSeconds);
        var target = Math.Max(0, targetSeconds);
        if (price == 0 || target == 0)
        {
            return 0;
        }

        if (granted == 0 || target >= granted)
        {
            return price;
        }

        return (int)Math.Round((decimal)price * target / granted, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Does the reverse of CalculateValueAmountBySeconds. Example: a value of 6000 over 3600 s
    /// makes an amount of 1 worth 0.6 s, which rounds to 1 second. A zero value, zero grant or
    /// non-positive amount yields 0.
    /// </summary>
    public static int ResolveSecondsForValueAmount(TimeCouponSnapshot coupon, int amount)
    {
        var totalAmount = GetCouponValueAmount(coupon);
        var grantedSeconds = GetGrantedSeconds(coupon);
        if (totalAmount <= 0 || grantedSeconds <= 0 || amount <= 0)
        {
            return 0;
        }

        return (int)Math.Round((decimal)Math.Max(0, amount) * grantedSeconds / totalAmount, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Sets a coupon's remaining time in seconds and recalculates the dependent fields. The seconds
    /// are clamped to 0..(grant minus voided)*60 and split into minutes and a remainder. A partly
    /// used minute still counts as remaining in UsedMinutes, while UsedAmount is priced to the
    /// second.
    /// </summary>
    public static TimeCouponSnapshot WithRemainingSeconds(TimeCouponSnapshot coupon, int remainingSeconds)
    {
        var clampedSeconds = Math.Max(0, remainingSeconds);
        var grantedMinutes = Math.Max(0, coupon.GrantedMinutes - Math.Max(0, coupon.VoidedMinutes));
        var boundedSeconds = Math.Min(clampedSeconds, grantedMinutes * 60);
        var remainingMinutes = boundedSeconds / 60;
        var remainingSecondsRemainder = boundedSeconds % 60;
        var usedMinutes = Math.Max(0, coupon.GrantedMinutes - remainingMinutes - Math.Max(0, coupon.VoidedMinutes));
        // Example: granted 60, none voided, value 6000, with 1830 s left. That is 30 min 30 s and
        // UsedMinutes 30, and the used value is 6000*1770/3600 = 2950.
        var usedAmount = CalculateValueAmountBySeconds(
            GetCouponValueAmount(coupon),
            GetGrantedSeconds(coupon),
            Math.Max(0, GetGrantedSeconds(coupon) - (Math.Max(0, coupon.VoidedMinutes) * 60) - boundedSeconds));
        return coupon with
        {
            RemainingMinutes = remainingMinutes,
            RemainingSecondsRemainder = remainingSecondsRemainder,
            UsedMinutes = usedMinutes,
            UsedAmount = usedAmount
        };
    }

    /// <summary>
    /// With a seconds remainder, the value is priced to the second. Otherwise it is priced by whole
    /// remaining minutes. Example: value 6000 over 60 minutes gives 3000 for 30 min 0 s and 3050
    /// for 30 min 30 s. Zero remaining minutes without a remainder gives 0.
    /// </summary>
    public static int GetRemainingValueAmount(TimeCouponSnapshot coupon)
    {
        var totalAmount = GetCouponValueAmount(coupon);
        if (Math.Clamp(coupon.RemainingSecondsRemainder, 0, 59) > 0)
        {
            return CalculateValueAmountBySeconds(totalAmount, GetGrantedSeconds(coupon), GetRemainingSeconds(coupon));
        }

        var forceFullAmount = coupon.RemainingMinutes <= 0 && coupon.VoidedAmount == 0 && coupon.UsedAmount < totalAmount;
        return CalculateValueAmount(totalAmount, coupon.GrantedMinutes, Math.Max(0, coupon.RemainingMinutes), forceFullAmount);
    }

    /// <summary>
    /// A stored ValueAmount takes precedence; when it is null, the price is used. Negative values
    /// become 0.
    /// </summary>
    public static int GetCouponValueAmount(TimeCouponSnapshot coupon)
    {
        return Math.Max(0, coupon.ValueAmount ?? coupon.Price);
    }

    /// <summary>
    /// Either the cancel flag or a cancel timestamp makes a coupon unusable. So does having no
    /// seconds left, or having passed its expiry.
    /// </summary>
    public static bool IsCouponUsable(TimeCouponSnapshot coupon, DateTime localNow)
    {
        if (coupon.IsPaymentCanceled || !string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc))
        {
            return false;
        }

        if (GetRemainingSeconds(coupon) <= 0)
        {
            return false;
        }

        return !IsCouponExpired(coupon, localNow);
    }

    /// <summary>
    /// On top of normal usability, the coupon's usage scope must allow product payment.
    /// </summary>
    public static bool IsCouponUsableForProductPayment(TimeCouponSnapshot coupon, DateTime localNow)
    {
        return IsCouponUsable(coupon, localNow)
               && TimeCouponUsageScopes.AllowsProductPayment(coupon.UsageScope);
    }

    /// <summary>
    /// Only the product-payment scope adds the scope check. Every other normalized scope uses plain
    /// usability.
    /// </summary>
    private static bool IsCouponUsableForScope(TimeCouponSnapshot coupon, string usageScope, DateTime localNow)
    {
        return TimeCouponUsageScopes.Normalize(usageScope) == TimeCouponUsageScopes.ProductPayment
            ? IsCouponUsableForProductPayment(coupon, localNow)
            : IsCouponUsable(coupon, localNow);
    }

    /// <summary>
    /// A deduction needs a positive value, a positive grant and some remaining value, so
    /// zero-priced coupons are never drained by money deductions.
    /// </summary>
    private static bool CanDeductValueFromCoupon(TimeCouponSnapshot coupon)
    {
        return GetCouponValueAmount(coupon) > 0
               && coupon.GrantedMinutes > 0
               && GetRemainingValueAmount(coupon) > 0;
    }

    /// <summary>
    /// Unlike usability, this does not require remaining time, because refilling an exhausted
    /// coupon is the purpose of a restore.
    /// </summary>
    private static bool CanReceiveRestoredMinutes(TimeCouponSnapshot coupon, DateTime localNow)
    {
        return !coupon.IsPaymentCanceled
               && string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc)
               && !IsCouponExpired(coupon, localNow);
    }

    /// <summary>
    /// A blank or unparseable expiry never expires. Otherwise the coupon expires only when the
    /// expiry is strictly before now, so at the exact expiry second it is still valid.
    /// </summary>
    public static bool IsCouponExpired(TimeCouponSnapshot coupon, DateTime localNow)
    {
        return !string.IsNullOrWhiteSpace(coupon.ExpiresAtLocal)
               && DateTime.TryParse(coupon.ExpiresAtLocal, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiresAt)
               && expiresAt < localNow;
    }

    /// <summary>
    /// An empty parsed list allows every weekday. That includes a CSV made only of unknown tokens.
    /// </summary>
    private static bool IsAllowedSaleDay(RatePlanSnapshot plan, DayOfWeek dayOfWeek)
    {
        var allowedDays = ParseSaleDays(plan.SaleDaysCsv);
        return allowedDays.Count == 0 || allowedDays.Contains(dayOfWeek);
    }

    /// <summary>
    /// Splits on commas, trims, drops empty entries and unknown tokens, and removes duplicates
    /// while keeping the first order. Example: "Mon, tue,,xyz,MON" gives Monday, Tuesday.
    /// </summary>
    private static IReadOnlyList<DayOfWeek> ParseSaleDays(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return Array.Empty<DayOfWeek>();
        }

        return csv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseDayOfWeek)
            .Where(day => day.HasValue)
            .Select(day => day!.Value)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Accepts only three-letter English abbreviations, in any letter case; "monday" or "M" gives
    /// null and is dropped.
    /// </summary>
    private static DayOfWeek? ParseDayOfWeek(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "mon" => DayOfWeek.Monday,
            "tue" => DayOfWeek.Tuesday,
            "wed" => DayOfWeek.Wednesday,
            "thu" => DayOfWeek.Thursday,
            "fri" => DayOfWeek.Friday,
            "sat" => DayOfWeek.Saturday,
            "sun" => DayOfWeek.Sunday,
            _ => null
        };
    }

    /// <summary>
    /// Maps each weekday to its one-character Korean abbreviation; an undefined enum value maps to
    /// "-".
    /// </summary>
    private static string GetKoreanDayName(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Monday => "월",
            DayOfWeek.Tuesday => "화",
            DayOfWeek.Wednesday => "수",
            DayOfWeek.Thursday => "목",
            DayOfWeek.Friday => "금",
            DayOfWeek.Saturday => "토",
            DayOfWeek.Sunday => "일",
            _ => "-"
        };
    }

    /// <summary>
    /// Shows a stored time as two-digit hours and minutes, falling back to midnight when it cannot
    /// be parsed.
    /// </summary>
    private static string NormalizeTime(string? text)
    {
        var time = ParseTime(text, TimeSpan.Zero);
        return $"{time.Hours:00}:{time.Minutes:00}";
    }

    /// <summary>
    /// The text must match the hours:minutes pattern exactly, in invariant culture; anything else,
    /// including null, yields the fallback.
    /// </summary>
    private static TimeSpan ParseTime(string? text, TimeSpan fallback)
    {
        return TimeSpan.TryParseExact(text ?? string.Empty, "hh\\:mm", CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// An unparseable purchase time becomes DateTime.MinValue, so such coupons sort first
    /// oldest-first and last newest-first.
    /// </summary>
    private static DateTime ParsePurchaseTime(TimeCouponSnapshot coupon)
    {
        return DateTime.TryParse(coupon.PurchasedAtLocal, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : DateTime.MinValue;
    }

    /// <summary>
    /// An unparseable or missing last-use time becomes DateTime.MinValue, so such coupons come last
    /// when ordered by most recent use.
    /// </summary>
    private static DateTime ParseLastUsedTime(TimeCouponSnapshot coupon)
    {
        return DateTime.TryParse(coupon.LastUsedAtLocal, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : DateTime.MinValue;
    }

    /// <summary>
    /// Prices minutes in proportion, rounded half away from zero. A zero price or target returns 0
    /// before the forcing is checked, so forcing never bills a zero target. Example: 10000 over 120
    /// minutes is 2500 for 30 minutes and 83 for 1 minute.
    /// </summary>
    private static int CalculateValueAmount(
        int totalPrice,
        int totalMinutes,
        int targetMinutes,
        bool forceFullAmount)
    {
        var price = Math.Max(0, totalPrice);
        var minutes = Math.Max(0, totalMinutes);
        var target = Math.Max(0, targetMinutes);
        if (price == 0 || target == 0)
        {
            return 0;
        }

        if (forceFullAmount || minutes == 0 || target >= minutes)
        {
            return price;
        }

        var ratio = (decimal)target / minutes;
        return (int)Math.Round(price * ratio, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Binary search for the largest number of minutes whose extra used value stays within the
    /// target. This relies on the value growing, or staying level, as more minutes are taken. If
    /// even one minute costs more than the target, it returns 0. Example: at 100 per minute, a
    /// target of 50 gives 0 and a target of 250 gives 2.
    /// </summary>
    private static int FindValueDeductionMinutes(
        TimeCouponSnapshot coupon,
        int currentUsedMinutes,
        int availableMinutes,
        int targetAmount)
    {
        var remainingTargetAmount = Math.Max(0, targetAmount);
        if (remainingTargetAmount <= 0 || availableMinutes <= 0)
        {
            return 0;
        }

        var oldUsedAmount = CalculateValueAmount(
            GetCouponValueAmount(coupon),
            coupon.GrantedMinutes,
            currentUsedMinutes,
            forceFullAmount: false);
        var lowerBound = 0;
        var upperBound = availableMinutes;
        var bestMinutes = 0;
        while (lowerBound <= upperBound)
        {
            var middle = lowerBound + ((upperBound - lowerBound) / 2);
            var remainingAfter = Math.Max(0, availableMinutes - middle);
            // This holds the used minutes that would result after deducting "middle" minutes.
            var newUsedMinutes = Math.Max(0, coupon.GrantedMinutes - remainingAfter - Math.Max(0, coupon.VoidedMinutes));
            var newUsedAmount = CalculateValueAmount(
                GetCouponValueAmount(coupon),
                coupon.GrantedMinutes,
                newUsedMinutes,
                forceFullAmount: coupon.VoidedAmount > 0 && remainingAfter == 0);
            var reducedAmount = Math.Max(0, newUsedAmount - oldUsedAmount);
            if (reducedAmount <= remainingTargetAmount)
            {
                bestMinutes = middle;
                lowerBound = middle + 1;
            }
            else
            {
                upperBound = middle - 1;
            }
        }

        return bestMinutes;
    }

    /// <summary>
    /// Binary search for the fewest minutes, starting at 1, whose extra used value reaches the
    /// target. When the whole coupon cannot reach it, all available minutes are returned so the
    /// coupon is drained. Example: at 100 per minute, a target of 250 gives 3.
    /// </summary>
    private static int FindValueDeductionMinutesAtLeast(
        TimeCouponSnapshot coupon,
        int currentUsedMinutes,
        int availableMinutes,
        int targetAmount)
    {
        var remainingTargetAmount = Math.Max(0, targetAmount);
        if (remainingTargetAmount <= 0 || availableMinutes <= 0)
        {
            return 0;
        }

        var oldUsedAmount = CalculateValueAmount(
            GetCouponValueAmount(coupon),
            coupon.GrantedMinutes,
            currentUsedMinutes,
            forceFullAmount: false);
        var lowerBound = 1;
        var upperBound = availableMinutes;
        var bestMinutes = 0;
        while (lowerBound <= upperBound)
        {
            var middle = lowerBound + ((upperBound - lowerBound) / 2);
            var remainingAfter = Math.Max(0, availableMinutes - middle);
            var newUsedMinutes = Math.Max(0, coupon.GrantedMinutes - remainingAfter - Math.Max(0, coupon.VoidedMinutes));
            var newUsedAmount = CalculateValueAmount(
                GetCouponValueAmount(coupon),
                coupon.GrantedMinutes,
                newUsedMinutes,
                forceFullAmount: coupon.VoidedAmount > 0 && remainingAfter == 0);
            var reducedAmount = Math.Max(0, newUsedAmount - oldUsedAmount);
            if (reducedAmount >= remainingTargetAmount)
            {
                bestMinutes = middle;
                upperBound = middle - 1;
            }
            else
            {
                lowerBound = middle + 1;
            }
        }

        return bestMinutes > 0 ? bestMinutes : availableMinutes;
    }

    /// <summary>
    /// Both parts are trimmed. A blank addition keeps the original, and a blank original takes the
    /// addition alone. A note already contained in the original, compared case-insensitively, is
    /// not added again. Example: "A" plus "B" becomes "A / B", and adding "B" once more leaves it
    /// unchanged.
    /// </summary>
    private static string AppendNote(string? originalNote, string? noteToAppend)
    {
        var original = (originalNote ?? string.Empty).Trim();
        var append = (noteToAppend ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(append))
        {
            return original;
        }

        if (string.IsNullOrWhiteSpace(original))
        {
            return append;
        }

        return original.Contains(append, StringComparison.OrdinalIgnoreCase)
            ? original
            : $"{original} / {append}";
    }
}

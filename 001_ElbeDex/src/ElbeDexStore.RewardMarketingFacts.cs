/*
 * Keeps discount coupons inside the member's reward history document. It grants and revokes them,
 * lists the ones a member may still use, and binds a coupon to a product order while checking the
 * order against it. A coupon counts only if it was granted after the member's retirement cutoff.
 * It is live while it is unrevoked and between its grant and expiry times, and an empty orderId
 * means it is unused. Order accounting runs under the reward-marketing transaction lock, freezes
 * coupon orders against edits, and releases the coupon when the order is canceled.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>현재 이벤트 결과와 독립된 보유 할인 쿠폰을 만료·사용·회수 기준으로 조회한다.</summary>
    public IReadOnlyList<RewardDiscountCouponSnapshot> LoadRewardDiscountCoupons(
        string memberId, DateTime utcNow, bool includeConsumed = false)
    {
        EnsureCreated();
        MemberProfileSnapshot? member = LoadMember(memberId);
        // The member is loaded separately so that the core check can refuse blocked or deleting
        // members before any coupon is read.
        return LoadRewardDiscountCouponsCore(memberId, utcNow, includeConsumed, member);
    }

    private IReadOnlyList<RewardDiscountCouponSnapshot> LoadRewardDiscountCouponsCore(
        string memberId, DateTime utcNow, bool includeConsumed,
        MemberProfileSnapshot? member)
    {
        // A missing member, a login-blocked member, or one whose deletion was requested sees no
        // coupons at all.
        if (member is null || member.IsLoginBlocked
            || MemberDeletionPolicy.IsDeletionRequested(member))
        {
            return [];
        }
        using var connection = OpenConnection();
        // Only the discountCoupons section is read for this member, with no transaction.
        JsonObject state = ReadRewardHistoryDocument(connection, null, GetCurrentEncryptionKey(),
            RewardMarketingMetaKey, "reward", RewardMarketingRules.CreateState(),
            RewardHistorySections, ["discountCoupons"], memberId, false, null, false);
        // Coupons are matched to the member case-insensitively, and those granted at or before a
        // retirement cutoff are always hidden. Unless includeConsumed is set, only live coupons
        // that are not bound to an order remain. They are sorted by the ordinal order of their
        // expiry text.
        return RewardMarketingRules.Array(state, "discountCoupons").OfType<JsonObject>()
            .Where(coupon => SameDiscountMember(
                RewardMarketingRules.Text(coupon, "memberId"), memberId)
                && IsDiscountCouponAfterMemberRetirement(state, coupon)
                && (includeConsumed || (IsDiscountCouponLive(state, coupon, utcNow)
                    && RewardMarketingRules.Text(coupon, "orderId").Length == 0)))
            .Select(ToDiscountCoupon)
            .OrderBy(coupon => coupon.ExpiresAtUtc, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Missing JSON fields are read through the RewardMarketingRules helpers, so this mapping
    /// depends on their defaults rather than failing itself.
    /// </summary>
    private static RewardDiscountCouponSnapshot ToDiscountCoupon(JsonObject coupon) =>
        new(RewardMarketingRules.Text(coupon, "id"),
            RewardMarketingRules.Text(coupon, "memberId"),
            RewardMarketingRules.Number(coupon, "amount"),
            RewardMarketingRules.Flag(coupon, "pct"),
            RewardMarketingRules.Text(coupon, "grantedAtUtc"),
            RewardMarketingRules.Text(coupon, "expiresAtUtc"),
            RewardMarketingRules.Text(coupon, "campaignName"),
            RewardMarketingRules.Text(coupon, "orderId"),
            RewardMarketingRules.Flag(coupon, "revoked"));

    private static bool SameDiscountMember(string first, string second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Live means not revoked, expiring strictly after utcNow, granted at or before utcNow, and
    /// granted after any retirement cutoff. A coupon whose expiry equals utcNow exactly is already
    /// dead.
    /// </summary>
    private static bool IsDiscountCouponLive(
        JsonObject state, JsonObject coupon, DateTime utcNow)
    {
        if (RewardMarketingRules.Flag(coupon, "revoked")
            || RewardMarketingRules.Utc(RewardMarketingRules.Text(coupon, "expiresAtUtc")) <= utcNow
            || RewardMarketingRules.Utc(RewardMarketingRules.Text(coupon, "grantedAtUtc")) > utcNow)
        {
            return false;
        }
        return IsDiscountCouponAfterMemberRetirement(state, coupon);
    }

    private static bool IsDiscountCouponAfterMemberRetirement(
        JsonObject state, JsonObject coupon)
    {
        // The cutoff is keyed by the upper-cased member id, which matches how other callers write
        // and read retiredMemberCutoffs.
        string? cutoffText = state["retiredMemberCutoffs"]?[
            RewardMarketingRules.Text(coupon, "memberId").ToUpperInvariant()]?.ToString();
        DateTime cutoff = RewardMarketingRules.Utc(cutoffText);
        // A cutoff that parses to DateTime.MinValue means no retirement applies. Otherwise the
        // grant time must be strictly later; a coupon granted one second before the cutoff is
        // excluded.
        return cutoff == DateTime.MinValue
            || RewardMarketingRules.Utc(RewardMarketingRules.Text(coupon, "grantedAtUtc")) > cutoff;
    }

    private static void ApplyRewardDiscountCouponGrant(
        JsonObject state, JsonObject log, string resourceId, string memberId, int amount,
        bool percent, DateTime utcNow, bool revoke)
    {
        RewardDiscountCouponPolicy.Calculate(100, amount, percent);
        // If the section is absent, the array obtained here is attached to state, so coupons added
        // below are saved with the document.
        JsonArray coupons = RewardMarketingRules.Array(state, "discountCoupons");
        if (state["discountCoupons"] is null)
            state["discountCoupons"] = coupons;
        JsonObject? existing = coupons.OfType<JsonObject>().FirstOrDefault(
            coupon => RewardMarketingRules.Text(coupon, "id") == resourceId);
        // A revocation needs an existing coupon for the same member. A coupon already bound to an
        // order must have that order canceled first.
        if (revoke)
        {
            if (existing is null || !SameDiscountMember(
                    RewardMarketingRules.Text(existing, "memberId"), memberId))
            {
                throw new RewardMarketingConflictException("지급한 할인 쿠폰을 찾을 수 없습니다.");
            }
            if (RewardMarketingRules.Text(existing, "orderId").Length > 0)
            {
                throw new RewardMarketingConflictException(
                    "할인 쿠폰이 주문에 사용되어 회수할 수 없습니다. 먼저 원 주문을 취소해 주세요.");
            }
            // A revoked coupon stays in the array with its flag set, so its id still blocks a
            // later grant with the same id.
            existing["revoked"] = true;
            return;
        }
        // Coupon ids are unique within the section; granting an existing id throws instead of
        // overwriting it.
        if (existing is not null)
        {
            throw new RewardMarketingConflictException("이미 지급한 할인 쿠폰 번호입니다.");
        }
        // A new coupon expires 180 days after its grant, takes its campaign name from the log's
        // "camp" field, and starts unused and unrevoked.
        coupons.Add(new JsonObject
        {
            ["id"] = resourceId,
            ["memberId"] = memberId,
            ["amount"] = amount,
            ["pct"] = percent,
            ["grantedAtUtc"] = utcNow.ToString("O"),
            ["expiresAtUtc"] = utcNow.AddDays(180).ToString("O"),
            ["campaignName"] = RewardMarketingRules.Text(log, "camp"),
            ["orderId"] = "",
            ["revoked"] = false
        });
    }

    /// <summary>
    /// Checks only, without changing anything: it throws if the member has no coupon with this id
    /// or the coupon is already bound to an order.
    /// </summary>
    private static void ValidateRewardDiscountCouponRevocation(
        JsonObject state, string resourceId, string memberId)
    {
        JsonObject? coupon = RewardMarketingRules.Array(state, "discountCoupons")
            .OfType<JsonObject>()
            .FirstOrDefault(c => RewardMarketingRules.Text(c, "id") == resourceId
                && SameDiscountMember(RewardMarketingRules.Text(c, "memberId"), memberId));
        if (coupon is null || RewardMarketingRules.Text(coupon, "orderId").Length > 0)
            throw new RewardMarketingConflictException(
                "원 결제의 할인 쿠폰이 이미 사용되어 취소할 수 없습니다. 먼저 할인 쿠폰 주문을 취소해 주세요.");
    }

    /// <summary>
    /// Called with the order's previous and next state. It returns the next order with the coupon
    /// fields it is allowed to keep, and throws RewardMarketingConflictException whenever the
    /// change would break the coupon rules.
    /// </summary>
    internal static ProductOrderRecordSnapshot ApplyRewardDiscountCouponOrderAccounting(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string key,
        ProductOrderRecordSnapshot? previous, ProductOrderRecordSnapshot next,
        DateTime utcNow)
    {
        // With no coupon on either version, the fields are reset to empty and zero, and no lock or
        // state read happens.
        if (string.IsNullOrWhiteSpace(next.DiscountCouponId)
            && string.IsNullOrWhiteSpace(previous?.DiscountCouponId))
        {
            return next with { DiscountCouponId = "", DiscountCouponAmount = 0 };
        }
        AcquireRewardMarketingTransactionLock(connection, transaction);
        JsonObject state = ReadRewardHistoryDocument(connection, transaction, key,
            RewardMarketingMetaKey, "reward", RewardMarketingRules.CreateState(),
            RewardHistorySections, ["discountCoupons"], next.OrderedByMemberId, false, null, true);
        // Records how many coupon entries were read in this call by adding them to the running
        // counter.
        _rewardDiscountCouponFinancialRowsRead.Value +=
            RewardMarketingRules.Array(state, "discountCoupons").Count;
        // An order that already had a coupon is always checked against that original coupon, even
        // if next names another one.
        string couponId = string.IsNullOrWhiteSpace(previous?.DiscountCouponId)
            ? next.DiscountCouponId : previous.DiscountCouponId;
        JsonObject? coupon = RewardMarketingRules.Array(state, "discountCoupons").OfType<JsonObject>()
            .FirstOrDefault(c => RewardMarketingRules.Text(c, "id") == couponId);
        // The coupon must exist and belong to the member placing the next order.
        if (coupon is null || !SameDiscountMember(
                RewardMarketingRules.Text(coupon, "memberId"), next.OrderedByMemberId))
        {
            throw new RewardMarketingConflictException("회원에게 지급한 할인 쿠폰을 찾을 수 없습니다.");
        }
        bool canceled = IsProductMileageCanceledOrder(next.Status);
        // The lifted comparison is false when previous is null, so brand-new orders fall to the
        // else-if branch.
        if (previous?.DiscountCouponId.Length > 0)
        {
            // Once an order carries a coupon, its member, coupon, total, kind and items are
            // frozen; any change requires canceling and reordering.
            if (!SameDiscountMember(previous.OrderedByMemberId, next.OrderedByMemberId)
                || next.DiscountCouponId != previous.DiscountCouponId
                || previous.TotalAmount != next.TotalAmount
                || previous.OrderKind != next.OrderKind
                || !RewardDiscountCouponPolicy.SameItems(previous.Items, next.Items))
            {
                throw new RewardMarketingConflictException(
                    "할인 쿠폰 주문의 회원·상품·수량·금액은 변경할 수 없습니다. 원 주문을 취소한 뒤 다시 주문해 주세요.");
            }
            // A canceled coupon order can only stay canceled. It keeps its original coupon values
            // and writes no state, because the coupon was released at cancellation.
            if (IsProductMileageCanceledOrder(previous.Status))
            {
                if (!canceled)
                    throw new RewardMarketingConflictException(
                        "취소한 할인 쿠폰 주문은 다시 시작할 수 없습니다.");
                return next with
                {
                    DiscountCouponId = previous.DiscountCouponId,
                    DiscountCouponAmount = previous.DiscountCouponAmount
                };
            }
            // The coupon must still point to this order before it can be kept or released.
            if (RewardMarketingRules.Text(coupon, "orderId") != next.OrderId)
            {
                throw new RewardMarketingConflictException("할인 쿠폰 사용 주문 번호가 일치하지 않습니다.");
            }
            if (canceled)
            {
                // Canceling releases the coupon by clearing its orderId. Only this path and a new
                // binding reach the revision write below.
                coupon["orderId"] = "";
            }
            else
            {
                // An ongoing coupon order keeps its recorded discount, and nothing is written.
                return next with { DiscountCouponAmount = previous.DiscountCouponAmount };
            }
        }
        else if (previous is not null || canceled
            || !string.Equals(next.OrderKind, "product", StringComparison.OrdinalIgnoreCase)
            || next.Items.Count == 0 || next.Items.Any(line =>
                line.Quantity <= 0 || line.UnitPrice < 0 || string.IsNullOrWhiteSpace(line.ProductId))
            || RewardMarketingRules.Text(coupon, "orderId").Length > 0
            || !IsDiscountCouponLive(state, coupon, utcNow))
        {
            // A coupon can only be attached to a brand-new, uncanceled "product" order that has at
            // least one item, where every item has a product id, positive quantity and
            // non-negative price. The coupon itself must be unused and live.
            throw new RewardMarketingConflictException(
                "이미 사용·만료·회수된 할인 쿠폰이거나 일반 상품 새 주문이 아닙니다.");
        }
        else
        {
            // The ordering member must load, match by id, not be login-blocked, and have no
            // deletion request.
            if (!TryLoadMemberForMileageTransactionUpdate(connection, transaction, key,
                    next.OrderedByMemberId, out MemberProfileSnapshot? member, out _, out _, out _)
                || !SameDiscountMember(member.MemberId, next.OrderedByMemberId)
                || member.IsLoginBlocked
                || MemberDeletionPolicy.IsDeletionRequested(member))
            {
                throw new RewardMarketingConflictException("할인 쿠폰을 사용할 활성 회원을 확인하지 못했습니다.");
            }
            KioskRewardCouponCommitEvidence? evidence = next.KioskRewardCouponEvidence;
            if (evidence is not null)
            {
                string? cutoffText = state["retiredMemberCutoffs"]?[
                    member.MemberId.ToUpperInvariant()]?.ToString();
                // Kiosk evidence is rejected if it names another member, if the password revision
                // has changed since it was issued, if a retirement cutoff falls at or after
                // authentication, or if the order's fingerprint differs. The comparisons run in
                // fixed time.
                if (!SameDiscountMember(evidence.MemberId, member.MemberId)
                    || !SecurityTokenComparer.FixedTimeEquals(
                        evidence.CredentialRevision,
                        MobileOwnerMemberPolicy.PasswordRevision(member))
                    || RewardMarketingRules.Utc(cutoffText) >= evidence.AuthenticatedAtUtc
                    || !SecurityTokenComparer.FixedTimeEquals(
                        evidence.OrderFingerprint,
                        KioskRewardCouponPolicy.Fingerprint(next)))
                {
                    throw new RewardMarketingConflictException(
                        "쿠폰 본인 확인 이후 회원 또는 주문이 변경되었습니다. 다시 확인해 주세요.");
                }
            }
            int subtotal = RewardDiscountCouponPolicy.Subtotal(next);
            int discount = RewardDiscountCouponPolicy.Calculate(
                subtotal, RewardMarketingRules.Number(coupon, "amount"),
                RewardMarketingRules.Flag(coupon, "pct"));
            // The discount must be positive and both the total and the coupon amount must match
            // it. For example, if the policy gives 1000 on a 10000 subtotal, the order must carry
            // total 9000 and coupon amount 1000.
            if (discount <= 0 || next.TotalAmount != subtotal - discount
                || next.DiscountCouponAmount != discount)
            {
                throw new RewardMarketingConflictException(
                    "상품 주문의 할인 쿠폰 금액이 일치하지 않습니다. 쿠폰과 주문을 새로 확인해 주세요.");
            }
            // Binding the order id marks the coupon as used and removes it from the live, unused
            // list.
            coupon["orderId"] = next.OrderId;
            next = next with { DiscountCouponAmount = discount };
        }
        // The increment is checked, so an overflowing revision throws instead of wrapping.
        state["revision"] = checked(RewardMarketingRules.Number(state, "revision") + 1);
        // The updated discountCoupons section is written back for the ordering member within the
        // same transaction.
        WriteRewardHistoryMemberDocument(connection, transaction, key, RewardMarketingMetaKey,
            "reward", state, RewardMarketingRules.CreateState(), ["discountCoupons"],
            next.OrderedByMemberId, true);
        return next;
    }
}

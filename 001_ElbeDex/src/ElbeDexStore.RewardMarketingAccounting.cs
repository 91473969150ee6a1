/*
 * Keeps the reward-marketing ledger in step with the stores it pays into. It checks whether
 * rewards tied to a cancelled source can still be taken back, and it grants or revokes each reward
 * of a log across time coupons, mileage grants, product mileage, discount coupons and product
 * payouts. It also enforces campaign budgets and per-member period limits, and it flags logs that
 * need recovery. The shared state is one JSON document, and payouts are kept as separate rows. The
 * validation path and MutateRewardMarketing each open a connection and transaction and take the
 * same transaction-scoped advisory lock before reading that document. A reward's resource id comes
 * from its log id and position, so validation and accounting address the same coupon, grant or
 * payout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Returns true only when at least one granted, unrevoked consent of the member falls after
    /// retiredAt and the latest such consent is at or before startedAt. For example, with retiredAt
    /// on the 1st, consents on the 5th and 10th, and startedAt on the 8th, the maximum is the 10th,
    /// so the result is false. With no qualifying consent, DateTime.MaxValue is compared and the
    /// result is false.
    /// </summary>
    private static bool HasRewardMarketingGameConsentAfterMemberCutoff(NpgsqlConnection connection,
        NpgsqlTransaction transaction, string key, string memberId, DateTime retiredAt, DateTime startedAt)
    {
        var source = ReadMarketingPrivacyConsentSource(connection, transaction, key);
        // A missing raw history is treated as an empty record list, so the query below yields no
        // consents instead of failing.
        var history = source.Raw ?? new MarketingPrivacyConsentHistorySnapshot([]);
        return (history.Records ?? []).Where(consent => string.Equals(consent.MemberId, memberId,
                StringComparison.OrdinalIgnoreCase) && consent.Status == "granted" &&
            string.IsNullOrWhiteSpace(consent.RevokedAtUtc)).Select(consent =>
                RewardMarketingRules.Utc(consent.ConsentedAtUtc)).Where(at => at > retiredAt)
            .DefaultIfEmpty(DateTime.MaxValue).Max() <= startedAt;
    }

    /// <summary>
    /// Checks, without granting or revoking anything itself, that every reward from "done" logs
    /// linked to sourceId can still be taken back. It throws a conflict exception on the first
    /// reward that has been used. It returns quietly when there are no such logs.
    /// </summary>
    public void ValidateRewardMarketingSourceCancellation(string sourceId)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // The reward-marketing advisory lock is held until this transaction ends, so the state
        // read next cannot change under the checks.
        AcquireRewardMarketingTransactionLock(connection, transaction);
        var key = GetCurrentEncryptionKey();
        var state = ReadRewardMarketing(connection, transaction, key);
        var logs = RewardMarketingRules.Array(state, "logs").OfType<JsonObject>().Where(l =>
            RewardMarketingRules.IsRewardMarketingLogLinkedToSource(l, sourceId) &&
            RewardMarketingRules.Text(l, "status", "") == "done").ToList();
        if (logs.Count == 0) return;
        // Member ids are de-duplicated and sorted case-insensitively, which gives a fixed order
        // for the lock keys and member loads below.
        var member_ids = logs.Select(l => RewardMarketingRules.Text(l, "memberId", ""))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        // Final-settlement owner locks are taken only when some log carries a time reward, and
        // then for every affected member.
        if (logs.Any(l => RewardMarketingRules.Array(l, "rw").Any(
            r => RewardMarketingRules.Text(r, "type", "") == "time")))
            AcquireFinalSettlementCommitLocks(connection, transaction,
                member_ids.Select(id => CreateFinalSettlementOwnerLockKey("Member", id)));
        var members = new Dictionary<string, MemberProfileSnapshot>(StringComparer.OrdinalIgnoreCase);
        // Every affected member must load, or the whole cancellation is refused before any reward
        // is examined.
        foreach (var memberId in member_ids)
        {
            if (!TryLoadMemberForMileageTransactionUpdate(connection, transaction, key, memberId,
                out var member, out _, out _, out _))
                throw new RewardMarketingConflictException("원 결제로 지급한 보상 회원을 찾을 수 없어 취소할 수 없습니다.");
            members[memberId] = member;
        }
        var grants = new List<MemberMileageGrantSnapshot>();
        // The grant lock and the full grant list are loaded only if some log contains a mileage
        // reward.
        if (logs.Any(l => RewardMarketingRules.Array(l, "rw")
            .Any(r => RewardMarketingRules.Text(r, "type", "") == "mileage")))
        {
            AcquireMemberMileageGrantTransactionLock(connection, transaction);
            grants = LoadMemberMileageGrants(connection, transaction, key).ToList();
        }
        var payouts = ReadRewardMarketingPayouts(connection, transaction, key);
        foreach (var log in logs)
        {
            var memberId = RewardMarketingRules.Text(log, "memberId", "");
            var index = 0;
            foreach (var reward in RewardMarketingRules.Array(log, "rw"))
            {
                // Uses the same derivation as ApplyRewardMarketingAccounting. For example, the
                // third reward of log "L1" is addressed by "rwr" + Id("L1|2"). The index advances
                // for every reward, including types not handled below.
                var resourceId = "rwr" + RewardMarketingRules.Id(
                    RewardMarketingRules.Text(log, "id", "") + "|" + index++);
                var amount = RewardMarketingRules.Number(reward, "amount", 0);
                switch (RewardMarketingRules.Text(reward, "type", ""))
                {
                    case "time":
                        if (!RewardMarketingRules.CanRevokeTime(
                            LoadTimeCouponForUpdate(connection, transaction, key, resourceId), amount))
                            throw new RewardMarketingConflictException("원 결제의 보상 이용시간을 이미 사용하여 취소할 수 없습니다. 먼저 보상을 정산해 주세요.");
                        break;
                    case "coupon":
                        ValidateRewardDiscountCouponRevocation(state, resourceId, memberId);
                        break;
                    case "mileage":
                        var grant = grants.FirstOrDefault(g => g.GrantId == resourceId);
                        if (grant is null || grant.RemainingAmount < amount ||
                            members[memberId].MileageBalance < amount)
                            throw new RewardMarketingConflictException("원 결제의 보상 마일리지를 이미 사용하여 취소할 수 없습니다. 먼저 보상을 정산해 주세요.");
                        // The member's in-memory balance is reduced after each check, so several
                        // mileage rewards for one member are tested together. With a balance of
                        // 1000 and two rewards of 600, the first passes, leaving 400, and the
                        // second throws.
                        members[memberId] = members[memberId] with { MileageBalance = members[memberId].MileageBalance - amount };
                        break;
                    case "product-mileage":
                        ValidateProductMileageGrantRevocation(connection, transaction, key, memberId,
                            resourceId, amount);
                        break;
                    case "product":
                        var payout = payouts.FirstOrDefault(p => p.PayoutId == resourceId);
                        var memberIdForOrders = memberId;
                        var orders = QueryProductOrderHistory(
                            orderedByMemberId: memberIdForOrders).Orders ?? [];
                        // The payout is rebuilt as a product coupon against the member's order
                        // history. A missing payout, or a coupon reporting an order, blocks the
                        // cancellation.
                        if (payout is null || (ClientMarketingEventEvaluator.BuildProductCouponsFromPayoutHistory(memberId,
                            new MarketingRewardPayoutHistorySnapshot([payout]),
                            orders, 8).FirstOrDefault()?.HasOrder ?? false))
                            throw new RewardMarketingConflictException("원 결제의 상품 교환권이 이미 주문 접수·사용되어 취소할 수 없습니다.");
                        break;
                }
            }
        }
        // No rows are written by this method itself. Committing ends the transaction and releases
        // the advisory lock.
        transaction.Commit();
    }

    /// <summary>
    /// Flags a log for recovery once. A later call changes the log again only to attach a sourceId
    /// when none is stored yet. Each change raises the state revision by one, and the checked
    /// addition throws on overflow.
    /// </summary>
    public void MarkRewardMarketingRecoveryRequired(string logId, string error, string sourceId = "")
    {
        // MutateRewardMarketing is called with skipUnchanged left false, so the document is
        // written back even when no log matches.
        MutateRewardMarketing((_, _, _, state) =>
        {
            var log = RewardMarketingRules.Array(state, "logs").OfType<JsonObject>().FirstOrDefault(l => RewardMarketingRules.Text(l, "id", "") == logId);
            if (log is not null && (!RewardMarketingRules.Flag(log, "recoveryRequired", false)
                || (sourceId.Length > 0 && RewardMarketingRules.Text(log, "recoverySourceId", "").Length == 0)))
            {
                log["recoveryRequired"] = true;
                if (sourceId.Length > 0) log["recoverySourceId"] = sourceId;
                // The error text is normalized and limited to 300 characters before being stored
                // in the note.
                log["note"] = "원거래 취소 보상 정산 필요: " + InputSecurity.NormalizePlainText(error, 300, false);
                state["revision"] = checked(RewardMarketingRules.Number(state, "revision", 0) + 1);
            }
            return state;
        });
    }

    /// <summary>
    /// Returns the distinct order ids that have a completed bank-transfer refund with a positive
    /// completed amount. A null orderIds means all orders, while an empty sequence yields an empty
    /// set.
    /// </summary>
    public IReadOnlySet<string> LoadRewardMarketingCompletedRefundOrderIds(IEnumerable<string>? orderIds = null)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT order_id FROM bank_transfer_refund_requests WHERE status=@status AND completed_amount>0";
        cmd.Parameters.AddWithValue("status", "completed");
        if (orderIds is not null)
        {
            cmd.CommandText += " AND order_id=ANY(@orderIds)";
            // Ids are de-duplicated ordinally and sent as one array parameter compared with ANY,
            // so the query text stays the same for any number of ids.
            cmd.Parameters.AddWithValue("orderIds", orderIds.Distinct(StringComparer.Ordinal).ToArray());
        }
        cmd.CommandText += ";";
        var result = new HashSet<string>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// A member counts as verified only when a verification date and provider are present and the
    /// status passes the identity-verification policy.
    /// </summary>
    public static bool IsRewardMarketingVerified(MemberProfileSnapshot member)
        => !string.IsNullOrWhiteSpace(member.VerificationDate) &&
           !string.IsNullOrWhiteSpace(member.VerificationProvider) &&
           MemberIdentityVerificationPolicy.IsIdentityVerifiedStatus(member.VerificationStatus);

    private static DateTime RewardMarketingStoredAttendanceAt(JsonObject state, JsonNode log)
        => RewardMarketingAttendance.StoredSourceAt(log, RewardMarketingRules.Array(state, "observations"));

    /// <summary>
    /// Prefers the bucket stored on the log. Only when it is absent is the bucket computed from the
    /// campaign and the log's stored attendance time.
    /// </summary>
    private static string RewardMarketingStoredAttendanceBucket(JsonObject state, JsonNode campaign,
        JsonNode log) => RewardMarketingRules.Text(log, "attendanceBucket",
        RewardMarketingRules.AttendanceBucket(campaign,
            RewardMarketingStoredAttendanceAt(state, log)));

    /// <summary>
    /// Throws when the member already has a non-rejected log for this campaign in the same limit
    /// bucket, unless skipped or the limit is "none". It also throws when the campaign budget is on
    /// and the reserved plus new amounts exceed it.
    /// </summary>
    private static void ValidateRewardMarketingBudget(JsonObject state, JsonNode campaign,
        JsonArray rewards, string memberId, DateTime nowUtc, bool skipMemberLimit = false,
        DateTime? limitAtUtc = null)
    {
        var cid = RewardMarketingRules.Text(campaign, "id", "");
        var limit = RewardMarketingRules.Text(campaign, "limit", "");
        // The bucket is taken at limitAtUtc when given, otherwise at nowUtc, and earlier logs are
        // bucketed by their stored attendance time.
        var bucket = RewardMarketingRules.LimitBucket(limit, limitAtUtc ?? nowUtc);
        // Only pending and done logs reserve budget, while the per-member check below counts every
        // status except rejected.
        var logs = RewardMarketingRules.Array(state, "logs").Where(n => n is JsonObject l
            && RewardMarketingRules.Text(l, "campId", "") == cid
            && (RewardMarketingRules.Text(l, "status", "") == "pending"
                || RewardMarketingRules.Text(l, "status", "") == "done")).ToList();
        if (!skipMemberLimit && limit != "none" && RewardMarketingRules.Array(state, "logs").Any(n => n is JsonObject l
            && RewardMarketingRules.Text(l, "campId", "") == cid
            && RewardMarketingRules.Text(l, "memberId", "") == memberId
            && RewardMarketingRules.Text(l, "status", "") != "rejected"
            && RewardMarketingRules.LimitBucket(limit, RewardMarketingStoredAttendanceAt(state, l)) == bucket))
            throw new RewardMarketingConflictException("회원별 캠페인 지급 주기 한도에 도달했습니다.");
        if (!RewardMarketingRules.Flag(campaign["budget"], "on", false)) return;
        var unit = RewardMarketingRules.Text(campaign["budget"], "unit", "");
        // With an empty budget unit, "used" counts every earlier reward, and "add" counts every
        // new reward. For example, existing rewards of 3 h and 500 P give used
        // = 503.
        double used = logs.Sum(log => RewardMarketingRules.Array(log, "rw").Sum(r => unit.Length == 0 || RewardMarketingRules.Text(r, "unit", "") == unit
            ? RewardMarketingRules.Number(r, "amount", 0) : 0)), add = rewards.OfType<JsonObject>().Sum(r => unit.Length == 0 || RewardMarketingRules.Text(r, "unit", "") == unit
            ? RewardMarketingRules.Number(r, "amount", 0) : 0);
        // Example with unit "P" and a budget amount of 1000: done and pending logs holding 600 P
        // plus a new 500 P give 1100 > 1000, so the reward is refused.
        if (used + add > RewardMarketingRules.Number(campaign["budget"], "amount", 0))
            throw new RewardMarketingConflictException("캠페인 총 예산을 초과합니다. 승인 대기 보상도 예약 예산에 포함됩니다.");
    }

    /// <summary>
    /// Grants, or with revoke set takes back, every reward of one log inside the caller's
    /// transaction. Time coupons, mileage grants, payouts and the member row are written here.
    /// Product mileage is delegated, and discount coupons change the state document in place, which
    /// the caller must persist.
    /// </summary>
    private void ApplyRewardMarketingAccounting(NpgsqlConnection connection, NpgsqlTransaction transaction,
        string key, JsonObject state, JsonObject log, MemberProfileSnapshot member,
        ProductCatalogSnapshot catalog, DateTime nowUtc, bool revoke = false)
    {
        // The log must belong to the member passed in, so rewards are never booked against a
        // different member.
        if (!SameProductMileageMember(member.MemberId, RewardMarketingRules.Text(log, "memberId", "")))
            throw new RewardMarketingConflictException("보상 이력의 회원 번호와 실제 회원 번호가 일치하지 않습니다.");
        var logId = RewardMarketingRules.Text(log, "id", ""); var memberId = member.MemberId;
        var changedAt = nowUtc.ToString("O"); var campaignName = RewardMarketingRules.Text(log, "camp", "");
        Dictionary<string, MemberMileageGrantSnapshot>? grants = null;
        var memberChanged = false; var payoutsChanged = false;
        List<MarketingRewardPayoutSnapshot>? payouts = null;
        var index = 0;
        foreach (var reward in RewardMarketingRules.Array(log, "rw"))
        {
            var resourceId = "rwr" + RewardMarketingRules.Id(logId + "|" + index++);
            var type = RewardMarketingRules.Text(reward, "type", "");
            var amount = RewardMarketingRules.Number(reward, "amount", 0);
            // The "r" or "g" suffix gives the grant and the revocation of the same reward separate
            // operation ids.
            var operationId = resourceId + (revoke ? "r" : "g");
            if (type == "time")
            {
                // The coupon is built up front even when revoking, because its owner fields are
                // what the owner locks are taken on. Its expiry is 180 days after the current
                // Korean time.
                var comparableCoupon = new TimeCouponSnapshot(resourceId, "Member", memberId,
                    resourceId, "Member", "리워드 · " + campaignName, amount, amount, 0, "리워드",
                    RewardMarketingRules.Korean(nowUtc).ToString("O"),
                    RewardMarketingRules.Korean(nowUtc).AddDays(180).ToString("O"),
                    campaignName, 0, 0, 0, 0, "", null, null, false, "", "time-only",
                    RewardMarketingRules.Text(log, "seat", ""));
                AcquireTimeCouponOwnerLocks(connection, transaction, [comparableCoupon]);
                var currentCoupon = LoadTimeCouponForUpdate(connection, transaction, key, resourceId);
                TimeCouponSnapshot coupon;
                if (revoke)
                {
                    if (!RewardMarketingRules.CanRevokeTime(currentCoupon, amount))
                        throw new RewardMarketingConflictException("이미 사용·만료·취소된 이용시간이 있어 회수할 수 없습니다.");
                    // Revocation zeroes the remaining minutes, marks all granted minutes as voided
                    // and payment-cancelled, and bumps the mutation version.
                    coupon = currentCoupon! with
                    {
                        RemainingMinutes = 0, VoidedMinutes = currentCoupon.GrantedMinutes,
                        IsPaymentCanceled = true, PaymentCanceledAtUtc = changedAt,
                        MutationVersion = currentCoupon.MutationVersion + 1
                    };
                }
                else if (currentCoupon is not null)
                {
                    throw new RewardMarketingConflictException("이미 존재하는 이용시간 지급 번호입니다.");
                }
                else coupon = comparableCoupon;
                UpsertTimeCoupon(connection, transaction, coupon, key); UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, changedAt);
            }
            else if (type == "mileage")
            {
                // The grant lock is taken lazily, on the first mileage reward of this log only.
                if (grants is null)
                {
                    AcquireMemberMileageGrantTransactionLock(connection, transaction);
                    grants = new(StringComparer.Ordinal);
                }
                // Rows already changed in this call are reused from the dictionary, and all of
                // them are saved together after the loop.
                var current = grants.TryGetValue(resourceId, out var pending) ? pending : LoadRewardMarketingMileageGrantRow(connection, transaction, key, resourceId);
                if (revoke)
                {
                    // member.MileageBalance is the working copy, already reduced by earlier
                    // revocations in this loop.
                    if (current is null || current.RemainingAmount < amount || member.MileageBalance < amount)
                        throw new RewardMarketingConflictException("지급한 마일리지의 남은 잔액이 부족해 회수할 수 없습니다.");
                    grants[resourceId] = current with { RemainingAmount = current.RemainingAmount - amount };
                }
                else
                {
                    if (current is not null)
                        throw new RewardMarketingConflictException("이미 존재하는 마일리지 지급 번호입니다.");
                    // The expiry defaults to 12 months. A value of zero or less stores an empty
                    // expiry date.
                    var expire = RewardMarketingRules.Number(state["policy"], "expire", 12);
                    grants[resourceId] = new MemberMileageGrantSnapshot(resourceId, memberId, operationId,
                        amount, amount, expire <= 0 ? "" : nowUtc.AddMonths(expire).ToString("O"), changedAt,
                        "server", "리워드 마일리지 지급", campaignName, "");
                }
                // The checked arithmetic throws on overflow instead of wrapping the balance.
                member = member with { MileageBalance = checked(member.MileageBalance + (revoke ? -amount : amount)) };
                memberChanged = true;
            }
            else if (type == "product-mileage")
            {
                var savedMember = ChangeProductMileageGrant(connection, transaction, key,
                    memberId, resourceId, amount, campaignName,
                    RewardMarketingRules.Text(log, "sourceId", ""), nowUtc, revoke);
                member = member with
                {
                    ProductMileageBalance = savedMember.ProductMileageBalance
                };
                // continue skips the operation log below, so product-mileage rewards get no entry
                // written here.
                continue;
            }
            else if (type == "coupon")
                ApplyRewardDiscountCouponGrant(state, log, resourceId, memberId, amount,
                    RewardMarketingRules.Flag(reward, "pct", false), nowUtc, revoke);
            else if (type == "product")
            {
                // Payouts are read once per call and written back as a whole list after the loop.
                payouts ??= ReadRewardMarketingPayouts(connection, transaction, key).ToList();
                if (revoke)
                {
                    var payoutIndex = payouts.FindIndex(p => p.PayoutId == resourceId);
                    if (payoutIndex < 0) throw new RewardMarketingConflictException("상품 교환권을 찾을 수 없습니다.");
                    var memberIdForOrders = memberId;
                    var orders = QueryProductOrderHistory(
                        orderedByMemberId: memberIdForOrders).Orders ?? [];
                    // A payout whose rebuilt coupon reports an order cannot be revoked. Otherwise
                    // it is marked revoked rather than removed.
                    if (ClientMarketingEventEvaluator.BuildProductCouponsFromPayoutHistory(memberId,
                        new MarketingRewardPayoutHistorySnapshot([payouts[payoutIndex]]), orders, 8)
                        ?.FirstOrDefault() is { HasOrder: true })
                        throw new RewardMarketingConflictException("사용했거나 주문 접수 중인 상품 교환권은 회수할 수 없습니다.");
                    payouts[payoutIndex] = payouts[payoutIndex] with { Status = "revoked" };
                }
                else
                {
                    var productId = RewardMarketingRules.Text(reward, "productId", "");
                    // Product problems throw ArgumentException rather than a conflict, and the
                    // product must still exist and be on sale in the given catalog.
                    if (productId.Length == 0)
                        throw new ArgumentException("실제 등록된 지급 상품을 다시 선택해 주세요.");
                    var product = catalog.Products.FirstOrDefault(p => p.ProductId == productId);
                    if (product is null || !product.IsSaleEnabled)
                        throw new ArgumentException("판매 중인 상품을 선택해 주세요.");
                    payouts.Add(new MarketingRewardPayoutSnapshot(resourceId, resourceId, "reward-marketing",
                        RewardMarketingRules.Text(log, "cid", "direct"), campaignName, memberId, member.MemberName,
                        RewardMarketingRules.Text(log, "seat", ""), "product", product.ProductName, amount, amount,
                        product.ProductId, product.ProductName, 0, 0, 1, 1,
                        RewardMarketingRules.Text(log, "sourceId", ""), changedAt, "granted", "", "", operationId, resourceId));
                }
                payoutsChanged = true;
            }
            InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(operationId,
                type == "mileage" ? "mileage" : "marketing-reward", "server",
                RewardMarketingRules.Text(log, "seat", ""), memberId, member.MemberName,
                revoke ? "리워드 보상 회수" : "리워드 보상 지급", campaignName + " / " + type + " / " +
                amount.ToString(CultureInfo.InvariantCulture), amount, changedAt));
        }
        if (memberChanged)
        {
            // The member row is reloaded inside the transaction, and only the mileage balance is
            // copied onto it. Other fields keep their current stored values.
            if (!TryLoadMemberForMileageTransactionUpdate(connection, transaction, key, memberId,
                out var currentMember, out var storedMemberId, out var categoryOrdinal, out _))
                throw new RewardMarketingConflictException("회원이 변경되었습니다.");
            UpsertMember(connection, transaction, NormalizeMemberForStorage(currentMember with
            {
                MemberId = storedMemberId, MileageBalance = member.MileageBalance
            }), key, storedMemberId, categoryOrdinal, nowUtc); UpsertMeta(connection, transaction, LastMembersSavedKey, changedAt);
        }
        if (grants is not null) { SaveRewardMarketingMileageGrantRows(connection, transaction, key, grants.Values); UpsertMeta(connection, transaction, LastMemberMileageGrantsSavedKey, changedAt); }
        if (payoutsChanged && payouts is not null) { WriteRewardMarketingPayouts(connection, transaction, key, payouts); UpsertMeta(connection, transaction, LastMarketingRewardPayoutsSavedKey, changedAt); }
    }

    /// <summary>
    /// Runs change on the locked state inside one transaction and commits. When skipUnchanged is
    /// set, the change may mutate its input in place, so a deep clone taken beforehand is what the
    /// result is compared against.
    /// </summary>
    private JsonObject MutateRewardMarketing(Func<NpgsqlConnection, NpgsqlTransaction, string, JsonObject, JsonObject> change, bool skipUnchanged = false, string[]? sections = null)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AcquireRewardMarketingTransactionLock(connection, transaction);
        var key = GetCurrentEncryptionKey();
        var before = ReadRewardMarketing(connection, transaction, key, sections);
        var candidateBefore = skipUnchanged ? (JsonObject)before.DeepClone() : null;
        var after = change(connection, transaction, key, before);
        // 거래가 없는 수정·조회는 공용 리워드/스냅샷 행을 전혀 바꾸지 않는다.
        if (!skipUnchanged || !JsonNode.DeepEquals(candidateBefore, after))
            WriteRewardMarketing(connection, transaction, key, after);
        transaction.Commit();
        return after;
    }

    /// <summary>
    /// pg_advisory_xact_lock blocks until the lock is free and releases it at commit or rollback.
    /// Every caller using this key is therefore serialized.
    /// </summary>
    private static void AcquireRewardMarketingTransactionLock(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT pg_advisory_xact_lock(82369415301624);";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves a member's entries from oldId to newId in the state document and in the payout rows,
    /// inside the caller's transaction. It takes no lock itself. Payouts are matched by exact
    /// ordinal equality and are all rewritten.
    /// </summary>
    private static void RenameRewardMarketingMember(NpgsqlConnection connection, NpgsqlTransaction transaction,
        string key, string oldId, string newId)
    {
        var state = ReadRewardMarketing(connection, transaction, key);
        RewardMarketingRules.RenameMemberDocument(state, oldId, newId);
        WriteRewardMarketing(connection, transaction, key, state);
        var payouts = ReadRewardMarketingPayouts(connection, transaction, key)
            .Select(p => p.MemberId == oldId ? p with { MemberId = newId } : p).ToList();
        WriteRewardMarketingPayouts(connection, transaction, key, payouts);
    }

    /// <summary>
    /// Reads the reward document, optionally only the listed sections, passing a freshly created
    /// rules state as the default document.
    /// </summary>
    private static JsonObject ReadRewardMarketing(NpgsqlConnection connection,
        NpgsqlTransaction transaction, string key, string[]? sections = null) =>
        ReadRewardHistoryDocument(connection, transaction, key, RewardMarketingMetaKey,
            "reward", RewardMarketingRules.CreateState(), RewardHistorySections, sections);

    private static IReadOnlyList<MarketingRewardPayoutSnapshot> ReadRewardMarketingPayouts(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string key) =>
        ReadRewardPayoutRows(connection, transaction, key);
}

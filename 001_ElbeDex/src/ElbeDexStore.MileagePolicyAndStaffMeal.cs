/*
 * Runs one reward mileage policy pass inside the caller's database transaction, and registers
 * staff meal orders against a daily allowance. Apply reads the policy flags from the state JSON
 * and picks members whose grants have expired or are near expiry, or who can exchange points. It
 * locks and reloads those members, zeroes expired grants, turns balance into time coupons and
 * queues expiry notices. It then writes changed members and grants back and bumps the state
 * revision. The small scope classes carry the values the filter predicates need and link back to
 * the pass for the current time and store counters.
 */
using Npgsql;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private sealed partial class RewardMileagePolicyPass
    {
        /// <summary>
        /// Returns the same state object it was given, mutated in place; when neither exchange nor
        /// notification is enabled, or no member qualifies, it returns before any lock or write.
        /// </summary>
        internal JsonObject Apply(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, JsonObject state)
        {
            RewardMileagePolicyScope policyScope = new RewardMileagePolicyScope();
            policyScope.pass = this;
            policyScope.state = state;
            JsonNode? policy = policyScope.state["policy"];
            policyScope.exchange = RewardMarketingRules.Flag(policy, "exchange");
            policyScope.notify = RewardMarketingRules.Flag(policy, "notifyExpire");
            // With both flags off, nothing below runs, so the policy version, evaluation counter
            // and next-due time are left untouched.
            if (!policyScope.exchange && !policyScope.notify) return policyScope.state;
            // Defaults apply when the policy omits a value: 1000 points buy one coupon of 60
            // minutes.
            policyScope.points = RewardMarketingRules.Number(policy, "exPoint", 1000);
            int minutes = RewardMarketingRules.Number(policy, "exMin", 60);
            // Limits are enforced only when exchange is on, so a notify-only policy with odd
            // exchange values is still accepted.
            if (policyScope.exchange && (policyScope.points <= 0 || minutes < 1 || minutes > 43200))
                throw new ArgumentException("자동 교환 마일리지는 1P 이상, 이용시간은 1~43,200분이어야 합니다.");
            committedVersion = couponScope.store.ReadRewardMileagePolicyInputVersion(connection, transaction, policyScope.state);
            // A missing policy is recorded as an empty string, so its comparison with the stored
            // configuration is still a plain string test.
            committedPolicy = policy?.ToJsonString() ?? "";
            // A changed configuration widens the candidate and notice filters below to every
            // member instead of only owners flagged as changed.
            policyScope.policyChanged = couponScope.store._rewardMileagePolicyConfiguration != committedPolicy;
            couponScope.store._rewardMileageChangedOwners.Clear();
            IReadOnlyList<MemberProfileSnapshot> members = couponScope.store.LoadRewardMileagePolicyMembers(connection, transaction, key);
            // Grants not tied to the member currently recorded in the state are dropped before any
            // candidate or due-time work.
            IReadOnlyList<MemberMileageGrantSnapshot> grants = couponScope.store.LoadRewardMileagePolicyGrants(connection, transaction, key)
                .Where(policyScope.IsCurrentMemberGrant)
                .ToList();
            couponScope.store._rewardMileagePolicyEvaluations++;
            // Lowers nextDue to the earliest future moment that needs another pass. Example: a
            // grant due in 40 days gives a notice time 10 days out, and with notify on that
            // earlier time wins if it beats the current nextDue.
            foreach (MemberMileageGrantSnapshot grant in grants.Where(i => i.RemainingAmount > 0))
            {
                DateTime due = RewardMarketingRules.Utc(grant.ExpiresAtUtc);
                if (due > couponScope.nowUtc && due < nextDue) nextDue = due;
                // A grant with no expiry keeps MinValue, which never passes the "after now"
                // checks, so it cannot set nextDue.
                DateTime notice = due == DateTime.MinValue ? DateTime.MinValue : due.AddDays(-30);
                if (policyScope.notify && notice > couponScope.nowUtc && notice < nextDue) nextDue = notice;
            }
            HashSet<string> exchangeOwners = members.Where(policyScope.CanExchange).Select(m => m.MemberId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Targets combine expiring or near-expiry grant owners, exchange-ready members and
            // owners of notices to reopen; the hash set merges duplicates ignoring case.
            IEnumerable<string> candidates = grants.Where(policyScope.IsCandidateGrant).Select(i => i.MemberId).Concat(exchangeOwners);
            if (policyScope.notify)
                candidates = candidates.Concat(RewardMarketingRules.Array(policyScope.state, "mileageExpiryNotices").Where(policyScope.ShouldReopenNotice).Select(n => RewardMarketingRules.Text(n, "memberId")));
            HashSet<string> targets = candidates.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (targets.Count == 0) return policyScope.state;
            // Settlement locks are taken for exchange owners only, in a fixed case-insensitive
            // order.
            AcquireFinalSettlementCommitLocks(connection, transaction, exchangeOwners.OrderBy(i => i, StringComparer.OrdinalIgnoreCase).Select(SharedLambdas.Instance.ExchangeOwnerLockKey));
            Dictionary<string, (MemberProfileSnapshot Member, string StoredId, int Position, string PreviousRowKey)> loadedMembers = new(StringComparer.OrdinalIgnoreCase);
            // Members are loaded in sorted order, and a target that fails to load is skipped for
            // the rest of the pass.
            foreach (string owner in targets.OrderBy(i => i, StringComparer.OrdinalIgnoreCase))
                if (TryLoadMemberForMileageTransactionUpdate(connection, transaction, key, owner, out MemberProfileSnapshot member, out string storedId, out int position, out string previousRowKey)) loadedMembers[owner] = (member, storedId, position, previousRowKey);
            AcquireMemberMileageGrantTransactionLock(connection, transaction);
            // Grants are reread after the grant lock, so the updates work on rows that cannot
            // change under this transaction.
            List<MemberMileageGrantSnapshot> allGrants = LoadRewardMileageOwnerGrants(connection, key, targets.ToArray(), transaction).ToList();
            // Grant records are replaced with with-expressions rather than edited, so this array
            // keeps the pre-pass rows that the save step diffs against.
            IReadOnlyList<MemberMileageGrantSnapshot> committedGrants = allGrants.ToArray();
            couponScope.store._rewardMileagePolicyGrantRowsRead += allGrants.Count;
            bool stateChanged = false, grantChanged = false;
            string nowText = couponScope.nowUtc.ToString("O", CultureInfo.InvariantCulture);
            foreach ((string ownerKey, (MemberProfileSnapshot Member, string StoredId, int Position, string PreviousRowKey) cachedMember) in loadedMembers.OrderBy(i => i.Key, StringComparer.OrdinalIgnoreCase))
            {
                string memberId = ownerKey;
                MemberProfileSnapshot member = cachedMember.Member;
                bool memberChanged = false;
                long expiredTotal = 0;
                // Positions are collected up front with ToArray because the loop body replaces
                // entries of allGrants while iterating.
                foreach (int index in allGrants.Select((g, n) => (Grant: g, Position: n)).Where(new ExpiredGrantScope { memberId = memberId, policyScope = policyScope }.IsExpiredGrant).Select(p => p.Position).ToArray())
                {
                    expiredTotal += allGrants[index].RemainingAmount;
                    allGrants[index] = allGrants[index] with { RemainingAmount = 0 };
                    grantChanged = true;
                }
                // The deduction is capped by the balance and never goes negative. Example: balance
                // 300 with 500 expired takes 300 and leaves 0, while a balance of -20 takes
                // nothing.
                int total = (int)Math.Min(Math.Max(0, member.MileageBalance), expiredTotal);
                if (total > 0)
                {
                    member = member with { MileageBalance = member.MileageBalance - total };
                    memberChanged = true;
                    ElbeDexStore.InsertOperationLog(connection, transaction, key, new OperationLogSnapshot($"mxe{Guid.NewGuid():N}", "mileage", "server", "-", memberId, member.MemberName, "마일리지 만료", $"유효기간 경과 {total:N0}P / 잔액 {member.MileageBalance:N0}P", total, nowText));
                }
                // Eligibility and balance are checked again here because expiry may just have
                // lowered the balance below the exchange price.
                if (exchangeOwners.Contains(memberId) && RewardMarketingRules.IsGrantEligible(member) && member.MileageBalance >= policyScope.points)
                {
                    IReadOnlyList<TimeCouponSnapshot> coupons = LoadTimeCouponsForOwnerForSettlementCommit(connection, transaction, key, "Member", memberId);
                    long activeMinutes = coupons.Where(couponScope.activeCouponFilter).Sum(i => (long)i.RemainingMinutes);
                    foreach (TimeCouponSnapshot coupon in coupons.Where(i => i.ExpiresAtLocal != null))
                    {
                        // Coupon expiries also feed nextDue, so a later pass runs when coupon time
                        // ends.
                        DateTime couponDue = ElbeDexStore.RewardMileageLocalExpiry(coupon.ExpiresAtLocal);
                        if (couponDue > couponScope.nowUtc && couponDue < nextDue) nextDue = couponDue;
                    }
                    // The count is limited by both balance and the room left under the minute cap.
                    // Example: balance 2500 and 1000 points allow 2, but 93 minutes of room with
                    // 60-minute coupons allows 1, so 1 coupon is issued.
                    long couponCount = Math.Min(member.MileageBalance / policyScope.points, Math.Max(0L, 35791393L - activeMinutes) / minutes);
                    // Recorded when an eligible member could not receive any coupon at all.
                    if (couponCount == 0) watchTimeCouponChanges = true;
                    if (couponCount > 0)
                    {
                        (member, bool exchangeGrantChanged) = couponScope.store.ApplyRewardMileageExchange(connection, transaction, key, policyScope.state, member, allGrants, couponCount, policyScope.points, minutes, couponScope.nowUtc, $"mx{Guid.NewGuid():N}", "마일리지 자동 시간교환");
                        grantChanged |= exchangeGrantChanged;
                        memberChanged = true;
                        stateChanged = true;
                    }
                }
                if (memberChanged)
                {
                    // A member stored under an earlier row key has that row deleted before the
                    // upsert writes it under the stored id.
                    if (!string.IsNullOrWhiteSpace(cachedMember.PreviousRowKey))
                    {
                        using NpgsqlCommand deleteOriginal = connection.CreateCommand();
                        deleteOriginal.Transaction = transaction;
                        deleteOriginal.CommandText = "DELETE FROM members WHERE row_key=@id;";
                        deleteOriginal.Parameters.AddWithValue("id", cachedMember.PreviousRowKey);
                        deleteOriginal.ExecuteNonQuery();
                    }
                    // Writes under the id and position read from storage, not the case-folded
                    // owner key used in this loop.
                    ElbeDexStore.UpsertMember(connection, transaction, ElbeDexStore.NormalizeMemberForStorage(member with { MemberId = cachedMember.StoredId }), key, cachedMember.StoredId, cachedMember.Position, couponScope.nowUtc);
                    ElbeDexStore.UpsertMeta(connection, transaction, ElbeDexStore.LastMembersSavedKey, nowText);
                    stateChanged = true;
                }
                if (policyScope.notify)
                {
                    // Notices use the in-memory grants, so expiries and exchanges made earlier in
                    // this loop are reflected.
                    IReadOnlyList<MemberMileageGrantSnapshot> currentGrants = allGrants.Where(policyScope.IsCurrentGrantForNotice).ToList();
                    stateChanged |= ElbeDexStore.ReconcileRewardMileageNoticeSuppression(policyScope.state, member, currentGrants, couponScope.nowUtc);
                    // New notices are queued only for eligible members who still have a positive
                    // balance after expiry and exchange.
                    if (RewardMarketingRules.IsGrantEligible(member) && member.MileageBalance > 0)
                        stateChanged |= ElbeDexStore.EnqueueRewardMileageExpiryNotices(policyScope.state, member, currentGrants, couponScope.nowUtc);
                }
            }
            if (grantChanged)
            {
                // Given both the original and updated grant lists, so only the differences need
                // writing.
                ElbeDexStore.SaveRewardMileageChangedGrants(connection, transaction, key, committedGrants, allGrants);
                ElbeDexStore.UpsertMeta(connection, transaction, ElbeDexStore.LastMemberMileageGrantsSavedKey, nowText);
                stateChanged = true;
            }
            if (stateChanged)
                policyScope.state["revision"] = checked(RewardMarketingRules.Number(policyScope.state, "revision") + 1);
            return policyScope.state;
        }
    }

    /// <summary>
    /// Holds the policy values shared by the predicates used in Apply; state and pass must be set
    /// before any predicate runs.
    /// </summary>
    private sealed class RewardMileagePolicyScope
    {
        public JsonObject state = null!;
        public bool exchange;
        public int points;
        public bool notify;
        public bool policyChanged;
        public RewardMileagePolicyPass pass = null!;

        internal bool IsCurrentMemberGrant(MemberMileageGrantSnapshot g)
        {
            return ElbeDexStore.RewardMileageGrantBelongsToCurrentMember(state, g);
        }

        internal bool CanExchange(MemberProfileSnapshot m)
        {
            return exchange && RewardMarketingRules.IsGrantEligible(m) && m.MileageBalance >= points;
        }

        internal bool IsCandidateGrant(MemberMileageGrantSnapshot g)
        {
            if (g.RemainingAmount <= 0) return false;
            DateTime due = RewardMarketingRules.Utc(g.ExpiresAtUtc);
            // A grant qualifies when it has an expiry and is already due. With notify on, it also
            // qualifies when it falls due within 30 days and the policy changed, its owner is
            // flagged, no pass has run yet, or its notice moment falls after the last run.
            return due != DateTime.MinValue && (due <= pass.couponScope.nowUtc || notify && due <= pass.couponScope.nowUtc.AddDays(30) && (policyChanged || pass.couponScope.store._rewardMileageChangedOwners.Contains(g.MemberId) || pass.couponScope.store._rewardMileagePolicyLastRunUtc == DateTime.MinValue || due.AddDays(-30) > pass.couponScope.store._rewardMileagePolicyLastRunUtc));
        }

        internal bool ShouldReopenNotice(JsonNode n)
        {
            // Only notices the client has not yet seen, for members not deleted, are reopened, and
            // only when the policy changed or the owner is flagged.
            return !RewardMarketingRules.Flag(n, "memberDeleted") && RewardMarketingRules.Text(n, "clientNotifiedAtUtc").Length == 0 && (policyChanged || pass.couponScope.store._rewardMileageChangedOwners.Contains(RewardMarketingRules.Text(n, "memberId")));
        }

        internal bool IsCurrentGrantForNotice(MemberMileageGrantSnapshot g)
        {
            return ElbeDexStore.RewardMileageGrantBelongsToCurrentMember(state, g);
        }
    }

    private sealed class ExpiredGrantScope
    {
        public string memberId = null!;
        public RewardMileagePolicyScope policyScope = null!;

        internal bool IsExpiredGrant((MemberMileageGrantSnapshot Grant, int Position) p)
        {
            // Matches positive grants of the loop's owner that belong to the current member; owner
            // comparison is delegated to SameRewardMileageOwner.
            if (!ElbeDexStore.RewardMileageGrantBelongsToCurrentMember(policyScope.state, p.Grant) || !ElbeDexStore.SameRewardMileageOwner(p.Grant.MemberId, memberId) || p.Grant.RemainingAmount <= 0) return false;
            DateTime due = RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc);
            // Grants with no expiry never count as expired, and a grant due exactly now does.
            return due != DateTime.MinValue && due <= policyScope.pass.couponScope.nowUtc;
        }
    }

    private sealed class NoticeWindowScope
    {
        public MemberProfileSnapshot member = null!;
        public DateTime nowUtc;

        internal bool IsInNoticeWindow(MemberMileageGrantSnapshot g)
        {
            DateTime due = RewardMarketingRules.Utc(g.ExpiresAtUtc);
            // The window is open at now and closed at 30 days ahead, so a grant due exactly now
            // falls outside it.
            return ElbeDexStore.SameRewardMileageOwner(g.MemberId, member.MemberId) && g.RemainingAmount > 0 && due > nowUtc && due <= nowUtc.AddDays(30);
        }
    }

    private sealed class NoticeBucketScope
    {
        public IGrouping<string, MemberMileageGrantSnapshot> group = null!;
        public NoticeWindowScope window = null!;

        internal bool IsBucketNotice(JsonObject n)
        {
            // Matches live notices of the window's member whose bucket text equals this grouping
            // key exactly.
            return ElbeDexStore.SameRewardMileageOwner(RewardMarketingRules.Text(n, "memberId"), window.member.MemberId) && RewardMarketingRules.Text(n, "bucket") == group.Key && !RewardMarketingRules.Flag(n, "memberDeleted");
        }
    }

    private sealed class ExistingEventScope
    {
        public JsonObject existing = null!;

        internal bool IsRowForEvent(JsonNode row)
        {
            // Links a row to an event by comparing the row's eventId text with the event's id
            // text.
            return RewardMarketingRules.Text(row, "eventId") == RewardMarketingRules.Text(existing, "id");
        }
    }

    private sealed class PendingNoticeScope
    {
        public MemberProfileSnapshot member = null!;
        public DateTime nowUtc;

        internal bool IsUnnotifiedNotice(JsonObject n)
        {
            // Pending means not deleted, owned by this member, and with no client notification
            // time recorded.
            return !RewardMarketingRules.Flag(n, "memberDeleted") && ElbeDexStore.SameRewardMileageOwner(RewardMarketingRules.Text(n, "memberId"), member.MemberId) && RewardMarketingRules.Text(n, "clientNotifiedAtUtc").Length == 0;
        }
    }

    private sealed class NoticeLotScope
    {
        public JsonObject notice = null!;
        public PendingNoticeScope pending = null!;

        internal bool IsNoticeLot(MemberMileageGrantSnapshot g)
        {
            // Bucket matching against the current time is delegated to IsRewardMileageNoticeLot.
            return ElbeDexStore.SameRewardMileageOwner(g.MemberId, pending.member.MemberId) && ElbeDexStore.IsRewardMileageNoticeLot(g, RewardMarketingRules.Text(notice, "bucket"), pending.nowUtc);
        }
    }

    private sealed class StaffMealRegistration
    {
        public StaffMealRequest request = null!;
        public ElbeDexStore store = null!;

        /// <summary>
        /// Adds the new plan to the caller's list and returns it, or returns an existing plan for a
        /// repeated request without adding anything.
        /// </summary>
        internal StaffMealPlan Register(List<StaffMealPlan> plans)
        {
            StaffMealScope mealScope = new StaffMealScope();
            // Rejects blank or over-long order ids, blank names, empty item lists, any zero
            // quantity, and a total quantity above 500.
            if (string.IsNullOrWhiteSpace(request.OrderId) || request.OrderId.Length > 90 || string.IsNullOrWhiteSpace(request.StaffName) || request.Items is null || request.Items.Count == 0 || request.Items.Any(i => i.Quantity == 0) || request.Items.Sum(i => (long)i.Quantity) > 500)
                throw new InvalidOperationException("직원식사 신청 정보가 올바르지 않습니다.");
            // A match by order id wins; otherwise an unfinished plan for the same staff name,
            // ignoring case, is treated as the same request.
            StaffMealPlan? existing = plans.FirstOrDefault(p => p.OrderId == request.OrderId)
                ?? plans.FirstOrDefault(p => !p.Completed && string.Equals(p.StaffName, request.StaffName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // The match must repeat the first request exactly, with the same trimmed name in
                // the same case and identically serialized items.
                if (existing.StaffName != request.StaffName.Trim() || JsonSerializer.Serialize(existing.Items, SerializerOptions) != JsonSerializer.Serialize(request.Items, SerializerOptions))
                    throw new InvalidOperationException("기존 결제 결과 확인이 필요한 신청입니다. 처음 신청한 상품으로 다시 확인해 주세요.");
                return existing;
            }
            mealScope.shifts = store.LoadCashVaultShiftSnapshots();
            mealScope.name = request.StaffName.Trim();
            // Only a staff member with an open shift under this trimmed name may register.
            if (!mealScope.shifts.Any(mealScope.IsOpenShift))
                throw new InvalidOperationException("출근 중인 근무자만 직원식사를 등록할 수 있습니다.");
            // The staff row must exist, but its daily allowance may be absent and stays null.
            int? allowance = (((JsonArray)StaffSettingsProtocol.Parse(store.LoadStaffSettingsJson(), false)["staffMembers"]!).OfType<JsonObject>().FirstOrDefault(mealScope.IsStaffRow) ?? throw new InvalidOperationException("근무자 정보를 찾을 수 없습니다."))["dailyMealAllowance"]?.GetValue<int?>();
            // A null allowance does not compare as negative, so it passes this check and is handed
            // on as null.
            if (allowance < 0) throw new InvalidOperationException("식대 한도를 확인해 주세요.");
            DateTime now = DateTime.UtcNow;
            mealScope.day = StaffMealPolicy.WorkDate(now, mealScope.shifts, mealScope.name);
            mealScope.knownIds = plans.Select(p => p.OrderId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Counts meal orders from history on the same work day that are not already tracked by
            // a plan, flooring negative totals at zero.
            long used = store.QueryProductOrderHistory(null, null, null, null, null, null, 0, false, null, false).Orders.Where(mealScope.IsUncountedMealOrder).Where(mealScope.IsOnWorkDay).Sum(o => Math.Max(0L, o.TotalAmount));
            // Allowance already granted by plans on that work day is added, so a plan's share is
            // not counted twice.
            used += plans.Where(mealScope.IsPlanOnWorkDay).Sum(p => (long)p.AllowanceAmount);
            // Checked conversion throws on an order total that does not fit in an int.
            int amount = checked((int)request.Items.Sum(i => (long)i.Quantity * i.UnitPrice));
            int discount = StaffMealPolicy.Allowance(amount, allowance, used);
            // The payable amount is the total minus the discount, and the plan starts neither
            // completed nor settled.
            StaffMealPlan plan = new(request.OrderId, mealScope.name, mealScope.day, now.ToString("O"), amount, discount, amount - discount, request.Items, false, false, "");
            plans.Add(plan);
            return plan;
        }
    }

    private sealed partial class StaffMealScope
    {
        public string name = null!;
        public HashSet<string> knownIds = null!;
        public IReadOnlyList<CashVaultShiftSnapshot> shifts = null!;
        public string day = null!;

        internal bool IsOpenShift(CashVaultShiftSnapshot s)
        {
            // The shift must be open and carry this staff name, ignoring case.
            return CashVaultDefaults.IsStaffShiftOpen(s) && string.Equals(s.StaffName, name, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsStaffRow(JsonObject s)
        {
            // Matches the settings row whose staffName equals the trimmed request name, ignoring
            // case.
            return string.Equals(s["staffName"]!.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Turns the JSON reward state and member snapshots into the customer reward records. The state
 * holds campaigns, logs, observations, mileage exchanges, trusted links, policy, safety limits and
 * retired-member cutoffs, and RewardMarketingRules helpers read each part. Claim keys, referral
 * references, history row ids and cursor scopes are HMAC-SHA256 tokens keyed by the caller's
 * secret. The same secret must therefore be passed on every call, or tokens change and cursors are
 * rejected. Summary counts claimable and pending rewards from the output of Missions. History and
 * Coupons share keyset paging through Page, and month windows use Korean local time from
 * MonthStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public static class CustomerRewardProjection
{
    /// <summary>
    /// The id is trimmed and upper-cased, so ids that differ only in case or surrounding spaces
    /// give the same token. The referral prefix keeps these tokens distinct from claim and history
    /// tokens made with the same secret.
    /// </summary>
    public static string MemberReference(string secret, string memberId) => Token(secret, "referral|" + memberId.Trim().ToUpperInvariant());

    public static string ClaimKey(string secret, string memberId, JsonNode campaign, JsonObject state, DateTime nowUtc)
        => ClaimKeyFromLogs(secret, memberId, campaign, RewardMarketingRules.Array(state, "logs"), nowUtc);

    internal static string ClaimKeyFromLogs(string secret, string memberId, JsonNode campaign, IEnumerable<JsonNode> logs, DateTime nowUtc)
    {
        var cid = RewardMarketingRules.Text(campaign, "id");
        // Attendance campaigns take their bucket from AttendanceBucket. Other campaigns take it
        // from their limit period, which defaults to once when the field is missing.
        var bucket = RewardMarketingRules.Text(campaign["trigger"], "type") == "attendance" ? RewardMarketingRules.AttendanceBucket(campaign, nowUtc) : RewardMarketingRules.LimitBucket(RewardMarketingRules.Text(campaign, "limit", "once"), nowUtc);
        // Unlimited campaigns append the member's count of done, waiting and revoked logs for the
        // campaign. Each recorded claim therefore yields a new key: after two claims the bucket
        // ends in |2.
        if (RewardMarketingRules.Text(campaign, "limit") == "none") bucket += "|" + logs.Count(l => Own(l, memberId) && RewardMarketingRules.Text(l, "cid") == cid && RewardMarketingRules.Text(l, "status") is "done" or "wait" or "back");
        // The activation timestamp is part of the key, so reactivating a campaign changes the key
        // even in the same bucket.
        return Token(secret, $"claim|{memberId.ToUpperInvariant()}|{cid}|{RewardMarketingRules.Text(campaign, "activatedAtUtc")}|{bucket}");
    }
    /// <summary>
    /// Yields 64 lowercase hex characters. The UTF-8 secret is the HMAC key and the text is the
    /// message.
    /// </summary>
    private static string Token(string secret, string text) => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    private static bool Own(JsonNode node, string memberId) => string.Equals(RewardMarketingRules.Text(node, "memberId"), memberId, StringComparison.OrdinalIgnoreCase);
    private static string Stamp(DateTime now) => now.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A cursor is this record serialized to JSON. Scope ties it to one query context, and At and
    /// Id are the sort keys of the last row returned.
    /// </summary>
    private sealed record PagePosition(string Scope, string At, string Id);
    /// <summary>
    /// Returns the first day of the month as an unspecified-kind DateTime that callers treat as
    /// Korean local time. A null month means the current Korean month. The value must be exactly
    /// seven characters, so a single-digit month fails, and the year must fall within 2000 to 2100.
    /// </summary>
    public static DateTime MonthStart(string? month, DateTime nowUtc)
    {
        var value = month ?? RewardMarketingRules.Korean(nowUtc).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        if (value.Length != 7 || !DateTime.TryParseExact(value, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result) || result.Year is < 2000 or > 2100) throw new ArgumentException("조회할 월을 확인해 주세요.");
        return result;
    }

    public static CustomerRewardMissions Missions(JsonObject state, MemberProfileSnapshot member, DateTime nowUtc, string secret, string? month = null, DateTime? gameConsentAtUtc = null)
    {
        // Campaigns are keyed case-insensitively by id. ToDictionary throws if two campaigns share
        // an id.
        var campaigns = RewardMarketingRules.Array(state, "campaigns").OfType<JsonObject>().ToDictionary(c => RewardMarketingRules.Text(c, "id"), StringComparer.OrdinalIgnoreCase);
        var board = RewardMarketingPublication.Project(state, member, nowUtc, "app", gameConsentAtUtc).Select(row =>
        {
            var c = campaigns[row.CampaignId];
            // A waiting log takes precedence over every other state. After it, the order is
            // claimed, claimable, complete and then progress.
            var rowState = RewardMarketingRules.Array(state, "logs").Any(l => Own(l, member.MemberId) && RewardMarketingRules.Text(l, "cid") == row.CampaignId && RewardMarketingRules.Text(l, "status") == "wait") ? "pendingApproval" : row.IsRewardClaimed ? "claimed" : row.CanClaimReward ? "claimable" : row.IsCompleted ? "complete" : "progress";
            return new CustomerRewardMission(row.CampaignId, row.Title, row.TriggerType, row.CurrentCount, row.TargetCount, row.UnitText, row.RewardText, row.PeriodText, RewardMarketingRules.Text(c, "delivery", "auto"), rowState, ClaimKey(secret, member.MemberId, c, state, nowUtc));
        }).Take(200).ToArray();
        var start = MonthStart(month, nowUtc);
        // The member's cutoff is looked up under the upper-cased id and limits which observations
        // count toward daily minutes.
        var retired = RewardMarketingRules.Utc(state["retiredMemberCutoffs"]?[member.MemberId.ToUpperInvariant()]?.ToString());
        var observations = RewardMarketingRules.Array(state, "observations").Where(o => Own(o, member.MemberId));
        var attendanceCampaigns = board.Where(m => m.TriggerType == "attendance").Select(m => campaigns[m.CampaignId]).ToArray();
        // The lowest threshold among the listed attendance campaigns decides whether a day counts
        // as a visit. With no attendance campaigns it is 0, and every day present in the daily
        // totals counts.
        var minimumMinutes = attendanceCampaigns.Select(RewardMarketingAttendance.MinimumMinutes).DefaultIfEmpty(0).Min();
        var daily = RewardMarketingAttendance.DailyMinutes(observations, nowUtc, retiredAtUtc: retired);
        var visitDates = daily.Where(d => d.Value >= minimumMinutes).Select(d => d.Key).ToHashSet();
        var days = daily.Where(d => visitDates.Contains(d.Key) && d.Key >= start && d.Key < start.AddMonths(1)).Select(d => new CustomerRewardAttendanceDay(d.Key.Day, d.Value)).OrderBy(d => d.Day).ToArray();
        var streakDate = RewardMarketingRules.Korean(nowUtc).Date;
        // If today has no visit yet, counting starts from yesterday so an unfinished day does not
        // break the streak. Visits yesterday and the day before, but none today, give a streak of
        // 2.
        if (!visitDates.Contains(streakDate)) streakDate = streakDate.AddDays(-1);
        var streak = 0;
        // The iteration cap bounds the loop at roughly a century of consecutive days.
        while (visitDates.Contains(streakDate) && streak < 100 * 366) { streak++; streakDate = streakDate.AddDays(-1); }
        return new CustomerRewardMissions(Stamp(nowUtc), board, new CustomerRewardAttendance(start.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture), days, streak));
    }

    public static CustomerRewardExpiring Expiring(IEnumerable<MemberMileageGrantSnapshot> grants, string memberId, int balance, DateTime nowUtc, DateTime? untilUtc = null)
    {
        // Only the member's grants with a remaining amount that expire after now and no later than
        // the window end count. The window defaults to 30 days from now.
        var source = grants.Where(g => string.Equals(g.MemberId, memberId, StringComparison.OrdinalIgnoreCase) && g.RemainingAmount > 0 && RewardMarketingRules.Utc(g.ExpiresAtUtc) > nowUtc && RewardMarketingRules.Utc(g.ExpiresAtUtc) <= (untilUtc ?? nowUtc.AddDays(30))).ToArray();
        // The total is capped by the balance, floored at zero. Grants of 500 and 300 with a
        // balance of 600 give 600.
        var amount = Math.Min(Math.Max(0, balance), source.Sum(g => g.RemainingAmount));
        return new CustomerRewardExpiring(amount, amount == 0 ? null : source.MinBy(g => RewardMarketingRules.Utc(g.ExpiresAtUtc))!.ExpiresAtUtc);
    }

    public static int DailyRemaining(JsonObject state, string memberId, DateTime nowUtc)
    {
        // A limit of zero or less means there is no daily cap.
        var limit = RewardMarketingRules.Number(state["safety"], "dailyTime");

        if (limit <= 0)
            return int.MaxValue;

        // Earned minutes are time rewards from done or waiting logs whose effective time falls on
        // today's Korean date.
        var earned = RewardMarketingRules.Array(state, "logs")
            .Where(l => Own(l, memberId) && RewardMarketingRules.Text(l, "status") is "done" or "wait")
            .Where(l => RewardMarketingRules.Korean(RewardMarketingRules.EffectiveLogAt(l)).Date == RewardMarketingRules.Korean(nowUtc).Date)
            .Sum(l => RewardMarketingRules.Array(l, "rw").Where(r => RewardMarketingRules.Text(r, "type") == "time").Sum(r => (long)RewardMarketingRules.Number(r, "amount")));

        var exchanged = RewardMarketingRules.Array(state, "mileageExchanges")
            .Where(l => Own(l, memberId) && !RewardMarketingRules.Flag(l, "memberDeleted"))
            .Where(l => RewardMarketingRules.Korean(RewardMarketingRules.Utc(RewardMarketingRules.Text(l, "at"))).Date == RewardMarketingRules.Korean(nowUtc).Date)
            .Sum(l => (long)RewardMarketingRules.Number(l, "minutes"));

        // Earned and exchanged minutes are both subtracted, and the result is floored at zero. A
        // limit of 180 with 60 earned and 150 exchanged gives 0.
        return (int)Math.Max(0L, limit - earned - exchanged);
    }

    /// <summary>
    /// Negative balances are shown as zero, and a null member gives zero balances.
    /// </summary>
    public static ClientMarketingWalletSummarySnapshot Wallet(MemberProfileSnapshot? member, int activeCoupons, int claimable) => new(Math.Max(0, member?.MileageBalance ?? 0), Math.Max(0, member?.ProductMileageBalance ?? 0), activeCoupons, claimable);

    public static CustomerRewardSummary Summary(MemberProfileSnapshot member, JsonObject state, CustomerRewardMissions missions, int activeCoupons, IEnumerable<MemberMileageGrantSnapshot> grants, CustomerRewardGradeIdentity? grade, DateTime nowUtc)
    {
        var wallet = Wallet(member, activeCoupons, missions.Missions.Count(m => m.State == "claimable"));
        // Exchange is enabled only when both the app-exchange flag and the exchange flag are set.
        // The points and minutes per unit default to 1000 and 60.
        var policy = state["policy"]; return new(Stamp(nowUtc), wallet.MileageBalance, wallet.ProductMileageBalance, wallet.ActiveCouponCount, wallet.ClaimableRewardCount, missions.Missions.Count(m => m.State == "pendingApproval"), Expiring(grants, member.MemberId, member.MileageBalance, nowUtc), new(RewardMarketingRules.Flag(policy, "appExchange") && RewardMarketingRules.Flag(policy, "exchange"), RewardMarketingRules.Number(policy, "exPoint", 1000), RewardMarketingRules.Number(policy, "exMin", 60), RewardMarketingRules.Number(policy, "minUse"), DailyRemaining(state, member.MemberId, nowUtc)), grade);
    }

    public static CustomerRewardGrades Grades(MemberProfileSnapshot member, MemberGradeSettingsDocument? document, SeatSettlementMemberUsageSummarySnapshot progress, JsonObject state, DateTime nowUtc)
    {
        // At most 200 grades are taken in document order before sorting by rank. The PC discount
        // is capped at 100. Bonus mileage comes from the policy's grade map, keyed by grade name.
        var ranks = (document?.Grades ?? new List<MemberGradeSettingsSnapshot>()).Take(200).OrderBy(g => g.Rank).Select(g => new CustomerRewardGrade(g.Rank, g.GradeName, MemberGradeIconCatalog.NormalizeIconKey(g.IconKey), Math.Min(100, Whole(g.PcUsageDiscountRateInput)), MemberGradeSettingsDocument.ResolveProductPurchaseDiscountPercent(document, g.GradeName), MemberGradeSettingsDocument.ResolveRatePlanPurchaseDiscountPercent(document, g.GradeName), Whole(g.BonusMinutesInput), RewardMarketingRules.Number(state["policy"]?["grade"], g.GradeName), g.IsPrioritySeatEnabled, g.IsEventBenefitEnabled, g.IsUsageTimeAutoUpgradeEnabled ? Whole(g.UsageTimeThresholdHoursInput) : 0, g.IsProductPurchaseAutoUpgradeEnabled ? WholeMoney(g.ProductPurchaseThresholdAmountInput) : 0)).ToArray();
        // The current grade is matched by name, ignoring case. If no grade matches, CurrentRank is
        // null.
        var current = ranks.FirstOrDefault(g => string.Equals(g.Name, member.MembershipGrade, StringComparison.OrdinalIgnoreCase));
        return new(Stamp(nowUtc), current is null ? null : new CustomerRewardGradeIdentity(current.Rank, current.Name, current.IconKey), ranks, new(Math.Max(0, progress.TotalUsageMinutes) / 60d, Math.Max(0, progress.TotalSpentAmount)));
    }

    /// <summary>
    /// Keyset pagination sorts rows newest first by ordinal timestamp string, then by id ascending.
    /// Time order is kept only when all timestamps share one format.
    /// </summary>
    private static IEnumerable<(string Id, T Row)> Page<T>(IEnumerable<(string Id, T Row)> rows, Func<T, string> timestamp, string scope, string? cursor, out string? next)
    {
        PagePosition? position = null;
        if (!string.IsNullOrEmpty(cursor))
        {
            // The cursor must be at most 1024 characters of URL-safe base64 without padding.
            // Malformed base64 or JSON throws from the decoder rather than this ArgumentException.
            if (cursor.Length > 1024 || cursor.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new ArgumentException("조회 위치를 확인해 주세요.");
            // Restores standard base64 and pads the length to a multiple of four: a 10-character
            // cursor becomes 12.
            var padded = cursor.Replace('-', '+').Replace('_', '/').PadRight((cursor.Length + 3) / 4 * 4, '=');
            position = JsonSerializer.Deserialize<PagePosition>(Convert.FromBase64String(padded));
            // A cursor made for another member, month, kind or coupon filter fails the scope
            // check.
            if (position is null || position.Scope != scope || position.At?.Length > 50 || position.Id is null || position.Id.Length > 220) throw new ArgumentException("조회 위치를 확인해 주세요.");
        }
        // Rows strictly older than the cursor are kept, or rows with the same timestamp and a
        // larger id. One extra row is fetched to show whether another page follows.
        var afterCursor = rows.OrderByDescending(r => timestamp(r.Row), StringComparer.Ordinal).ThenBy(r => r.Id, StringComparer.Ordinal).Where(r => position is null || string.CompareOrdinal(timestamp(r.Row), position.At) < 0 || (timestamp(r.Row) == position.At && string.CompareOrdinal(r.Id, position.Id) > 0)).Take(101).ToArray();
        var page = afterCursor.Take(100).ToArray();
        // The next cursor encodes the last returned row and is issued only when a 101st row
        // exists.
        next = afterCursor.Length > 100 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new PagePosition(scope, timestamp(page[^1].Row), page[^1].Id)))).TrimEnd('=').Replace('+', '-').Replace('/', '_') : null;
        return page;
    }

    public static CustomerRewardHistory History(JsonObject state, MemberProfileSnapshot member, IEnumerable<MemberMileageGrantSnapshot> grants, ProductMileageLedgerSnapshot productLedger, DateTime nowUtc, string secret, string? month, string? kind, string? cursor, IReadOnlyList<ProductOrderRecordSnapshot>? orders = null, IReadOnlyList<OperationLogSnapshot>? mileageLogs = null)
    {
        var start = MonthStart(month, nowUtc);
        // Null or empty means every kind; any value outside the listed kinds is rejected.
        if (kind is not (null or "" or "earn" or "use" or "reward" or "expire" or "pending" or "exchange")) throw new ArgumentException("내역 종류를 확인해 주세요.");
        var rows = new List<(string Id, CustomerRewardHistoryItem Row)>();
        var rewardResources = new HashSet<string>(StringComparer.Ordinal);
        // Sums one reward type from a log's rw entries, capped at int.MaxValue.
        static int Amount(string type, JsonNode log) => (int)Math.Min(int.MaxValue, RewardMarketingRules.Array(log, "rw").Where(r => RewardMarketingRules.Text(r, "type") == type).Sum(r => (long)RewardMarketingRules.Number(r, "amount")));
        foreach (var log in RewardMarketingRules.Array(state, "logs").Where(l => Own(l, member.MemberId) && RewardMarketingRules.Text(l, "status") is "done" or "wait" or "back"))
        {
            // Each reward entry gets a derived resource id. Mileage and product-mileage grants
            // whose id equals one of these are skipped below, so rewards are not also listed as
            // plain earnings.
            for (var index = 0; index < RewardMarketingRules.Array(log, "rw").Count; index++)
                rewardResources.Add("rwr" + RewardMarketingRules.Id(RewardMarketingRules.Text(log, "id") + "|" + index));
            var pending = RewardMarketingRules.Text(log, "status") == "wait";
            // Waiting logs show zero deltas until approved.
            rows.Add((RewardMarketingRules.Text(log, "id"), new CustomerRewardHistoryItem(RewardMarketingRules.Text(log, "at"), pending ? "pending" : "reward", RewardMarketingRules.Text(log, "camp", "매장 리워드"), pending ? "승인 대기" : "보상 지급", pending ? 0 : Amount("mileage", log), pending ? 0 : Amount("product-mileage", log), pending ? 0 : Amount("time", log), pending ? 0 : Amount("product", log) + RewardMarketingRules.Array(log, "rw").Count(r => RewardMarketingRules.Text(r, "type") == "coupon"))));
            // A revoked log keeps its original reward row and adds a negated use row, dated when
            // the status changed.
            if (RewardMarketingRules.Text(log, "status") == "back")
                rows.Add((RewardMarketingRules.Text(log, "id") + "-back", new CustomerRewardHistoryItem(RewardMarketingRules.Text(log, "changedAtUtc"), "use", RewardMarketingRules.Text(log, "camp", "매장 리워드"), "보상 회수", -Amount("mileage", log), -Amount("product-mileage", log), -Amount("time", log), -Amount("product", log) - RewardMarketingRules.Array(log, "rw").Count(r => RewardMarketingRules.Text(r, "type") == "coupon"))));
        }
        foreach (var g in grants.Where(g => string.Equals(g.MemberId, member.MemberId, StringComparison.OrdinalIgnoreCase) && !rewardResources.Contains(g.GrantId))) rows.Add(("grant-" + g.GrantId, new(g.CreatedAtUtc, "earn", "마일리지 적립", "일반 마일리지", g.OriginalAmount, 0, 0, 0)));
        foreach (var g in productLedger.Grants.Where(g => string.Equals(g.MemberId, member.MemberId, StringComparison.OrdinalIgnoreCase) && !g.IsMemberDeleted && !rewardResources.Contains(g.GrantId))) rows.Add(("product-" + g.GrantId, new(g.CreatedAtUtc, "earn", "상품마일리지 적립", "상품 전용 마일리지", 0, g.OriginalAmount, 0, 0)));
        // Only the unrefunded part of a product-mileage payment is shown, and never below zero.
        foreach (var p in productLedger.Payments.Where(p => string.Equals(p.MemberId, member.MemberId, StringComparison.OrdinalIgnoreCase) && !p.IsMemberDeleted)) rows.Add(("payment-" + p.OrderId, new(p.CreatedAtUtc, "use", "상품마일리지 사용", "상품 주문에 사용", 0, -Math.Max(0, p.Amount - p.RefundedAmount), 0, 0)));
        foreach (var o in (orders ?? Array.Empty<ProductOrderRecordSnapshot>()).Where(o => string.Equals(o.MileagePaymentMemberId, member.MemberId, StringComparison.OrdinalIgnoreCase) && o.MileageUsedAmount > 0))
        {
            rows.Add(("use-" + o.OrderId, new(o.OrderedAtUtc, "use", "마일리지 사용", "상품 주문에 사용", -o.MileageUsedAmount, 0, 0, 0)));
            // A refunded order adds an earn row for the same amount, dated at the refund.
            if (o.MileagePaymentRefunded) rows.Add(("refund-" + o.OrderId, new(o.MileagePaymentRefundedAtUtc, "earn", "마일리지 반환", "주문 취소로 반환", o.MileageUsedAmount, 0, 0, 0)));
        }
        // An exchange spends points as a negative mileage delta and adds the minutes as time.
        foreach (var l in RewardMarketingRules.Array(state, "mileageExchanges").Where(l => Own(l, member.MemberId) && !RewardMarketingRules.Flag(l, "memberDeleted"))) rows.Add(("exchange-" + RewardMarketingRules.Text(l, "id"), new(RewardMarketingRules.Text(l, "at"), "exchange", "마일리지 시간 교환", "일반 마일리지로 이용시간 교환", -RewardMarketingRules.Number(l, "points"), 0, RewardMarketingRules.Number(l, "minutes"), 0)));
        foreach (var log in (mileageLogs ?? Array.Empty<OperationLogSnapshot>()).Where(l => string.Equals(l.MemberId, member.MemberId, StringComparison.OrdinalIgnoreCase) && l.Title == "마일리지 만료")) rows.Add(("expire-" + log.LogId, new(log.CreatedAtUtc, "expire", "마일리지 소멸", "유효기간 경과", -Math.Max(0, log.Amount), 0, 0, 0)));
        var retired = RewardMarketingRules.Utc(state["retiredMemberCutoffs"]?[member.MemberId.ToUpperInvariant()]?.ToString());
        // Rows must fall after the retirement cutoff, not in the future, and inside the requested
        // Korean month.
        rows = rows.Where(r => RewardMarketingRules.Utc(r.Row.OccurredAtUtc) > retired && RewardMarketingRules.Utc(r.Row.OccurredAtUtc) <= nowUtc && RewardMarketingRules.Korean(RewardMarketingRules.Utc(r.Row.OccurredAtUtc)) >= start && RewardMarketingRules.Korean(RewardMarketingRules.Utc(r.Row.OccurredAtUtc)) < start.AddMonths(1)).ToList();
        // Rows sharing an id are reduced to the first one.
        var monthRows = rows.GroupBy(r => r.Id, StringComparer.Ordinal).Select(g => g.First()).ToArray();
        // Summary totals cover all kinds before the kind filter. Used mileage includes expiry and
        // revocation rows. The month end in Korean time minus nine hours gives the UTC bound for
        // expiring mileage.
        var summary = new CustomerRewardMonthSummary(monthRows.Sum(r => Math.Max(0, r.Row.MileageDelta)), monthRows.Sum(r => -Math.Min(0, r.Row.MileageDelta)), Expiring(grants, member.MemberId, member.MileageBalance, nowUtc, DateTime.SpecifyKind(start.AddMonths(1).AddHours(-9), DateTimeKind.Utc)).Amount);
        // The context token binds cursors to member, month and kind.
        var context = Token(secret, "history|" + member.MemberId.ToUpperInvariant() + "|" + start.ToString("yyyy-MM") + "|" + kind);
        // Internal row ids are replaced by HMAC tokens before paging, so tokens also act as the
        // tie-breaker.
        var page = Page(monthRows.Where(r => string.IsNullOrEmpty(kind) || r.Row.Kind == kind).Select(r => (Token(secret, r.Id), r.Row)), i => i.OccurredAtUtc, context, cursor, out var next);
        // Titles and details are cut to 300 and 1000 characters after paging.
        return new(Stamp(nowUtc), page.Select(r => r.Row with { Title = Clip(r.Row.Title, 300), Detail = Clip(r.Row.Detail, 1000) }).ToArray(), summary, next);
    }
    private static string Clip(string value, int maximum) => value.Length <= maximum ? value : value[..maximum];
    public static CustomerRewardCoupons Coupons(string memberId, MarketingRewardPayoutHistorySnapshot payouts, IReadOnlyList<ProductOrderRecordSnapshot> orders, IReadOnlyList<RewardDiscountCouponSnapshot> discounts, DateTime nowUtc, string secret, string? state, string? cursor)
    {
        // A missing filter means active coupons.
        var filter = state ?? "active"; if (filter is not ("active" or "history")) throw new ArgumentException("쿠폰 종류를 확인해 주세요.");
        // The member's payouts are grouped case-insensitively by key, keeping the first payout for
        // each key.
        var payoutRows = (payouts.Payouts ?? Array.Empty<MarketingRewardPayoutSnapshot>()).Where(p => string.Equals(p.MemberId, memberId, StringComparison.OrdinalIgnoreCase)).GroupBy(p => p.PayoutKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Product coupons appear only when their payout exists. A payout that is not granted makes
        // the coupon revoked, and an order or use makes it used. The finalized time is the first
        // uncancelled order whose item carries the coupon marker, otherwise the grant time.
        var product = ClientMarketingEventEvaluator.BuildProductCouponsFromPayoutHistory(memberId, payouts, orders, int.MaxValue).Where(c => payoutRows.ContainsKey(c.CouponKey)).Select(c => { var payout = payoutRows[c.CouponKey]; var status = !string.Equals(payout.Status, "granted", StringComparison.OrdinalIgnoreCase) ? "revoked" : c.HasOrder || c.IsUsed ? "used" : "active"; var order = orders.FirstOrDefault(o => o.Status is not ("canceled" or "cancelled") && (o.Items ?? Array.Empty<ProductOrderLineSnapshot>()).Any(i => ProductCouponOrderMarker.Matches(i.OptionSummary, c.CouponKey))); return new CustomerRewardCoupon(c.CouponKey, "product", c.ProductId, c.ProductName, status == "active" ? c.Quantity : 0, 0, false, payout.GrantedAtUtc, "", payout.EventTitle, status, status == "active" ? null : order?.OrderedAtUtc ?? payout.GrantedAtUtc); }).ToList();
        // Revocation wins over use. Use is shown by an order id, then expiry at or before now,
        // then active.
        var issued = discounts.Where(d => string.Equals(d.MemberId, memberId, StringComparison.OrdinalIgnoreCase)).Select(d => { var status = d.Revoked ? "revoked" : !string.IsNullOrEmpty(d.OrderId) ? "used" : RewardMarketingRules.Utc(d.ExpiresAtUtc) <= nowUtc ? "expired" : "active"; return new CustomerRewardCoupon(d.CouponId, "discount", "", "", 0, d.Amount, d.Percent, d.GrantedAtUtc, d.ExpiresAtUtc, d.CampaignName, status, status == "active" ? null : status == "expired" ? d.ExpiresAtUtc : orders.FirstOrDefault(o => o.OrderId == d.OrderId)?.OrderedAtUtc ?? d.GrantedAtUtc); }).ToList();
        // Cancelled or revoked product payouts are listed as revoked coupons.
        var legacy = payoutRows.Values.Where(p => p.RewardType == "product" && p.Status is "revoked" or "canceled" or "cancelled" or "void" or "취소").Select(p => new CustomerRewardCoupon(p.PayoutKey, "product", p.ProductId, p.ProductName, 0, 0, false, p.GrantedAtUtc, "", p.EventTitle, "revoked", p.GrantedAtUtc));
        // Coupons are filtered before duplicates are merged. Product coupons come first, so one of
        // them wins over a revoked payout row with the same id.
        var page = Page(product.Concat(legacy).Concat(issued).Where(c => filter == "active" ? c.Status == "active" : c.Status != "active").GroupBy(c => c.CouponId, StringComparer.Ordinal).Select(g => (g.Key, g.First())), c => c.GrantedAtUtc, Token(secret, "coupons|" + memberId.ToUpperInvariant() + "|" + filter), cursor, out var next);
        return new(Stamp(nowUtc), page.Select(r => r.Row).ToArray(), next);
    }
    public static CustomerRewardReferralProgress Referrals(JsonObject state, string memberId, DateTime nowUtc, string secret)
    {
        // The first open referral campaign published to the app channel is chosen.
        var campaign = RewardMarketingRules.Array(state, "campaigns").FirstOrDefault(c => RewardMarketingRules.Text(c?["trigger"], "type") == "referral" && RewardMarketingRules.Flag(c?["channels"], "app") && c is not null && RewardMarketingRules.IsCampaignOpen(c, nowUtc));
        // The newest 100 links are listed. Any exclusion flag gives excluded, an empty identity
        // gives checking, and everything else counts.
        var referrals = RewardMarketingRules.Array(state, "trustedLinks").Where(l => string.Equals(RewardMarketingRules.Text(l, "referrerMemberId"), memberId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(l => RewardMarketingRules.Text(l, "at"), StringComparer.Ordinal).Take(100).Select(l => new CustomerRewardReferral(MemberReference(secret, RewardMarketingRules.Text(l, "memberId")), RewardMarketingRules.Text(l, "at"), RewardMarketingRules.Flag(l, "identityDuplicate") || RewardMarketingRules.Flag(l, "legacyBaseline") || RewardMarketingRules.Flag(l, "memberDeleted") || RewardMarketingRules.Flag(l, "referrerDeleted") ? "excluded" : RewardMarketingRules.Text(l, "identity").Length == 0 ? "checking" : "counted")).ToArray();
        // Reward descriptions are joined with plus signs. The target count defaults to 1.
        return new(Stamp(nowUtc), campaign is null ? null : new(string.Join(" + ", RewardMarketingRules.Array(campaign, "rewards").Select(RewardMarketingPublication.DescribeReward)), "매장 캠페인 조건에 따라 확인", RewardMarketingRules.Number(campaign["trigger"], "count", 1)), referrals);
    }

    /// <summary>
    /// Parses invariant integers, clamping negatives to zero. Null or unparseable input gives 0,
    /// and so does a decimal such as 1.5.
    /// </summary>
    internal static int Whole(string? value) => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? Math.Max(0, parsed) : 0;
    internal static long WholeMoney(string? value) => long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? Math.Max(0, parsed) : 0L;
}

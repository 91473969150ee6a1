/*
 * Turns the JSON marketing state into records for display: login banners that need no member,
 * per-member campaign cards with progress, and a member's recent reward history. Project narrows
 * the observation and log histories to one member and to events after that member's retired
 * cutoff. It then keeps each open campaign on the requested channel that targets the member, and
 * BuildPublicationItem derives its claim state. BuildPublicationItem first finds the latest
 * counted log to set pending and granted, then asks EvaluateProgress for the per-trigger value and
 * goal. Timestamps are compared in UTC, while day, week and month boundaries are taken from
 * RewardMarketingRules.Korean.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace ElbeDex;

public static class RewardMarketingPublication
{
    /// <summary>
    /// Builds banners without any member context, so only campaigns whose target is "all" or "new"
    /// qualify; every other target needs member data that Target checks. The "banner" channel flag
    /// defaults to false when missing, and the progress, status and claim fields are filled with
    /// zero, empty or false values.
    /// </summary>
    public static IReadOnlyList<RewardMarketingCampaignPublication> ProjectLoginBanners(
        JsonObject state,
        DateTime nowUtc)
    {
        return RewardMarketingRules.Array(state, "campaigns").OfType<JsonObject>()
            .Where(campaign => RewardMarketingRules.Flag(campaign["channels"], "banner", false)
                && RewardMarketingRules.IsCampaignOpen(campaign, nowUtc)
                && RewardMarketingRules.Text(campaign, "target", "all") is "all" or "new")
            .Select(campaign => new RewardMarketingCampaignPublication(
                RewardMarketingRules.Text(campaign, "id"),
                RewardMarketingRules.Text(campaign, "name"),
                (RewardMarketingRules.Text(campaign, "target", "all") == "new" ? "신규 회원 대상 · " : "")
                    + Describe(campaign),
                string.Join(" + ", RewardMarketingRules.Array(campaign, "rewards").Select(DescribeReward)),
                RewardMarketingRules.Flag(campaign["period"], "always", true)
                    ? "상시 진행"
                    : RewardMarketingRules.Text(campaign["period"], "start")
                        + " ~ " + RewardMarketingRules.Text(campaign["period"], "end"),
                true,
                "banner",
                RewardMarketingRules.Text(campaign["trigger"], "type"),
                0,
                0,
                "",
                0d,
                "",
                "",
                false,
                false,
                false,
                RewardMarketingRules.Text(campaign["trigger"], "game")))
            .ToArray();
    }

    /// <summary>
    /// Reads both histories from the same state object and delegates, so the public and internal
    /// entry points share one filtering path.
    /// </summary>
    public static IReadOnlyList<RewardMarketingCampaignPublication> Project(
        JsonObject state,
        MemberProfileSnapshot member,
        DateTime nowUtc,
        string channel,
        DateTime? gameConsentAtUtc = null)
    {
        return ProjectFromHistories(
            state,
            member,
            nowUtc,
            channel,
            gameConsentAtUtc,
            RewardMarketingRules.Array(state, "observations"),
            RewardMarketingRules.Array(state, "logs"));
    }

    /// <summary>
    /// Takes the histories as separate sequences, so a caller can supply observation and log rows
    /// that are not stored in the state object itself.
    /// </summary>
    internal static IReadOnlyList<RewardMarketingCampaignPublication> ProjectFromHistories(
        JsonObject state,
        MemberProfileSnapshot member,
        DateTime nowUtc,
        string channel,
        DateTime? gameConsentAtUtc,
        IEnumerable<JsonNode?> observationRows,
        IEnumerable<JsonNode?> logRows)
    {
        // Returns an empty list for an unsupported channel, a null member, or a member who fails
        // either eligibility check.
        if (channel is not ("app" or "list" or "banner")
            || member is null
            || !MarketingParticipationPolicy.IsEligibleMemberId(member.MemberId)
            || !RewardMarketingRules.IsGrantEligible(member))
        {
            return [];
        }

        // The cutoff is looked up by the upper-cased member ID; every filter below keeps only rows
        // strictly later than it.
        var retired = RewardMarketingRules.Utc(state["retiredMemberCutoffs"]?[member.MemberId.ToUpperInvariant()]?.ToString());
        // A row counts when its memberId matches case-insensitively, its "at" is not in the future
        // and it falls after the cutoff. Game wins must also have started after the cutoff. Usage
        // rows use sessionStartedAtUtc, falling back to startedAtUtc, so a session that began
        // before the cutoff is dropped even if it was recorded later.
        var observations = observationRows
            .Where(row => string.Equals(RewardMarketingRules.Text(row, "memberId"), member.MemberId, StringComparison.OrdinalIgnoreCase)
                && RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "at")) <= nowUtc
                && RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "at")) > retired
                && (RewardMarketingRules.Text(row, "type") != "game_win"
                    || RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "startedAtUtc")) > retired)
                && (RewardMarketingRules.Text(row, "type") != "usage"
                    || RewardMarketingRules.Utc(RewardMarketingRules.Text(
                        row,
                        "sessionStartedAtUtc",
                        RewardMarketingRules.Text(row, "startedAtUtc"))) > retired))
            .ToArray();
        // Unlike observations, logs get no upper time bound; only the member match and the retired
        // cutoff apply.
        var memberLogs = logRows
            .Where(row => string.Equals(
                    RewardMarketingRules.Text(row, "memberId"),
                    member.MemberId,
                    StringComparison.OrdinalIgnoreCase)
                && RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "at")) > retired)
            .ToArray();
        // The channel flag defaults to false, so a campaign with no channels entry is never
        // published on any channel.
        return RewardMarketingRules.Array(state, "campaigns").OfType<JsonObject>()
            .Where(campaign => RewardMarketingRules.Flag(campaign["channels"], channel, false)
                && RewardMarketingRules.IsCampaignOpen(campaign, nowUtc)
                && Target(campaign, member, observations, nowUtc, gameConsentAtUtc))
            .Select(campaign => BuildPublicationItem(campaign, observations, memberLogs, nowUtc, channel))
            .ToArray();
    }

    /// <summary>
    /// Returns the member's done or wait logs, newest first by "at". The count is clamped to
    /// 1..100, so a maxCount of 0 yields one row and 500 yields 100.
    /// </summary>
    public static IReadOnlyList<ClientMarketingRewardLogSnapshot> ProjectMemberLogs(
        JsonObject state,
        string memberId,
        int maxCount = 30)
    {
        if (string.IsNullOrWhiteSpace(memberId)) return [];
        // The cutoff key uses the trimmed, upper-cased ID, while the memberId match below compares
        // case-insensitively.
        var retired = RewardMarketingRules.Utc(
            state["retiredMemberCutoffs"]?[memberId.Trim().ToUpperInvariant()]?.ToString());
        return RewardMarketingRules.Array(state, "logs").OfType<JsonObject>()
            .Where(log => string.Equals(RewardMarketingRules.Text(log, "memberId"), memberId, StringComparison.OrdinalIgnoreCase)
                && RewardMarketingRules.Utc(RewardMarketingRules.Text(log, "at")) > retired
                && RewardMarketingRules.Text(log, "status") is "done" or "wait")
            .OrderByDescending(log => RewardMarketingRules.Utc(RewardMarketingRules.Text(log, "at")))
            .Take(Math.Clamp(maxCount, 1, 100))
            .Select(log =>
            {
                // Only "done" and "wait" rows reach this point, so waiting is false exactly for
                // done rows.
                var waiting = string.Equals(RewardMarketingRules.Text(log, "status"), "wait", StringComparison.OrdinalIgnoreCase);
                // The label comes from sourceType, falling back to triggerType, and unknown values
                // map to the generic store label.
                var trigger = TriggerTypeLabel(RewardMarketingRules.Text(log, "sourceType", RewardMarketingRules.Text(log, "triggerType")));
                var at = RewardMarketingRules.Utc(RewardMarketingRules.Text(log, "at"));
                // When "at" did not parse to a real time, the stored "time" text is shown instead,
                // or a default if it is absent. Otherwise the time is shown as Korean local month,
                // day, hour and minute.
                var received = at == DateTime.MinValue
                    ? RewardMarketingRules.Text(log, "time", "최근")
                    : RewardMarketingRules.Korean(at).ToString("MM.dd HH:mm", CultureInfo.InvariantCulture);
                // The campaign title prefers "camp", then "campaign", then a fixed default.
                var campaign = RewardMarketingRules.Text(log, "camp", RewardMarketingRules.Text(log, "campaign", "매장 리워드 캠페인"));
                // Blank reward descriptions are dropped before joining; if nothing is left, the
                // flat "reward" text or a default is used.
                var reward = string.Join(" + ", RewardMarketingRules.Array(log, "rw").Select(DescribeReward).Where(s => !string.IsNullOrWhiteSpace(s)));
                if (string.IsNullOrWhiteSpace(reward)) reward = RewardMarketingRules.Text(log, "reward", "리워드 지급");
                return new ClientMarketingRewardLogSnapshot(
                    RewardMarketingRules.Text(log, "id"),
                    RewardMarketingRules.Text(log, "cid"),
                    trigger,
                    campaign,
                    reward,
                    waiting ? "승인 대기 · 카운터 확인" : "지급 완료 · 즉시 반영",
                    received,
                    waiting,
                    at == DateTime.MinValue ? "" : at.ToString("O", CultureInfo.InvariantCulture));
            })
            .ToArray();
    }

    /// <summary>
    /// Works out one card's state: which log is latest, whether it is pending or still granted, the
    /// measured progress, and from these the met, claim and claimed flags.
    /// </summary>
    private static RewardMarketingCampaignPublication BuildPublicationItem(
        JsonObject campaign,
        JsonNode?[] observations,
        JsonNode?[] memberLogs,
        DateTime nowUtc,
        string channel)
    {
        var id = RewardMarketingRules.Text(campaign, "id");
        var name = RewardMarketingRules.Text(campaign, "name");
        var desc = Describe(campaign);
        var reward = string.Join(" + ", RewardMarketingRules.Array(campaign, "rewards").Select(DescribeReward));
        var period = RewardMarketingRules.Flag(campaign["period"], "always", true)
            ? "상시 진행"
            : RewardMarketingRules.Text(campaign["period"], "start") + " ~ " + RewardMarketingRules.Text(campaign["period"], "end");
        var trigger = campaign["trigger"];
        var triggerType = RewardMarketingRules.Text(trigger, "type");
        var gameName = RewardMarketingRules.Text(trigger, "game");
        // Logs and observations dated before activatedAtUtc are ignored, so reactivating a
        // campaign restarts its counting.
        var activated = RewardMarketingRules.Utc(RewardMarketingRules.Text(campaign, "activatedAtUtc"));
        // The latest log is ranked by eligibleAtUtc when present, otherwise by "at"; only this
        // campaign's done or wait logs since activation are candidates.
        var latestLog = memberLogs
            .Where(l => string.Equals(RewardMarketingRules.Text(l, "cid"), id, StringComparison.OrdinalIgnoreCase)
                && RewardMarketingRules.Text(l, "status") is "done" or "wait"
                && RewardMarketingRules.Utc(RewardMarketingRules.Text(l, "at")) >= activated)
            .OrderByDescending(l => RewardMarketingRules.Utc(RewardMarketingRules.Text(l, "eligibleAtUtc", RewardMarketingRules.Text(l, "at"))))
            .FirstOrDefault();
        // The time checked against the limit window prefers attendanceAtUtc, then eligibleAtUtc,
        // then "at".
        var logAt = latestLog == null ? DateTime.MinValue : RewardMarketingRules.Utc(
            RewardMarketingRules.Text(
                latestLog,
                "attendanceAtUtc",
                RewardMarketingRules.Text(latestLog, "eligibleAtUtc", RewardMarketingRules.Text(latestLog, "at"))));
        // A wait log counts as pending regardless of age, while a done log counts as granted only
        // inside the current limit window. For example, a daily campaign granted yesterday is open
        // to progress again today.
        var pending = latestLog != null && RewardMarketingRules.Text(latestLog, "status") == "wait";
        var granted = latestLog != null
            && RewardMarketingRules.Text(latestLog, "status") == "done"
            && IsWithinCampaignLimitWindow(campaign, logAt, nowUtc);

        var (value, max, unit, remain, statusText) = EvaluateProgress(
            campaign,
            triggerType,
            activated,
            observations,
            memberLogs,
            nowUtc,
            pending,
            granted);
        // With value 3 of max 5 and no log, met is false and progress is 60. At 5 of 5, met and
        // claim are true. A grant or pending log sets claimed, forces progress to 100 and clears
        // claim.
        var met = pending || granted || (max > 0 && value >= max);
        var claimed = pending || granted;
        var claim = met && !claimed;
        var progress = claimed ? 100d : max > 0 ? Math.Clamp(value * 100d / max, 0, 100) : 0;
        return new RewardMarketingCampaignPublication(
            id,
            name,
            desc,
            reward,
            period,
            channel == "banner",
            channel,
            triggerType,
            value,
            max,
            unit,
            progress,
            remain,
            statusText,
            met,
            claim,
            claimed,
            gameName);
    }

    /// <summary>
    /// Decides whether a done log still blocks the campaign now. Daily, weekly and monthly limits
    /// compare buckets of the log time and now. "none" never blocks, and "once", the default, or
    /// any unknown value blocks permanently. An unknown log time never blocks.
    /// </summary>
    private static bool IsWithinCampaignLimitWindow(
        JsonObject campaign,
        DateTime logAtUtc,
        DateTime nowUtc)
    {
        if (logAtUtc == DateTime.MinValue) return false;
        return RewardMarketingRules.Text(campaign, "limit", "once") switch
        {
            "daily" or "day" => RewardMarketingRules.LimitBucket("day", logAtUtc) == RewardMarketingRules.LimitBucket("day", nowUtc),
            "weekly" or "week" => RewardMarketingRules.LimitBucket("week", logAtUtc) == RewardMarketingRules.LimitBucket("week", nowUtc),
            "month" or "monthly" => RewardMarketingRules.LimitBucket("month", logAtUtc) == RewardMarketingRules.LimitBucket("month", nowUtc),
            "none" => false,
            _ => true,
        };
    }

    /// <summary>
    /// Each branch measures progress for one trigger type. A grant or pending approval lifts the
    /// value to the goal, and the displayed value is capped at the goal, so a card never shows more
    /// than full.
    /// </summary>
    private static (double Value, double Max, string Unit, string Remain, string Status) EvaluateProgress(
        JsonObject campaign,
        string triggerType,
        DateTime activatedAtUtc,
        JsonNode?[] observations,
        JsonNode?[] memberLogs,
        DateTime nowUtc,
        bool hasPendingApproval,
        bool hasGrantedInCycle)
    {
        var trigger = campaign["trigger"];
        var kstNow = RewardMarketingRules.Korean(nowUtc);
        switch (triggerType)
        {
            case "stamp":
            {
                // The goal comes from "count" with a default of 5 and a floor of 1.
                var goal = Math.Max(1, RewardMarketingRules.Number(trigger, "count", 5));
                // These are source IDs already recorded on this campaign's done or wait logs,
                // whatever their date. Purchases used for an earlier stamp reward are therefore
                // not counted again.
                var consumedIds = memberLogs
                    .Where(l => string.Equals(RewardMarketingRules.Text(l, "cid"), RewardMarketingRules.Text(campaign, "id"), StringComparison.OrdinalIgnoreCase)
                        && RewardMarketingRules.Text(l, "status") is "done" or "wait")
                    .SelectMany(l => RewardMarketingRules.Array(l, "contributingSourceIds").Select(id => id?.ToString() ?? string.Empty))
                    .Where(id => id.Length > 0)
                    .ToHashSet(StringComparer.Ordinal);
                // With a goal of 5 and 7 unconsumed matching purchases since activation, the value
                // is 7 and the display is 5 / 5 with the achieved text.
                var value = observations.Count(o => RewardMarketingRules.Text(o, "type") == "purchase"
                    && RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "at")) >= activatedAtUtc
                    && !consumedIds.Contains(RewardMarketingRules.Text(o, "id"))
                    && StampProductMatches(campaign, o));
                if (hasGrantedInCycle || hasPendingApproval) value = Math.Max(value, goal);
                var displayed = Math.Min(value, goal);
                var progress = hasPendingApproval ? "승인 대기 · 카운터 확인" : hasGrantedInCycle ? $"지급 완료 ({goal}/{goal})" : displayed >= goal ? "달성 완료 · 보상 수령 가능" : $"{displayed} / {goal} 적립 중";
                var remain = displayed >= goal ? $"{goal} / {goal}회 완료" : $"{displayed} / {goal}회 · {Math.Max(0, goal - displayed)}회 남음";
                return (displayed, goal, "회", remain, progress);
            }
            case "attendance":
            {
                // 이전 출석 주기가 소진된 뒤부터만 다음 언락을 진행한다.
                var qualified = RewardMarketingAttendance.QualifiedDates(campaign, observations, nowUtc);
                // This date comes from earlier logs for the weekly streak mode; when no such date
                // is found, nothing is removed.
                var consumedDate = RewardMarketingAttendance.LastConsumedWeeklyStreakDate(
                    campaign,
                    memberLogs,
                    observations);
                if (consumedDate != DateTime.MinValue)
                {
                    qualified.RemoveWhere(day => day <= consumedDate);
                }
                // The monthly mode's goal is the number of days in the current Korean month, such
                // as 30 or 31. Otherwise it is "days", default 7, clamped to 1..90.
                var goal = RewardMarketingRules.AttendanceMode(campaign) == "monthly" ? DateTime.DaysInMonth(kstNow.Year, kstNow.Month) : Math.Clamp(RewardMarketingRules.Number(trigger, "days", 7), 1, 90);
                var value = 0;
                if (RewardMarketingRules.AttendanceMode(campaign) == "monthly")
                {
                    // The month start is a Korean wall-clock date compared against the qualified
                    // attendance dates, and the month and year checks limit the count to the
                    // current month.
                    var monthStart = new DateTime(kstNow.Year, kstNow.Month, 1);
                    value = qualified.Count(d => d >= monthStart && d.Month == kstNow.Month && d.Year == kstNow.Year);
                }
                else
                {
                    // The streak starts at today if today already qualifies, otherwise at
                    // yesterday, so an unfinished today does not break it. For example, with the
                    // three days before today qualified and today not, the value is 3. The loop
                    // stops at the goal.
                    var cursor = qualified.Contains(kstNow.Date) ? kstNow.Date : kstNow.Date.AddDays(-1);
                    while (qualified.Contains(cursor) && value < goal)
                    {
                        value++;
                        cursor = cursor.AddDays(-1);
                    }
                }
                if (hasGrantedInCycle || hasPendingApproval) value = Math.Max(value, goal);
                var displayed = Math.Min(value, goal);
                var progress = hasPendingApproval ? "승인 대기 · 카운터 확인" : hasGrantedInCycle ? "출석 보상 지급 완료" : qualified.Contains(kstNow.Date) ? $"오늘 출석 완료 ({displayed}/{goal})" : $"자동 참여 중 ({displayed}/{goal})";
                var remain = displayed >= goal ? $"{goal} / {goal}일 완료" : $"{displayed} / {goal}일 ({Math.Max(0, goal - displayed)}일 남음)";
                return (displayed, goal, "일", remain, progress);
            }
            case "playtime":
            {
                // The goal comes from "hours" with a default of 20 and a floor of 1.
                var goal = Math.Max(1, RewardMarketingRules.Number(trigger, "hours", 20));
                var monthStart = new DateTime(kstNow.Year, kstNow.Month, 1);
                // Subtracting 9 hours from the Korean month start gives the same instant in UTC,
                // and counting starts at whichever is later, that instant or activation.
                var monthStartUtc = DateTime.SpecifyKind(monthStart.AddHours(-9), DateTimeKind.Utc);
                var start = activatedAtUtc > monthStartUtc ? activatedAtUtc : monthStartUtc;
                // Minutes are converted to hours truncated to one decimal: 125 minutes gives
                // floor(20.83) = 20, which is 2.0 h, and 131 minutes gives 2.1 h.
                var value = Math.Floor(RewardMarketingRules.UsageMinutes(observations, start, nowUtc) / 6d) / 10d;
                if (hasGrantedInCycle || hasPendingApproval) value = Math.Max(value, goal);
                var displayed = Math.Min(value, goal);
                var progress = hasPendingApproval ? "승인 대기 · 카운터 확인" : hasGrantedInCycle ? "지급 완료" : displayed >= goal ? "달성 완료 · 보상 수령 가능" : "이용시간 자동 집계 중";
                var remain = displayed >= goal ? $"{goal} / {goal}h 완료" : $"{displayed:0.#} / {goal}h 진행 중";
                return (displayed, goal, "시간", remain, progress);
            }
            case "visit":
            {
                var goal = Math.Max(1, RewardMarketingRules.Number(trigger, "count", 3));
                var withinDays = Math.Max(1, RewardMarketingRules.Number(trigger, "within", 7));
                // This counts distinct Korean calendar days with a visit since activation and
                // within the last withinDays days (default 7). Three visits on the same day count
                // once.
                var value = observations.Where(o => RewardMarketingRules.Text(o, "type") == "visit"
                    && RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "at")) >= activatedAtUtc
                    && (nowUtc - RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "at"))).TotalDays <= withinDays)
                    .Select(o => RewardMarketingRules.Korean(RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "at"))).Date)
                    .Distinct().Count();
                if (hasGrantedInCycle || hasPendingApproval) value = Math.Max(value, goal);
                var displayed = Math.Min(value, goal);
                var progress = hasPendingApproval ? "승인 대기 · 카운터 확인" : hasGrantedInCycle ? "지급 완료" : displayed >= goal ? "달성 완료 · 보상 수령 가능" : $"최근 {withinDays}일 내 {displayed}/{goal}일 방문";
                return (displayed, goal, "일", $"{displayed} / {goal}일 방문", progress);
            }
            case "game_win":
            {
                // Only wins on today's Korean date count, so this works as a daily mission.
                var goal = Math.Max(1, RewardMarketingRules.Number(trigger, "wins", 1));
                var game = RewardMarketingRules.Text(trigger, "game");
                var mode = RewardMarketingRules.Text(trigger, "mode", "전체");
                var minPlay = RewardMarketingRules.Number(campaign["anti"], "minPlay", 20);
                // The anti-abuse checks are optional. When "verify" and "samePc" are on, which is
                // their default, the win must carry the matching verified flag. Play length must
                // reach minPlay (default 20), and a mode other than "전체" must appear within the
                // win's mode text, ignoring case.
                var value = observations.Count(w => RewardMarketingRules.Text(w, "type") == "game_win"
                    && RewardMarketingRules.Utc(RewardMarketingRules.Text(w, "at")) >= activatedAtUtc
                    && string.Equals(RewardMarketingRules.Text(w, "game"), game, StringComparison.OrdinalIgnoreCase)
                    && RewardMarketingRules.Korean(RewardMarketingRules.Utc(RewardMarketingRules.Text(w, "at"))).Date == kstNow.Date
                    && (!RewardMarketingRules.Flag(campaign["anti"], "verify", true) || RewardMarketingRules.Flag(w, "verified", false))
                    && (!RewardMarketingRules.Flag(campaign["anti"], "samePc", true) || RewardMarketingRules.Flag(w, "samePcVerified", false))
                    && RewardMarketingRules.Number(w, "minutes") >= minPlay
                    && (mode == "전체" || RewardMarketingRules.Text(w, "mode").Contains(mode, StringComparison.OrdinalIgnoreCase)));
                if (hasGrantedInCycle || hasPendingApproval) value = Math.Max(value, goal);
                var displayed = Math.Min(value, goal);
                var progress = hasPendingApproval ? "승인 대기 · 카운터 확인" : hasGrantedInCycle ? "수령 완료" : displayed >= goal ? "일일 미션 · 달성 완료" : "참여중 · 자동 측정";
                var remain = displayed >= goal ? $"{goal} / {goal}승 완료" : $"{displayed} / {goal}승 ({Math.Max(0, goal - displayed)}승 남음)";
                return (displayed, goal, "승", remain, progress);
            }
            default:
            {
                // Other trigger types have no measured progress: the card reads 0 of 1 until a
                // grant or pending approval makes it 1 of 1.
                var value = hasGrantedInCycle || hasPendingApproval ? 1d : 0d;
                var progress = hasPendingApproval ? "승인 대기 · 카운터 확인" : hasGrantedInCycle ? "지급 완료" : "진행 중 · 자동 적용";
                return (value, 1, "건", hasGrantedInCycle || hasPendingApproval ? "조건 달성 완료" : "조건 달성 시 카운터 자동 지급", progress);
            }
        }
    }

    /// <summary>
    /// Decides whether a purchase counts toward a stamp campaign. Product scope needs a non-empty
    /// productId and a line for that product with a positive quantity. Category scope matches every
    /// purchase when the category is the default "전체 상품", otherwise only a purchase listing that
    /// category. Any other scope value matches nothing.
    /// </summary>
    private static bool StampProductMatches(JsonNode campaign, JsonNode? observation)
    {
        var trigger = campaign["trigger"];
        if (RewardMarketingRules.StampScope(trigger) == "product")
        {
            var productId = RewardMarketingRules.Text(trigger, "productId");
            return productId.Length > 0
                && RewardMarketingRules.Array(observation, "products").Any(p =>
                    RewardMarketingRules.Text(p, "productId") == productId
                    && RewardMarketingRules.Number(p, "quantity") > 0);
        }
        var category = RewardMarketingRules.Text(trigger, "cat", "전체 상품");
        return RewardMarketingRules.StampScope(trigger) == "category"
            && (category == "전체 상품"
                || RewardMarketingRules.Array(observation, "categories")
                    .Any(p => RewardMarketingRules.Text(p, "cat") == category));
    }

    /// <summary>
    /// Unknown or empty trigger types fall back to the generic store reward label.
    /// </summary>
    private static string TriggerTypeLabel(string triggerType) => triggerType switch
    {
        "stamp" => "스탬프 캠페인",
        "attendance" => "출석 이벤트",
        "playtime" => "이용시간 캠페인",
        "visit" => "방문 캠페인",
        "purchase" => "상품 주문 보상",
        "charge" => "시간 충전 보너스",
        "game_win" => "게임 승리 보상",
        "signup" => "신규 가입 보상",
        "app_install" => "앱 최초 연동",
        "referral" => "친구 추천 보상",
        "birthday" => "생일 축하 보상",
        "dormant" => "복귀 회원 보상",
        _ => "매장 리워드",
    };

    /// <summary>
    /// Returns MinValue for text that does not parse. A value ending in Z or containing '+' carries
    /// its own zone and is converted to UTC. Any other value is treated as Korean wall time and
    /// moved back 9 hours, so 09:00 becomes 00:00 UTC.
    /// </summary>
    private static DateTime Local(string value)
    {
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
            return DateTime.MinValue;
        return value.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || value.Contains('+')
            ? parsed.ToUniversalTime()
            : DateTime.SpecifyKind(parsed.AddHours(-9), DateTimeKind.Utc);
    }

    /// <summary>
    /// Decides whether a campaign targets this member. "all" always passes, and grade targets need
    /// an exact string match with the member's grade. "new" means registered 0 to 7 Korean calendar
    /// days ago, and "seg" chooses one segment rule below. Any other target excludes the member.
    /// </summary>
    private static bool Target(
        JsonObject campaign,
        MemberProfileSnapshot member,
        JsonNode?[] history,
        DateTime now,
        DateTime? gameConsent)
    {
        var target = RewardMarketingRules.Text(campaign, "target", "all");
        if (target == "all") return true;
        if (target is "grade" or "grades")
            return RewardMarketingRules.Array(campaign, "grades").Any(grade => grade?.ToString() == member.MembershipGrade);
        // Counts whole Korean calendar days from the given date to now. Unparsable or future dates
        // yield positive infinity, which fails every bounded range check below.
        double DaysFrom(string value)
        {
            var at = Local(value);
            return at == DateTime.MinValue || at > now
                ? double.PositiveInfinity
                : (RewardMarketingRules.Korean(now).Date - RewardMarketingRules.Korean(at).Date).TotalDays;
        }
        if (target == "new") return DaysFrom(member.RegisteredDate) is >= 0 and <= 7;
        if (target != "seg") return false;
        // Visit times from the last 30 days, converted to Korean time so the day-of-week and hour
        // checks use local values.
        var times = history.Where(row => RewardMarketingRules.Text(row, "type") == "visit"
            && RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "at")) >= now.AddDays(-30))
            .Select(row => RewardMarketingRules.Korean(RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "at")))).ToArray();
        // "lost" needs at least 30 days since the last visit but excludes the infinity that an
        // unknown date produces. "vip" needs 15 or more distinct visit days and "food" 5 or more
        // purchases, both within 30 days. "gamer" needs a consent time and 5 or more verified wins
        // in 7 days, each started after consent. The ratio rules need at least one visit: for
        // example, 7 weekend visits out of 10 gives 0.7, which passes "weekend".
        return RewardMarketingRules.Text(campaign, "seg") switch
        {
            "new" => DaysFrom(member.RegisteredDate) is >= 0 and <= 7,
            "lost" => DaysFrom(member.LastVisitDate) >= 30 && DaysFrom(member.LastVisitDate) != double.PositiveInfinity,
            "risk" => DaysFrom(member.LastVisitDate) is >= 14 and < 30,
            "vip" => times.Select(at => at.Date).Distinct().Count() >= 15,
            "food" => history.Count(row => RewardMarketingRules.Text(row, "type") == "purchase" && RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "at")) >= now.AddDays(-30)) >= 5,
            "gamer" => gameConsent is DateTime consentAt && history.Count(row => RewardMarketingRules.Text(row, "type") == "game_win" && RewardMarketingRules.Flag(row, "verified", false) && RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "at")) >= now.AddDays(-7) && RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "startedAtUtc")) >= consentAt) >= 5,
            "weekend" => times.Length > 0 && times.Count(at => at.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) / (double)times.Length >= .7,
            "night" => times.Length > 0 && times.Count(at => at.Hour >= 22 || at.Hour < 6) / (double)times.Length >= .6,
            "birthday" => DateTime.TryParse(member.BirthDate, out var birth) && birth.Month == RewardMarketingRules.Korean(now).Month,
            _ => false,
        };
    }

    /// <summary>
    /// Builds the one-line condition text from the trigger. The count fallbacks here are
    /// independent of the goals used in EvaluateProgress.
    /// </summary>
    private static string Describe(JsonNode campaign)
    {
        var trigger = campaign["trigger"];
        return RewardMarketingRules.Text(trigger, "type") switch
        {
            "stamp" => $"스탬프 {RewardMarketingRules.Number(trigger, "count", 1)}개 적립 보상",
            "attendance" => RewardMarketingRules.AttendanceMode(campaign) == "monthly"
                ? "매월 모든 날짜 출석 개근"
                : $"{RewardMarketingRules.Number(trigger, "days", 1)}일 연속 출석",
            "playtime" => $"월간 PC 이용시간 {RewardMarketingRules.Number(trigger, "hours", 1)}시간 달성",
            "visit" => $"{RewardMarketingRules.Number(trigger, "count", 1)}일 방문 보상",
            "purchase" => $"상품 결제 {RewardMarketingRules.Number(trigger, "min").ToString("N0")}원 이상",
            "charge" => $"이용시간 충전 {RewardMarketingRules.Number(trigger, "min").ToString("N0")}원 이상",
            "game_win" => $"{RewardMarketingRules.Text(trigger, "game", "게임")} {RewardMarketingRules.Number(trigger, "wins", 1)}승 달성",
            "signup" => "신규 회원 가입 보상",
            "app_install" => "앱 최초 매장 연동 보상",
            "referral" => $"본인인증한 신규 친구 {RewardMarketingRules.Number(trigger, "count", 1)}명 추천",
            "birthday" => "생일에 PC 이용 시 보상",
            "dormant" => $"{RewardMarketingRules.Number(trigger, "days", 30)}일 이후 재방문 보상",
            _ => "캠페인 조건 달성 보상",
        };
    }

    /// <summary>
    /// Amounts are formatted as whole numbers with group separators. The "pct" flag turns mileage
    /// rewards into a percentage of the payment and sets the coupon unit to % instead of 원. Unknown
    /// types fall back to a generic label.
    /// </summary>
    public static string DescribeReward(JsonNode reward)
    {
        var amount = RewardMarketingRules.Number(reward, "amount").ToString("N0");
        return RewardMarketingRules.Text(reward, "type") switch
        {
            "time" => $"이용시간 {amount}분",
            "mileage" when RewardMarketingRules.Flag(reward, "pct", false) => $"결제액 {amount}% 마일리지",
            "mileage" => $"{amount}P",
            "product-mileage" when RewardMarketingRules.Flag(reward, "pct", false) => $"결제액 {amount}% 상품마일리지",
            "product-mileage" => $"상품마일리지 {amount}P",
            "product" => $"{RewardMarketingRules.Text(reward, "product", "상품쿠폰")} {amount}개",
            "coupon" => $"{amount}{(RewardMarketingRules.Flag(reward, "pct", false) ? "%" : "원")} 할인쿠폰",
            _ => "리워드",
        };
    }
}

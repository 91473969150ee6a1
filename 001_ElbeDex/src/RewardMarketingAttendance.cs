/*
 * Turns JSON campaign settings, grant logs and visit or usage observations into attendance
 * decisions, grouping time by the local day that RewardMarketingRules.Korean gives. A local day's
 * UTC bounds are found as local midnight minus 9 hours. DailyMinutes splits usage sessions at
 * those bounds and merges overlaps per day; visits add zero-minute days. QualifiedDates keeps the
 * days that meet the campaign minimum. QualifiedSourceAt pins one source event to the latest such
 * day, and IsComplete checks a run of days or a full month against a set of qualified dates.
 * StoredSourceAt and LastConsumedWeeklyStreakDate find dates already used by earlier grants, which
 * ReusesWeeklyStreakDates checks against the current streak window.
 */
using System.Text.Json.Nodes;

namespace ElbeDex;

public static class RewardMarketingAttendance
{
    /// <summary>
    /// Returns the latest local date among this campaign's logs with status done, wait or back. It
    /// returns MinValue when nothing is found or when the campaign does not track weekly limits.
    /// </summary>
    public static DateTime LastConsumedWeeklyStreakDate(
        JsonNode campaign,
        IEnumerable<JsonNode> logs,
        IEnumerable<JsonNode> observations)
    {
        // Only non-monthly campaigns whose limit is "week" consume streak dates.
        if (RewardMarketingRules.AttendanceMode(campaign) == "monthly"
            || RewardMarketingRules.Text(campaign, "limit", "") != "week")
        {
            return DateTime.MinValue;
        }
        var campaignId = RewardMarketingRules.Text(campaign, "id", "");
        var lastRequiredDate = DateTime.MinValue;
        foreach (var log in logs)
        {
            if (RewardMarketingRules.Text(log, "cid", "") != campaignId
                || RewardMarketingRules.Text(log, "status", "") is not ("done" or "wait" or "back"))
            {
                continue;
            }
            // Logs whose time cannot be recovered by any fallback are skipped.
            var sourceAt = StoredSourceAt(log, observations);
            if (sourceAt != DateTime.MinValue)
            {
                var sourceDate = RewardMarketingRules.Korean(sourceAt).Date;
                if (sourceDate > lastRequiredDate)
                {
                    lastRequiredDate = sourceDate;
                }
            }
        }
        return lastRequiredDate;
    }

    // 최초 기록은 승인 시각을 보존한다. 과거 데이터는 유효한 출석 관측을 복구한다.
    public static DateTime StoredSourceAt(
        JsonNode log,
        IEnumerable<JsonNode> observations)
    {
        // Lookup order: stored attendanceAtUtc, then the matching observation, then
        // attendanceBucket, then eligibleAtUtc, then the log's at.
        var saved = RewardMarketingRules.Utc(
            RewardMarketingRules.Text(log, "attendanceAtUtc", ""));
        if (saved != DateTime.MinValue)
        {
            return saved;
        }
        var memberId = RewardMarketingRules.Text(log, "memberId", "");
        var sourceId = RewardMarketingRules.Text(log, "sourceId", "");
        // The match needs the same id and a member id equal in any letter case, and only visit or
        // usage rows count.
        var observation = observations.FirstOrDefault(row =>
            RewardMarketingRules.Text(row, "id", "") == sourceId
            && string.Equals(
                RewardMarketingRules.Text(row, "memberId", ""),
                memberId,
                StringComparison.OrdinalIgnoreCase)
            && RewardMarketingRules.Text(row, "type", "") is "visit" or "usage");
        if (observation is not null)
        {
            return RewardMarketingRules.Utc(RewardMarketingRules.Text(observation, "at", ""));
        }
        // A bucket day's local midnight minus 9 hours is 15:00 UTC on the day before.
        return DateOnly.TryParseExact(
                RewardMarketingRules.Text(log, "attendanceBucket", ""),
                "yyyy-MM-dd",
                out var bucket)
            ? DateTime.SpecifyKind(bucket.ToDateTime(TimeOnly.MinValue).AddHours(-9), DateTimeKind.Utc)
            : RewardMarketingRules.Utc(
                RewardMarketingRules.Text(log, "eligibleAtUtc", RewardMarketingRules.Text(log, "at", "")));
    }

    /// <summary>
    /// Returns true when the last consumed date falls inside the `days` local days ending on
    /// atUtc's day. With days=7 and today D, the window is D-6 through D. days defaults to 7 and is
    /// clamped to 1..90.
    /// </summary>
    public static bool ReusesWeeklyStreakDates(
        JsonNode campaign,
        IEnumerable<JsonNode> logs,
        IEnumerable<JsonNode> observations,
        DateTime atUtc)
    {
        var lastRequiredDate = LastConsumedWeeklyStreakDate(
            campaign,
            logs,
            observations);
        if (lastRequiredDate == DateTime.MinValue)
        {
            return false;
        }
        var days = Math.Clamp(RewardMarketingRules.Number(
            campaign["trigger"],
            "days",
            7), 1, 90);
        var firstDate = RewardMarketingRules.Korean(atUtc).Date.AddDays(1 - days);
        return lastRequiredDate >= firstDate;
    }

    /// <summary>
    /// minPlay defaults to 0, and negative values also count as 0.
    /// </summary>
    public static int MinimumMinutes(JsonNode campaign) =>
        Math.Max(0, RewardMarketingRules.Number(campaign["anti"], "minPlay", 0));

    // 방문은 참여 활성화 뒤를 포함하고, 실제 이용은 참여 뒤 발생분만 센다.
    public static IReadOnlyDictionary<DateTime, int> DailyMinutes(
        IEnumerable<JsonNode> observations,
        DateTime nowUtc,
        DateTime afterUtc = default,
        DateTime retiredAtUtc = default)
    {
        // Usage intervals are grouped by local day and merged per day later; visits only mark a
        // day.
        var intervals = new Dictionary<DateTime, List<(DateTime Start, DateTime End)>>();
        var visitedDays = new HashSet<DateTime>();
        foreach (var observation in observations)
        {
            var observedAt = RewardMarketingRules.Utc(
                RewardMarketingRules.Text(observation, "at", ""));
            // Skips rows with no time, future rows, and rows at or before retiredAtUtc. The
            // default MinValue turns the retirement filter off.
            if (observedAt == DateTime.MinValue || observedAt > nowUtc
                || observedAt <= retiredAtUtc)
            {
                continue;
            }
            if (RewardMarketingRules.Text(observation, "type", "") == "visit")
            {
                // Visits before afterUtc are dropped, while usage is clipped to afterUtc further
                // down. The default MinValue keeps everything.
                if (observedAt >= afterUtc)
                {
                    visitedDays.Add(RewardMarketingRules.Korean(observedAt).Date);
                }
                continue;
            }
            if (RewardMarketingRules.Text(observation, "type", "") != "usage")
            {
                continue;
            }
            var start = RewardMarketingRules.Utc(
                RewardMarketingRules.Text(observation, "startedAtUtc", ""));
            // sessionStart falls back to startedAtUtc, and end falls back to at. A session that
            // began at or before retirement is dropped whole, even if its usage started later.
            var sessionStart = RewardMarketingRules.Utc(
                RewardMarketingRules.Text(
                    observation,
                    "sessionStartedAtUtc",
                    RewardMarketingRules.Text(observation, "startedAtUtc", "")));
            var end = RewardMarketingRules.Utc(
                RewardMarketingRules.Text(
                    observation,
                    "usageEndedAtUtc",
                    RewardMarketingRules.Text(observation, "at", "")));
            if (start == DateTime.MinValue || sessionStart <= retiredAtUtc || end <= start)
            {
                continue;
            }
            // The end is clipped to now, but an overrun of a single tick is left as is.
            if (end > nowUtc && end.Ticks - nowUtc.Ticks > 1)
            {
                end = nowUtc;
            }
            // If clipping pushes start to or past end, the loop below adds nothing.
            if (start < afterUtc)
            {
                start = afterUtc;
            }
            // This splits the interval at local midnights. For example, 14:00 to 16:30 UTC splits
            // at 15:00 UTC into 60 minutes on one local day and 90 on the next.
            while (start < end)
            {
                var local = RewardMarketingRules.Korean(start);
                var day = local.Date;
                var nextDay = day.AddDays(1);
                var localDayEnd = DateTime.SpecifyKind(nextDay.AddHours(-9), DateTimeKind.Utc);
                var slice = end <= localDayEnd ? end : localDayEnd;
                if (!intervals.TryGetValue(day, out var values))
                {
                    intervals[day] = values = [];
                }
                values.Add((start, slice));
                start = slice;
            }
        }
        // Visit-only days start at 0 minutes so they still appear; days with usage overwrite that
        // entry.
        var result = visitedDays.ToDictionary(day => day, _ => 0);
        foreach (var (day, values) in intervals)
        {
            long ticks = 0;
            var mergedStart = DateTime.MinValue;
            var mergedEnd = DateTime.MinValue;
            // Sorting and merging stop overlapping or duplicate sessions from being counted twice.
            // For example, 10:00–11:00 and 10:30–12:00 give 120 minutes, not 150. Touching
            // intervals also join, since only start > mergedEnd opens a new run.
            foreach (var (start, end) in values.OrderBy(value => value.Start).ThenBy(value => value.End))
            {
                if (start > mergedEnd)
                {
                    if (mergedEnd > mergedStart)
                    {
                        ticks += mergedEnd.Ticks - mergedStart.Ticks;
                    }
                    mergedStart = start;
                    mergedEnd = end;
                }
                else if (end > mergedEnd)
                {
                    mergedEnd = end;
                }
            }
            if (mergedEnd > mergedStart)
            {
                ticks += mergedEnd.Ticks - mergedStart.Ticks;
            }
            // Partial minutes are truncated, and each day is capped at 1440 minutes.
            result[day] = (int)Math.Min(24 * 60, ticks / TimeSpan.TicksPerMinute);
        }
        return result;
    }

    /// <summary>
    /// A missing activatedAtUtc gives MinValue, which means no lower bound. With a minimum of 0,
    /// visit-only days also qualify.
    /// </summary>
    public static HashSet<DateTime> QualifiedDates(
        JsonNode campaign,
        IEnumerable<JsonNode> observations,
        DateTime nowUtc)
    {
        var activatedAt = RewardMarketingRules.Utc(
            RewardMarketingRules.Text(campaign, "activatedAtUtc", ""));
        return DailyMinutes(observations, nowUtc, afterUtc: activatedAt)
            .Where(day => day.Value >= MinimumMinutes(campaign))
            .Select(day => day.Key)
            .ToHashSet();
    }

    // 출석 기준 시각은 자격 판정에 쓰인 근거 시각으로 고정한다.
    public static DateTime QualifiedSourceAt(
        JsonNode campaign,
        JsonNode source,
        IEnumerable<JsonNode> observations,
        DateTime nowUtc)
    {
        // Returns MinValue for any source that is not a visit or usage, has no time or a future
        // time, has no member id, or is a usage without startedAtUtc.
        var at = RewardMarketingRules.Utc(
            RewardMarketingRules.Text(source, "at", ""));
        if (RewardMarketingRules.Text(source, "type", "") is not ("visit" or "usage")
            || at == DateTime.MinValue || at > nowUtc)
        {
            return DateTime.MinValue;
        }
        var memberId = RewardMarketingRules.Text(source, "memberId", "");
        if (memberId.Length == 0)
        {
            return DateTime.MinValue;
        }
        if (RewardMarketingRules.Text(source, "type", "") == "usage"
            && RewardMarketingRules.Utc(
                RewardMarketingRules.Text(source, "startedAtUtc", "")) == DateTime.MinValue)
        {
            return DateTime.MinValue;
        }
        // Candidate days run from the day of the usage start (or the visit's own day) through the
        // day of at.
        var firstDay = RewardMarketingRules.Text(source, "type", "") == "visit"
            ? RewardMarketingRules.Korean(at).Date
            : RewardMarketingRules.Korean(
                RewardMarketingRules.Utc(
                    RewardMarketingRules.Text(source, "startedAtUtc", ""))).Date;
        // Only this member's observations are used, judged as of `at` so later activity cannot
        // qualify the source. The latest qualified day in the window is taken.
        var day = QualifiedDates(
                campaign,
                observations.Where(row => string.Equals(
                    RewardMarketingRules.Text(row, "memberId", ""),
                    memberId,
                    StringComparison.OrdinalIgnoreCase)),
                at)
            .Where(day => day >= firstDay && day <= RewardMarketingRules.Korean(at).Date)
            .DefaultIfEmpty(DateTime.MinValue)
            .Max();
        if (day == DateTime.MinValue)
        {
            return DateTime.MinValue;
        }
        // Returns at, capped to the last tick of the chosen day. A usage that crossed midnight,
        // where only the first day met the minimum, is pinned to the end of that day.
        var nextLocalDay = day.AddDays(1);
        var dayEnd = DateTime.SpecifyKind(nextLocalDay.AddHours(-9), DateTimeKind.Utc)
            .AddTicks(-1);
        return at < dayEnd ? at : dayEnd;
    }

    /// <summary>
    /// The monthly mode needs today to be the month's last day, a period that is "always" (the
    /// default) or covers the whole month, and every day of the month in dates. Otherwise `days`
    /// must be in 1..90 and is not clamped here; out-of-range values return false. With days=3,
    /// today, yesterday and the day before must all be in dates.
    /// </summary>
    public static bool IsComplete(
        JsonNode campaign,
        IReadOnlySet<DateTime> dates,
        DateTime atUtc)
    {
        var local = RewardMarketingRules.Korean(atUtc);
        var day = local.Date;
        if (RewardMarketingRules.AttendanceMode(campaign) == "monthly")
        {
            var daysInMonth = DateTime.DaysInMonth(day.Year, day.Month);
            if (day.Day != daysInMonth)
            {
                return false;
            }
            var first = new DateTime(day.Year, day.Month, 1);
            // Contains matches exact DateTime values, so dates must hold midnight local dates like
            // those from QualifiedDates.
            return (RewardMarketingRules.Flag(campaign["period"], "always", true)
                    || DateOnly.TryParse(
                           RewardMarketingRules.Text(campaign["period"], "start", ""),
                           out var start)
                       && DateOnly.TryParse(
                           RewardMarketingRules.Text(campaign["period"], "end", ""),
                           out var end)
                       && start <= DateOnly.FromDateTime(first)
                       && end >= DateOnly.FromDateTime(day))
                   && Enumerable.Range(0, daysInMonth).All(n =>
                       dates.Contains(first.AddDays(n)));
        }
        var days = RewardMarketingRules.Number(
            campaign["trigger"],
            "days",
            7);
        return days is >= 1 and <= 90
               && Enumerable.Range(0, days).All(n =>
                   dates.Contains(day.AddDays(-n)));
    }
}

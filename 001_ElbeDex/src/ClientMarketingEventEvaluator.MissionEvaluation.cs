/*
 * Evaluates one game mission for one period: it works out the period window, keeps the match
 * records that count, scores each member, and turns the scores into either ranks or tier
 * achievements plus proposed reward grants. EvaluateGameMissionCore drives this by calling
 * TryGameMissionPeriod for the window, the record predicates to filter, and GameMissionMetricValue
 * to score. The consent filter is applied the same way in several passes.
 * BuildGameMissionLocalProgress builds a fixed placeholder progress item from the definition
 * alone. EvaluateLegacyGameMissionRewards is a public entry that forwards to another evaluator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    /// <summary>
    /// Returns an empty snapshot, with blank period bounds and no members or candidates, whenever
    /// the event cannot be evaluated. Otherwise it reports the period, whether it has ended, each
    /// member's progress, and grant candidates. It also lists members whose records are still
    /// unresolved and all members seen with resolved records.
    /// </summary>
    private static GameMissionEvaluationSnapshot EvaluateGameMissionCore(
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        DateTime utcNow,
        IReadOnlyList<ClientMarketingMatchMetrics> allMetrics,
        string requestedPeriod,
        IReadOnlyDictionary<string, DateTime>? consentCutoffs = null)
    {
        var definition = eventItem.GameMission;
        if (definition is null ||
            !GameMissionDefaults.ValidateEvent(eventItem, gameKind, out _) ||
            !TryGameMissionPeriod(eventItem, definition.Scope, utcNow, requestedPeriod, out var periodKey, out var starts, out var ends))
        {
            // The requested period is echoed back even though the evaluation was rejected.
            return new GameMissionEvaluationSnapshot(requestedPeriod, "", "", false, false, Array.Empty<GameMissionMemberProgressSnapshot>(), Array.Empty<GameMissionGrantCandidateSnapshot>(), null, null);
        }

        // The end bound is exclusive, so the period counts as ended from the exact instant of its
        // end.
        var ended = utcNow >= ends;
        // Consent filtering is skipped in every pass when the lookup reports it is not enabled.
        var consentLookup = new GameMissionConsentLookup(consentCutoffs);
        // Member ids are trimmed and compared case-insensitively, so " Abc" and "abc" fall into
        // one group. Only records played inside the half-open window [starts, ends) are kept.
        var scoredMetricGroups = allMetrics.Where(metric =>
            IsOfficialGameMissionRecord(metric) &&
            !string.IsNullOrWhiteSpace(metric.MemberId) &&
            starts <= metric.PlayedAt &&
            metric.PlayedAt < ends &&
            (!consentLookup.Enabled || consentLookup.Allows(metric.MemberId, metric.PlayedAt)))
            .GroupBy(item => item.MemberId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each member keeps only their earliest official record, with ties on PlayedAt broken by
        // DataId. Later games in the period do not add to the score.
        var scoredMetrics = scoredMetricGroups
            .Select(group => group.OrderBy(item => item.PlayedAt).ThenBy(item => item.DataId, StringComparer.Ordinal).First())
            .OrderBy(item => item.PlayedAt)
            .ThenBy(item => item.DataId, StringComparer.Ordinal)
            .ToList();
        // Members with a record in the period that is not resolved yet: it could still change the scores.
        var contributorIds = allMetrics
            .Where(metric => !IsGameMissionRecordResolved(metric) && starts <= metric.PlayedAt && metric.PlayedAt < ends &&
                (!consentLookup.Enabled || consentLookup.Allows(metric.MemberId, metric.PlayedAt)))
            .Select(item => item.MemberId.Trim())
            .Where(memberId => memberId.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Every scored group already holds only official records, so the Any test keeps all
        // groups. Resolved records from allMetrics are added without a period or consent filter.
        var resolvedMemberIds = scoredMetricGroups
            .Where(group => group.Any(IsOfficialGameMissionRecord))
            .SelectMany(group => group)
            .Select(item => item.MemberId.Trim())
            .Where(memberId => memberId.Length > 0)
            .Concat(allMetrics
                .Where(IsGameMissionRecordResolved)
                .Select(metric => metric.MemberId.Trim()));
        // Only when cutoffs were supplied, resolved records count if they carry a
        // ConsentProcessingUntil value or fall inside the period.
        IEnumerable<string> consentProcessingMemberIds = consentCutoffs is not null
            ? allMetrics
                .Where(metric =>
                    IsGameMissionRecordResolved(metric) &&
                    (metric.ConsentProcessingUntil > DateTime.MinValue || (metric.PlayedAt >= starts && metric.PlayedAt < ends)))
                .Select(metric => metric.MemberId.Trim())
            : Array.Empty<string>();
        // Duplicate ids coming from the different sources collapse case-insensitively; the first
        // spelling seen is kept.
        var participantIds = resolvedMemberIds
            .Concat(consentProcessingMemberIds)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // True when at least one in-period, consented record is neither processed nor skipped.
        // Rank prizes are held back while this is true.
        var anyQualifiedContribution = contributorIds.Count > 0;
        // These filters repeat the period and consent checks of the first pass on PlayedAt.
        var periodMetrics = scoredMetrics
            .Where(item => item.PlayedAt >= starts)
            .Where(item => item.PlayedAt < ends)
            .Where(item => !consentLookup.Enabled || consentLookup.Allows(item.MemberId, item.PlayedAt))
            .ToList();

        // Rank missions score on the ranking metric; all other missions score on the progress
        // metric.
        var scoreMetric = GameMissionDefaults.NormalizeMetric(definition.Structure == "rank" ? definition.Ranking.ScoreMetric : definition.ProgressMetric);
        // When the definition has no ranking, the minimum is one game.
        var minimumGames = definition.Ranking?.MinimumGames ?? 1;
        // Counts every official in-period record per member, not only the single scored record, so
        // the minimum-games rule sees all games played.
        var gameCounts = scoredMetricGroups.ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var members = periodMetrics
            .GroupBy(item => item.MemberId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // With one record per member in periodMetrics, this is that member's single scored
                // record.
                var completion = group.OrderBy(item => item.PlayedAt).ThenBy(item => item.DataId, StringComparer.Ordinal).First();
                var score = GameMissionMetricValue(completion, scoreMetric);
                // A tier is achieved when the single score reaches its target; for example, a
                // score of 12 against targets 10 and 20 achieves only the first tier.
                var achieved = definition.Structure == "rank"
                    ? Array.Empty<string>()
                    : (definition.Tiers ?? Array.Empty<GameMissionRewardTierSnapshot>())
                        .Where(tier => score >= tier.TargetValue)
                        .Select(tier => tier.TierId)
                        .ToArray();
                // A member is qualified only under "rank". The threshold depends on the metric:
                // MinimumDamage for "damage", MinimumKillsAssists for "kills-assists", and
                // MinimumGames for every other metric, which is compared against the member's game count.
                var qualified = definition.Structure == "rank" && scoreMetric switch
                {
                    "damage" => score >= definition.Ranking.MinimumDamage,
                    "kills-assists" => score >= definition.Ranking.MinimumKillsAssists,
                    _ => gameCounts[group.Key] >= minimumGames
                };
                // Rank starts at zero and is filled in later for rank missions. Wins is 1 only
                // when Win is explicitly true and acts as the first tiebreak after score.
                return new GameMissionMemberProgressSnapshot(
                    completion.MemberId,
                    completion.PcNumber,
                    periodKey,
                    score,
                    achieved,
                    0,
                    false,
                    false,
                    null,
                    completion.PlayedAt.ToString("O", CultureInfo.InvariantCulture),
                    completion.DataId,
                    completion.Win == true ? 1 : 0) with { IsRankEligible = qualified };
            })
            .OrderByDescending(item => item.ProgressValue)
            .ThenByDescending(item => item.Wins)
            .ThenBy(item => item.MemberId, StringComparer.Ordinal)
            .ToList();

        // Candidates stay empty for disabled events and, under "rank", until the period ends with
        // nothing unresolved.
        var candidates = new List<GameMissionGrantCandidateSnapshot>();
        if (definition.Structure == "rank")
        {
            var rank = 0;
            // Ranks are assigned in the sorted order, counting only eligible members, and ties
            // still get distinct ranks. For example, eligible 50, ineligible 40 and eligible 30
            // become ranks 1, 0 and 2.
            members = members.Select(item => item with
            {
                Rank = item.IsRankEligible ? ++rank : 0
            }).ToList();
            // Prizes are proposed only after the period has ended and only when no record in it is
            // still unresolved, as such a record could still change the ranking.
            if (ended && !anyQualifiedContribution && eventItem.IsEnabled)
                foreach (var member in members.Where(item => item.Rank > 0))
                {
                    // Only the first prize configured for a rank is used; ranks without a prize
                    // get no candidate.
                    var prize = definition.Ranking.Prizes?.FirstOrDefault(item => item.Rank == member.Rank);
                    if (prize is not null) candidates.Add(new GameMissionGrantCandidateSnapshot(member.MemberId, member.PcNumber, periodKey, "", member.Rank, member.LastDataId, GameMissionDefaults.NormalizeCompoundRewards(prize.Rewards)));
                }
        }
        else if (eventItem.IsEnabled)
        {
            // Tier candidates are proposed as soon as a tier is reached, without waiting for the
            // period to end.
            var byMember = periodMetrics.ToLookup(item => item.MemberId.Trim(), StringComparer.OrdinalIgnoreCase);
            foreach (var member in members)
            {
                // The lookup is keyed by trimmed ids, so the member's id is trimmed the same way
                // before looking it up.
                var list = byMember[member.MemberId.Trim()].ToList();
                foreach (var tier in (definition.Tiers ?? Array.Empty<GameMissionRewardTierSnapshot>())
                    .Where(tier => member.AchievedTierIds.Contains(tier.TierId, StringComparer.OrdinalIgnoreCase)))
                {
                    // The running sum finds the record at which the target was first reached. That
                    // record's DataId is attached to the candidate.
                    double running = 0;
                    // If the sum never reaches the target, the member's last record is used.
                    var final = list[^1];
                    foreach (var item in list)
                    {
                        running += GameMissionMetricValue(item, scoreMetric);
                        if (running >= tier.TargetValue) { final = item; break; }
                    }
                    candidates.Add(new GameMissionGrantCandidateSnapshot(member.MemberId, member.PcNumber, periodKey, tier.TierId, 0, final.DataId, GameMissionDefaults.NormalizeCompoundRewards(tier.Rewards)));
                }
            }
        }

        return new GameMissionEvaluationSnapshot(
            periodKey,
            starts.ToString("O", CultureInfo.InvariantCulture),
            ends.ToString("O", CultureInfo.InvariantCulture),
            ended,
            anyQualifiedContribution,
            members,
            candidates,
            contributorIds,
            participantIds);
    }

    /// <summary>
    /// A record is official only if it completed normally, has match data, has a non-blank match
    /// id, and its normalized status is exactly "processed".
    /// </summary>
    private static bool IsOfficialGameMissionRecord(ClientMarketingMatchMetrics metric) =>
        metric.CompletedNormally &&
        metric.HasMatchData &&
        !string.IsNullOrWhiteSpace(metric.RiotMatchId) &&
        string.Equals(CentralRiotLeagueGameProcessingStatuses.Normalize(metric.ProcessingStatus), "processed", StringComparison.Ordinal);

    /// <summary>
    /// Resolved means the record is official or was marked "skipped"; anything else is still
    /// pending.
    /// </summary>
    private static bool IsGameMissionRecordResolved(ClientMarketingMatchMetrics metric) =>
        IsOfficialGameMissionRecord(metric) ||
        CentralRiotLeagueGameProcessingStatuses.Normalize(metric.ProcessingStatus) == "skipped";

    /// <summary>
    /// With no cutoff map, it succeeds and reports DateTime.MinValue as the cutoff. It fails when
    /// the member has no entry, or when the entry converts to MinValue or MaxValue.
    /// </summary>
    private static bool TryGameMissionConsentCutoff(
        string memberId,
        IReadOnlyDictionary<string, DateTime> cutoffs,
        out DateTime cutoff)
    {
        cutoff = DateTime.MinValue;
        if (cutoffs is null)
        {
            return true;
        }
        // An exact key lookup is tried first; the map's own comparer decides how keys match.
        if (!cutoffs.TryGetValue(memberId, out cutoff))
        {
            // The fallback scans for the first key that IsSameUser accepts. A default pair has a
            // null key, which makes the whitespace check below report no match.
            var fallbackMatch = cutoffs.FirstOrDefault(pair =>
                IsSameUser(pair.Key, memberId));
            if (string.IsNullOrWhiteSpace(fallbackMatch.Key))
            {
                return false;
            }
            cutoff = fallbackMatch.Value;
        }

        // The cutoff is converted to UTC before the bounds check so it compares consistently with
        // the UTC PlayedAt values.
        cutoff = GameMissionDefaults.AsUtc(cutoff);
        return cutoff > DateTime.MinValue && cutoff < DateTime.MaxValue;
    }

    /// <summary>
    /// Returns one record's contribution to a metric; unknown metric names score 0. A missing Win
    /// counts as a win, and "damage" falls back to DamageDealtToChampions when the stat is absent.
    /// For example, 5 kills and 7 assists give 12 for "kills-assists".
    /// </summary>
    private static double GameMissionMetricValue(ClientMarketingMatchMetrics metric, string scoreMetric)
    {
        var score = scoreMetric switch
        {
            "games" => 1d,
            "wins" => metric.Win != false ? 1d : 0d,
            "kills" => metric.Kills,
            "kills-assists" => metric.Kills + metric.Assists,
            "aces" => metric.NumberStats.TryGetValue("game-mission-aces", out var value) ? value : 0d,
            "top10" => metric.NumberStats.TryGetValue("winPlace", out var placement) && placement >= 1 && placement <= 10 ? 1d : 0d,
            "play-minutes" => metric.PlayMinutes,
            "damage" => metric.NumberStats.TryGetValue("damageDealt", out var damage) ? damage : metric.DamageDealtToChampions,
            "headshots" => metric.NumberStats.TryGetValue("headshots", out var headshots) ? headshots : 0d,
            _ => 0d
        };
        // NaN, infinities, negatives and values above one billion all become 0 rather than being
        // clamped.
        return double.IsFinite(score) && score is >= 0 and <= 1_000_000_000 ? score : 0d;
    }

    /// <summary>
    /// Scope "event" yields the fixed key "event"; otherwise the key is the day in yyyy-MM-dd form,
    /// moved back to Monday for "week".
    /// </summary>
    private static string GameMissionPeriodKey(string scope, DateTime koreanDate)
    {
        if (scope == "event") return "event";
        var value = koreanDate.Date;
        // Maps Monday to 0 days back, Wednesday to 2 and Sunday to 6, so every week key is its
        // Monday.
        if (scope == "week") value = value.AddDays(-(( (int)value.DayOfWeek + 6) % 7));
        return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Produces the UTC window [starts, ends) and its key for the requested period, or for the
    /// current one when none is given. The window is clamped to the event's date range, and the
    /// range's end date is inclusive.
    /// </summary>
    private static bool TryGameMissionPeriod(
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        string scope,
        DateTime utcNow,
        string requestedPeriod,
        out string periodKey,
        out DateTime starts,
        out DateTime ends)
    {
        periodKey = "";
        starts = ends = DateTime.MinValue;
        // An end year of 9999 or later is rejected, so the later AddDays(1) on the end date cannot
        // run past DateTime.MaxValue.
        if (!GameMissionDefaults.TryParseKoreanDate(eventItem.StartsAtLocal, out var rangeStart) ||
            !GameMissionDefaults.TryParseKoreanDate(eventItem.EndsAtLocal, out var rangeEnd) ||
            rangeEnd.Year >= 9_999)
        {
            return false;
        }
        // Defaults to today by the Korean date helper, taken from the current UTC time.
        var requested = GameMissionDefaults.KoreanDate(utcNow);
        if (scope == "event")
        {
            // For whole-event scope, only an empty request or "event" is accepted; a
            // whitespace-only request is rejected here.
            if (requestedPeriod.Length > 0 && requestedPeriod != "event")
            {
                return false;
            }
            periodKey = "event";
            starts = GameMissionDefaults.KoreanMidnightUtc(rangeStart);
            ends = GameMissionDefaults.KoreanMidnightUtc(rangeEnd.AddDays(1));
            return true;
        }
        // An explicit weekly request must name a Monday, matching the keys that
        // GameMissionPeriodKey produces.
        if (!string.IsNullOrWhiteSpace(requestedPeriod))
        {
            if (!GameMissionDefaults.TryParseKoreanDate(requestedPeriod, out requested)) return false;
            if (scope == "week" && requested.DayOfWeek != DayOfWeek.Monday) return false;
        }
        else
        {
            // Without a request, today is clamped into the event range, so after the event the
            // last period is shown.
            requested = requested < rangeStart ? rangeStart : (requested > rangeEnd ? rangeEnd : requested);
        }
        periodKey = GameMissionPeriodKey(scope, requested);
        // The key is parsed back into the period's first day; for "week" this is the Monday.
        GameMissionDefaults.TryParseKoreanDate(periodKey, out var periodStart);
        // One day for daily scope and seven days for weekly, then clipped to the event range
        // below. For example, a week starting Monday in an event that begins Wednesday starts on
        // Wednesday.
        var unclampedEnd = periodStart.AddDays(scope == "week" ? 7 : 1);
        var start = periodStart < rangeStart ? rangeStart : periodStart;
        var end = unclampedEnd > rangeEnd.AddDays(1) ? rangeEnd.AddDays(1) : unclampedEnd;
        // A requested day or week lying wholly outside the event range leaves an empty window and
        // fails.
        if (start >= end) return false;
        starts = GameMissionDefaults.KoreanMidnightUtc(start);
        ends = GameMissionDefaults.KoreanMidnightUtc(end);
        return true;
    }

    /// <summary>
    /// Expects eventItem.GameMission to be set. It builds the item from the definition only, with
    /// fixed status texts, zero progress and no rewards.
    /// </summary>
    private static ClientMarketingEventProgressItem BuildGameMissionLocalProgress(
        string memberId,
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        IReadOnlyList<ClientMarketingMatchMetrics> metrics)
    {
        var definition = eventItem.GameMission!;
        var isRankMission = definition.Structure == "rank";
        // The unit always comes from the progress metric, even for rank missions.
        var unit = GameMissionMetrics.Unit(definition.ProgressMetric);
        var progressLabel = isRankMission
            ? $"{GameMissionMetrics.DisplayName(definition.Ranking?.ScoreMetric)} 순위 · 최소 {definition.Ranking?.MinimumGames ?? 1}판"
            : string.Join(" · ", (definition.Tiers ?? Array.Empty<GameMissionRewardTierSnapshot>())
                .Select(tier => $"{tier.TargetValue:N0}{unit}"));
        var rewardText = isRankMission
            ? string.Join(" · ", (definition.Ranking?.Prizes ?? Array.Empty<GameMissionRankPrizeSnapshot>())
                .Select(prize => $"{prize.Rank}위 {BuildRewardText(prize.Rewards)}"))
            : string.Join(" · ", (definition.Tiers ?? Array.Empty<GameMissionRewardTierSnapshot>())
                .Select((tier, index) => $"{index + 1}단계 {BuildRewardText(tier.Rewards)}"));
        // All progress and count fields are zero and the collections are empty, because no server
        // data is used.
        return new ClientMarketingEventProgressItem(
            eventItem.EventId,
            eventItem.MissionTitle,
            eventItem.MissionDescription,
            isRankMission ? "순위 서버 확인 필요" : "진행 서버 확인 필요",
            "진행 현황은 서버 연결 후 확인할 수 있습니다.",
            progressLabel,
            rewardText,
            BuildDateRangeText(eventItem),
            "달성 보상은 서버에서 자동 지급합니다.",
            0,
            "#FF79B8FF",
            false,
            Array.Empty<ClientMarketingEventProductCouponItem>(),
            0,
            Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>(),
            eventItem.MissionType,
            "once",
            null,
            false,
            "",
            0,
            0,
            "",
            false,
            false,
            true,
            0);
    }
    /// <summary>
    /// Forwards every argument unchanged to EvaluateLegacyGameMissionRewardsCore, passing null as
    /// its final argument.
    /// </summary>
    public static IReadOnlyList<LegacyGameMissionRewardCandidateSnapshot> EvaluateLegacyGameMissionRewards(
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        DateTime utcNow,
        IReadOnlyList<RiotLeagueGameDataSnapshot>? leagueRecords = null,
        IReadOnlyList<RiotValorantGameDataSnapshot>? valorantRecords = null,
        IReadOnlyList<PubgGameDataSnapshot>? pubgRecords = null,
        IReadOnlyDictionary<string, DateTime>? consentCutoffs = null) =>
        EvaluateLegacyGameMissionRewardsCore(gameKind, eventItem, utcNow, leagueRecords, valorantRecords, pubgRecords, consentCutoffs, null);
}

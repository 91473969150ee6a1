/*
 * Turns stored game records into reward candidates for legacy marketing events, and into verified
 * win observations. A League evaluator built once loads and caches its metrics through a closure.
 * The core evaluator then filters those metrics by eligibility, event period and consent, keeps
 * one row per member and match, and runs per-member progress. Completions are ordered, capped and
 * ranked from there. A separate builder emits one JSON observation per official won match.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace ElbeDex;
public static partial class ClientMarketingEventEvaluator
{
    /// <summary>
    /// Returns a closure, so every event evaluated through it shares the cachedMetrics and
    /// reuseDisabled state captured below. Records are extracted at most once when their timestamps
    /// are stable.
    /// </summary>
    public static Func<LeagueOfLegendsMarketingEventSnapshot, IReadOnlyList<LegacyGameMissionRewardCandidateSnapshot>> CreateLegacyLeagueGameMissionRewardEvaluator(
        DateTime utcNow,
        IReadOnlyList<RiotLeagueGameDataSnapshot>? leagueRecords = null,
        IReadOnlyDictionary<string, DateTime>? consentCutoffs = null)
    {
        // Null until a successful stable load. Once set, later evaluations reuse the same list
        // instance.
        List<ClientMarketingMatchMetrics>? cachedMetrics = null;
        // Set after the first load that finds an unstable timestamp. From then on, every call
        // re-extracts through ExtractGameMissionMetrics instead of caching.
        var reuseDisabled = false;
        Func<List<ClientMarketingMatchMetrics>> loadMetrics = () =>
        {
            if (cachedMetrics != null) {
                return cachedMetrics;
            }
            if (reuseDisabled) {
                return ExtractGameMissionMetrics("league-of-legends", leagueRecords, null, null);
            }

            // Legacy evaluation intentionally keeps its own official metric shape.  Cache only
            // immutable records whose timestamps round-trip exactly; timestamp drift forces the
            // original per-evaluation extraction instead of risking a different historical result.
            var stableTimestamps = true;
            // Null records are treated as an empty list, which yields an empty, cacheable metric
            // list. ToList forces the Select to run here, so stableTimestamps is final before the
            // check below reads it.
            var metrics = (leagueRecords ?? Array.Empty<RiotLeagueGameDataSnapshot>())
                .Select(record =>
                {
                    var metric = ExtractOfficialLeagueGameMissionMetrics(record);
                    // Short-circuits per record: once one timestamp fails, later records skip the
                    // parse, but their metrics are still extracted.
                    stableTimestamps = stableTimestamps
                        && IsStableLegacyLeagueTimestamp(record.StartedAtUtc)
                        && IsStableLegacyLeagueTimestamp(record.EndedAtUtc);
                    return metric;
                })
                .ToList();
            if (stableTimestamps) {
                cachedMetrics = metrics;
            }
            else {
                reuseDisabled = true;
            }
            return metrics;
        };
        return eventItem => EvaluateLegacyGameMissionRewardsCore(
            "league-of-legends",
            eventItem,
            utcNow,
            leagueRecords,
            null,
            null,
            consentCutoffs,
            loadMetrics);
    }

    /// <summary>
    /// Accepts only the round-trip "O" form of a UTC value: 19 characters of date and time, a dot
    /// and seven fraction digits (8), and a trailing Z, for 28 in all. Offset forms such as +09:00,
    /// or fewer fraction digits, fail the length check.
    /// </summary>
    private static bool IsStableLegacyLeagueTimestamp(string? value)
    {
        return value is not null
            && value.Length == 28
            && value[^1] == 'Z'
            && DateTime.TryParseExact(
                value,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed)
            && parsed.Kind == DateTimeKind.Utc;
    }

    /// <summary>
    /// Builds reward candidates for one event. When loadMetrics is null, metrics are extracted here
    /// for the normalized game kind; otherwise the supplied loader is used.
    /// </summary>
    private static IReadOnlyList<LegacyGameMissionRewardCandidateSnapshot> EvaluateLegacyGameMissionRewardsCore(
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        DateTime utcNow,
        IReadOnlyList<RiotLeagueGameDataSnapshot>? leagueRecords,
        IReadOnlyList<RiotValorantGameDataSnapshot>? valorantRecords,
        IReadOnlyList<PubgGameDataSnapshot>? pubgRecords,
        IReadOnlyDictionary<string, DateTime>? consentCutoffs,
        Func<List<ClientMarketingMatchMetrics>> loadMetrics)
    {
        // Events that carry a GameMission are left to other logic. Without any consent cutoffs no
        // member can qualify, so evaluation stops early.
        if (!eventItem.IsEnabled || eventItem.GameMission != null || consentCutoffs == null || consentCutoffs.Count == 0) {
            return Array.Empty<LegacyGameMissionRewardCandidateSnapshot>();
        }
        var kind = MarketingGameKinds.Normalize(gameKind);
        // Kinds other than valorant and pubg-battlegrounds, including unknown ones, use the League
        // defaults.
        eventItem = kind switch
        {
            "valorant" => MarketingSettingsDefaults.NormalizeValorantEvent(eventItem),
            "pubg-battlegrounds" => MarketingSettingsDefaults.NormalizePubgBattlegroundsEvent(eventItem),
            _ => MarketingSettingsDefaults.NormalizeLeagueOfLegendsEvent(eventItem)
        };
        var rewards = eventItem.Rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>();
        if (rewards.Count == 0) {
            return Array.Empty<LegacyGameMissionRewardCandidateSnapshot>();
        }
        // The reference time is made UTC, so end times later than it (future matches) are dropped.
        var safeNow = GameMissionDefaults.AsUtc(utcNow);
        var competition = eventItem.MissionType == "competition";
        // The event period is checked on the local calendar date of the end time, while the upper
        // bound uses UTC. The group key is the normalized upper-cased member, a newline, then the
        // match id, or the data id when the match id is blank. For example, "ab" with match "X1"
        // groups under "AB\nmatch:X1".
        var groupedMetrics = (loadMetrics == null
            ? ExtractGameMissionMetrics(kind, leagueRecords, valorantRecords, pubgRecords)
            : loadMetrics())
            .Where(metric => MarketingParticipationPolicy.IsEligibleMemberId(metric.UserName)
                && metric.CompletedNormally
                && metric.EndedAtUtc > DateTime.MinValue
                && metric.EndedAtUtc <= safeNow
                && IsWithinEventPeriod(eventItem, metric.EndedAtUtc.ToLocalTime().Date)
                && TryGameMissionConsentCutoff(metric.UserName, consentCutoffs, out _))
            .GroupBy(metric =>
                InputSecurity.NormalizeMemberIdentifier(metric.UserName, 100, "").ToUpperInvariant()
                + "\n" + (string.IsNullOrWhiteSpace(metric.RiotMatchId) ? "data:" + metric.DataId : "match:" + metric.RiotMatchId),
                StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A competition pays nothing until every grouped match has a resolved record.
        if (competition && groupedMetrics.Any(group => !group.Any(IsGameMissionRecordResolved)))
        {
            // One unresolved match from any member blocks the whole competition, not just that
            // member.
            return Array.Empty<LegacyGameMissionRewardCandidateSnapshot>();
        }

        // In consecutive mode, a member with any uncertain match is dropped entirely, because a
        // gap or wrong result could break or fake a streak.
        var consecutive = eventItem.Goals?.RequiredAchievedGameCountMode == "consecutive";
        var uncertainMembers = consecutive
            // An unresolved match, or one whose official rows disagree on the result, makes the
            // member uncertain; such members are excluded instead of credited.
            ? groupedMetrics.Where(group => !group.Any(IsGameMissionRecordResolved)
                || group.Where(IsOfficialGameMissionRecord).Select(metric => metric.Win).Distinct().Count() > 1)
                .Select(group => InputSecurity.NormalizeMemberIdentifier(group.First().UserName, 100, ""))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Pick one representative per match: official rows first, then rows with match data,
        // then the latest end time, with the data id as the final tie-break.
        var selectedMatches = groupedMetrics
            .Select(group => group
                .OrderByDescending(IsOfficialGameMissionRecord)
                .ThenByDescending(metric => metric.HasMatchData)
                .ThenByDescending(metric => metric.EndedAtUtc)
                .ThenBy(metric => metric.DataId, StringComparer.Ordinal)
                .First())
            .Where(metric =>
                IsOfficialGameMissionRecord(metric)
                && !metric.IsRemake
                && !uncertainMembers.Contains(InputSecurity.NormalizeMemberIdentifier(metric.UserName, 100, ""))
                && TryGameMissionConsentCutoff(metric.UserName, consentCutoffs, out var cutoff)
                && metric.StartedAtUtc >= cutoff)
            .OrderBy(metric => metric.EndedAtUtc)
            .ThenBy(metric => metric.DataId, StringComparer.Ordinal)
            .ToList();

        // Collects each completion that BuildEventProgress reports through its callback, together
        // with the occurrence number it supplies.
        var completed = new List<(ClientMarketingMatchMetrics Metric, int Occurrence)>();
        foreach (var memberGroup in selectedMatches.GroupBy(metric => InputSecurity.NormalizeMemberIdentifier(metric.UserName, 100, ""), StringComparer.OrdinalIgnoreCase))
        {
            // Only game metrics feed progress here: the order list is empty and the extra string
            // argument is blank.
            BuildEventProgress(memberGroup.Key, kind, eventItem, memberGroup.ToList(), Array.Empty<ProductOrderRecordSnapshot>(), "",
                (metric, occurrence) => completed.Add((metric, occurrence)));
        }

        // Global payout order is earliest end time first, then data id, then member id. This keeps
        // the cap and competition ranks deterministic across runs.
        IEnumerable<(ClientMarketingMatchMetrics Metric, int Occurrence)> payouts = completed
            .OrderBy(item => item.Metric.EndedAtUtc)
            .ThenBy(item => item.Metric.DataId, StringComparer.Ordinal)
            .ThenBy(item => InputSecurity.NormalizeMemberIdentifier(item.Metric.UserName, 100, ""), StringComparer.Ordinal);
        // A limit of zero or less means no cap.
        if (eventItem.RewardPayoutLimitCount > 0)
        {
            payouts = payouts.Take(eventItem.RewardPayoutLimitCount);
        }

        // Min cannot see an empty list, because empty rewards returned earlier. Non-competition
        // candidates all get this lowest rank number. Competition candidates get 1, 2, 3… in
        // payout order.
        var achievementRank = rewards.Min(reward => reward.Rank);
        // ConsentAtUtc holds the member's cutoff in round-trip format, or an empty string if the
        // lookup fails.
        return payouts.Select((item, index) =>
            new LegacyGameMissionRewardCandidateSnapshot(
                InputSecurity.NormalizeMemberIdentifier(item.Metric.UserName, 100, ""),
                item.Metric.PcNumber,
                item.Metric.DataId,
                item.Occurrence,
                competition ? index + 1 : achievementRank)
            {
                SourceMatchId = item.Metric.RiotMatchId,
                ConsentAtUtc = TryGameMissionConsentCutoff(item.Metric.UserName, consentCutoffs, out var consent)
                    ? consent.ToString("O", CultureInfo.InvariantCulture) : ""
            }).ToList();
    }

    /// <summary>
    /// Thin public entry that forwards to PreparedGameMissionRecords.Create with the same
    /// arguments.
    /// </summary>
    public static PreparedGameMissionRecords PrepareGameMissionRecords(
        string gameKind,
        IReadOnlyList<RiotLeagueGameDataSnapshot>? leagueRecords = null,
        IReadOnlyList<RiotValorantGameDataSnapshot>? valorantRecords = null,
        IReadOnlyList<PubgGameDataSnapshot>? pubgRecords = null)
        => PreparedGameMissionRecords.Create(gameKind, leagueRecords, valorantRecords, pubgRecords);

    /// <summary>
    /// Emits one game_win object per member and official match id. Only official, non-remake wins
    /// whose start precedes their end are counted. Keys compare case-insensitively, so "ab|X1" and
    /// "AB|x1" merge.
    /// </summary>
    public static IReadOnlyList<JsonObject> BuildRewardMarketingOfficialWinObservations(
        string gameKind,
        IReadOnlyList<RiotLeagueGameDataSnapshot>? leagueRecords = null,
        IReadOnlyList<RiotValorantGameDataSnapshot>? valorantRecords = null,
        IReadOnlyList<PubgGameDataSnapshot>? pubgRecords = null)
    {
        var kind = MarketingGameKinds.Normalize(gameKind);
        // The label is a Korean game name. Any kind other than valorant or PUBG falls back to the
        // League label.
        var gameLabel = kind == "valorant" ? "발로란트"
            : kind == "pubg-battlegrounds" ? "배틀그라운드" : "리그오브레전드";
        return ExtractGameMissionMetrics(kind, leagueRecords, valorantRecords, pubgRecords)
            .Where(metric => IsOfficialGameMissionRecord(metric) && !metric.IsRemake && metric.Win
                && metric.StartedAtUtc < metric.EndedAtUtc)
            .GroupBy(metric => metric.UserName + "|" + metric.RiotMatchId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // A grouped key must select one deterministic row, never whichever
                // source order the rows happened to list first.
                var metric = group.OrderBy(row => row.DataId, StringComparer.Ordinal).First();
                // Ranked queues or modes map to the Korean "ranked" label and normal ones to
                // "normal". Anything else uses a per-game display name. PUBG reads the match type
                // from the record whose data id matches, falling back to the metric's mode string.
                var mode = kind == "league-of-legends"
                    ? (IsLeagueOfLegendsRankedQueue(metric.QueueId) ? "랭크"
                        : IsLeagueOfLegendsNormalQueue(metric.QueueId) ? "일반"
                        : ResolveLeagueOfLegendsGameModeDisplayName(metric))
                    : kind == "valorant"
                        ? (metric.RiotGameMode.Equals("competitive", StringComparison.OrdinalIgnoreCase) ? "랭크"
                            : metric.RiotGameMode.Equals("unrated", StringComparison.OrdinalIgnoreCase) ? "일반"
                            : ResolveValorantGameModeDisplayName(metric.RiotGameMode))
                        : PubgRewardMarketingMode(pubgRecords?.FirstOrDefault(record => record.DataId == metric.DataId)?.PubgMatchDataJson, metric.RiotGameMode);
                // The id hashes the upper-cased member and match, so it is stable regardless of
                // the case stored in the rows. Minutes are truncated and clamped to the int range.
                // legacySourceIds lists every merged row, not only the chosen one.
                return new JsonObject
                {
                    ["id"] = "game:" + gameLabel + ":" + RewardMarketingRules.Id(
                        metric.UserName.ToUpperInvariant() + "|" + metric.RiotMatchId.ToUpperInvariant()),
                    ["type"] = "game_win",
                    ["memberId"] = metric.UserName,
                    ["seat"] = metric.PcNumber,
                    ["game"] = gameLabel,
                    ["mode"] = mode,
                    ["at"] = metric.EndedAtUtc.ToString("O"),
                    ["startedAtUtc"] = metric.StartedAtUtc.ToString("O"),
                    ["verified"] = true,
                    ["minutes"] = (int)Math.Clamp((metric.EndedAtUtc - metric.StartedAtUtc).TotalMinutes, 0, int.MaxValue),
                    ["officialMatchId"] = metric.RiotMatchId,
                    ["legacySourceIds"] = new JsonArray(group.Select(row => (JsonNode?)JsonValue.Create("game:" + gameLabel + ":" + row.DataId)).ToArray())
                };
            })
            .ToArray();
    }

    private sealed partial record ClientMarketingGameRecordBuildResult(DateTime SortKeyUtc, ClientMarketingGameRecordItem Record);

    /// <summary>
    /// Reads data.attributes.matchType from the provider JSON, case-insensitively. "competitive"
    /// maps to the ranked label and "official" to the normal label. Blank JSON, a missing path or
    /// any other value returns the fallback unchanged.
    /// </summary>
    private static string PubgRewardMarketingMode(string? providerJson, string fallback)
    {
        if (string.IsNullOrWhiteSpace(providerJson))
        {
            return fallback;
        }
        return (JsonNode.Parse(providerJson)?["data"]?["attributes"]?["matchType"]?.ToString() ?? string.Empty).ToLowerInvariant() switch
        {
            "competitive" => "랭크",
            "official" => "일반",
            _ => fallback
        };
    }
}

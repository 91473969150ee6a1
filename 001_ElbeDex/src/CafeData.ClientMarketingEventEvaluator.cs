/*
 * Prepares per-game match records for marketing game missions and reads the stats of each match by
 * metric name. A metric name is first resolved to a source path through its goal metric definition
 * for the game kind, falling back to the normalized metric name, and that path is then looked up
 * in the numeric, text or boolean stat maps. PreparedGameMissionRecords is built once from one
 * snapshot list chosen by the normalized game kind. It then serves exclusion lists and period
 * evaluations, which both pass the metrics read for the eligible members to the shared evaluation
 * core. GameMissionConsentLookup caches each member's consent cutoff so that it is resolved at
 * most once per lookup instance.
 */
namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    private sealed partial record ClientMarketingMatchMetrics
    {
        public int QuadraKills { get; init; }

        public int PentaKills { get; init; }

        /// <summary>
        /// Keyed by resolved source path, the same key TryGetNumber builds from a metric name.
        /// </summary>
        public IReadOnlyDictionary<string, double> NumberStats { get; init; }

        public IReadOnlyDictionary<string, string> TextStats { get; init; }

        public IReadOnlyDictionary<string, bool> BooleanStats { get; init; }

        /// <summary>
        /// Returns false when no usable source path resolves or the path has no numeric stat; the
        /// value is then 0.
        /// </summary>
        public bool TryGetNumber(string metric, out double value)
        {
            value = 0;
            var sourcePath = FindGoalMetricDefinition(GameKind, metric)?.SourcePath
                ?? NormalizeGoalMetricForGame(GameKind, metric);
            return !string.IsNullOrWhiteSpace(sourcePath)
                && NumberStats.TryGetValue(sourcePath, out value);
        }

        /// <summary>
        /// Multi-valued text stats are stored under keys of the form "path#suffix". For path
        /// "agent" with "agent#1" = "Jett" and "agent#2" = "jett ", the result is a single "Jett",
        /// because trimmed values are deduplicated case-insensitively.
        /// </summary>
        public bool TryGetTextValues(string metric, out IReadOnlyList<string> values)
        {
            values = Array.Empty<string>();
            var definition = FindGoalMetricDefinition(GameKind, metric);
            var sourcePath = definition?.SourcePath
                ?? NormalizeGoalMetricForGame(GameKind, metric);
            // A missing or blank exact value does not fail the lookup; the method falls back to
            // the suffixed entries alone and succeeds only if at least one of them is non-blank.
            if (string.IsNullOrWhiteSpace(sourcePath)
                || !TextStats.TryGetValue(sourcePath, out var raw)
                || string.IsNullOrWhiteSpace(raw))
            {
                values = TextStats
                    .Where(item => item.Key.StartsWith(sourcePath + "#", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Value))
                    .Select(item => item.Value.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return values.Count > 0;
            }
            // The exact value comes first, followed by the suffixed values. This branch succeeds
            // even when no suffixed entry exists.
            values = (new[] { raw.Trim() }).Concat(TextStats
                .Where(item => item.Key.StartsWith(sourcePath + "#", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Value))
                .Select(item => item.Value.Trim())).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return true;
        }

        public bool TryGetBoolean(string metric, out bool value)
        {
            value = false;
            var sourcePath = FindGoalMetricDefinition(GameKind, metric)?.SourcePath
                ?? NormalizeGoalMetricForGame(GameKind, metric);
            return !string.IsNullOrWhiteSpace(sourcePath)
                && BooleanStats.TryGetValue(sourcePath, out value);
        }
    }

    /// <summary>
    /// A null cutoff map turns the restriction off, as Enabled reports.
    /// </summary>
    private sealed class GameMissionConsentLookup(IReadOnlyDictionary<string, DateTime> cutoffs)
    {
        /// <summary>
        /// Caches both hits and misses per member with ordinal keys, so member ids that differ only
        /// in case are resolved separately.
        /// </summary>
        private readonly Dictionary<string, (bool Found, DateTime Cutoff)> values =
            new(StringComparer.Ordinal);

        public bool TryGet(string memberId, out DateTime cutoff)
        {
            if (!values.TryGetValue(memberId, out var result))
            {
                // Misses are stored too (Found false), so repeated records of a member without
                // consent do not resolve the cutoff again.
                result = (TryGameMissionConsentCutoff(memberId, cutoffs, out cutoff), cutoff);
                values.Add(memberId, result);
            }

            cutoff = result.Cutoff;
            return result.Found;
        }

        /// <summary>A lookup without a cutoff map does not restrict records.</summary>
        public bool Enabled => cutoffs is not null;

        /// <summary>A record counts only when the member consented at or before its time.</summary>
        public bool Allows(string memberId, DateTime playedAtUtc)
            => TryGet(memberId, out var cutoff) && cutoff <= playedAtUtc;
    }

    public sealed partial class PreparedGameMissionRecords
    {
        private readonly string gameKind;
        private readonly Entry[] entries;

        private PreparedGameMissionRecords(string gameKind, Entry[] entries)
        {
            this.gameKind = gameKind;
            this.entries = entries;
        }

        public int Count => entries.Length;
        /// <summary>
        /// Counts only the entries flagged HasSource, so it can be lower than Count.
        /// </summary>
        public int RetainedSourceRecordCount => entries.Count(entry => entry.HasSource);

        /// <summary>
        /// Only the list that matches the normalized kind is read, and a null list yields no
        /// entries. Any kind other than "valorant" or "pubg-battlegrounds" falls back to the League
        /// list. Each entry keeps its extraction as a delegate that does not run until it is
        /// invoked.
        /// </summary>
        internal static PreparedGameMissionRecords Create(
            string gameKind,
            IReadOnlyList<RiotLeagueGameDataSnapshot>? league,
            IReadOnlyList<RiotValorantGameDataSnapshot>? valorant,
            IReadOnlyList<PubgGameDataSnapshot>? pubg)
        {
            var normalized = MarketingGameKinds.Normalize(gameKind);
            Entry[] prepared = normalized switch
            {
                "valorant" => (valorant ?? Array.Empty<RiotValorantGameDataSnapshot>()).Select(record => new Entry(
                    record.DataId,
                    record.UserName,
                    Stable(record.StartedAtUtc, record.EndedAtUtc),
                    () => ExtractOfficialValorantGameMissionMetrics(record))).ToArray(),
                "pubg-battlegrounds" => (pubg ?? Array.Empty<PubgGameDataSnapshot>()).Select(record => new Entry(
                    record.DataId,
                    record.UserName,
                    Stable(record.StartedAtUtc, record.EndedAtUtc),
                    () => ExtractOfficialPubgGameMissionMetrics(record))).ToArray(),
                _ => (league ?? Array.Empty<RiotLeagueGameDataSnapshot>()).Select(record => new Entry(
                    record.DataId,
                    record.UserName,
                    Stable(record.StartedAtUtc, record.EndedAtUtc),
                    () => ExtractOfficialLeagueGameMissionMetrics(record))).ToArray()
            };
            // The normalized kind is stored so that later validation and evaluation use the same
            // key that chose the list.
            return new PreparedGameMissionRecords(normalized, prepared);
        }

        /// <summary>
        /// A record counts as stable only when both its start and end timestamps pass the legacy
        /// League check.
        /// </summary>
        private static bool Stable(string start, string end)
            => IsStableLegacyLeagueTimestamp(start) && IsStableLegacyLeagueTimestamp(end);

        /// <summary>
        /// Membership uses the comparer of the set passed in, while the returned ids are
        /// deduplicated case-insensitively.
        /// </summary>
        public string[] ExcludedDataIds(IReadOnlySet<string> eligibleMembers)
            => entries
                .Where(entry => !eligibleMembers.Contains(entry.UserName))
                .Select(entry => entry.DataId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

        public IReadOnlyList<GameMissionEvaluationSnapshot> EvaluatePeriods(
            LeagueOfLegendsMarketingEventSnapshot item,
            DateTime now,
            IReadOnlyDictionary<string, DateTime>? consentCutoffs = null,
            IReadOnlySet<string>? eligibleMembers = null)
        {
            // Yields an empty list when the event has no game mission or fails validation for this
            // game kind.
            return item.GameMission is not null && GameMissionDefaults.ValidateEvent(item, gameKind, out _)
                ? EvaluateGameMissionPeriodsCore(gameKind, item, now, ReadMetrics(eligibleMembers), consentCutoffs)
                : [];
        }

        /// <summary>
        /// Evaluates one period chosen by key. Unlike EvaluatePeriods it has no validation guard
        /// here, and it converts now to UTC before passing it on.
        /// </summary>
        public GameMissionEvaluationSnapshot Evaluate(
            LeagueOfLegendsMarketingEventSnapshot item,
            DateTime now,
            string periodKey,
            IReadOnlyDictionary<string, DateTime>? consentCutoffs = null,
            IReadOnlySet<string>? eligibleMembers = null)
            => EvaluateGameMissionCore(
                gameKind,
                item,
                GameMissionDefaults.AsUtc(now),
                ReadMetrics(eligibleMembers),
                periodKey,
                consentCutoffs);
    }
}

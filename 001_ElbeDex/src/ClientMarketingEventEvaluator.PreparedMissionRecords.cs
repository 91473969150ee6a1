/*
 * Evaluates legacy game mission rewards from prepared per-user match metrics that are loaded
 * lazily and only for users passing a filter. EvaluateLegacy hands the core a loader that keeps
 * entries whose user has a consent cutoff, while ReadMetrics filters by an optional member set.
 * Each Entry guards its loader and cached result with one lock, caching only when stable.
 */
using System.Text.Json;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    public sealed partial class PreparedGameMissionRecords
    {
        public IReadOnlyList<LegacyGameMissionRewardCandidateSnapshot> EvaluateLegacy(
            LeagueOfLegendsMarketingEventSnapshot item,
            DateTime now,
            IReadOnlyDictionary<string, DateTime> consentCutoffs)
        {
            // The metrics are read only when the core invokes this delegate, not when
            // EvaluateLegacy is called.
            return EvaluateLegacyGameMissionRewardsCore(
                gameKind,
                item,
                now,
                null,
                null,
                null,
                consentCutoffs,
                () => entries
                    .Where(entry => consentCutoffs.ContainsKey(entry.UserName))
                    .Select(entry => entry.Read())
                    .ToList());
        }

        private List<ClientMarketingMatchMetrics> ReadMetrics(IReadOnlySet<string>? eligibleMembers)
        {
            // A null set applies no filter, so every entry is read.
            return entries
                .Where(entry => eligibleMembers == null || eligibleMembers.Contains(entry.UserName))
                .Select(entry => entry.Read())
                .ToList();
        }

        private sealed class Entry
        {
            /// <summary>
            /// When false, Read reruns the loader on every call instead of caching its result.
            /// </summary>
            private readonly bool stable;
            private readonly object gate = new();
            private Func<ClientMarketingMatchMetrics>? source;
            private ClientMarketingMatchMetrics? metric;

            public Entry(string dataId, string userName, bool stable, Func<ClientMarketingMatchMetrics> load)
            {
                this.stable = stable;
                source = load;
                DataId = dataId;
                UserName = userName;
            }

            public string DataId { get; }
            public string UserName { get; }
            /// <summary>
            /// Turns false once a stable entry has cached its metric and dropped its loader.
            /// </summary>
            public bool HasSource
            {
                get
                {
                    lock (gate)
                    {
                        return source != null;
                    }
                }
            }

            /// <summary>
            /// The lock makes concurrent first reads of a stable entry run the loader only once;
            /// unstable entries rerun it, one caller at a time.
            /// </summary>
            public ClientMarketingMatchMetrics Read()
            {
                lock (gate)
                {
                    if (metric != null)
                    {
                        return metric;
                    }

                    var parsed = source!();
                    if (stable)
                    {
                        metric = parsed;
                        // Releasing the loader frees whatever it captured, and later reads return
                        // the cached metric.
                        source = null;
                    }
                    return parsed;
                }
            }
        }
    }
}

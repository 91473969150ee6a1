/*
 * Declares the data shapes nested in the evaluator: one positional record of a single
 * participant's match statistics, and one partial metrics record. The metrics record pairs
 * session, player and processing identity, passed positionally, with game outcome values set
 * through init-only properties. Those properties default to zero, false, empty strings or an empty
 * list, so a record built only from its positional arguments holds no null strings or lists.
 */
using System.Text.Json;

namespace ElbeDex;

public static partial class ClientMarketingEventEvaluator
{
    private sealed partial record ClientMarketingGameRecordBuildResult;

    /// <summary>
    /// Record equality compares all eighteen members by value; counts are ints, while damage,
    /// longest kill and the three distances are doubles.
    /// </summary>
    private sealed record PubgParticipantStats(
        int Kills,
        int Deaths,
        int Assists,
        double DamageDealt,
        int WinPlace,
        int PlayMinutes,
        string GameMode,
        string MapName,
        string Shard,
        int Dbnos,
        int HeadshotKills,
        double LongestKill,
        int Heals,
        int Boosts,
        int Revives,
        double WalkDistance,
        double RideDistance,
        double SwimDistance);

    private sealed partial record ClientMarketingMatchMetrics(
        string DataId,
        string SessionId,
        string PcNumber,
        string UserName,
        string PlayerPuuid,
        string PlayerDisplayName,
        string PlayerGameName,
        string PlayerTagLine,
        string RiotMatchId,
        string ProcessingStatus,
        string ProcessingMessage,
        bool CompletedNormally,
        DateTime StartedAtUtc,
        DateTime EndedAtUtc,
        bool HasMatchData)
    {
        /// <summary>
        /// A metrics record for any other game must set this in its initializer, or it keeps the
        /// league-of-legends label.
        /// </summary>
        public string GameKind { get; init; } = "league-of-legends";
        public string ChampionName { get; init; } = string.Empty;
        public bool Win { get; init; }
        public int Kills { get; init; }
        public int Deaths { get; init; }
        public int Assists { get; init; }
        public int VisionScore { get; init; }
        public int CreepScore { get; init; }
        public int GoldEarned { get; init; }
        public int DamageDealtToChampions { get; init; }
        public int DamageTaken { get; init; }
        public int PlayMinutes { get; init; }
        public bool IsRemake { get; init; }
        public int QueueId { get; init; }
        public string RiotGameMode { get; init; } = string.Empty;
        public int MapId { get; init; }
        public int ChampionLevel { get; init; }
        public int SummonerSpell1Id { get; init; }
        public int SummonerSpell2Id { get; init; }
        public int PrimaryRuneId { get; init; }
        public int SecondaryRuneStyleId { get; init; }
        /// <summary>
        /// The default is a shared empty array, so callers can enumerate the items without a null
        /// check.
        /// </summary>
        public IReadOnlyList<int> ItemIds { get; init; } = Array.Empty<int>();
        public string TeamPosition { get; init; } = string.Empty;
        public string Lane { get; init; } = string.Empty;
        public int DoubleKills { get; init; }
        public int TripleKills { get; init; }
    }
}

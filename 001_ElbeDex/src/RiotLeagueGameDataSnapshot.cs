/*
 * Immutable record describing one recorded League game at a store PC: the player, its phases,
 * local and Riot match JSON, processing retry state and replay file details. Times are strings,
 * and the trailing optional parameters default to empty or zero.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace ElbeDex;

public sealed record RiotLeagueGameDataSnapshot(
    string DataId,
    string SessionId,
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string PcNumber,
    string MachineName,
    string UserName,
    string SummonerPuuid,
    string SummonerGameName,
    string SummonerTagLine,
    string SummonerDisplayName,
    IReadOnlyList<RiotLeagueGamePhaseSnapshot> Phases,
    string StartedAtUtc,
    string EndedAtUtc,
    bool CompletedNormally,
    string LocalGameDataJson,
    string RiotMatchId,
    string RiotMatchDataJson,
    string ProcessingStatus,
    string ProcessingMessage,
    string SubmittedAtUtc,
    string ProcessedAtUtc,
    string LastProcessingAttemptAtUtc = "",
    string NextProcessingAttemptAtUtc = "",
    int ProcessingAttemptCount = 0,
    string ReplayPath = "",
    string ReplayFileName = "",
    string ReplayMetadataJson = "",
    string ReplayStoragePath = "",
    string ReplayContentHash = "",
    long ReplaySizeBytes = 0)
{
    /// <summary>
    /// Only code in this assembly can set this, through an initializer; unlike the next property,
    /// it is not excluded from JSON.
    /// </summary>
    public GameDetailSummarySnapshot DetailSummary { get; internal init; }

    /// <summary>
    /// Recomputed from this record on every read, and left out of JSON.
    /// </summary>
    [JsonIgnore]
    public GameDetailSummarySnapshot CurrentDetailSummary => GameDetailSummaryStorage.Current(this);
}

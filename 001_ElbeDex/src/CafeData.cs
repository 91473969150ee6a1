/*
 * Two immutable records hold a finished game session: one carries the session, machine, player
 * identity, phase snapshots and optional replay details, and the other wraps it with store
 * identity.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

/// <summary>
/// Timestamps stay as unparsed strings. The local-data and replay fields default to empty strings
/// and a zero size, so callers without a replay can leave them out.
/// </summary>
public sealed record RiotLeagueGameSessionSubmitRequest(
    string SessionId,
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
    string LocalGameDataJson = "",
    string ClientVersion = "",
    string RiotMatchId = "",
    string ReplayPath = "",
    string ReplayFileName = "",
    string ReplayMetadataJson = "",
    string ReplayStoragePath = "",
    string ReplayContentHash = "",
    long ReplaySizeBytes = 0);

/// <summary>
/// Nests the whole session record unchanged and adds only the store's identity and counter
/// endpoint.
/// </summary>
public sealed record CentralRiotLeagueGameSessionSubmitRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    RiotLeagueGameSessionSubmitRequest Session);

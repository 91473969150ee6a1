/*
 * Immutable records carry a Valorant sync result, a page of Valorant snapshots and a PUBG session
 * submission. A PUBG session can also be wrapped with store details.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record RiotValorantGameDataSyncResult(
    bool Success,
    string Message,
    string DataId,
    string SessionId);

public sealed record RiotValorantGameDataPageSnapshot(
    IReadOnlyList<RiotValorantGameDataSnapshot> Items,
    int TotalCount,
    int Page,
    int PageSize);

/// <summary>
/// The last four fields default to empty strings, so callers may omit them. Start and end times are
/// held as strings, not parsed dates.
/// </summary>
public sealed record PubgGameSessionSubmitRequest(
    string SessionId,
    string PcNumber,
    string MachineName,
    string UserName,
    string PlayerName,
    string Shard,
    string ReplayPath,
    string ReplayFileName,
    string ReplayMetadataJson,
    string StartedAtUtc,
    string EndedAtUtc,
    bool CompletedNormally,
    string LocalGameDataJson = "",
    string ClientVersion = "",
    string AccountId = "",
    string PubgMatchId = "");

/// <summary>
/// Pairs one PUBG session with the store that sends it and that store's counter-server endpoint.
/// </summary>
public sealed record CentralPubgGameSessionSubmitRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    PubgGameSessionSubmitRequest Session);

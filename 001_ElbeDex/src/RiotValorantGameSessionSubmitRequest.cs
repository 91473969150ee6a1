/*
 * Two immutable records describe a Valorant game session: one holds the machine, player, phase
 * snapshots and string timestamps, and the other nests it beside store and counter-server details.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// The last three values default to empty strings when a caller leaves them out.
/// </summary>
public sealed record RiotValorantGameSessionSubmitRequest(
    string SessionId,
    string PcNumber,
    string MachineName,
    string UserName,
    string PlayerPuuid,
    string PlayerGameName,
    string PlayerTagLine,
    string PlayerDisplayName,
    IReadOnlyList<RiotLeagueGamePhaseSnapshot> Phases,
    string StartedAtUtc,
    string EndedAtUtc,
    bool CompletedNormally,
    string LocalGameDataJson = "",
    string ClientVersion = "",
    string RiotMatchId = "");

public sealed record CentralRiotValorantGameSessionSubmitRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    RiotValorantGameSessionSubmitRequest Session);

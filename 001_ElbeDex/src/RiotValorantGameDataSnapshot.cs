/*
 * Immutable records hold one captured Valorant game's session, store, machine, player, phase and
 * match data with its processing state, plus the result of a central session sync, which may carry
 * that game record.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record RiotValorantGameDataSnapshot(
    string DataId,
    string SessionId,
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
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
    string LocalGameDataJson,
    string RiotMatchId,
    string RiotMatchDataJson,
    string ProcessingStatus,
    string ProcessingMessage,
    string SubmittedAtUtc,
    string ProcessedAtUtc,
    string LastProcessingAttemptAtUtc = "",
    string NextProcessingAttemptAtUtc = "",
    int ProcessingAttemptCount = 0)
{
    /// <summary>
    /// With internal init, only this assembly can set it, in an initializer or with-expression.
    /// </summary>
    public GameDetailSummarySnapshot? DetailSummary { get; internal init; }

    /// <summary>
    /// System.Text.Json skips this computed value, and each read calls
    /// GameDetailSummaryStorage.Current again.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public GameDetailSummarySnapshot? CurrentDetailSummary => GameDetailSummaryStorage.Current(this);
}

public sealed record CentralRiotValorantGameSessionSyncResult(
    bool Success,
    string Message,
    string SessionId,
    string RiotMatchId,
    string ProcessingStatus,
    RiotValorantGameDataSnapshot? Data = null);

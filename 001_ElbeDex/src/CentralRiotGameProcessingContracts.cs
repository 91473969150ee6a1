/*
 * Defines two immutable value records: a queued game-processing entry and a game phase paired with
 * its observation time.
 */
namespace ElbeDex;

/// <summary>
/// Timestamps stay plain strings, so nothing here parses or checks their format; records with equal
/// field values compare equal.
/// </summary>
public sealed record CentralRiotGameProcessingQueueItemSnapshot(
    string QueueId,
    string GameKind,
    string GameDisplayName,
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string SessionId,
    string PcNumber,
    string MachineName,
    string UserName,
    string PlayerPuuid,
    string PlayerDisplayName,
    string PhaseSummary,
    string StartedAtUtc,
    string EndedAtUtc,
    bool CompletedNormally,
    string RiotMatchId,
    string ProcessingStatus,
    string StatusDisplayName,
    string ProcessingMessage,
    string SubmittedAtUtc,
    string LastUpdatedAtUtc);

public sealed record RiotLeagueGamePhaseSnapshot(string Phase, string ObservedAtUtc);

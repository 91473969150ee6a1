/*
 * Holds one game session's recorded data as an immutable record, with timestamps kept as strings
 * and the processing-attempt fields defaulting to empty and zero.
 */
namespace ElbeDex;

public sealed record PubgGameDataSnapshot(
    string DataId,
    string SessionId,
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string PcNumber,
    string MachineName,
    string UserName,
    string PlayerName,
    string Shard,
    string AccountId,
    string ReplayPath,
    string ReplayFileName,
    string ReplayMetadataJson,
    string StartedAtUtc,
    string EndedAtUtc,
    bool CompletedNormally,
    string LocalGameDataJson,
    string PubgMatchId,
    string PubgMatchDataJson,
    string ProcessingStatus,
    string ProcessingMessage,
    string SubmittedAtUtc,
    string ProcessedAtUtc,
    string LastProcessingAttemptAtUtc = "",
    string NextProcessingAttemptAtUtc = "",
    int ProcessingAttemptCount = 0)
{
    /// <summary>
    /// Only code in this assembly can set this, and only during initialization.
    /// </summary>
    public GameDetailSummarySnapshot? DetailSummary { get; internal init; }

    /// <summary>
    /// Excluded from JSON serialization and computed on each read from GameDetailSummaryStorage.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public GameDetailSummarySnapshot? CurrentDetailSummary => GameDetailSummaryStorage.Current(this);
}

/*
 * Reports a session sync outcome, with an optional data snapshot attached.
 */
namespace ElbeDex;

public sealed record CentralPubgGameSessionSyncResult(
    bool Success,
    string Message,
    string SessionId,
    string PubgMatchId,
    string ProcessingStatus,
    PubgGameDataSnapshot? Data = null);

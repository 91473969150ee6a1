/*
 * Immutable results that pair a success flag and message with identifiers from a session sync, a
 * game data sync or a replay upload.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record CentralRiotLeagueGameSessionSyncResult(
    bool Success,
    string Message,
    string SessionId,
    string RiotMatchId,
    string ProcessingStatus,
    RiotLeagueGameDataSnapshot? Data = null);

public sealed record RiotLeagueGameDataSyncResult(
    bool Success,
    string Message,
    string DataId,
    string SessionId);

/// <summary>
/// Size is a long, so byte counts past int range fit; Data defaults to null when omitted.
/// </summary>
public sealed record RiotLeagueReplayUploadResult(
    bool Success,
    string Message,
    string SessionId,
    string ReplayFileName,
    string ReplayStoragePath,
    long ReplaySizeBytes,
    string ReplayContentHash,
    RiotLeagueGameDataSnapshot? Data = null);

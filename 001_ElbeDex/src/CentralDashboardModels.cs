/*
 * Immutable records for a central dashboard: a processing-queue snapshot with overall totals plus
 * per-store and per-item lists, and a request that updates game API keys, enable flags, routing
 * and a request-rate limit.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// The counts are plain values and nothing here checks them against the Stores or Items lists.
/// </summary>
public sealed record CentralRiotGameProcessingQueueSnapshot(
    string GeneratedAtUtc,
    int StoreCount,
    int TotalQueueCount,
    int ProcessingCount,
    int WaitingCount,
    IReadOnlyList<CentralRiotGameProcessingQueueStoreSnapshot> Stores,
    IReadOnlyList<CentralRiotGameProcessingQueueItemSnapshot> Items);

public sealed record CentralRiotGameProcessingQueueStoreSnapshot(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string ComputerName,
    int QueueCount,
    int ProcessingCount,
    int WaitingCount,
    string LastQueuedAtUtc);

/// <summary>
/// Only the first four parameters are required; omitted ones default to empty per-game keys,
/// enabled games, "steam,kakao" shard routing and 30 requests per minute.
/// </summary>
public sealed record CentralRiotApiSettingsUpdateRequest(
    bool IsEnabled,
    string ApiKey,
    string RegionalRouting,
    string PlatformRouting,
    string LeagueApiKey = "",
    string ValorantApiKey = "",
    bool LeagueApiEnabled = true,
    bool ValorantApiEnabled = true,
    string PubgApiKey = "",
    bool PubgApiEnabled = true,
    string PubgShardRouting = "steam,kakao",
    int RequestsPerMinuteLimit = 30);

/*
 * Two immutable records describe the central game-API settings: one holds the raw API keys,
 * per-game switches, routing values and a rate limit, while the view form replaces each key with a
 * configured flag and a preview string.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using Npgsql;
using Microsoft.Win32;

namespace ElbeDex
{
    /// <summary>
    /// Every parameter has a default, so a bare construction gives enabled APIs, "asia"/"kr"
    /// routing, PUBG shards as a comma-separated "steam,kakao" list, and a 30-per-minute request
    /// limit.
    /// </summary>
    public sealed record CentralRiotApiSettingsSnapshot(
        bool IsEnabled = true,
        string ApiKey = "",
        string RegionalRouting = "asia",
        string PlatformRouting = "kr",
        string UpdatedAtUtc = "",
        string LeagueApiKey = "",
        string ValorantApiKey = "",
        bool LeagueApiEnabled = true,
        bool ValorantApiEnabled = true,
        string PubgApiKey = "",
        bool PubgApiEnabled = true,
        string PubgShardRouting = "steam,kakao",
        int RequestsPerMinuteLimit = 30);

    /// <summary>
    /// The first six values must be passed; the rest default, with every Configured flag false and
    /// the other defaults matching the settings record.
    /// </summary>
    public sealed record CentralRiotApiSettingsViewSnapshot(
        bool IsEnabled,
        bool ApiKeyConfigured,
        string ApiKeyPreview,
        string RegionalRouting,
        string PlatformRouting,
        string UpdatedAtUtc,
        bool LeagueApiKeyConfigured = false,
        string LeagueApiKeyPreview = "",
        bool ValorantApiKeyConfigured = false,
        string ValorantApiKeyPreview = "",
        bool LeagueApiEnabled = true,
        bool ValorantApiEnabled = true,
        bool PubgApiKeyConfigured = false,
        string PubgApiKeyPreview = "",
        bool PubgApiEnabled = true,
        string PubgShardRouting = "steam,kakao",
        int RequestsPerMinuteLimit = 30);
}

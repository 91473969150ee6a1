/*
 * Holds weather-service settings defaults and immutable records for weather settings and member
 * external logins. Each has a full form and a view form. The weather view form carries configured
 * flags and previews in place of the raw API keys, plus the daily request limits.
 */
using System;

namespace ElbeDex;

public static class CentralWeatherSettingsDefaults
{
    public const int DailyRequestLimit = 100000;
    public const int SafetyDailyRequestLimit = 95000;
    public const int MinCacheMinutes = 10;
    public const int MaxCacheMinutes = 180;
    public const int DefaultCacheMinutes = 10;

    public static int NormalizeCacheMinutes(int cacheMinutes)
    {
        // Non-positive input falls back to the default before clamping, so 0 or -5 give 10, 5
        // rises to 10, 500 drops to 180, and 60 stays 60.
        return Math.Clamp(cacheMinutes <= 0 ? DefaultCacheMinutes : cacheMinutes, MinCacheMinutes, MaxCacheMinutes);
    }
}

public sealed record CentralMemberExternalLoginSnapshot(
    string Provider = "",
    string SubjectHash = "",
    string MemberId = "",
    string LinkedAtUtc = "",
    string LastUsedAtUtc = "",
    string DisplayHint = "");

public sealed record CentralMemberExternalLoginViewSnapshot(
    string Provider,
    string Label,
    string LinkedAtUtc,
    string LastUsedAtUtc,
    string DisplayHint);

public sealed record CentralWeatherSettingsSnapshot(
    bool IsEnabled = false,
    string KmaApiKey = "",
    int CacheMinutes = CentralWeatherSettingsDefaults.DefaultCacheMinutes,
    string UpdatedAtUtc = "",
    string MidKmaApiKey = "",
    string MidForecastServiceUrl = "https://apis.data.go.kr/1360000/MidFcstInfoService");

/// <summary>
/// The mid-range key fields have defaults, so callers can omit them.
/// </summary>
public sealed record CentralWeatherSettingsViewSnapshot(
    bool IsEnabled,
    bool KmaApiKeyConfigured,
    string KmaApiKeyPreview,
    int CacheMinutes,
    int DailyRequestLimit,
    int SafetyDailyRequestLimit,
    string UpdatedAtUtc,
    bool MidKmaApiKeyConfigured = false,
    string MidKmaApiKeyPreview = "",
    string MidForecastServiceUrl = "https://apis.data.go.kr/1360000/MidFcstInfoService");

/*
 * Holds immutable result records for central text-to-speech generation and audio download. It also
 * holds string constants for the processing state of Riot League games and the bounds for the
 * per-minute request limit of the Riot API. The two static helpers turn loose input into one of
 * those known values.
 */
using System;

namespace ElbeDex;

/// <summary>
/// The trailing parameters default to zero or null, so a caller can build a result without credit,
/// store or ledger data.
/// </summary>
public sealed record CentralTtsGenerationResult(
    bool Success,
    string Message,
    string AudioId,
    string FileName,
    string ContentType,
    long SizeBytes,
    string Sha256,
    string VoiceId,
    string TextLanguage,
    double SpeedFactor,
    bool FromCache,
    string DownloadPath,
    string CreatedAtUtc,
    int CharacterCount = 0,
    decimal CreditCostPerCharacter = 0m,
    decimal ChargedCredits = 0m,
    CentralStoreSnapshot? Store = null,
    CentralCreditLedgerEntrySnapshot? LedgerEntry = null);

public sealed record CentralTtsAudioDownloadResult(
    bool Success,
    string Message,
    string AudioId,
    string FileName,
    string ContentType,
    byte[] AudioBytes);

public static class CentralRiotLeagueGameProcessingStatuses
{
    public const string Processing = "processing";
    public const string Pending = "pending";
    public const string Processed = "processed";
    public const string ApiUnavailable = "api-unavailable";
    public const string ApiDisabled = "api-disabled";
    public const string Skipped = "skipped";
    public const string Failed = "failed";

    public static string Normalize(string? status)
    {
        // Trimming and lowercasing first lets " Processed " match. Null, empty and unknown text
        // all fall through to Pending.
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            Processing => Processing,
            Processed => Processed,
            ApiUnavailable => ApiUnavailable,
            ApiDisabled => ApiDisabled,
            Skipped => Skipped,
            Failed => Failed,
            _ => Pending,
        };
    }
}

public static class CentralRiotApiSettingsDefaults
{
    public const int MinRequestsPerMinuteLimit = 1;
    public const int MaxRequestsPerMinuteLimit = 600;
    public const int DefaultRequestsPerMinuteLimit = 30;

    public static int NormalizeRequestsPerMinuteLimit(int requestsPerMinuteLimit)
    {
        // Example: 0 or -5 becomes 30, 1000 is clamped to 600, and 45 stays 45.
        return Math.Clamp(
            requestsPerMinuteLimit <= 0 ? DefaultRequestsPerMinuteLimit : requestsPerMinuteLimit,
            MinRequestsPerMinuteLimit,
            MaxRequestsPerMinuteLimit);
    }
}

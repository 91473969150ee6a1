/*
 * Defines immutable records for company icon download results, recommendation thumbnail upload
 * requests and download results, and recommendation update requests, plus a helper that reduces
 * any registration request status text to one of three fixed values.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using Npgsql;
using NpgsqlTypes;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record CentralPaidGameCompanyIconDownloadResult(
    bool Success,
    string FileName,
    string ContentType,
    string UpdatedAtUtc,
    byte[] ImageBytes);

public sealed record CentralPaidGameRecommendationThumbnailUploadRequest(
    string FileName,
    string ContentType,
    string ImageBase64);

public sealed record CentralPaidGameRecommendationThumbnailDownloadResult(
    bool Success,
    string FileName,
    string ContentType,
    string UpdatedAtUtc,
    byte[] ImageBytes);

/// <summary>
/// Parameters after CaptionName have defaults, so callers may omit them: enabled, empty note,
/// limits of 1, partial caption matching off.
/// </summary>
public sealed record CentralPaidGameRecommendationUpdateRequest(
    string CompanyId,
    string GameName,
    string ProcessName,
    string CaptionName,
    bool IsEnabled = true,
    string Note = "",
    int ProcessNameLimit = 1,
    bool CaptionPartialMatchEnabled = false,
    int MaxConcurrentInstances = 1);

public static class CentralPaidGameRegistrationRequestStatuses
{
    public const string Pending = "pending";
    public const string Registered = "registered";
    public const string Rejected = "rejected";

    /// <summary>
    /// Trims and invariant-lowercases first, so " Rejected " yields "rejected"; null, empty or
    /// unrecognised text such as "done" falls to Pending.
    /// </summary>
    public static string Normalize(string? status)
    {
        return (status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Registered => Registered,
            Rejected => Rejected,
            _ => Pending
        };
    }
}

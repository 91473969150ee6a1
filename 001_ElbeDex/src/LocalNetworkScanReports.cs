/*
 * Immutable records describe a network scan report over a time window and the devices seen in it,
 * together with the fixed set of supported range keys and the duration each key stands for.
 */
using System;
using System.Collections.Generic;
using Npgsql;

namespace ElbeDex;

public sealed record NetworkReportDevice(
    string Mac, string Ip, string Name, string Seat, bool Self,
    DateTime FirstSeenAtUtc, DateTime LastSeenAtUtc, int SeenScans,
    bool OnlineNow, string Timeline);

/// <summary>
/// Callers may omit StorageHealthy and Scanning, which then default to true and false.
/// </summary>
public sealed record NetworkReport(
    string Range, DateTime FromUtc, DateTime ToUtc,
    int BucketMinutes, int Buckets, int ScanCount,
    DateTime? LatestScanAtUtc, int LatestScanDurationMs,
    IReadOnlyList<string> Subnets, string LatestError,
    IReadOnlyList<NetworkReportDevice> Devices,
    bool StorageHealthy = true, bool Scanning = false);

public static class NetworkReportRanges
{
    public static readonly IReadOnlyList<string> All = ["24h", "7d", "30d"];

    /// <summary>
    /// Matching is exact, so null, unknown keys and other casings such as "24H" all yield null.
    /// </summary>
    public static TimeSpan? Span(string? range) => (range ?? string.Empty) switch
    {
        "24h" => TimeSpan.FromHours(24),
        "7d" => TimeSpan.FromDays(7),
        "30d" => TimeSpan.FromDays(30),
        _ => null,
    };
}

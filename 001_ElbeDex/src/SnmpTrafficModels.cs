/*
 * Immutable records carry traffic rate readings: a per-check snapshot with rates, display text and
 * interface details, and a history holding read-only timestamped points.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them; HasRate defaults to true.
/// </summary>
public sealed record SnmpTrafficSnapshot(
    bool Success,
    string Message,
    string Host,
    int Port,
    double DownloadBytesPerSecond,
    double UploadBytesPerSecond,
    string DownloadText,
    string UploadText,
    string CheckedAtUtc,
    bool FromCache,
    int InterfaceCount,
    string ProviderCode,
    string Direction = "wan",
    int InterfaceIndex = 0,
    string InterfaceName = "",
    bool HasRate = true,
    double LinkSpeedMbps = 0d);

public sealed record SnmpTrafficHistoryPoint(
    string CheckedAtUtc,
    double DownloadBytesPerSecond,
    double UploadBytesPerSecond,
    bool Success,
    bool HasRate = true,
    bool LinkUp = true);

/// <summary>
/// Points is exposed as IReadOnlyList, which offers no members for changing the history.
/// </summary>
public sealed record SnmpTrafficHistorySnapshot(
    bool Success,
    string Message,
    string Host,
    int Port,
    IReadOnlyList<SnmpTrafficHistoryPoint> Points,
    string GeneratedAtUtc);

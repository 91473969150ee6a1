/*
 * Immutable positional records carry CCTV recorder settings, a counter-lock camera link and
 * capture schedules, each compared by value and copied with with-expressions.
 */
using System.Text.Json;

namespace ElbeDex;

public sealed record CctvRecorderSettingsSnapshot(
    string RecorderId,
    string Vendor,
    string DisplayName,
    string Host,
    int Port,
    string UserName,
    string Password,
    IReadOnlyList<CctvChannelSettingsSnapshot> Channels,
    bool IsEnabled = true);

/// <summary>
/// Every parameter has a default, so an empty construction yields a disabled link.
/// </summary>
public sealed record CounterLockCctvSettingsSnapshot(
    bool IsEnabled = false,
    string RecorderId = "",
    int ChannelNumber = 1,
    int HttpPort = 80,
    string SnapshotUrlOverride = "",
    string UpdatedAtUtc = "");

/// <summary>
/// Times are kept as raw strings.
/// </summary>
public sealed record CctvCaptureScheduleSnapshot(
    string ScheduleId,
    string DisplayName,
    int DaysMask,
    string StartTime,
    string EndTime,
    bool IsEnabled = true);

/*
 * Immutable records describe one CCTV alarm event and a catalog wrapping a read-only list of them.
 * Timestamps travel as strings, while media file names, sizes, error text and acknowledgement time
 * are optional and default to empty or zero.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CctvAlarmEventSnapshot(
    string EventId,
    string Vendor,
    string DeviceId,
    string DeviceName,
    string DeviceAddress,
    int CameraNumber,
    string AlarmKind,
    string AlarmType,
    int RawType,
    string Detail,
    string TriggerKind,
    string OccurredAtUtc,
    string RecordingStartedAtUtc,
    string RecordingEndedAtUtc,
    int ClipDurationSeconds,
    string Status,
    string ThumbnailFileName = "",
    string VideoFileName = "",
    long ThumbnailSizeBytes = 0,
    long VideoSizeBytes = 0,
    string ErrorMessage = "",
    string CreatedAtUtc = "",
    string AcknowledgedAtUtc = "");

/// <summary>
/// Record equality compares Events by list reference, so two catalogs holding equal events in
/// separate lists are unequal.
/// </summary>
public sealed record CctvAlarmEventCatalogSnapshot(
    IReadOnlyList<CctvAlarmEventSnapshot> Events);

/*
 * Holds one immutable set of CCTV integration settings: capture limits, alarm kinds, schedules,
 * devices, recorders and lock live preview state.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Record equality compares the list members by reference, so snapshots with equal contents in
/// separate lists are unequal; Recorders stays null when omitted.
/// </summary>
public sealed record CctvIntegrationSettingsSnapshot(
    bool IsEnabled,
    int ClipDurationSeconds,
    int RetentionDays,
    int MaxConcurrentCaptures,
    IReadOnlyList<string> AlarmKinds,
    IReadOnlyList<CctvCaptureScheduleSnapshot> Schedules,
    IReadOnlyList<CctvDeviceSettingsSnapshot> Devices,
    int Revision = 0,
    string UpdatedAtUtc = "",
    IReadOnlyList<CctvRecorderSettingsSnapshot>? Recorders = null,
    int MaxStorageSizeGb = CctvIntegrationDefaults.DefaultMaxStorageSizeGb,
    bool IsStoreControlled = false,
    bool IsLockLivePreviewActive = false,
    string LockLivePreviewRecorderId = "",
    int LockLivePreviewChannel = 1);

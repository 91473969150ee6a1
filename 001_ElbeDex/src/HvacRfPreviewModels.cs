/*
 * Immutable records carry preview results for each profile inside a list-level result, and pair a
 * save request of baseline snapshot plus patch with its result.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// The nullable fan and seat-count fields can hold no value instead of false or zero, and both
/// timestamps default to null.
/// </summary>
public sealed record HvacRfPreviewProfileResult(
    string ProfileId,
    string Name,
    bool IsCeilingFan,
    bool TemperatureEnabled,
    bool? CurrentFanRunning,
    bool? DesiredFanRunning,
    HvacRfPreviewReason FanReason,
    int MappedSeatCount,
    int? FanOccupiedSeatCount,
    int? SceneOccupiedSeatCount,
    HvacRfPreviewReason SceneReason,
    IReadOnlyList<HvacRfPreviewButton> SceneButtons,
    DateTimeOffset? PausedUntil = null,
    DateTimeOffset? ProtectedUntil = null);

public sealed record HvacRfPreviewResult(
    bool ProfilesAvailable,
    IReadOnlyList<HvacRfPreviewProfileResult> Profiles);

public sealed record HvacRfProfileSaveRequest(
    RfRemoteProfileSnapshot Baseline,
    RfRemoteProfilePatch Patch);

/// <summary>
/// Saved defaults to null, so a result can be built without a snapshot.
/// </summary>
public sealed record HvacRfProfileSaveResult(
    HvacApplyOutcome Outcome,
    string Code,
    RfRemoteProfileSnapshot? Saved = null);

/*
 * Carries team-room runtime state as a positional record with init-only properties. Every
 * collection parameter defaults to null, so readers must handle a missing collection separately
 * from an empty one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElbeDex
{
    /// <summary>
    /// Record equality compares these collections by reference, so two snapshots with matching
    /// contents but separate dictionaries or lists are unequal.
    /// </summary>
    public sealed record TeamRoomRuntimeSnapshot(
        Dictionary<string, DateTime>? UnderMinStartedAtUtc = null,
        Dictionary<string, int>? ExtraGraceSeconds = null,
        Dictionary<string, List<string>>? UnderMinOwnerKeys = null,
        List<string>? UnlockedSeatKeys = null,
        Dictionary<string, TeamRoomAssignment>? AssignmentsByRoom = null,
        Dictionary<string, DateTime>? LastHeldAtUtc = null,
        Dictionary<string, DateTime>? UnderMinNoticeSentFor = null,
        Dictionary<string, List<string>>? RoomSeatBindings = null,
        int SchemaVersion = 1,
        Dictionary<string, DateTime>? UnlockDeadlineAtUtc = null,
        Dictionary<string, DateTime>? UsingSinceUtc = null,
        Dictionary<string, DateTime>? CleanupRequiredAtUtc = null,
        Dictionary<string, TeamRoomExpiredSeatReentry>? ExpiredSeatReentries = null);
}

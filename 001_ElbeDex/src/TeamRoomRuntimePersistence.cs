/*
 * Saves and reloads team-room runtime state. Capture copies the live state into a schema-version-1
 * snapshot. CopyTo overwrites a state with a snapshot's entries as they are. Restore first empties
 * the state through CopyTo with an all-null snapshot, then brings back only the entries that still
 * agree with current settings, queue, live seats and utcNow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class TeamRoomRuntimePersistence
{
    /// <summary>
    /// Every map is rebuilt with a case-insensitive comparer and list values are copied, so later
    /// edits to the state do not reach the snapshot. Unlocked seat keys are sorted so the saved
    /// order is stable, and the 1 is the schema version Restore requires.
    /// </summary>
    public static TeamRoomRuntimeSnapshot Capture(TeamRoomRuntimeState state) => new TeamRoomRuntimeSnapshot(
        new Dictionary<string, DateTime>(state.UnderMinStartedAtUtc, StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, int>(state.ExtraGraceSeconds, StringComparer.OrdinalIgnoreCase),
        state.UnderMinOwnerKeys.ToDictionary(p => p.Key, p => p.Value.ToList(), StringComparer.OrdinalIgnoreCase),
        state.UnlockedSeatKeys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(),
        new Dictionary<string, TeamRoomAssignment>(state.AssignmentsByRoom, StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, DateTime>(state.LastHeldAtUtc, StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, DateTime>(state.UnderMinNoticeSentFor, StringComparer.OrdinalIgnoreCase),
        state.RoomSeatBindings.ToDictionary(p => p.Key, p => p.Value.ToList(), StringComparer.OrdinalIgnoreCase),
        1,
        new Dictionary<string, DateTime>(state.UnlockDeadlineAtUtc, StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, DateTime>(state.UsingSinceUtc, StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, DateTime>(state.CleanupRequiredAtUtc, StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, TeamRoomExpiredSeatReentry>(state.ExpiredSeatReentries, StringComparer.OrdinalIgnoreCase));

    public static void CopyTo(TeamRoomRuntimeSnapshot snapshot, TeamRoomRuntimeState state)
    {
        // The under-minimum grace maps are not cleared one by one below, so their reset rests on
        // ClearUnderMinGrace.
        state.ClearUnderMinGrace();
        state.UnlockedSeatKeys.Clear();
        state.AssignmentsByRoom.Clear();
        state.LastHeldAtUtc.Clear();
        state.RoomSeatBindings.Clear();
        state.UnlockDeadlineAtUtc.Clear();
        state.UsingSinceUtc.Clear();
        state.CleanupRequiredAtUtc.Clear();
        state.ExpiredSeatReentries.Clear();
        // A null snapshot collection counts as empty, and values are assigned by key, so a
        // repeated key keeps its last value.
        foreach (var kv in snapshot.ExpiredSeatReentries ?? new()) state.ExpiredSeatReentries[kv.Key] = kv.Value;
        foreach (var kv in snapshot.UnlockDeadlineAtUtc ?? new()) state.UnlockDeadlineAtUtc[kv.Key] = kv.Value;
        foreach (var kv in snapshot.UsingSinceUtc ?? new()) state.UsingSinceUtc[kv.Key] = kv.Value;
        foreach (var kv in snapshot.CleanupRequiredAtUtc ?? new()) state.CleanupRequiredAtUtc[kv.Key] = kv.Value;
        foreach (var kv in snapshot.UnderMinStartedAtUtc ?? new()) state.UnderMinStartedAtUtc[kv.Key] = kv.Value;
        foreach (var kv in snapshot.ExtraGraceSeconds ?? new()) state.ExtraGraceSeconds[kv.Key] = kv.Value;
        foreach (var kv in snapshot.UnderMinOwnerKeys ?? new()) state.UnderMinOwnerKeys[kv.Key] = kv.Value.ToList();
        foreach (var key in snapshot.UnlockedSeatKeys ?? new()) state.UnlockedSeatKeys.Add(key);
        foreach (var kv in snapshot.AssignmentsByRoom ?? new()) state.AssignmentsByRoom[kv.Key] = kv.Value;
        foreach (var kv in snapshot.LastHeldAtUtc ?? new()) state.LastHeldAtUtc[kv.Key] = kv.Value;
        foreach (var kv in snapshot.UnderMinNoticeSentFor ?? new()) state.UnderMinNoticeSentFor[kv.Key] = kv.Value;
        foreach (var kv in snapshot.RoomSeatBindings ?? new()) state.RoomSeatBindings[kv.Key] = kv.Value.ToList();
    }

    public static void Restore(TeamRoomRuntimeSnapshot snapshot, TeamRoomRuntimeState state, TeamRoomSettingsSnapshot settings,
        IReadOnlyList<TeamRoomQueueEntrySnapshot> queue, IReadOnlyList<TeamRoomLiveSeat> liveSeats, DateTime utcNow)
    {
        // Emptying first means every early return below leaves the state blank rather than holding
        // older entries.
        CopyTo(new TeamRoomRuntimeSnapshot(null, null, null, null, null, null, null, null, 1, null, null, null, null), state);
        if (snapshot is null || snapshot.SchemaVersion != 1 || !settings.Enabled) return;
        foreach (var room in settings.Rooms ?? new())
        {
            // This loop covers inactive rooms too, and times later than utcNow are dropped: a
            // cleanup time one minute ahead is not restored.
            if (snapshot.CleanupRequiredAtUtc?.TryGetValue(room.RoomId, out var cleanup) == true && cleanup <= utcNow) state.CleanupRequiredAtUtc[room.RoomId] = cleanup;
            if (snapshot.UsingSinceUtc?.TryGetValue(room.RoomId, out var usingSince) == true && usingSince <= utcNow) state.UsingSinceUtc[room.RoomId] = usingSince;
        }
        // The number is passed by ref, so automatic seat numbering continues from 101 across rooms
        // in settings order.
        int nextAutoSeatNumber = 101;
        foreach (var room in settings.Rooms ?? new())
        {
            if (!room.IsActive) continue;
            var resolvedSeats = TeamRoomAggregation.ResolveRoomSeatNumbers(room, liveSeats, ref nextAutoSeatNumber, settings.Rooms);
            var seats = resolvedSeats.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A room with no resolved seats is skipped entirely. So is a room whose saved binding
            // differs from those seats as a case-insensitive set, and none of its assignment,
            // unlock, hold or grace data returns.
            if (seats.Count == 0) continue;
            // Sticky seat binding は saved_seats と多重使用エラーの判定に使うため同期で復元する。
            if (snapshot.RoomSeatBindings?.TryGetValue(room.RoomId, out var binding) != true || !seats.SetEquals(binding)) continue;
            state.RoomSeatBindings[room.RoomId] = seats.ToList();
            foreach (var token in seats)
            {
                var seatKey = TeamRoomAggregation.SeatKey(room.RoomId, token);
                // The check against live seats spans every room, not only this one.
                if (snapshot.ExpiredSeatReentries?.TryGetValue(seatKey, out var reentry) == true
                    && TeamRoomExpiredSeatReentryPolicy.IsCurrent(reentry, utcNow)
                    && !liveSeats.Any(seat => seat.SeatToken.Equals(token, StringComparison.OrdinalIgnoreCase)
                        && (seat.IsActive || seat.IsRoomLoginWaiting)))
                    state.ExpiredSeatReentries[seatKey] = reentry;
            }
            // 永続化された assignment / 待機解除猶予は、設定・queue・live seat が現在も整合する場合だけ戻す。
            bool reset = false;
            if (snapshot.AssignmentsByRoom?.TryGetValue(room.RoomId, out var assignment) == true)
            {
                var entry = queue.FirstOrDefault(e => e.EntryId.Equals(assignment.EntryId, StringComparison.OrdinalIgnoreCase) && e.RoomId.Equals(room.RoomId, StringComparison.OrdinalIgnoreCase));
                // An assignment survives only if its queue entry, matched by id and room, is still
                // "entered" and it was assigned between AssignmentTimeout ago and utcNow.
                // Otherwise reset drops the room's unlocked seats and unlock deadline.
                if (entry?.Status == "entered" && assignment.AssignedAtUtc <= utcNow && utcNow - assignment.AssignedAtUtc <= TeamRoomAggregation.AssignmentTimeout)
                    state.AssignmentsByRoom[room.RoomId] = assignment;
                else reset = true;
            }
            // With no saved assignment, reset stays false and unlocks return; the deadline is
            // restored without comparing it to utcNow.
            if (!reset)
            {
                foreach (var token in seats)
                {
                    var key = TeamRoomAggregation.SeatKey(room.RoomId, token);
                    if (snapshot.UnlockedSeatKeys?.Contains(key, StringComparer.OrdinalIgnoreCase) == true) state.UnlockedSeatKeys.Add(key);
                }
                if (snapshot.UnlockDeadlineAtUtc?.TryGetValue(room.RoomId, out var deadline) == true) state.UnlockDeadlineAtUtc[room.RoomId] = deadline;
            }
            if (snapshot.LastHeldAtUtc?.TryGetValue(room.RoomId, out var held) == true && held <= utcNow) state.LastHeldAtUtc[room.RoomId] = held;
            var owners = liveSeats.Where(s => s.IsActive && seats.Contains(s.SeatToken)).Select(s => TeamRoomAggregation.RuntimeOwnerKey(room.RoomId, s)).ToList();
            // Grace resumes only if it started no later than utcNow and at least one current owner
            // was among the saved owners. The current owners then replace the saved list.
            if (snapshot.UnderMinStartedAtUtc?.TryGetValue(room.RoomId, out var started) == true && started <= utcNow
                && snapshot.UnderMinOwnerKeys?.TryGetValue(room.RoomId, out var savedOwners) == true && owners.Intersect(savedOwners, StringComparer.OrdinalIgnoreCase).Any())
            {
                state.UnderMinStartedAtUtc[room.RoomId] = started; state.UnderMinOwnerKeys[room.RoomId] = owners;
                // A negative grace becomes 0, and the cap sits 3600 below int.MaxValue.
                if (snapshot.ExtraGraceSeconds?.TryGetValue(room.RoomId, out var grace) == true) state.ExtraGraceSeconds[room.RoomId] = Math.Clamp(grace, 0, int.MaxValue - 3600);
                // The notice marker returns only when it equals the restored start time, which
                // ties it to the same period.
                if (snapshot.UnderMinNoticeSentFor?.TryGetValue(room.RoomId, out var noticed) == true && noticed == started) state.UnderMinNoticeSentFor[room.RoomId] = noticed;
            }
        }
    }
}

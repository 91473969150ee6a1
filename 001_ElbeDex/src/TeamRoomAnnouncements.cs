/*
 * Turns successive queue and room snapshots into announcement requests, and later checks whether a
 * queued request still fits the latest state. TeamRoomAnnouncementTracker.Observe compares each
 * snapshot with the one before it. On each state change it emits an announcement carrying a fresh
 * random episode id, and records that id as the latest for its room, kind and entry. IsCurrent
 * accepts an announcement only while its episode is still the recorded one and
 * TeamRoomAnnouncementPolicy.ResolveText still yields text for the current snapshot, so it only
 * recognizes episodes that Observe has recorded.
 */
using System.Linq;

namespace ElbeDex;

/// <summary>Client or server announcement rules. They never depend on Windows TTS.</summary>
public static class TeamRoomAnnouncementPolicy
{
    /// <summary>Resolves the current client-shared announcement body for one state.</summary>
    public static string? ResolveText(
        TeamRoomSettingsSnapshot settings,
        TeamRoomSnapshot? room,
        string kind,
        TeamRoomQueueEntrySnapshot? entry = null,
        bool forClient = false)
    {
        // Returns null when the feature is switched off globally or for this kind, for either the
        // client or the server side, before any state is inspected.
        if (!settings.Enabled || !TeamRoomTtsSettings.IsEnabled(settings, kind, forClient)) return null;
        // Entry kinds match only on a non-null entry in the expected status; the two cancel kinds
        // are told apart by the fixed automatic cancel-reason text. Room kinds match only on a
        // non-null active room, compared against MinUsers.
        var matches = kind switch
        {
            "reserved" => entry?.Status == "waiting",
            "called" => entry?.Status == "called",
            "canceled" => entry?.Status == "canceled" && entry.CancelReason != "호출 응답 없음 · 자동 취소",
            "call-expired" => entry?.Status == "canceled" && entry.CancelReason == "호출 응답 없음 · 자동 취소",
            "start" or "recovered" => room is { IsActive: true, IsUsing: true } and { CurrentUsers: var users } && users >= room.MinUsers,
            "under-min" => room is { IsActive: true, IsUsing: true } and { UnderMinExpired: false, CurrentUsers: var users }
                && users < room.MinUsers && !string.IsNullOrWhiteSpace(room.UnderMinStartedAtUtc),
            "grace-expired" => room is { IsActive: true, IsUsing: true } and { UnderMinExpired: true, CurrentUsers: var users } && users < room.MinUsers,
            "ended" => room is { IsActive: true, IsUsing: false },
            _ => false,
        };
        if (!matches) return null;
        // Reaching this point with no room means an entry kind matched, so entry is non-null here
        // and supplies the room id and name.
        room ??= new TeamRoomSnapshot(entry!.RoomId, entry.RoomName, 4, 0, 0);
        return TeamRoomTtsSettings.Format(settings, room, kind, entry, forClient);
    }
}

/// <summary>One rule-gated announcement requested by a snapshot observed on this machine.</summary>
public sealed record TeamRoomAnnouncement(string RoomId, string Kind, string Episode, string EntryId = "");

/// <summary>Detects edges in client-observed snapshots and creates fresh announcement episodes.</summary>
public sealed class TeamRoomAnnouncementTracker
{
    /// <summary>
    /// Passed to every IsEnabled and Format call, so a client tracker and a server tracker can
    /// enable different kinds.
    /// </summary>
    private readonly bool _forClient;
    /// <summary>
    /// Latest episode per key; a later Emit for the same key replaces it and so invalidates
    /// announcements already queued.
    /// </summary>
    private readonly Dictionary<(string RoomId, string Kind, string EntryId), string> _episodes = new();
    /// <summary>
    /// Rooms whose "start" has already fired; Add returning true is what marks a first start.
    /// </summary>
    private readonly HashSet<string> _started = new(StringComparer.OrdinalIgnoreCase);
    private TeamRoomQueueListSnapshot? _previous;

    /// <summary>Creates a tracker for the server, or for one Kiosk/Overall client.</summary>
    public TeamRoomAnnouncementTracker(bool forClient = false) => _forClient = forClient;

    /// <summary>
    /// Observes one full queue/room snapshot. The first snapshot only establishes a baseline, and real
    /// reconnects clear the baseline so existing waiting/using rows do not replay old announcements.
    /// </summary>
    public IReadOnlyList<TeamRoomAnnouncement> Observe(TeamRoomQueueListSnapshot snapshot)
    {
        var settings = snapshot.Settings ?? new TeamRoomSettingsSnapshot();
        var result = new List<TeamRoomAnnouncement>();
        var previous = _previous;
        _previous = snapshot;
        // With no usable baseline, state is reset and rooms already in use are seeded as started,
        // so they raise no "start" later; nothing is emitted.
        if (previous is null || previous.Settings?.Enabled != true || !settings.Enabled)
        {
            _episodes.Clear();
            _started.Clear();
            foreach (var room in snapshot.Rooms ?? [])
                if (room.IsUsing) _started.Add(room.RoomId);
            return result;
        }

        void Emit(string roomId, string kind, string entryId = "")
        {
            var episode = Guid.NewGuid().ToString("N");
            // Recorded even when the kind is disabled, so an older queued episode for the same key
            // still stops being current.
            _episodes[Key(roomId, kind, entryId)] = episode;
            if (TeamRoomTtsSettings.IsEnabled(settings, kind, _forClient))
                result.Add(new TeamRoomAnnouncement(roomId, kind, episode, entryId));
        }

        foreach (var room in snapshot.Rooms ?? [])
        {
            var old = previous.Rooms?.FirstOrDefault(r => r.RoomId.Equals(room.RoomId, StringComparison.OrdinalIgnoreCase));
            if (!room.IsActive)
            {
                _started.Remove(room.RoomId);
                continue;
            }
            if (!room.IsUsing)
            {
                _started.Remove(room.RoomId);
                if (old?.IsUsing == true) Emit(room.RoomId, "ended");
                continue;
            }

            // Add runs only once users reach the minimum; with MinUsers 3 and 3 users, the first
            // snapshot emits "start" and later snapshots find the id already present.
            var startReached = room.CurrentUsers >= room.MinUsers && _started.Add(room.RoomId);
            if (startReached) Emit(room.RoomId, "start");
            // Fires once for each new non-empty UnderMinStartedAtUtc value, so a repeated
            // timestamp in the next snapshot stays silent.
            if (!room.UnderMinExpired && room.CurrentUsers < room.MinUsers
                && !string.IsNullOrEmpty(room.UnderMinStartedAtUtc)
                && room.UnderMinStartedAtUtc != old?.UnderMinStartedAtUtc) Emit(room.RoomId, "under-min");
            // Fires when the room becomes expired, or when it is expired under a new under-min
            // timestamp.
            if (room.UnderMinExpired && (old?.UnderMinExpired != true
                || room.UnderMinStartedAtUtc != old.UnderMinStartedAtUtc)) Emit(room.RoomId, "grace-expired");
            // Excludes the snapshot that just emitted "start", and requires the previous snapshot
            // to have carried an under-min timestamp.
            if (!startReached && room.CurrentUsers >= room.MinUsers && old?.IsUsing == true
                && !string.IsNullOrEmpty(old.UnderMinStartedAtUtc)) Emit(room.RoomId, "recovered");
        }

        foreach (var entry in snapshot.Entries ?? [])
        {
            var old = previous.Entries?.FirstOrDefault(e => e.EntryId == entry.EntryId);
            // "reserved" fires only for an entry id that is new; "called" fires again when
            // CalledAtUtc changes; cancel kinds fire only on the change into "canceled".
            var kind = entry.Status switch
            {
                "waiting" when old is null => "reserved",
                "called" when old?.Status != entry.Status || old.CalledAtUtc != entry.CalledAtUtc => "called",
                "canceled" when old?.Status != entry.Status => entry.CancelReason == "호출 응답 없음 · 자동 취소" ? "call-expired" : "canceled",
                _ => null,
            };
            if (kind is not null) Emit(entry.RoomId, kind, entry.EntryId);
        }

        var roomIds = (snapshot.Rooms ?? []).Select(r => r.RoomId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Rooms missing from this snapshot lose their started mark, so a room that returns can
        // fire "start" again.
        _started.RemoveWhere(id => !roomIds.Contains(id));
        var entryIds = (snapshot.Entries ?? []).Select(e => e.EntryId).ToHashSet(StringComparer.Ordinal);
        // The keys are copied with ToArray because removing from the dictionary while enumerating
        // it would throw. Entry keys are pruned by entry id, room keys by room id, and keys of
        // disabled kinds are pruned as well.
        foreach (var key in _episodes.Keys.Where(k => !TeamRoomTtsSettings.IsEnabled(settings, k.Kind, _forClient)
            || (k.EntryId.Length > 0 ? !entryIds.Contains(k.EntryId) : !roomIds.Contains(k.RoomId))).ToArray())
            _episodes.Remove(key);
        return result;
    }

    /// <summary>True while the snapshot still represents this queued announcement's current state.</summary>
    public bool IsCurrent(TeamRoomAnnouncement announcement, TeamRoomQueueListSnapshot snapshot)
    {
        var room = snapshot.Rooms?.FirstOrDefault(r => r.RoomId.Equals(announcement.RoomId, StringComparison.OrdinalIgnoreCase));
        // Rejects an announcement whose episode has been replaced or pruned since it was emitted.
        if (!_episodes.TryGetValue(Key(announcement.RoomId, announcement.Kind, announcement.EntryId), out var episode)
            || episode != announcement.Episode) return false;
        var entry = snapshot.Entries?.FirstOrDefault(e => e.EntryId == announcement.EntryId);
        return TeamRoomAnnouncementPolicy.ResolveText(snapshot.Settings ?? new(), room, announcement.Kind, entry, _forClient) is not null;
    }

    /// <summary>
    /// Room ids are upper-cased to match the case-insensitive room lookups; kind and entry id
    /// remain case-sensitive.
    /// </summary>
    private static (string, string, string) Key(string roomId, string kind, string entryId) => (roomId.ToUpperInvariant(), kind, entryId);
}

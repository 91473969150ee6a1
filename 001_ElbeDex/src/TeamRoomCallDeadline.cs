namespace ElbeDex;

/// <summary>Calling deadline and display-valid-call rule.</summary>
public static partial class TeamRoomCallDeadline
{
    /// <summary>
    /// Chooses the newest calling entry of a room by CalledAtUtc, falling back to RegisteredAtUtc
    /// and EntryId for deterministic ties.
    /// </summary>
    public static TeamRoomQueueEntrySnapshot? CurrentCall(IEnumerable<TeamRoomQueueEntrySnapshot> queue, string roomId)
        => queue.Where(e => e.RoomId.Equals(roomId, StringComparison.OrdinalIgnoreCase)
            && e.Status == TeamRoomQueueStatuses.Called)
            .OrderByDescending(e => TeamRoomDefaults.ParseUtc(e.CalledAtUtc))
            .ThenByDescending(e => TeamRoomDefaults.ParseUtc(e.RegisteredAtUtc))
            .ThenBy(e => e.EntryId, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>Absolute calling expiry. Zero disables expiry without mutating the stored call time.</summary>
    public static DateTime? ExpiresAtUtc(TeamRoomSettingsSnapshot settings, TeamRoomQueueEntrySnapshot entry)
    {
        // Zero or a negative setting turns expiry off.
        if (settings.CallExpireMinutes <= 0) return null;
        var calledAt = TeamRoomDefaults.ParseUtc(entry.CalledAtUtc);
        // The extension is clamped to 0..1440 minutes, for example 10 set plus an extension of
        // 3000 gives 10 + 1440 = 1450 minutes. A call time that cannot be parsed yields no
        // deadline.
        return calledAt?.AddMinutes(settings.CallExpireMinutes + Math.Clamp(entry.CallExtensionMinutes, 0, 1440));
    }

    /// <summary>Only an empty room lets the queue call deadline expire.</summary>
    public static bool IsExpired(TeamRoomSettingsSnapshot settings, TeamRoomQueueEntrySnapshot entry,
        TeamRoomSnapshot room, DateTime now)
    {
        // A call expires only when the room is empty and the deadline has passed. A payment in
        // "granting" or "used" state suspends the deadline.
        return room.CurrentUsers == 0
            && PendingDeadlineUtc(settings, entry, room.IsActive,
                entry.Payment?.State is "granting" or "used") is { } d && now >= d;
    }

    /// <summary>
    /// Exposes the calling/payment-pending deadline for the current call of the entry's room;
    /// other entries get none.
    /// </summary>
    public static DateTime? DisplayDeadlineUtc(TeamRoomSettingsSnapshot settings,
        IReadOnlyList<TeamRoomQueueEntrySnapshot> queue, TeamRoomQueueEntrySnapshot entry,
        bool roomActive, bool paymentStarted) =>
        CurrentCall(queue, entry.RoomId)?.EntryId == entry.EntryId
        ? PendingDeadlineUtc(settings, entry, roomActive, paymentStarted) : null;

    /// <summary>
    /// No deadline applies while the feature is off, the room is inactive, payment has started, or
    /// the entry is not pending.
    /// </summary>
    private static DateTime? PendingDeadlineUtc(TeamRoomSettingsSnapshot settings,
        TeamRoomQueueEntrySnapshot entry, bool roomActive, bool paymentStarted) =>
        settings.Enabled && roomActive && !paymentStarted && IsPending(entry)
        ? ExpiresAtUtc(settings, entry) : null;
}

/*
 * Defines records that carry team room push notices, queue listings and queue status change
 * requests, plus helpers that check and normalize queue status strings.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record TeamRoomPushNoticeSnapshot(
    string Kind,
    string EventId,
    string RequestId,
    string CreatedAtUtc,
    string ExpiresAtUtc,
    string SourceState,
    bool Delivered = false,
    bool? DeliveryAccepted = null,
    string DeliveryState = "",
    string NextAttemptAtUtc = "",
    int Attempts = 0);

public static class TeamRoomQueueStatuses
{
    public const string Waiting = "waiting";
    public const string Called = "called";
    public const string Entered = "entered";
    public const string Canceled = "canceled";

    /// <summary>
    /// Ignores case; only waiting and called count as active, so entered, canceled, null or any
    /// other value gives false.
    /// </summary>
    public static bool IsActive(string status)
    {
        return string.Equals(status, Waiting, StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, Called, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and lowercases, then keeps only the four known statuses; " Called " becomes "called",
    /// while null or an unknown value becomes an empty string.
    /// </summary>
    public static string Normalize(string? status)
    {
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is Waiting or Called or Entered or Canceled ? normalized : string.Empty;
    }
}

/// <summary>
/// Each list stays null unless a caller supplies one.
/// </summary>
public sealed record TeamRoomQueueListSnapshot(
    List<TeamRoomQueueEntrySnapshot>? Entries = null,
    List<TeamRoomSnapshot>? Rooms = null,
    List<TeamRoomPoolSnapshot>? Pools = null,
    TeamRoomSettingsSnapshot? Settings = null,
    int RefundWaitingCount = 0,
    TeamRoomRuntimeSnapshot? Runtime = null);

public sealed record TeamRoomQueueStatusChangeRequest(string Status, string RequestedBy = "", string CancelReason = "");

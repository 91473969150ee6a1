/*
 * Immutable records bundle a team room's SMS credit figures and message with a list of history
 * entries for its messages.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record TeamRoomSmsHistory(
    string RoomName,
    string TicketNo,
    string Kind,
    string State,
    decimal? ChargedCredits,
    string Result,
    string CreatedAtUtc,
    string Channel = "");

/// <summary>
/// Record equality compares History by list reference, not by the entries it contains.
/// </summary>
public sealed record TeamRoomSmsOverview(
    decimal? UnitCredits,
    decimal? Balance,
    bool IsEstimated,
    string Message,
    List<TeamRoomSmsHistory> History);

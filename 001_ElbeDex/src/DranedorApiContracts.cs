/*
 * Immutable records that carry an extension request, a list of refund items, and a refund command
 * with its reason, method and amount.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record DranedorTeamRoomExtensionRequest(string ClientRequestId, int Hours);

public sealed record TeamRoomRefundItem(
    string IntentId,
    string TicketNo,
    string Kind,
    int Amount,
    int Hours,
    string State,
    string Reason,
    string TabletName,
    int AgeDays,
    bool CanKeep,
    bool CanRecoverGrants = false);

public sealed record TeamRoomRefundList(IReadOnlyList<TeamRoomRefundItem> Items);

/// <summary>
/// Every parameter has a default, so a command built with no arguments has an empty Reason and
/// Method and an Amount of zero.
/// </summary>
public sealed record TeamRoomRefundCommand(string Reason = "", string Method = "", int Amount = 0);

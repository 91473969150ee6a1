/*
 * Records one SMS notice with its kind, event key, creation time and delivery outcome details.
 */
namespace ElbeDex;

public sealed record TeamRoomSmsNotice(string Kind, string EventKey, string CreatedAtUtc,
    string State = "pending", decimal? ChargedCredits = null, string Result = "",
    string FinishedAtUtc = "", string Channel = "", bool SendAppAndSmsTogether = false,
    string DeliveryId = "");

/*
 * Immutable records for a per-button edit, where any field but the identifier may be null, and for
 * a button addition.
 */
namespace ElbeDex;

public sealed record RfRemoteButtonPatch(
    string ButtonId,
    string? Label,
    int? BatchControlNumber,
    string? OccupancyCondition,
    string? GuestSeatControlAction);

public sealed record RfRemoteButtonAddition(
    string ButtonId,
    string Label,
    int BatchControlNumber = 0,
    string OccupancyCondition = "",
    string GuestSeatControlAction = "");

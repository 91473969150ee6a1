/*
 * Immutable records that pair a queue entry snapshot with an hourly amount, hours, a request
 * fingerprint, and optional grant targets.
 */
namespace ElbeDex;

public sealed record DranedorTeamGrantTarget(
    string SeatNumber,
    string ExpectedOwner,
    int Minutes);

/// <summary>
/// Targets defaults to null, not to an empty list.
/// </summary>
public sealed record DranedorTeamPaymentPlan(
    TeamRoomQueueEntrySnapshot Entry,
    int HourlyAmount,
    int Hours,
    string RequestFingerprint,
    bool ExistingEntry = false,
    IReadOnlyList<DranedorTeamGrantTarget>? Targets = null,
    string OwnerReservationKey = "");

/*
 * Immutable record pairing a unit amount with the quantity of those units.
 */
#nullable enable

namespace ElbeDex;

public sealed record CashVaultDenominationSnapshot(
    int UnitAmount,
    int Quantity);

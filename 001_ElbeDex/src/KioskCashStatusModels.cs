/*
 * Declares immutable records for kiosk cash-device counts per bill denomination, operator requests
 * to adjust those counts, and kiosk runtime status; they only carry data.
 */
namespace ElbeDex;

public sealed record KioskCashDenominationStatusSnapshot(
    int BillAmount,
    int Count,
    int Amount);

public sealed record KioskCashDeviceStatusSnapshot(
    string KioskId,
    IReadOnlyList<KioskCashDenominationStatusSnapshot> DispenserDenominations,
    IReadOnlyList<KioskCashDenominationStatusSnapshot> AcceptorDenominations,
    int DispenserTotalAmount,
    int AcceptorTotalAmount,
    string LastEventAtUtc,
    string GeneratedAtUtc);

public sealed record KioskCashAdjustmentLine(
    int BillAmount,
    int Count);

public sealed record KioskCashAdjustmentRequest(
    string KioskId,
    string DeviceKind,
    string AdjustmentKind,
    IReadOnlyList<KioskCashAdjustmentLine> Lines,
    string OperatorName,
    string Note);

/// <summary>
/// Detail is the sole optional member and defaults to an empty string, so callers may leave it out.
/// </summary>
public sealed record KioskRuntimeStatusSnapshot(
    string KioskId,
    string DeviceName,
    string AppVersion,
    string LastSeenAtUtc,
    bool IsOnline,
    string Detail = "");

/*
 * Holds the result records of a climate preview (per-air-conditioner and auxiliary-device actions
 * with reasons, plus the gate, flow and simulated command count) and resolves which seats count as
 * occupied for that preview. Seats are first deduplicated by trimmed seat number. In the
 * current-snapshot pattern their stored occupancy is used as is. In other patterns occupancy is
 * simulated by filling the first GuestCount visible seats in natural seat-number order.
 */
namespace ElbeDex;

public sealed record HvacPreviewClimateDeviceResult(
    string DeviceId,
    string DisplayName,
    string Role,
    HvacPreviewAction Action,
    HvacPreviewReason Reason,
    string AirMode = "",
    double? TargetTemperature = null,
    int ActiveMappedSeatCount = 0,
    int? SelectionOrder = null,
    bool IsKnownOffline = false);

public sealed record HvacPreviewAuxiliaryResult(
    string DeviceId,
    string DisplayName,
    bool IsIndependent,
    HvacPreviewAction Action,
    HvacPreviewReason Reason);

public sealed record HvacPreviewClimateResult(
    HvacPreviewInput Input,
    HvacPreviewGate Gate,
    HvacPreviewFlow Flow,
    IReadOnlyList<HvacPreviewClimateDeviceResult> AirConditioners,
    IReadOnlyList<HvacPreviewAuxiliaryResult> AuxiliaryDevices,
    int SimulatedCommandCount);

public static class HvacPreviewSeatResolver
{
    /// <summary>
    /// The natural-number ordering decides which seats a simulated guest count fills first, so
    /// changing the comparer changes the preview outcome.
    /// </summary>
    public static IReadOnlyList<HvacSeatInfo> VisibleSeats(HvacSeatContext context) =>
        UniqueSeats(context)
            .Where(seat => !seat.IsHidden)
            .OrderBy(
                seat => seat.PcNumber,
                IotClimateAutomationDefaults.NaturalSeatNumberComparer)
            .ToArray();

    public static IReadOnlyList<HvacSeatInfo> ResolveSeats(
        HvacPreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var seats = UniqueSeats(request.SeatContext);
        // Snapshot mode keeps each seat's recorded IsOccupied and RfHasAssignedMember flags, only
        // deduplicated.
        if (request.Input.SeatPattern == HvacPreviewSeatPattern.CurrentSnapshot)
        {
            return seats;
        }

        var visible = VisibleSeats(request.SeatContext);
        // Negative counts give no guests and large ones are capped, e.g. GuestCount 12 with 8
        // visible seats occupies all 8.
        var guestCount = Math.Clamp(
            request.Input.GuestCount,
            0,
            visible.Count);
        var guestPcNumbers = visible
            .Take(guestCount)
            .Select(seat => seat.PcNumber)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every seat's flags are overwritten, so seats past the guest count become unoccupied, and
        // hidden seats never become occupied.
        return seats
            .Select(seat => seat with
            {
                IsOccupied = !seat.IsHidden && guestPcNumbers.Contains(seat.PcNumber),
                RfHasAssignedMember = !seat.IsHidden
                    && guestPcNumbers.Contains(seat.PcNumber)
            })
            .ToArray();
    }

    public static IReadOnlySet<string> BuildOccupiedSeatNumbers(
        HvacPreviewRequest request) =>
        ResolveSeats(request)
            .Where(seat => !seat.IsHidden && seat.IsOccupied)
            .Select(seat => seat.PcNumber)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static IReadOnlyList<HvacSeatInfo> UniqueSeats(
        HvacSeatContext context)
    {
        // A null seat list acts as empty, and seats with blank or "-" numbers are dropped.
        // Duplicates differing only in case or surrounding spaces merge into the last entry's
        // data, renamed to the first entry's trimmed number, e.g. " a1" then "A1" gives "A1"'s
        // fields under "a1".
        return (context.Seats ?? Array.Empty<HvacSeatInfo>())
            .Where(seat => seat is not null
                && !string.IsNullOrWhiteSpace(seat.PcNumber)
                && seat.PcNumber.Trim() != "-")
            .GroupBy(
                seat => seat.PcNumber.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last() with { PcNumber = group.Key })
            .ToArray();
    }
}

/*
 * Bundles seat, space and RF widget reference lists with two seat-layout flags into one immutable
 * record.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>座位、空調空間與 RF 元件的參照資料，以及座位配置的編輯狀態。</summary>
public sealed record HvacSeatContext(
    IReadOnlyList<HvacSeatInfo> Seats,
    IReadOnlyList<HvacSpaceInfo> Spaces,
    IReadOnlyList<HvacRfWidgetInfo> RfWidgets,
    bool CanEditSeatLayout,
    bool IsSeatMappingInProgress)
{
    /// <summary>
    /// Shared default with empty lists and both flags false, so seat layout editing reads as off.
    /// </summary>
    public static HvacSeatContext Empty { get; } = new(System.Array.Empty<HvacSeatInfo>(), System.Array.Empty<HvacSpaceInfo>(), System.Array.Empty<HvacRfWidgetInfo>(), false, false);
}

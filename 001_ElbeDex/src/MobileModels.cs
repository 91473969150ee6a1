/*
 * Defines immutable positional records that carry seat settlement details, each one a flat row of
 * display text plus two numeric values, and a wrapper that returns a success flag, PC number,
 * message and the list of those rows.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace ElbeDex
{
    /// <summary>
    /// Apart from ActualUsedMinutes and UsedAmount, every field is preformatted text; StaffName is
    /// the only optional parameter and becomes an empty string when omitted.
    /// </summary>
    public sealed record MobileOwnerSeatSettlementDetailItem(
        string SettlementId,
        string SettledAtUtc,
        string SeatNumber,
        string UserName,
        string MemberId,
        string MemberType,
        string ActualUsageText,
        string ChargeTimeText,
        string PaidGameDeductionText,
        string SeatChargeDeductionText,
        string ProductOrderSummaryText,
        string UsedAmountText,
        string VoidAmountText,
        string RemainingAfterText,
        string NoteText,
        int ActualUsedMinutes,
        int UsedAmount,
        string StaffName = "");

    /// <summary>
    /// Record equality compares the Settlements list by reference, not by its items.
    /// </summary>
    public sealed record MobileOwnerSeatSettlementDetailResult(
        bool Success,
        string PcNumber,
        string Message,
        IReadOnlyList<MobileOwnerSeatSettlementDetailItem> Settlements);
}

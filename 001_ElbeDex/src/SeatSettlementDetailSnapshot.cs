/*
 * Carries one seat settlement's details as an immutable record, with preformatted text fields
 * alongside numeric minute and amount fields, plus lists of paid-game, seat-charge and
 * product-order detail snapshots.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// As a positional record, two snapshots are equal only when every member is, and the three lists
/// compare by reference, not content. Trailing parameters have defaults so callers can omit them,
/// and RemainingBeforeMinutes alone defaults to -1.
/// </summary>
public sealed record SeatSettlementDetailSnapshot(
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
    int ChargeMinutes,
    int PaidGameDeductedMinutes,
    int SeatChargeDeductedMinutes,
    int ProductOrderAmount,
    int UsedAmount,
    int VoidAmount,
    bool IsGuestUser,
    bool AppliesMinimumCharge,
    IReadOnlyList<SeatSettlementPaidGameDetailSnapshot> PaidGameDetails,
    IReadOnlyList<SeatSettlementSeatChargeDetailSnapshot> SeatChargeDetails,
    IReadOnlyList<SeatSettlementProductOrderDetailSnapshot> ProductOrderDetails,
    int BaseDeductedMinutes = 0,
    bool IsAutoTimeDepletedSettlement = false,
    int BaseSettledMinutes = 0,
    int RemainingBeforeMinutes = -1,
    string StaffName = "",
    string CanceledAtUtc = "",
    string CancellationSource = "",
    string ResumePcNumber = "",
    int RestoredMinutes = 0);

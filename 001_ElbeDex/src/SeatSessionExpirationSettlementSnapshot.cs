/*
 * Immutable record holding the seat before and after expiry, the owner, settlement time, minute
 * counts, pending deductions, projection and reason.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record SeatSessionExpirationSettlementSnapshot(
    SeatLayoutSnapshot SourceSeat,
    SeatLayoutSnapshot ExpiredSeat,
    string OwnerType,
    string OwnerId,
    System.DateTime SettlementLocalTime,
    int ActualUsedMinutes,
    int SettledMinutes,
    int SessionStartUsedValueAmount,
    IReadOnlyList<int> PendingDeductionAmounts,
    TimeRemainingProjection Projection,
    string Reason);

using System.Collections.Generic;

namespace ElbeDex;


/// <summary>
/// Mission list as displayed in the customer reward
/// screen, together with the attendance progress.
/// </summary>
public sealed record CustomerRewardMissions(
    string ObservedAtUtc,
    IReadOnlyList<CustomerRewardMission> Missions,
    CustomerRewardAttendance Attendance);

/// <summary>
/// Aggregated attendance progress for a month.
/// </summary>
public sealed record CustomerRewardAttendance(
    string Month,
    IReadOnlyList<CustomerRewardAttendanceDay> Days,
    int Streak);

/// <summary>
/// Nothing here limits Day or Minutes to a range.
/// </summary>
public sealed record CustomerRewardAttendanceDay(
    int Day,
    int Minutes);

/// <summary>
/// Mileage / product-mileage / coupon ledger feed for the
/// customer's reward history, with a cursor for the next page.
/// </summary>
public sealed record CustomerRewardHistory(
    string ObservedAtUtc,
    IReadOnlyList<CustomerRewardHistoryItem> Items,
    CustomerRewardMonthSummary MonthSummary,
    string? NextCursor);

/// <summary>
/// One ledger entry carries four separate signed deltas, so a single change can touch several
/// balances at once. Kind is a free string that no enum checks.
/// </summary>
public sealed record CustomerRewardHistoryItem(
    string OccurredAtUtc,
    string Kind,
    string Title,
    string Detail,
    int MileageDelta,
    int ProductMileageDelta,
    int MinutesDelta,
    int CouponDelta);

/// <summary>
/// Earned and UsedOrExchanged are long but Expiring is int, so only the two monthly totals have
/// room beyond the int range.
/// </summary>
public sealed record CustomerRewardMonthSummary(
    long Earned,
    long UsedOrExchanged,
    int Expiring);

/*
 * Positional record holding one member's usage minutes, spent amount and visit count totals.
 */
namespace ElbeDex
{
    public sealed record SeatSettlementMemberUsageSummarySnapshot(string MemberId, int TotalUsageMinutes, int TotalSpentAmount, int TotalVisitCount);
}

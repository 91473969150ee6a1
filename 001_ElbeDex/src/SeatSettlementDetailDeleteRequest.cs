/*
 * Positional record with value equality holding seven settlement fields as a delete request.
 */
namespace ElbeDex
{
    public sealed record SeatSettlementDetailDeleteRequest(string SettlementId, string SettledAtUtc, string SeatNumber, string MemberId, string ActualUsageText, int ActualUsedMinutes, int UsedAmount)
    {
    }
}

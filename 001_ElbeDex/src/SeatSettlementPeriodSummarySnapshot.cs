/*
 * Positional record grouping nine integer totals: settlement counts split by member and guest,
 * plus amount and minute sums.
 */
namespace ElbeDex
{
    public sealed record SeatSettlementPeriodSummarySnapshot(int SettlementCount, int MemberSettlementCount, int GuestSettlementCount, int TotalUsedAmount, int TotalChargeMinutes, int TotalActualUsedMinutes, int TotalBaseDeductedMinutes, int TotalPaidGameDeductedMinutes, int TotalSeatChargeDeductedMinutes)
    {
        /// <summary>
        /// One shared instance with every count and total set to zero, created once when the type
        /// initializes.
        /// </summary>
        public static SeatSettlementPeriodSummarySnapshot Empty { get; } = new SeatSettlementPeriodSummarySnapshot(0, 0, 0, 0, 0, 0, 0, 0, 0);
    }
}

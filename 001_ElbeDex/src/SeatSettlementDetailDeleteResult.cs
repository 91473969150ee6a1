/*
 * Positional record reporting a delete outcome as a single removed count.
 */
namespace ElbeDex
{
    public sealed record SeatSettlementDetailDeleteResult(int RemovedCount)
    {
    }
}

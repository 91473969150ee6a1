/*
 * Positional record of a slot grant; Allowed is granted with zeroed counters.
 */
namespace PcCafeMonitorAgent;

internal sealed record UtilSyncSlot(bool Granted, int Position, int Running, int Limit, int RetryAfterSeconds)
{
    public static readonly UtilSyncSlot Allowed = new(true, 0, 0, 0, 0);
}

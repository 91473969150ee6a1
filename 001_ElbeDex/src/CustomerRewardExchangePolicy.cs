/*
 * Immutable record holding an on/off flag and four integer exchange settings.
 */
namespace ElbeDex;

public sealed record CustomerRewardExchangePolicy(
    bool Enabled,
    int PointUnit,
    int MinutesUnit,
    int MinUse,
    int DailyRemainingMinutes);

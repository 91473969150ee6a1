/*
 * Thirty-minute cooldown, which is 1,800 seconds, and its error code string.
 */
namespace ElbeDex;

public static class RfGuestSeatControlDefaults
{
    public const int CooldownMinutes = 30;

    public const string AutomationProtectionErrorCode = "rf-guest-seat-control-cooldown";
}

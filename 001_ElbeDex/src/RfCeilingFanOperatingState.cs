/*
 * Works out whether a ceiling fan is running from a remote profile and a pressed button, and
 * returns null when that can't be told. An explicit guest action takes priority over the button's
 * stored action. The button id is checked only when neither action comes out as "on" or "off".
 */
namespace ElbeDex;

public static class RfCeilingFanOperatingState
{
    public static bool? ResolveIsRunning(
        RfRemoteProfileSnapshot? profile,
        RfRemoteButtonSnapshot? button,
        string? explicitGuestAction = null)
    {
        // Profiles in any other mode, or a missing profile or button, give null instead of a
        // running state.
        if (profile is null || button is null || RfRemoteModes.Normalize(profile.Mode) != "ceiling-fan")
        {
            return null;
        }

        var normalizedGuestAction = RfGuestSeatControlActions.Normalize(explicitGuestAction);
        if (string.IsNullOrWhiteSpace(normalizedGuestAction))
        {
            // A null or blank explicit action falls back to the button's own guest action.
            normalizedGuestAction = RfGuestSeatControlActions.Normalize(button.GuestSeatControlAction);
        }

        if (normalizedGuestAction == "on")
        {
            return true;
        }

        if (normalizedGuestAction == "off")
        {
            return false;
        }

        // Ids are trimmed and matched case-insensitively, so " Fan-On " yields true.
        var buttonId = (button.ButtonId ?? string.Empty).Trim();
        if (buttonId.Equals("power-on", StringComparison.OrdinalIgnoreCase)
            || buttonId.Equals("fan-on", StringComparison.OrdinalIgnoreCase)
            || buttonId.Equals("fan-light-on", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (buttonId.Equals("power-off", StringComparison.OrdinalIgnoreCase)
            || buttonId.Equals("fan-off", StringComparison.OrdinalIgnoreCase)
            || buttonId.Equals("fan-light-off", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any other id, including an empty one, leaves the running state unknown.
        return null;
    }
}

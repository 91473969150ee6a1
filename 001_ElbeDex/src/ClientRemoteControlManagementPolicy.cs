/*
 * Decides whether remote-control management is enabled for the RustDesk and Sunshine/Moonlight
 * providers, based on nullable flags in a settings snapshot. A missing flag counts as enabled. The
 * gate keeps the two flags under a lock and refuses settings responses tagged with an older query
 * generation. It runs a provider's action only while that provider's flag is set, and otherwise
 * returns a fallback value.
 */
namespace ElbeDex;

public static class ClientRemoteControlManagementPolicy
{
    /// <summary>
    /// `is not false` treats both null and true as enabled, so only an explicit false turns
    /// management off.
    /// </summary>
    public static bool RustDeskEnabled(ClientOperationSettingsSnapshot settings)
        => settings.RemoteControlRustDeskManagementEnabled is not false;

    public static bool SunshineEnabled(ClientOperationSettingsSnapshot settings)
        => settings.RemoteControlSunshineManagementEnabled is not false;

    /// <summary>
    /// Any provider not recognised as Sunshine/Moonlight, null included, is judged by the RustDesk
    /// flag.
    /// </summary>
    public static bool Allows(ClientOperationSettingsSnapshot settings, string? provider)
        => RemoteControlProviders.IsSunshineMoonlight(provider)
            ? SunshineEnabled(settings)
            : RustDeskEnabled(settings);

    /// <summary>
    /// Null flags in the incoming snapshot keep the existing values. For example, incoming null
    /// with existing false stays false, while incoming true replaces existing false.
    /// </summary>
    public static ClientOperationSettingsSnapshot PreserveMissing(
        ClientOperationSettingsSnapshot existing,
        ClientOperationSettingsSnapshot incoming)
        => incoming with
        {
            RemoteControlRustDeskManagementEnabled = incoming.RemoteControlRustDeskManagementEnabled ?? existing.RemoteControlRustDeskManagementEnabled,
            RemoteControlSunshineManagementEnabled = incoming.RemoteControlSunshineManagementEnabled ?? existing.RemoteControlSunshineManagementEnabled,
        };
}

public sealed class ClientRemoteControlManagementGate
{
    private readonly object gate = new();
    private bool rustDesk;
    private bool sunshine;
    /// <summary>
    /// Highest query generation accepted so far; it starts at 0.
    /// </summary>
    private long settingsGeneration;

    public void Apply(ClientOperationSettingsSnapshot settings)
    {
        lock (gate)
        {
            rustDesk = ClientRemoteControlManagementPolicy.RustDeskEnabled(settings);
            sunshine = ClientRemoteControlManagementPolicy.SunshineEnabled(settings);
        }
    }

    // The settings query generation prevents an older response from
    // overwriting a newer one.
    public bool Apply(ClientOperationSettingsSnapshot settings, long queryGeneration)
    {
        lock (gate)
        {
            // An equal generation is still applied: after generation 5, another response for 5 is
            // taken, while one for 4 is rejected.
            if (queryGeneration < settingsGeneration) return false;
            // Locking the same object again here is allowed because C# locks are re-entrant on the
            // owning thread.
            Apply(settings);
            settingsGeneration = queryGeneration;
            return true;
        }
    }

    public T Run<T>(string? provider, Func<T> action, T disabledResult)
    {
        lock (gate)
        {
            // Unlike the policy's Allows, a provider that is neither RustDesk nor
            // Sunshine/Moonlight is refused here.
            var allowed = RemoteControlProviders.IsRustDesk(provider)
                ? rustDesk
                : RemoteControlProviders.IsSunshineMoonlight(provider) && sunshine;
            // The action runs while the lock is held, so the flags cannot change mid-action and
            // any Apply call waits until it returns.
            return allowed ? action() : disabledResult;
        }
    }

    /// <summary>
    /// The true/false result from the generic overload is discarded, so callers cannot tell whether
    /// the action ran.
    /// </summary>
    public void Run(string? provider, Action action)
        => Run(provider, () =>
        {
            action();
            return true;
        }, false);
}

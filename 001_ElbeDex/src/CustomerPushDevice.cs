/*
 * Declares immutable positional records for push-device registration and its result, removal,
 * marketing settings, per-platform provider status and member reach summaries.
 */
namespace ElbeDex;

public sealed record CustomerPushDeviceRequest(
    string InstallationId,
    long BindingVersion,
    string Platform,
    string Provider,
    string Token,
    string Environment,
    bool NotificationsEnabled,
    bool MarketingEnabled);

/// <summary>
/// Adds a PushBindingId and a single ProviderConfigured flag to the installation and binding
/// version.
/// </summary>
public sealed record CustomerPushDeviceResult(
    bool Registered,
    string PushBindingId,
    string InstallationId,
    long BindingVersion,
    bool MarketingEnabled,
    bool ProviderConfigured);

public sealed record CustomerPushRemoveRequest(long BindingVersion);

public sealed record CustomerPushSettings(bool MarketingEnabled, string UpdatedAtUtc);

/// <summary>
/// Splits provider configuration into separate Android and iOS flags.
/// </summary>
public sealed record CustomerPushProviderStatus(bool AndroidConfigured, bool IosConfigured);

public sealed record CustomerPushMember(string Id, string Name, bool Linked, int ReachableDeviceCount, bool MarketingEnabled, bool NotificationsEnabled);

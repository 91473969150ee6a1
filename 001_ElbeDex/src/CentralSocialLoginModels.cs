/*
 * Records that carry social login provider settings in three forms: stored snapshots that hold the
 * client secret, view snapshots that expose only whether a secret is set and a preview of it, and
 * update requests.
 */
namespace ElbeDex;

public sealed record CentralSocialLoginProviderSettingsSnapshot(
    string Provider = "",
    bool Enabled = false,
    string ClientId = "",
    string ClientSecret = "");

/// <summary>
/// Providers defaults to null rather than an empty list, so readers must handle a missing list.
/// </summary>
public sealed record CentralSocialLoginSettingsSnapshot(
    IReadOnlyList<CentralSocialLoginProviderSettingsSnapshot>? Providers = null,
    string UpdatedAtUtc = "");

public sealed record CentralSocialLoginProviderSettingsViewSnapshot(
    string Provider,
    string Label,
    bool Enabled,
    string ClientId,
    bool ClientSecretConfigured,
    string ClientSecretPreview,
    string CallbackUrl,
    bool Ready);

public sealed record CentralSocialLoginSettingsViewSnapshot(
    IReadOnlyList<CentralSocialLoginProviderSettingsViewSnapshot> Providers,
    string UpdatedAtUtc);

/// <summary>
/// ClientId and ClientSecret are nullable, unlike Provider and Enabled.
/// </summary>
public sealed record CentralSocialLoginProviderSettingsUpdateRequest(
    string Provider,
    bool Enabled,
    string? ClientId = null,
    string? ClientSecret = null);

public sealed record CentralSocialLoginSettingsUpdateRequest(
    IReadOnlyList<CentralSocialLoginProviderSettingsUpdateRequest> Providers);

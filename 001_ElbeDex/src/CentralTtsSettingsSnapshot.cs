/*
 * Two positional records carry the same fourteen central text-to-speech settings in the same
 * order; only the first supplies defaults.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Defaults: enabled, one credit per character, an auto-started local backend on port 17493,
/// Korean, 180-second startup and 300-second generation timeouts, one concurrent job, seven cache
/// days.
/// </summary>
public sealed record CentralTtsSettingsSnapshot(
    bool IsEnabled = true,
    decimal CreditCostPerCharacter = 1m,
    string DefaultVoiceId = "",
    string BackendUrl = "http://127.0.0.1:17493/",
    string ServerExecutablePath = "",
    bool AutoStartBackend = true,
    string Engine = "",
    string ModelSize = "",
    string DefaultLanguage = "ko",
    int StartupTimeoutSeconds = 180,
    int GenerationTimeoutSeconds = 300,
    int MaxConcurrency = 1,
    int CacheDays = 7,
    string UpdatedAtUtc = "");

/// <summary>
/// No member has a default, so every value must be supplied at construction.
/// </summary>
public sealed record CentralTtsSettingsViewSnapshot(
    bool IsEnabled,
    decimal CreditCostPerCharacter,
    string DefaultVoiceId,
    string BackendUrl,
    string ServerExecutablePath,
    bool AutoStartBackend,
    string Engine,
    string ModelSize,
    string DefaultLanguage,
    int StartupTimeoutSeconds,
    int GenerationTimeoutSeconds,
    int MaxConcurrency,
    int CacheDays,
    string UpdatedAtUtc);

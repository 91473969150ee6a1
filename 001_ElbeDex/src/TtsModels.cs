/*
 * Immutable records carry text-to-speech settings updates, status snapshots, profile creation and
 * model download requests; they hold data only, and optional parameters take their defaults when
 * callers omit them.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Unless given, the backend is expected on the local machine and auto-started, with timeouts
/// counted in seconds.
/// </summary>
public sealed record CentralTtsSettingsUpdateRequest(
    bool IsEnabled,
    decimal CreditCostPerCharacter,
    string DefaultVoiceId,
    string BackendUrl = "http://127.0.0.1:17493/",
    string ServerExecutablePath = "",
    bool AutoStartBackend = true,
    string Engine = "",
    string ModelSize = "",
    string DefaultLanguage = "ko",
    int StartupTimeoutSeconds = 180,
    int GenerationTimeoutSeconds = 300,
    int MaxConcurrency = 1,
    int CacheDays = 7);

/// <summary>
/// The check time is kept as text, not as a date type.
/// </summary>
public sealed record CentralTtsStatusSnapshot(
    bool Available,
    string Message,
    string EngineVersion,
    string Device,
    string DefaultVoiceId,
    IReadOnlyList<string> VoiceIds,
    bool BackendStartedByCentralServer,
    string CheckedAtUtc);

public sealed record CentralTtsProfileCreateRequest(
    string Name,
    string Language = "ko",
    string PresetEngine = "",
    string PresetVoiceId = "");

public sealed record CentralTtsModelDownloadRequest(
    string Engine,
    string ModelSize = "");

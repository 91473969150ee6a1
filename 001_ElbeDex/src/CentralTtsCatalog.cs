/*
 * Defines fixed lists of text-to-speech engines, model sizes, cloning-capable engines and language
 * codes, plus static helpers that map free-form input onto those lists. Each normalizer trims and
 * case-folds its input. On no match it returns an empty string, or a fallback for languages, so
 * callers test for empty rather than null. Engine and size normalization feed ModelSizesForEngine,
 * NormalizeModelSizeForEngine and ResolveModelName, which pair an engine with a size. Two records
 * carry voice listings and a third carries an outdoor temperature reading with grid coordinates
 * and cache timestamps.
 */
using System;
using System.Net.WebSockets;
using System.Transactions;
using System.IO.Compression;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Collections.Concurrent;
using Npgsql;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record CentralTtsVoiceSnapshot(
    string VoiceId,
    string Name,
    string Language,
    string VoiceType,
    string Engine,
    string CreatedAtUtc);

public sealed record CentralTtsPresetVoiceSnapshot(
    string VoiceId,
    string Name,
    string Gender,
    string Language);

public static class CentralTtsCatalog
{
    public static readonly IReadOnlyList<string> Engines = ["qwen", "qwen_custom_voice", "luxtts", "chatterbox", "chatterbox_turbo", "tada", "kokoro"];

    public static readonly IReadOnlyList<string> ModelSizes = ["0.6B", "1.7B", "1B", "3B"];

    public static readonly IReadOnlyList<string> CloningEngines = ["qwen", "chatterbox", "chatterbox_turbo"];

    public static readonly IReadOnlyList<string> Languages = ["zh", "en", "ja", "ko", "de", "fr", "ru", "pt", "es", "it", "he", "ar", "da", "el", "fi", "hi", "ms", "nl", "no", "pl", "sv", "sw", "tr"];

    public static bool SupportsCloning(string engine)
    {
        // The engine passes through NormalizeEngine first, so " Qwen " counts as cloning-capable,
        // while an unknown engine becomes empty and never matches.
        return CloningEngines.Contains(NormalizeEngine(engine), StringComparer.Ordinal);
    }

    public static string NormalizeEngine(string engine)
    {
        var value = (engine ?? string.Empty).Trim().ToLowerInvariant();
        return Engines.Contains(value, StringComparer.Ordinal) ? value : string.Empty;
    }

    public static string NormalizeModelSize(string modelSize)
    {
        // Uppercasing and removing spaces turns "0.6 b" into "0.6B", and the loop returns the
        // canonical list entry rather than the caller's text.
        var value = (modelSize ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "");
        foreach (var option in ModelSizes)
        {
            if (string.Equals(option, value, StringComparison.OrdinalIgnoreCase))
            {
                return option;
            }
        }

        return string.Empty;
    }

    public static string NormalizeLanguage(string language, string fallback = "ko")
    {
        var value = (language ?? string.Empty).Trim().ToLowerInvariant();
        // Aliases are mapped before the list check, so "Korean" becomes "ko"; anything still
        // unlisted, including empty input, yields the fallback, which is "ko" by default.
        value = value switch
        {
            "kr" or "kor" or "korean" => "ko",
            "jp" or "jpn" or "japanese" => "ja",
            "cn" or "zh-cn" or "chinese" => "zh",
            "eng" or "english" => "en",
            _ => value,
        };

        return Languages.Contains(value, StringComparer.Ordinal) ? value : fallback;
    }

    public static IReadOnlyList<string> ModelSizesForEngine(string engine)
    {
        // An empty normalized engine, from blank or unknown input, returns every size, while
        // listed engines without sizes, such as "kokoro", return an empty list.
        return NormalizeEngine(engine) switch
        {
            "qwen" or "qwen_custom_voice" => ["0.6B", "1.7B"],
            "tada" => ["1B", "3B"],
            "" => ModelSizes,
            _ => Array.Empty<string>(),
        };
    }

    public static string NormalizeModelSizeForEngine(string engine, string modelSize)
    {
        var normalizedModelSize = NormalizeModelSize(modelSize);
        if (string.IsNullOrWhiteSpace(normalizedModelSize))
        {
            return string.Empty;
        }

        var normalizedEngine = NormalizeEngine(engine);
        // Without a recognized engine the size is checked only against the global list, so
        // ("bogus", "3b") gives "3B", but ("qwen", "3B") gives empty.
        if (string.IsNullOrWhiteSpace(normalizedEngine))
        {
            return normalizedModelSize;
        }

        return ModelSizesForEngine(normalizedEngine).Contains(normalizedModelSize, StringComparer.Ordinal)
            ? normalizedModelSize
            : string.Empty;
    }

    public static string ResolveModelName(string engine, string modelSize)
    {
        var normalizedEngine = NormalizeEngine(engine);
        var normalizedModelSize = NormalizeModelSize(modelSize);
        // Qwen engines fall back to 1.7B and tada to 1B for any other size, including empty; the
        // remaining engines ignore the size.
        return normalizedEngine switch
        {
            "qwen" => normalizedModelSize == "0.6B" ? "qwen-tts-0.6B" : "qwen-tts-1.7B",
            "qwen_custom_voice" => normalizedModelSize == "0.6B" ? "qwen-custom-voice-0.6B" : "qwen-custom-voice-1.7B",
            "luxtts" => "luxtts",
            "chatterbox" => "chatterbox-tts",
            "chatterbox_turbo" => "chatterbox-turbo",
            "tada" => normalizedModelSize == "3B" ? "tada-3b-ml" : "tada-1b",
            "kokoro" => "kokoro",
            _ => string.Empty,
        };
    }
}

/// <summary>
/// TemperatureCelsius is nullable, so a snapshot can carry location and base date fields without a
/// numeric reading.
/// </summary>
public sealed record CentralOutdoorWeatherSnapshot(
    bool Success,
    string Message,
    string LocationName,
    int Nx,
    int Ny,
    double? TemperatureCelsius,
    string TemperatureText,
    string BaseDate,
    string BaseTime,
    string ObservedAtUtc,
    string CachedAtUtc,
    bool FromCache,
    string ProviderCode = "",
    string LocationId = "",
    string Sido = "",
    string Sigungu = "",
    string Eupmyeon = "");

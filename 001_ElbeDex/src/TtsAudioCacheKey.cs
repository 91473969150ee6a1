/*
 * Produces short cache keys for synthesised speech audio by hashing the script and voice settings.
 * The result is the first 16 hex characters of a SHA-256 hash, in lowercase, which is the exact
 * form IsValidHash accepts. BuildServerKey appends a fixed language marker and uses empty engine
 * and model fields with speed 1.0.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

public static class TtsAudioCacheKey
{
    public const string LanguageSuffix = "\n@lang:ko";

    public static string Build(
        string script,
        string voiceId,
        string engine,
        string modelSize,
        double speed)
    {
        // The fields are joined with newlines, and speed is formatted with three decimals (1.0
        // becomes "1.000"), so the same inputs always give the same key.
        var raw = string.Join('\n', new[]
        {
            (script ?? "").Trim(),
            voiceId ?? "",
            engine ?? "",
            modelSize ?? "",
            speed.ToString("F3", CultureInfo.InvariantCulture)
        });

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16].ToLowerInvariant();
    }

    public static string BuildServerKey(string script)
        => Build(script + LanguageSuffix, string.Empty, string.Empty, string.Empty, 1.0);

    public static string BuildServerKey(string script, string voiceId)
        => string.IsNullOrWhiteSpace(voiceId)
            ? BuildServerKey(script)
            : Build(script + LanguageSuffix, voiceId.Trim(), string.Empty, string.Empty, 1.0);

    public static bool IsValidHash(string? hash)
        => hash is { Length: 16 }
           && hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

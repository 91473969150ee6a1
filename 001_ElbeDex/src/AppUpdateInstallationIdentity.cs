/*
 * Checks that the counter program's files in a directory match the SHA-256 hashes listed in an
 * update manifest. Manifests for other apps, or manifests without an identity map, pass unchecked.
 * A counter manifest must list exactly the five known files, each with a 64-character hex hash.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElbeDex;

internal static class AppUpdateInstallationIdentity
{
    private static readonly string[] CounterFiles =
    {
        "PcCafeCounter.exe",
        "PcCafeCounter.dll",
        "PcCafeCounter.deps.json",
        "PcCafeCounter.runtimeconfig.json",
        "ElbeDex.dll"
    };

    private static readonly object Gate = new();
    /// <summary>
    /// Caches verified files by path, ignoring case, and is touched only under Gate. A repeat check
    /// of an unchanged file skips rehashing.
    /// </summary>
    private static readonly Dictionary<string, FileStamp> Verified = new(StringComparer.OrdinalIgnoreCase);

    internal static bool Matches(string directory, AppUpdateManifestSnapshot manifest)
    {
        if (AppUpdateIds.Normalize(manifest.AppId) != "counter" || manifest.Identity is null) return true;
        if (manifest.Identity.Count != CounterFiles.Length) return false;
        foreach (var file in CounterFiles)
        {
            if (!manifest.Identity.TryGetValue(file, out var expected) || string.IsNullOrEmpty(expected) || expected.Length != 64
                || !expected.All(Uri.IsHexDigit)) return false;
            var path = Path.Combine(directory, file);
            // IO and access errors count as a mismatch instead of propagating.
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return false;
                // The stamp stores the lowercased expected hash, so record equality accepts a
                // cache hit only for the same size, write time and expected hash.
                var stamp = new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks, expected.ToLowerInvariant());
                lock (Gate)
                    if (Verified.TryGetValue(path, out var cached) && cached == stamp) continue;

                using var stream = File.OpenRead(path);
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase)) return false;
                info.Refresh();
                // Re-checked after hashing so that a file that changed during the read is rejected
                // rather than cached with a stamp its hash does not describe.
                if (!info.Exists || info.Length != stamp.Length || info.LastWriteTimeUtc.Ticks != stamp.Ticks) return false;
                lock (Gate)
                {
                    // Emptied once it exceeds 64 entries, which bounds memory at the cost of later
                    // rehashing.
                    if (Verified.Count > 64) Verified.Clear();
                    Verified[path] = stamp;
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        return true;
    }

    private sealed record FileStamp(long Length, long Ticks, string ExpectedHash);
}

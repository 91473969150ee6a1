/*
 * Sets the guest-remote self-update rules. Versions are UTC timestamps in one fixed text form. A
 * remote version is taken only when it is newer. A manifest must match fixed app and file names,
 * stay within size and hash limits and pass the signature check. The local build is read from a
 * small JSON file in the given directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ElbeDex;

public sealed record GuestRemoteBuildInfo(string Version, string BuildStampUtc);

public static class GuestRemoteUpdatePolicy
{
    public static readonly TimeSpan TicketUpdateLifetime = TimeSpan.FromMinutes(15);
    public static readonly Uri UpdateOrigin = new("https://update.pccafe.example/");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public const string BuildFileName = "launcher-build.json";
    public const string Feature = "auto-update";
    public const long MaxPackageBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Parsing succeeds only for the exact year.month.day.hhmmss form, and the result is read as
    /// UTC.
    /// </summary>
    public static bool TryVersion(string? version, out DateTime utc) =>
        DateTime.TryParseExact(
            version,
            "yyyy.MM.dd.HHmmss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out utc);

    public static bool IsNewer(string remote, string local)
    {
        if (!TryVersion(remote, out var remoteUtc)) return false;
        // A remote version that does not parse never counts as newer. A local version that does
        // not parse lets any valid remote version win.
        return !TryVersion(local, out var localUtc) || remoteUtc > localUtc;
    }

    public static bool IsValid(AppUpdateManifestSnapshot manifest) =>
        manifest.AppId == "guest-remote" &&
        manifest.EntryFileName == "PcCafeGuestRemote.exe" &&
        manifest.PackageFileName == "PcCafeGuestRemote.zip" &&
        TryVersion(manifest.Version, out _) &&
        manifest.PackageSizeBytes is > 0 and <= MaxPackageBytes &&
        manifest.Sha256?.Length == 64 &&
        manifest.Sha256.All(char.IsAsciiHexDigit) &&
        AppUpdateSignature.IsValidFor(manifest, "guest-remote");

    public static GuestRemoteBuildInfo? ReadBuild(string directory)
    {
        try
        {
            var path = Path.Combine(directory, BuildFileName);
            // A missing file, or one over 4096 bytes, gives null before any parsing.
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
            var build = JsonSerializer.Deserialize<GuestRemoteBuildInfo>(File.ReadAllText(path), JsonOptions);
            return build is not null && TryVersion(build.Version, out _) ? build : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}

/*
 * Resolves the path of the hardware probe executable. The files listed in a SHA-256 manifest in
 * the HardwareProbe folder beside the app are copied into a per-user cache folder, named after the
 * manifest's own hash, and verified there. Resolve does a full refresh at most once a minute;
 * between refreshes it only rechecks the cached executable. New copies are built in a uniquely
 * named staging folder, verified, then moved into place, and old cache folders are pruned
 * afterwards. On any handled failure it returns the last verified path, or an empty string.
 */
using System.Security.Cryptography;
using System.Security;

namespace PcCafeClient;

/// <summary>
/// Copies the hash-verified hardware probe runtime into a user-specific cache and resolves
/// the probe executable from there.
/// </summary>
internal sealed partial class HardwareProbeRuntime
{
    internal const string ExecutableName = "PcCafeClientHardwareProbe.exe";
    internal const string ManifestName = "hardware-probe.sha256";

    /// <summary>
    /// Reads from the folder beside the app binaries and caches under LocalApplicationData.
    /// </summary>
    private static readonly HardwareProbeRuntime Shared = new(
        Path.Combine(AppContext.BaseDirectory, "HardwareProbe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "hardware-probe-cache"));

    private readonly object _gate;
    private readonly string _sourceDirectory;
    private readonly string _cacheDirectory;
    private string _cachedPath;
    /// <summary>
    /// Expected SHA-256 of the cached executable, taken from the manifest.
    /// </summary>
    private string _cachedHash;
    private string _cachedVersion;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first Resolve does a full refresh.
    /// </summary>
    private DateTime _nextRefresh;

    public HardwareProbeRuntime(string sourceDirectory, string cacheDirectory)
    {
        _gate = new object();
        _sourceDirectory = sourceDirectory;
        _cacheDirectory = cacheDirectory;
        _cachedPath = "";
        _cachedHash = "";
        _cachedVersion = "";
    }

    public static string GetExecutablePath() => Shared.Resolve();

    internal string Resolve()
    {
        lock (_gate)
        {
            if (DateTime.UtcNow < _nextRefresh)
                return ValidExecutable(_cachedPath, _cachedHash) ? _cachedPath : "";
            _nextRefresh = DateTime.UtcNow.AddMinutes(1);

            try
            {
                string source = Path.Combine(_sourceDirectory, ManifestName);
                // FileInfo.Length throws FileNotFoundException, an IOException, when the manifest
                // is missing; the catch below absorbs it.
                if (new FileInfo(source).Length > 64 * 1024)
                    throw new InvalidDataException("Probe manifest too large.");
                byte[] manifestBytes = File.ReadAllBytes(source);
                Dictionary<string, string> files = ParseManifest(System.Text.Encoding.UTF8.GetString(manifestBytes).TrimStart('\uFEFF'));
                // Any change to the manifest bytes gives a new 64-character lowercase folder name,
                // so different probe versions never share a folder.
                string version = Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
                string runtime = Path.Combine(_cacheDirectory, version);
                // The fast path still rehashes every listed file in the cached folder.
                if (_cachedVersion == version && _cachedPath.Length > 0 && ValidDirectory(Path.GetDirectoryName(_cachedPath)!, files))
                    return _cachedPath;
                if (!ValidDirectory(runtime, files))
                {
                    Directory.CreateDirectory(_cacheDirectory);
                    string staging = Path.Combine(_cacheDirectory, "staging-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        Directory.CreateDirectory(staging);
                        long total = 0;
                        foreach (var file in files)
                        {
                            using FileStream input = new(Path.Combine(_sourceDirectory, file.Key), FileMode.Open, FileAccess.Read, FileShare.Read);
                            total += input.Length;
                            // Limits are 16 MiB per file and 32 MiB across all files; a throw
                            // aborts the copy, and the finally block removes staging.
                            if (input.Length > 16 * 1024 * 1024 || total > 32 * 1024 * 1024)
                                throw new InvalidDataException("Probe runtime too large.");
                            using FileStream output = new(Path.Combine(staging, file.Key), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                            input.CopyTo(output);
                            output.Flush(flushToDisk: true);
                        }
                        if (!ValidDirectory(staging, files))
                            throw new InvalidDataException("Probe runtime copy failed verification.");
                        // A folder that exists here failed verification. The GUID suffix makes a
                        // 97-character name (64 + 1 + 32), which PruneOldCopies still recognizes.
                        if (Directory.Exists(runtime))
                            runtime += "-" + Guid.NewGuid().ToString("N");
                        Directory.Move(staging, runtime);
                    }
                    finally
                    {
                        // After a successful Move, staging no longer exists, so this does nothing.
                        DeleteStaging(staging);
                    }
                }
                _cachedPath = Path.Combine(runtime, ExecutableName);
                // ParseManifest guarantees this key exists.
                _cachedHash = files[ExecutableName];
                _cachedVersion = version;
                PruneOldCopies(runtime);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or SecurityException)
            {
            }
            // Even after a caught error, a previously cached path is returned if its executable
            // still checks out.
            return ValidExecutable(_cachedPath, _cachedHash) ? _cachedPath : "";
        }
    }

    /// <summary>
    /// Each line must be "&lt;64 hex digits&gt;&lt;whitespace&gt;&lt;name&gt;". Names must be plain
    /// file names without ':' and must not start with '.'. Only .dll files, the executable or its
    /// .config are allowed, up to 120 characters. Duplicates, compared case-insensitively, are
    /// rejected, and at most 64 entries are allowed. Any violation throws, so one bad line rejects
    /// the whole manifest.
    /// </summary>
    private static Dictionary<string, string> ParseManifest(string text)
    {
        Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (raw.Length < 67 || !raw[..64].All(char.IsAsciiHexDigit) || !char.IsWhiteSpace(raw[64]))
                throw new InvalidDataException("Invalid probe manifest.");
            string name = raw[65..].Trim();
            bool allowedName = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                               name == ExecutableName || name == ExecutableName + ".config";
            if (name.Length is 0 or > 120 || name != Path.GetFileName(name) || name.Contains(':') ||
                name.StartsWith('.') || !allowedName ||
                !files.TryAdd(name, raw[..64]) || files.Count > 64)
            {
                throw new InvalidDataException("Invalid probe file name.");
            }
        }
        // Both the executable and OpenHardwareMonitorLib.dll must be listed.
        if (!files.ContainsKey(ExecutableName) || !files.ContainsKey("OpenHardwareMonitorLib.dll"))
            throw new InvalidDataException("Incomplete probe manifest.");
        return files;
    }

    private static bool ValidDirectory(string directory, IReadOnlyDictionary<string, string> files)
    {
        // Every listed file must match its hash before the executable gets its own ValidExecutable
        // check.
        if (files.Any(file => !HashMatches(Path.Combine(directory, file.Key), file.Value)))
            return false;
        return ValidExecutable(Path.Combine(directory, ExecutableName), files[ExecutableName]);
    }

    private static bool HashMatches(string path, string expected)
    {
        // Any expected value that is not exactly 64 characters fails. Files over 16 MiB and I/O
        // errors also return false. The comparison ignores case, so the manifest may use either
        // hex case.
        if (string.IsNullOrEmpty(path) || expected.Length != 64)
            return false;
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 16L * 1024 * 1024)
                return false;
            return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private void DeleteStaging(string path)
    {
        string root = Path.GetFullPath(_cacheDirectory).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(path);
        // Deletes only a direct child of the cache folder whose name starts with "staging-".
        if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(full).StartsWith("staging-", StringComparison.Ordinal)) return;
        try { if (Directory.Exists(full)) Directory.Delete(full, recursive: true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private void PruneOldCopies(string current)
    {
        try
        {
            string root = Path.GetFullPath(_cacheDirectory).TrimEnd(Path.DirectorySeparatorChar);
            foreach (DirectoryInfo directory in Directory.EnumerateDirectories(root)
                .Select(path => new DirectoryInfo(path))
                .Where(d => d.Name.Length is 64 or 97 && d.Name.Take(64).All(char.IsAsciiHexDigit) &&
                           (d.Name.Length is 64 || (d.Name[64] == '-' && d.Name[65..].All(char.IsAsciiHexDigit))))
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .Skip(2))
            {
                string full = Path.GetFullPath(directory.FullName);
                // Among the rest, these are skipped: the current folder, anything written in the
                // last two days, reparse points and anything not directly under the root. For
                // example, with five versions, the three oldest are removed once they are over two
                // days old.
                if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(full, Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase) ||
                    directory.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-2) ||
                    (directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                try { Directory.Delete(full, recursive: true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}

/*
 * Stores uploaded replay streams on disk and later deletes or prunes them under a single root
 * directory. SaveAsync turns the store id, session id and file name into safe path parts, then
 * streams the upload to a temporary file while counting bytes and computing SHA-256. Under a
 * per-directory lock it then moves that file into place and removes the other replays in the same
 * folder. TryDeleteStoredFile, PruneExpired and DeleteAll remove files and then their emptied
 * folders, and each checks that paths stay inside the resolved root.
 */
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>
/// ReplayStoragePath is relative to the root with '/' separators, and TryDeleteStoredFile accepts
/// it in that form; ReplayContentHash is lowercase hex SHA-256 of the stored bytes.
/// </summary>
public sealed record RiotLeagueReplayFileSaveResult(
    string ReplayFileName,
    string ReplayStoragePath,
    long ReplaySizeBytes,
    string ReplayContentHash);

public static class RiotLeagueReplayFileStore
{
    public const int RetentionDays = 30;
    private const string ReplayExtension = ".rofl";

    // rofl는 일반 이미지·로그보다 크지만, 정상 장애/패치 리플레이까지 막지는 않도록 보수적인 상한만 둔다.
    public const long MaxReplayFileBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Lock striping: a fixed pool of 64 monitors shared by all directories, so two different
    /// folders may contend on one lock, but the same folder always maps to the same lock.
    /// </summary>
    private static readonly object[] DirectoryCommitLocks = Enumerable.Range(0, 64)
        .Select(_ => new object())
        .ToArray();

    private static object GetDirectoryCommitLock(string targetDirectory)
    {
        // The case-insensitive hash matches the case-insensitive path checks used elsewhere, so
        // paths differing only in case map to the same lock; casting to uint before the modulo
        // keeps negative hashes from producing a negative index.
        var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(targetDirectory);
        return DirectoryCommitLocks[(int)((uint)hash % (uint)DirectoryCommitLocks.Length)];
    }

    public static async Task<RiotLeagueReplayFileSaveResult> SaveAsync(
        Stream source,
        string rootDirectory,
        string storeId,
        string sessionId,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // An invalid session id falls back to a fresh GUID, so such an upload lands in a new
        // folder of its own rather than replacing another session's replay.
        var normalizedStoreId = NormalizePathSegment(storeId, "local");
        var normalizedSessionId = NormalizePathSegment(sessionId, Guid.NewGuid().ToString("N"));
        var normalizedFileName = NormalizeReplayFileName(fileName, normalizedSessionId);
        var storagePath = Path.Combine(normalizedStoreId, normalizedSessionId, normalizedFileName);

        var fullRoot = Path.GetFullPath(rootDirectory);
        var targetDirectory = Path.GetFullPath(Path.Combine(fullRoot, normalizedStoreId, normalizedSessionId));
        // IsPathWithinDirectory is strict, so the target must lie below the root and may not be
        // the root itself.
        if (!IsPathWithinDirectory(targetDirectory, fullRoot))
        {
            throw new InvalidOperationException("Replay storage path is invalid.");
        }

        Directory.CreateDirectory(targetDirectory);
        var finalPath = Path.GetFullPath(Path.Combine(targetDirectory, normalizedFileName));
        if (!IsPathWithinDirectory(finalPath, targetDirectory))
        {
            throw new InvalidOperationException("Replay file name is invalid.");
        }

        // The random suffix and .tmp ending let parallel uploads to one folder write without
        // colliding, and keep unfinished files out of the .rofl sweep below.
        var temporaryPath = $"{finalPath}.{Guid.NewGuid():N}.tmp";
        var bytesSaved = 0L;
        using var hasher = SHA256.Create();
        try
        {
            await using (var target = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[81920];
                while (true)
                {
                    var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    bytesSaved += read;
                    // The limit is checked before the chunk is hashed or written, so the temporary
                    // file never grows past MaxReplayFileBytes; the catch below then removes it.
                    if (bytesSaved > MaxReplayFileBytes)
                    {
                        throw new InvalidOperationException($"Replay file is too large. Max {MaxReplayFileBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)} bytes.");
                    }

                    hasher.TransformBlock(buffer, 0, read, null, 0);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }

                // The hash is finalized inside the using block, so hasher.Hash is ready when the
                // result is built after the try.
                hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            }

            // Checked only after the stream ends, so an empty upload still creates and then
            // deletes a temporary file.
            if (bytesSaved <= 0)
            {
                throw new InvalidOperationException("Replay file is empty.");
            }

            // 서로 다른 uploadId는 병렬로 처리될 수 있으므로, 최신 파일 선택과 오래된 파일 삭제를 같은 폴더 단위로 직렬화한다.
            lock (GetDirectoryCommitLock(targetDirectory))
            {
                // Overwrite lets a re-upload with the same normalized name replace the earlier
                // replay; any other .rofl files in the folder are then deleted, leaving only the
                // newest replay per session folder.
                File.Move(temporaryPath, finalPath, overwrite: true);
                foreach (var existingPath in SafeEnumerateFiles(targetDirectory, "*", SearchOption.TopDirectoryOnly))
                {
                    if (!string.Equals(existingPath, finalPath, StringComparison.OrdinalIgnoreCase)
                        && existingPath.EndsWith(ReplayExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(existingPath);
                    }
                }
            }
        }
        catch
        {
            TryDelete(temporaryPath);
            throw;
        }

        return new RiotLeagueReplayFileSaveResult(
            normalizedFileName,
            storagePath.Replace(Path.DirectorySeparatorChar, '/'),
            bytesSaved,
            Convert.ToHexString(hasher.Hash!).ToLowerInvariant());
    }

    /// <summary>
    /// Returns false for an invalid path, a missing file or any I/O failure, and deletedBytes is 0
    /// in every false case.
    /// </summary>
    public static bool TryDeleteStoredFile(string rootDirectory, string storagePath, out long deletedBytes)
    {
        deletedBytes = 0;
        if (!TryResolveStoredFilePath(rootDirectory, storagePath, out var fullRoot, out var filePath))
        {
            return false;
        }

        try
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            deletedBytes = new FileInfo(filePath).Length;
            File.Delete(filePath);
            // Removes the now-empty session and store folders, stopping at the root.
            TryDeleteEmptyAncestorDirectories(Path.GetDirectoryName(filePath), fullRoot);
            return true;
        }
        catch
        {
            deletedBytes = 0;
            return false;
        }
    }

    /// <summary>
    /// Clears every file under the root, not only .rofl, whose last write time is at or before now
    /// minus retention; a negative retention is treated as zero, so everything not written after
    /// now is removed.
    /// </summary>
    public static PlatformStorageCleanupResult PruneExpired(string rootDirectory, TimeSpan retention, DateTime? utcNow = null)
    {
        if (!TryGetFullRoot(rootDirectory, out var fullRoot) || !Directory.Exists(fullRoot))
        {
            return new PlatformStorageCleanupResult(0, 0, 0);
        }

        var safeRetention = retention < TimeSpan.Zero ? TimeSpan.Zero : retention;
        // Files with a write time exactly equal to the cutoff are deleted, because only times
        // strictly after it are skipped.
        var cutoffUtc = (utcNow ?? DateTime.UtcNow).ToUniversalTime() - safeRetention;
        var deletedFiles = 0;
        var deletedDirectories = 0;
        var reclaimedBytes = 0L;

        foreach (var path in SafeEnumerateFiles(fullRoot, "*", SearchOption.AllDirectories))
        {
            try
            {
                if (!IsPathWithinDirectory(path, fullRoot) || File.GetLastWriteTimeUtc(path) > cutoffUtc)
                {
                    continue;
                }

                var length = new FileInfo(path).Length;
                File.Delete(path);
                deletedFiles++;
                reclaimedBytes += Math.Max(0L, length);
            }
            catch
            {
                // 파일 잠금이나 권한 문제가 발생해도 한 파일 실패가 정리 작업 전체를 멈추게 하지 않는다.
            }
        }

        deletedDirectories += DeleteEmptyDirectories(fullRoot);
        return new PlatformStorageCleanupResult(deletedFiles, deletedDirectories, reclaimedBytes);
    }

    /// <summary>
    /// Same walk as PruneExpired without the age test; the root folder itself is kept because
    /// DeleteEmptyDirectories only lists its descendants.
    /// </summary>
    public static PlatformStorageCleanupResult DeleteAll(string rootDirectory)
    {
        if (!TryGetFullRoot(rootDirectory, out var fullRoot) || !Directory.Exists(fullRoot))
        {
            return new PlatformStorageCleanupResult(0, 0, 0);
        }

        var deletedFiles = 0;
        var deletedDirectories = 0;
        var reclaimedBytes = 0L;
        foreach (var path in SafeEnumerateFiles(fullRoot, "*", SearchOption.AllDirectories))
        {
            try
            {
                if (!IsPathWithinDirectory(path, fullRoot))
                {
                    continue;
                }

                var length = new FileInfo(path).Length;
                File.Delete(path);
                deletedFiles++;
                reclaimedBytes += Math.Max(0L, length);
            }
            catch
            {
                // 저장소 초기화도 개별 파일 실패와 격리해 최대한 많은 증거물을 정리한다.
            }
        }

        deletedDirectories += DeleteEmptyDirectories(fullRoot);
        return new PlatformStorageCleanupResult(deletedFiles, deletedDirectories, reclaimedBytes);
    }

    /// <summary>
    /// Example: "../My Game (1).mp4" gives leaf "My Game (1).mp4" and base "My Game (1)"; the space
    /// becomes '-', '(' is skipped after a '-', ')' adds '-', giving "My-Game-1-", and trimming
    /// yields "My-Game-1.rofl". The input extension is always dropped.
    /// </summary>
    public static string NormalizeReplayFileName(string? fileName, string fallbackName)
    {
        var leaf = Path.GetFileName(fileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(leaf))
        {
            leaf = fallbackName;
        }

        var baseName = Path.GetFileNameWithoutExtension(leaf);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = fallbackName;
        }

        var cleaned = new StringBuilder();
        foreach (var ch in baseName)
        {
            if (char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_')
            {
                cleaned.Append(ch);
            }
            else if (cleaned.Length == 0 || cleaned[^1] != '-')
            {
                // Runs of disallowed characters collapse into a single '-'.
                cleaned.Append('-');
            }
        }

        // The fallback replaces an empty result without being cleaned itself, and the base is cut
        // to 120 characters, so the name is at most 125 with ".rofl".
        var safeBase = cleaned.ToString().Trim('-', '.');
        if (string.IsNullOrWhiteSpace(safeBase))
        {
            safeBase = fallbackName;
        }

        return safeBase.Length <= 120 ? safeBase + ReplayExtension : safeBase[..120] + ReplayExtension;
    }

    public static string NormalizePathSegment(string? value, string fallback)
    {
        // A value that changes here in any way gets a 12-character hash of the original value
        // appended.
        var original = InputSecurity.NormalizeIdentifier(value, 120, string.Empty);
        var sanitized = original.Replace(':', '-').Trim('.', '-');
        var needsReservation = string.IsNullOrWhiteSpace(sanitized)
            || sanitized is "." or ".."
            || sanitized.Contains("..", StringComparison.Ordinal);
        // Empty values and values containing ".." map to the fallback unhashed, so all such inputs
        // share one segment.
        if (needsReservation)
        {
            return fallback;
        }

        var sanitizationChangedValue = !string.Equals(sanitized, original, StringComparison.Ordinal);

        // 다른 입력이 같은 안전 이름으로 접혀 서로의 리플레이를 덮어쓰지 않도록 원문 해시를 붙인다.
        if (!sanitizationChangedValue)
        {
            return sanitized!;
        }

        // Example: "ab:cd" becomes "ab-cd", which differs from the original, so the result is
        // "ab-cd-" plus the first 12 hex characters of SHA-256("ab:cd").
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(original))).ToLowerInvariant()[..12];
        // 119 minus 12 gives a 107-character base; adding '-' and the hash gives at most 120
        // characters.
        var baseMaxLength = Math.Max(1, 119 - hash.Length);
        if (sanitized.Length > baseMaxLength)
        {
            sanitized = sanitized[..baseMaxLength].TrimEnd('.', '-');
        }

        return sanitized + "-" + hash;
    }

    private static bool TryResolveStoredFilePath(string rootDirectory, string storagePath, out string fullRoot, out string filePath)
    {
        fullRoot = string.Empty;
        filePath = string.Empty;
        if (!TryGetFullRoot(rootDirectory, out fullRoot))
        {
            return false;
        }

        // Converts the '/' form produced by SaveAsync back to native separators before validating.
        var normalizedStoragePath = (storagePath ?? string.Empty).Trim().Replace('/', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(normalizedStoragePath)
            || Path.IsPathRooted(normalizedStoragePath)
            || normalizedStoragePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]).Any(segment => segment == ".."))
        {
            return false;
        }

        // The containment check still guards against paths that resolve outside the root through
        // other means.
        var candidate = Path.GetFullPath(Path.Combine(fullRoot, normalizedStoragePath));
        if (!IsPathWithinDirectory(candidate, fullRoot))
        {
            return false;
        }

        filePath = candidate;
        return true;
    }

    private static bool TryGetFullRoot(string rootDirectory, out string fullRoot)
    {
        fullRoot = string.Empty;
        if (string.IsNullOrWhiteSpace(rootDirectory))
        {
            return false;
        }

        try
        {
            // GetFullPath can throw on malformed paths, and that is reported as false.
            fullRoot = Path.GetFullPath(rootDirectory);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Appending a separator keeps a sibling such as "root2" from matching "root"; the directory
    /// itself is not counted as inside, and case is ignored.
    /// </summary>
    private static bool IsPathWithinDirectory(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.GetFullPath(directory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = fullDirectory + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDeleteEmptyAncestorDirectories(string? directoryPath, string fullRoot)
    {
        var normalizedRoot = Path.GetFullPath(fullRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var directory = string.IsNullOrWhiteSpace(directoryPath) ? null : new DirectoryInfo(directoryPath);
        // Walks upward from the file's folder and stops at the root, at the first folder outside
        // it, or on the first failure.
        while (directory is not null
               && !string.Equals(directory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), normalizedRoot, StringComparison.OrdinalIgnoreCase)
               && IsPathWithinDirectory(directory.FullName, fullRoot))
        {
            try
            {
                // A folder that still has entries is kept, but the walk continues to its parent,
                // which still holds that folder and is therefore kept too.
                if (directory.Exists && !directory.EnumerateFileSystemInfos().Any())
                {
                    directory.Delete();
                }
            }
            catch
            {
                break;
            }

            directory = directory.Parent;
        }
    }

    private static int DeleteEmptyDirectories(string rootDirectory)
    {
        var deletedDirectories = 0;
        // Longest paths first, so children are removed before their parents, and a parent emptied
        // in this pass can be deleted in the same pass.
        foreach (var directory in SafeEnumerateDirectories(rootDirectory, SearchOption.AllDirectories).OrderByDescending(path => path.Length))
        {
            try
            {
                if (!IsPathWithinDirectory(directory, rootDirectory) || Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    continue;
                }

                Directory.Delete(directory);
                deletedDirectories++;
            }
            catch
            {
                // 비어있지 않거나 잠긴 폴더는 남겨두고 다음 정리에서 다시 확인한다.
            }
        }

        return deletedDirectories;
    }

    private static IEnumerable<string> SafeEnumerateFiles(string directory, string pattern, SearchOption searchOption)
    {
        try
        {
            // ToList forces the full walk inside the try, so an access error anywhere returns an
            // empty list for the whole call rather than failing partway through a caller's loop.
            return Directory.EnumerateFiles(directory, pattern, searchOption).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Same approach as SafeEnumerateFiles: the list is built inside the try, and any error yields
    /// an empty list.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateDirectories(string directory, SearchOption searchOption)
    {
        try
        {
            return Directory.EnumerateDirectories(directory, "*", searchOption).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Errors are swallowed so that cleanup in catch blocks and sweeps never hides the original
    /// exception or stops a loop.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }
}

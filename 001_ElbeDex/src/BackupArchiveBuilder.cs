/*
 * Packs every file under a directory into a ZIP archive with fastest compression and reports byte
 * and file progress while copying. A separate method hashes any file with SHA-256 and returns
 * lower-case hex. CreateFromDirectory lists and sizes all files before writing, so the progress
 * total is known up front. ComputeSha256Hex is independent and can run on the finished archive.
 * Both read in 256 KiB chunks and check the cancellation token between chunks.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace ElbeDex;

public readonly record struct BackupArchiveProgress(
    long BytesProcessed,
    long TotalBytes,
    int FilesCompleted,
    int FileCount);

/// <summary>
/// Streams a backup payload directory into a ZIP archive and computes the
/// archive's SHA-256 hash.
///
/// Files are copied through a fixed 256 KiB buffer; the backup payload is never
/// loaded into memory.
/// </summary>
public static class BackupArchiveBuilder
{
    private const int BufferSize = 256 * 1024;

    /// <summary>
    /// Creates <paramref name="archivePath" /> from all files under
    /// <paramref name="sourceDirectory" />. Entry paths are relative with '/' separators.
    /// Returns the archive size in bytes.
    /// </summary>
    public static long CreateFromDirectory(
        string sourceDirectory,
        string archivePath,
        IProgress<BackupArchiveProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var sourceRoot = Path.GetFullPath(sourceDirectory);
        // Ordinal sorting fixes the entry order, so the same tree yields entries in the same
        // sequence on each run.
        var files = Directory
            .EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();

        // Sizes are summed at listing time and serve only as the progress total.
        long totalBytes = 0;
        foreach (var file in files)
        {
            totalBytes += new FileInfo(file).Length;
        }

        var archiveDirectory = Path.GetDirectoryName(archivePath);
        if (!string.IsNullOrWhiteSpace(archiveDirectory))
        {
            Directory.CreateDirectory(archiveDirectory);
        }

        // ZipArchiveMode.Create needs a new file, so an existing archive at the path is removed
        // first.
        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
        }

        long processed = 0;
        int completed = 0;
        progress?.Report(new BackupArchiveProgress(0, totalBytes, 0, files.Count));

        var buffer = new byte[BufferSize];
        using (var destination = ZipFile.Open(archivePath, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Using '/' separators makes entries look the same on any OS; for example
                // sub\a.txt becomes sub/a.txt.
                var relative = Path.GetRelativePath(sourceRoot, file).Replace('\\', '/');
                var entry = destination.CreateEntry(relative, CompressionLevel.Fastest);
                // ZIP timestamps only cover the years 1980 to 2107, so file times outside that
                // range are replaced.
                entry.LastWriteTime = ClampZipTimestamp(File.GetLastWriteTime(file));

                using var source = new FileStream(
                    file, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
                using var target = entry.Open();
                int bytesRead;
                while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    target.Write(buffer, 0, bytesRead);
                    processed += bytesRead;
                    // Per-chunk reports keep FilesCompleted at the count before this file; it
                    // rises only after the file's last chunk.
                    progress?.Report(new BackupArchiveProgress(processed, totalBytes, completed, files.Count));
                }
                completed++;
                progress?.Report(new BackupArchiveProgress(processed, totalBytes, completed, files.Count));
            }
        }

        // The size is read after the using block, so the archive is already disposed and its
        // central directory written.
        return new FileInfo(archivePath).Length;
    }

    public static string ComputeSha256Hex(
        string filePath,
        IProgress<long>? hashedBytes = null,
        CancellationToken cancellationToken = default)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var source = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        var buffer = new byte[BufferSize];
        long total = 0;
        int bytesRead;
        while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, bytesRead);
            total += bytesRead;
            // Reports the running byte total, not the size of each chunk.
            hashedBytes?.Report(total);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Out-of-range times become the current local time instead of failing the entry.
    /// </summary>
    private static DateTimeOffset ClampZipTimestamp(DateTime timestamp)
        => timestamp.Year is >= 1980 and <= 2107
            ? new DateTimeOffset(timestamp)
            : DateTimeOffset.Now;
}

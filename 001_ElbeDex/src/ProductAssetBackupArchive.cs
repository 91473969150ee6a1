/*
 * Packs the product image and recipe image folders into one zip archive, and unpacks such an
 * archive, or a plain folder copy, back into those folders. Both directions share
 * AssetDirectories, which pairs each archive root name with its target folder, so entries are
 * named root/relative/path with forward slashes. Create gathers the file list, sums sizes, then
 * streams each file while reporting progress; Restore extracts the zip, copies any plain folders,
 * then asks the image store for thumbnails. Every restored path passes BuildSafeTargetPath,
 * keeping it inside its target folder and away from reparse points.
 */
using System.IO.Compression;

namespace ElbeDex;

public static class ProductAssetBackupArchive
{
    public const string FileName = "product-assets.zip";

    /// <summary>
    /// In ExtractArchive the first root whose prefix matches an entry takes it, so this order
    /// decides lookup.
    /// </summary>
    private static readonly ProductAssetDirectory[] AssetDirectories =
    [
        new("product-images", StoragePaths.ProductImagesDirectory),
        new("product-recipe-images", StoragePaths.ProductRecipeImagesDirectory)
    ];

    public static int Create(string archivePath) => Create(archivePath, null);

    public static int Create(string archivePath, IProgress<BackupArchiveProgress>? progress)
    {
        // Missing source folders are skipped and files come from every subfolder.
        var files = new List<ProductAssetFile>();
        foreach (var directory in AssetDirectories)
        {
            if (!Directory.Exists(directory.TargetDirectory))
            {
                continue;
            }

            foreach (var filePath in Directory.EnumerateFiles(directory.TargetDirectory, "*", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(directory.TargetDirectory, filePath);
                if (!string.IsNullOrWhiteSpace(relativePath))
                {
                    files.Add(new ProductAssetFile(filePath, directory.ArchiveRoot, relativePath));
                }
            }
        }

        // With nothing to pack, no archive is written and any existing file at archivePath is left
        // as it was.
        if (files.Count == 0)
        {
            return 0;
        }

        var parentDirectory = Path.GetDirectoryName(archivePath);
        if (!string.IsNullOrWhiteSpace(parentDirectory))
        {
            Directory.CreateDirectory(parentDirectory);
        }

        // ZipArchiveMode.Create requires the file not to exist yet, so an old archive is deleted
        // first.
        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
        }

        // Files whose size cannot be read add nothing, so copiedBytes can end above totalBytes.
        var totalBytes = 0L;
        foreach (var file in files)
        {
            try { totalBytes += new FileInfo(file.SourcePath).Length; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        var copiedFiles = 0;
        var copiedBytes = 0L;
        var buffer = new byte[256 * 1024];
        // Progress is reported at the start, after each buffer written and after each finished
        // file; chunk reports count only completed files, so during the second of five files they
        // show 1 of 5.
        progress?.Report(new BackupArchiveProgress(0, totalBytes, 0, files.Count));
        using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                // Root product-images with relative path sub\a.png becomes the entry
                // product-images/sub/a.png, the form ExtractArchive matches.
                var entryName = NormalizeZipEntryName(Path.Combine(file.ArchiveRoot, file.RelativePath));
                var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
                entry.LastWriteTime = File.GetLastWriteTimeUtc(file.SourcePath);
                // Sharing read, write and delete lets a file still open elsewhere be read; the
                // bytes copied are whatever the stream yields, not the size summed earlier.
                using var source = new FileStream(
                    file.SourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                using var target = entry.Open();
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    copiedBytes += read;
                    progress?.Report(new BackupArchiveProgress(copiedBytes, totalBytes, copiedFiles, files.Count));
                }

                copiedFiles++;
                progress?.Report(new BackupArchiveProgress(copiedBytes, totalBytes, copiedFiles, files.Count));
            }
        }

        return copiedFiles;
    }

    /// <summary>
    /// Returns the files extracted from the zip plus those copied from plain folders; a blank
    /// directory returns 0 without touching thumbnails.
    /// </summary>
    public static int Restore(string backupDirectory)
    {
        if (string.IsNullOrWhiteSpace(backupDirectory))
        {
            return 0;
        }

        var restored = 0;
        var archivePath = Path.Combine(backupDirectory, FileName);
        if (File.Exists(archivePath))
        {
            restored += ExtractArchive(archivePath);
        }

        // Plain folders are copied after the zip, so where both hold the same relative path the
        // folder copy overwrites the extracted file.
        foreach (var directory in AssetDirectories)
        {
            restored += CopyLegacyDirectoryIfExists(
                Path.Combine(backupDirectory, directory.ArchiveRoot),
                directory.TargetDirectory);
        }

        // Runs for any nonblank directory, even when nothing was restored.
        ProductImageAssetStore.EnsureThumbnailsForExistingAssets();
        return restored;
    }

    private static int ExtractArchive(string archivePath)
    {
        var restored = 0;
        var totalUncompressedBytes = 0L;
        var buffer = new byte[80 * 1024];
        using var archive = ZipFile.OpenRead(archivePath);
        // More than 100,000 entries rejects the whole archive before any file is written.
        if (archive.Entries.Count > 100_000)
        {
            throw new InvalidOperationException("상품 이미지 백업 압축 파일의 항목 수가 허용 한도를 초과했습니다.");
        }

        foreach (var entry in archive.Entries)
        {
            // Entries with an empty Name are folder entries and are skipped.
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                continue;
            }

            // Backslashes become slashes so entries written with either separator match a root
            // prefix, compared without regard to case.
            var normalizedEntryName = entry.FullName.Replace('\\', '/');
            foreach (var directory in AssetDirectories)
            {
                var rootPrefix = directory.ArchiveRoot + "/";
                if (!normalizedEntryName.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var relativePath = normalizedEntryName[rootPrefix.Length..];
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    break;
                }

                var targetPath = BuildSafeTargetPath(directory.TargetDirectory, relativePath);
                var targetDirectory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                // Checked again after the folders are created, just before the file is opened for
                // writing.
                RejectReparsePath(targetPath, directory.TargetDirectory);
                using var source = entry.Open();
                using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
                // Limits count real decompressed bytes, not header sizes: 64 MiB per entry and 2
                // GiB for the archive, tested before each chunk is written, so a chunk crossing a
                // limit is never written.
                var entryUncompressedBytes = 0L;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    entryUncompressedBytes += read;
                    totalUncompressedBytes += read;
                    if (entryUncompressedBytes > 64L * 1024 * 1024 || totalUncompressedBytes > 2L * 1024 * 1024 * 1024)
                    {
                        throw new InvalidOperationException(
                            "상품 이미지 백업 압축 파일의 압축 해제 크기가 허용 한도를 초과했습니다.");
                    }

                    target.Write(buffer, 0, read);
                }
                // Only entries under a known root are counted; entries under any other root are
                // ignored.
                restored++;
                break;
            }
        }

        return restored;
    }

    /// <summary>
    /// Copies every file under the folder, overwriting existing targets; a missing folder returns
    /// 0.
    /// </summary>
    private static int CopyLegacyDirectoryIfExists(string sourceDirectory, string targetDirectory)
    {
        if (!Directory.Exists(sourceDirectory))
        {
            return 0;
        }

        var copied = 0;
        foreach (var filePath in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, filePath);
            var targetPath = BuildSafeTargetPath(targetDirectory, relativePath);
            var targetDirectoryPath = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                Directory.CreateDirectory(targetDirectoryPath);
            }

            File.Copy(filePath, targetPath, overwrite: true);
            copied++;
        }

        return copied;
    }

    /// <summary>
    /// The resolved path must start with the root plus a separator. Root C:\data\product-images
    /// with ../evil.png resolves to C:\data\evil.png and throws; the added separator also rejects a
    /// sibling like C:\data\product-images2 and the root itself.
    /// </summary>
    private static string BuildSafeTargetPath(string targetDirectory, string relativePath)
    {
        var root = Path.GetFullPath(targetDirectory);
        var combined = Path.GetFullPath(Path.Combine(
            root,
            relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)));
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("상품 이미지 백업 압축 파일에 허용되지 않은 경로가 포함되어 있습니다.");
        }

        RejectReparsePath(combined, root);

        return combined;
    }

    /// <summary>
    /// Walks from the path up through its parents, checking each part that exists, the root
    /// included, and throws at the first marked as a reparse point such as a symbolic link or
    /// junction; parts not yet created are passed over.
    /// </summary>
    private static void RejectReparsePath(string path, string rootDirectory)
    {
        var root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var current = Path.GetFullPath(path);
        // The length test ends the walk if it climbs above the root without matching it.
        while (!string.IsNullOrEmpty(current) && current.Length >= root.Length)
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("상품 이미지 백업 경로에 심볼릭 링크 또는 재분석 지점이 포함되어 있습니다.");
            }

            if (string.Equals(
                    current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    root,
                    StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = Path.GetDirectoryName(current);
        }
    }

    private static string NormalizeZipEntryName(string value)
    {
        return value.Replace('\\', '/');
    }

    private sealed record ProductAssetDirectory(string ArchiveRoot, string TargetDirectory);

    private sealed record ProductAssetFile(string SourcePath, string ArchiveRoot, string RelativePath);
}

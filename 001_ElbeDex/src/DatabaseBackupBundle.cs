namespace ElbeDex;

/// <summary>
/// An integrated backup: one ZIP holding the pg_dump file, the encryption key (key.dat), the
/// connection profile and the product image archive side by side. Open also accepts an older
/// backup that is a bare pg_dump file, whose key.dat and images lie beside it.
/// </summary>
public static class DatabaseBackupBundle
{
    public const string DumpFileName = "pc-cafe-database.backup";

    public sealed record Contents(string BackupPath, long SizeBytes);

    /// <summary>A private temporary folder, deleted with everything in it on dispose.</summary>
    public sealed class Workspace : IDisposable
    {
        public Workspace()
        {
            Directory = Path.Combine(Path.GetTempPath(), "pccafe-backup-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
        }

        public string Directory { get; }

        public void Dispose()
        {
            try
            {
                System.IO.Directory.Delete(Directory, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>An opened backup: DumpPath is the dump to read, with key.dat and images beside it.</summary>
    public sealed class OpenedBundle : IDisposable
    {
        private readonly Workspace? _workspace;

        internal OpenedBundle(string originalPath, string dumpPath, Workspace? workspace)
        {
            OriginalPath = originalPath;
            DumpPath = dumpPath;
            _workspace = workspace;
        }

        public string OriginalPath { get; }
        public string DumpPath { get; }

        public void Dispose() => _workspace?.Dispose();
    }

    /// <summary>
    /// Packs the dump and key (already staged together in one folder), the profile and the product
    /// images into backupPath. The archive is built under storageDirectory first and moved into
    /// place only when complete.
    /// </summary>
    public static Contents Create(
        string backupPath,
        string dumpPath,
        string keyPath,
        string profilePath,
        string storageDirectory,
        IProgress<BackupArchiveProgress>? progress = null)
    {
        using var payload = new Workspace();
        File.Copy(dumpPath, Path.Combine(payload.Directory, DumpFileName));
        File.Copy(keyPath, Path.Combine(payload.Directory, Path.GetFileName(StoragePaths.EncryptionKeyPath)));
        if (File.Exists(profilePath))
        {
            File.Copy(profilePath, Path.Combine(payload.Directory, Path.GetFileName(profilePath)));
        }

        ProductAssetBackupArchive.Create(Path.Combine(payload.Directory, ProductAssetBackupArchive.FileName));

        var stagingDirectory = Path.Combine(storageDirectory, "backup-staging");
        Directory.CreateDirectory(stagingDirectory);
        var stagedArchive = Path.Combine(stagingDirectory, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            BackupArchiveBuilder.CreateFromDirectory(payload.Directory, stagedArchive, progress);
            var fullBackupPath = Path.GetFullPath(backupPath);
            var backupDirectory = Path.GetDirectoryName(fullBackupPath);
            if (!string.IsNullOrWhiteSpace(backupDirectory))
            {
                Directory.CreateDirectory(backupDirectory);
            }

            File.Move(stagedArchive, fullBackupPath, overwrite: true);
            return new Contents(fullBackupPath, new FileInfo(fullBackupPath).Length);
        }
        finally
        {
            if (File.Exists(stagedArchive))
            {
                File.Delete(stagedArchive);
            }
        }
    }

    /// <summary>
    /// Opens a bundle by unpacking it into a workspace, or a bare pg_dump file in place. A ZIP
    /// without the dump is rejected.
    /// </summary>
    public static OpenedBundle Open(string backupPath)
    {
        var fullPath = Path.GetFullPath(backupPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("선택한 백업 파일을 찾을 수 없습니다.", fullPath);
        }

        if (!IsZip(fullPath))
        {
            return new OpenedBundle(fullPath, fullPath, null);
        }

        var workspace = new Workspace();
        try
        {
            ZipFile.ExtractToDirectory(fullPath, workspace.Directory);
            var dumpPath = Path.Combine(workspace.Directory, DumpFileName);
            if (!File.Exists(dumpPath))
            {
                throw new InvalidDataException("백업 파일에 데이터베이스 덤프가 없습니다.");
            }

            return new OpenedBundle(fullPath, dumpPath, workspace);
        }
        catch
        {
            workspace.Dispose();
            throw;
        }
    }

    private static bool IsZip(string path)
    {
        Span<byte> header = stackalloc byte[4];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return stream.Read(header) == 4 && header[0] == (byte)'P' && header[1] == (byte)'K' && header[2] == 3 && header[3] == 4;
    }
}

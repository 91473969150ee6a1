namespace ElbeDex;

/// <summary>
/// An app's update manifest (server copy or the installed app-update.local.json). Identity maps
/// counter file names to their SHA-256 and is absent for other apps.
/// </summary>
public sealed record AppUpdateManifestSnapshot
{
    public string AppId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string BuildStampUtc { get; init; } = string.Empty;
    public string PackageFileName { get; init; } = string.Empty;
    public long PackageSizeBytes { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public string EntryFileName { get; init; } = string.Empty;
    public string CreatedAtUtc { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
    public Dictionary<string, string>? Identity { get; init; }
}

public sealed class AppUpdateStartOptions
{
    public bool IgnoreCommandLineSkipArgument { get; init; }
    public bool ForceInstall { get; init; }
    public string? RequiredVersion { get; init; }
    public string? RequiredSha256 { get; init; }
    public bool SkipRelaunchAfterInstall { get; init; }
    public bool ShowInstallerProgressWindow { get; init; }
    public string? InstallerTitle { get; init; }
    public string? InstallerSubtitle { get; init; }
    public string? TargetExecutablePath { get; init; }
    public string? InstallDirectory { get; init; }
    public string? TargetProcessName { get; init; }
    public CentralServerClient? CentralClient { get; init; }
    public LocalServerConnectionProfile? ConnectionProfile { get; init; }
    public Func<LocalServerConnectionProfile?>? ConnectionProfileProvider { get; init; }
    public Action<AppUpdateProgressSnapshot>? ProgressChanged { get; init; }
    public Action? BeforeInstallerStart { get; init; }
}

public sealed record AppUpdateProgressSnapshot
{
    public string Message { get; init; } = string.Empty;
    public double? Percent { get; init; }
    public bool IsUpdateAvailable { get; init; }
    public string Version { get; init; } = string.Empty;
}

/// <summary>
/// Exclusive hold on an app/install folder's .update.lock. The file holds six lines
/// (header, owner pid, app id, install folder, owner start time UTC, lease id); the installer
/// script checks lines 1, 4 and 5 after the handoff and empties the file when done. An empty file,
/// or one naming a process that is gone, is free.
/// </summary>
public sealed class AppUpdateRunLease : IDisposable
{
    private const string Header = "pccafe-update-lease-v1";
    private FileStream? _stream;
    private readonly string _appId;
    private readonly string _installDirectory;

    private AppUpdateRunLease(FileStream stream, string lockPath, string appId, string installDirectory)
    {
        _stream = stream;
        LockPath = lockPath;
        _appId = appId;
        _installDirectory = installDirectory;
        LeaseId = Guid.NewGuid().ToString("N");
    }

    public string LockPath { get; }
    public string LeaseId { get; }

    public static AppUpdateRunLease? TryAcquire(string lockPath, string appId, string installDirectory)
    {
        FileStream? stream = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
            stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (IsOwnerAlive(ReadContent(stream)))
            {
                stream.Dispose();
                return null;
            }

            var lease = new AppUpdateRunLease(stream, lockPath, appId, installDirectory);
            using var current = Process.GetCurrentProcess();
            lease.Write(current.Id, current.StartTime);
            return lease;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            stream?.Dispose();
            return null;
        }
    }

    public static bool IsLockFileActive(string lockPath)
    {
        if (!File.Exists(lockPath))
        {
            return false;
        }

        try
        {
            using var stream = new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return IsOwnerAlive(ReadContent(stream));
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Held open by its owner, or unreadable: treated as active.
            return true;
        }
    }

    /// <summary>Writes the installer as owner and lets go of the handle so the installer can open it.</summary>
    public void TransferToInstaller(Process installer)
    {
        var stream = _stream ?? throw new ObjectDisposedException(nameof(AppUpdateRunLease));
        Write(installer.Id, installer.StartTime);
        _stream = null;
        stream.Dispose();
    }

    public void Dispose()
    {
        var stream = _stream;
        _stream = null;
        if (stream is null)
        {
            return;
        }

        try
        {
            stream.SetLength(0);
            stream.Flush();
        }
        catch (IOException)
        {
        }
        finally
        {
            stream.Dispose();
        }
    }

    private void Write(int processId, DateTime processStart)
    {
        var text = string.Join("\n",
            Header,
            processId.ToString(CultureInfo.InvariantCulture),
            _appId,
            _installDirectory,
            processStart.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            LeaseId) + "\n";
        var bytes = Encoding.UTF8.GetBytes(text);
        var stream = _stream!;
        stream.SetLength(0);
        stream.Position = 0;
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(true);
    }

    private static string ReadContent(FileStream stream)
    {
        if (stream.Length is 0 or > 16384)
        {
            return string.Empty;
        }

        stream.Position = 0;
        var bytes = new byte[stream.Length];
        var read = stream.Read(bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(bytes, 0, read);
    }

    private static bool IsOwnerAlive(string content)
    {
        var lines = content.Split('\n');
        if (lines.Length < 6
            || !int.TryParse(lines[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var processId)
            || !DateTimeOffset.TryParse(lines[4].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var start))
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited && process.StartTime.ToUniversalTime() == start.UtcDateTime;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// An update deliberately put off (not a failure); found anywhere in an exception's inner chain.
/// </summary>
public sealed class AppUpdateDeferredException(string message, Exception? innerException = null)
    : InvalidOperationException(message, innerException);

public static class AppUpdateIds
{
    /// <summary>
    /// Trimmed and lower-cased; an id with anything but ASCII letters, digits, '-' or '_' (it
    /// becomes part of file names, routes and the signed payload) normalizes to blank.
    /// </summary>
    public static string Normalize(string? appId)
    {
        var normalized = (appId ?? string.Empty).Trim().ToLowerInvariant();
        return normalized.Length <= 64 && normalized.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? normalized
            : string.Empty;
    }
}

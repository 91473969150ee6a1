/*
 * Keeps a per-app JSON history of remote update attempts on disk, newest first and capped, so a
 * request ID is not tried again while the process that recorded it is still running. Loads and
 * writes go through Load and Write under one lock. Callers look an attempt up with Find, may clear
 * it with TryResetAfterRestart once the recording process has gone or restarted, and add a new one
 * with TryRecord. Each entry stores the recording process ID and start time, which
 * CanRetryAfterRestart compares with the live process table.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

public sealed record StoreRemoteUpdateAttempt(
    string RequestId,
    string AppId,
    string Version,
    string Sha256,
    string FromVersion,
    string AttemptedAtUtc,
    int ProcessId = 0,
    string ProcessStartedAtUtc = "");

public static class StoreRemoteUpdateAttemptStore
{
    /// <summary>
    /// Cap on entries kept per app; older entries beyond it are dropped when a new one is recorded.
    /// </summary>
    private const int MaxEntries = 20;

    /// <summary>
    /// Serializes every load-modify-write of the history files within this process; it does not
    /// coordinate separate processes.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Captured once at type initialization; falls back to the current time if the start time can't
    /// be read.
    /// </summary>
    private static readonly DateTime ProcessStartedAtUtc = ResolveCurrentProcessStartedAtUtc();

    /// <summary>
    /// Round-trip ("O") text written into entries so CanRetryAfterRestart can parse it back and
    /// compare it exactly with a live process start time.
    /// </summary>
    internal static string CurrentProcessStartedAtUtc => ProcessStartedAtUtc.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// When set, replaces the default storage root for all history files.
    /// </summary>
    internal static string? DirectoryOverride { get; set; }

    private static string RootDirectory => DirectoryOverride ?? Path.Combine(StoragePaths.BaseDirectory, "remote-update");

    private static string PathFor(string appId) => Path.Combine(RootDirectory, appId + "-attempts.json");

    /// <summary>
    /// Returns null when either ID normalizes to empty or no entry matches (a missing file loads as
    /// an empty list), the matching entry when one exists, and a placeholder when the file can't be
    /// parsed.
    /// </summary>
    public static StoreRemoteUpdateAttempt? Find(string appId, string requestId)
    {
        var normalizedAppId = CentralStoreAppVersions.NormalizeAppId(appId);
        var normalizedRequestId = StoreRemoteUpdates.NormalizeRequestId(requestId);
        if (normalizedAppId.Length == 0 || normalizedRequestId.Length == 0)
        {
            return null;
        }

        lock (Gate)
        {
            var entries = Load(normalizedAppId);
            if (entries is not null)
            {
                return entries.FirstOrDefault(item => string.Equals(item.RequestId, normalizedRequestId, StringComparison.Ordinal));
            }

            // An unreadable history is treated as an existing attempt; the damaged file is set aside.
            var placeholder = new StoreRemoteUpdateAttempt(
                normalizedRequestId,
                normalizedAppId,
                string.Empty,
                string.Empty,
                string.Empty,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Environment.ProcessId,
                CurrentProcessStartedAtUtc);
            // Writes the placeholder as the new history and keeps the unreadable file under a
            // timestamped .corrupt name; any failure is ignored and the placeholder is still
            // returned.
            try
            {
                var path = PathFor(normalizedAppId);
                var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(new List<StoreRemoteUpdateAttempt> { placeholder }, SerializerOptions));
                File.Replace(
                    tempPath,
                    path,
                    path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".corrupt");
            }
            catch
            {
            }

            return placeholder;
        }
    }

    /// <summary>
    /// True when a restart has happened since the attempt was recorded. Entries without process
    /// data count only if they were attempted before this process started. Otherwise the recorded
    /// process must be gone, have exited, or have a different start time because its ID was reused;
    /// a nonpositive ID or unparsable start time gives false.
    /// </summary>
    internal static bool CanRetryAfterRestart(StoreRemoteUpdateAttempt attempt)
    {
        const DateTimeStyles styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;

        if (attempt.ProcessId == 0 && string.IsNullOrWhiteSpace(attempt.ProcessStartedAtUtc))
        {
            return DateTimeOffset.TryParse(attempt.AttemptedAtUtc, CultureInfo.InvariantCulture, styles, out var attemptedAt)
                && attemptedAt.UtcDateTime < ProcessStartedAtUtc;
        }

        if (attempt.ProcessId <= 0
            || !DateTimeOffset.TryParse(attempt.ProcessStartedAtUtc, CultureInfo.InvariantCulture, styles, out var recordedStart))
        {
            return false;
        }

        try
        {
            // GetProcessById throws ArgumentException when no process has the ID, and StartTime
            // can throw InvalidOperationException for an exited one; both mean the recorder is
            // gone. Any other failure keeps the attempt blocked.
            using var process = Process.GetProcessById(attempt.ProcessId);
            return process.HasExited || process.StartTime.ToUniversalTime() != recordedStart.UtcDateTime;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// TryRecord inserts at the front, so the first retryable entry is the most recent one; an
    /// unreadable history yields null.
    /// </summary>
    internal static StoreRemoteUpdateAttempt? FindLatestAfterRestart(string appId)
    {
        var normalizedAppId = CentralStoreAppVersions.NormalizeAppId(appId);
        if (normalizedAppId.Length == 0)
        {
            return null;
        }

        lock (Gate)
        {
            return Load(normalizedAppId)?.FirstOrDefault(CanRetryAfterRestart);
        }
    }

    /// <summary>
    /// Removes the entry only when it exists and CanRetryAfterRestart allows it, freeing the
    /// request ID for TryRecord. Returns false on empty IDs, no match, unreadable history or a
    /// write error.
    /// </summary>
    internal static bool TryResetAfterRestart(string appId, string requestId)
    {
        var normalizedAppId = CentralStoreAppVersions.NormalizeAppId(appId);
        var normalizedRequestId = StoreRemoteUpdates.NormalizeRequestId(requestId);
        if (normalizedAppId.Length == 0 || normalizedRequestId.Length == 0)
        {
            return false;
        }

        try
        {
            lock (Gate)
            {
                var entries = Load(normalizedAppId);
                var existing = entries?.FirstOrDefault(item => string.Equals(item.RequestId, normalizedRequestId, StringComparison.Ordinal));
                if (existing is null || !CanRetryAfterRestart(existing))
                {
                    return false;
                }

                entries!.Remove(existing);
                Write(normalizedAppId, entries);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    private static DateTime ResolveCurrentProcessStartedAtUtc()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }
        catch
        {
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Refuses when the history is unreadable or already holds the request ID, so a damaged file is
    /// not overwritten with a fresh list and each ID appears once. Stores the normalized IDs.
    /// </summary>
    public static bool TryRecord(StoreRemoteUpdateAttempt attempt)
    {
        var normalizedAppId = CentralStoreAppVersions.NormalizeAppId(attempt.AppId);
        var requestId = StoreRemoteUpdates.NormalizeRequestId(attempt.RequestId);
        if (normalizedAppId.Length == 0 || requestId.Length == 0)
        {
            return false;
        }

        try
        {
            lock (Gate)
            {
                var entries = Load(normalizedAppId);
                if (entries is null || entries.Any(item => string.Equals(item.RequestId, requestId, StringComparison.Ordinal)))
                {
                    return false;
                }

                entries.Insert(0, attempt with { AppId = normalizedAppId, RequestId = requestId });
                // Example: with 20 stored entries, inserting gives 21 and RemoveRange(20, 1) drops
                // the oldest.
                if (entries.Count > MaxEntries)
                {
                    entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
                }

                Write(normalizedAppId, entries);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the full list to a uniquely named temp file, then moves it over the history, so a
    /// failed write leaves the existing file untouched; exceptions reach the caller.
    /// </summary>
    private static void Write(string appId, List<StoreRemoteUpdateAttempt> entries)
    {
        Directory.CreateDirectory(RootDirectory);
        var path = PathFor(appId);
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, SerializerOptions));
        File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Returns an empty list for a missing file or JSON null, and null when reading or parsing
    /// fails. Otherwise returns the stored entries minus nulls and those whose request ID
    /// normalizes to empty.
    /// </summary>
    private static List<StoreRemoteUpdateAttempt>? Load(string appId)
    {
        var path = PathFor(appId);
        if (!File.Exists(path))
        {
            return new List<StoreRemoteUpdateAttempt>();
        }

        try
        {
            var stored = JsonSerializer.Deserialize<List<StoreRemoteUpdateAttempt>>(File.ReadAllText(path), SerializerOptions);
            return stored?
                .Where(item => item is not null && StoreRemoteUpdates.NormalizeRequestId(item.RequestId).Length > 0)
                .ToList()
                ?? new List<StoreRemoteUpdateAttempt>();
        }
        catch
        {
            return null;
        }
    }
}

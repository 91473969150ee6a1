/*
 * Loads and saves the central server connection profile as indented web-style JSON, falling back
 * to a backup kept through SettingsFileStore when the main file is missing or unreadable. Each
 * public call runs inside a session-local named mutex and retries the whole action on IOException.
 * LoadOrCreate tries the main file, then the backup, then a fresh default, and rewrites the file
 * whenever normalization changed its JSON. Normalization forces the profile enabled and fixes the
 * endpoint list to the single default. It also trims text fields and lets a token configured on
 * this PC override the stored one.
 */
using System.Text.Json;

namespace ElbeDex;

public sealed class CentralServerConnectionProfileStore
{
    private const string ProfileMutexName = @"Local\PcCafePlatform.CentralServerConnectionProfile";
    private const int FileRetryCount = 5;
    private static readonly TimeSpan FileRetryDelay = TimeSpan.FromMilliseconds(80);
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// A null path falls back to the central server profile path from StoragePaths.
    /// </summary>
    public CentralServerConnectionProfileStore(string? profilePath = null)
    {
        ProfilePath = profilePath ?? StoragePaths.CentralServerConnectionProfilePath;
    }

    public string ProfilePath { get; }

    public CentralServerConnectionProfile LoadOrCreate()
    {
        return RunWithProfileLock(() =>
        {
            if (!File.Exists(ProfilePath))
            {
                // With no main file, a readable backup is written back with rotateBackup false and
                // returned; otherwise a default is created.
                var backup = TryLoadBackup(ProfilePath);
                if (backup is not null)
                {
                    SaveCore(backup, normalizedJson: null, rotateBackup: false);
                    return backup;
                }
                var created = CreateDefault();
                SaveCore(created, normalizedJson: null, rotateBackup: true);
                return created;
            }

            var deserializeFailed = false;
            CentralServerConnectionProfile? loaded;
            try
            {
                // Only JsonException is caught here; an IOException that outlasts the read retries
                // leaves the action and is retried by the outer lock wrapper.
                loaded = JsonSerializer.Deserialize<CentralServerConnectionProfile>(ReadAllTextWithRetry(ProfilePath), SerializerOptions);
            }
            catch (JsonException)
            {
                loaded = null;
                deserializeFailed = true;
            }
            // loaded is null both when parsing threw and when the file held a literal JSON null.
            // In either case a readable backup wins, and the current file is quarantined first.
            if (loaded is null)
            {
                var backup = TryLoadBackup(ProfilePath);
                if (backup is not null)
                {
                    SettingsFileStore.QuarantineCorruptFile(ProfilePath);
                    SaveCore(backup, normalizedJson: null, rotateBackup: false);
                    return backup;
                }
            }
            // A parse failure with no usable backup gets a default that falls through to the
            // compare step below, so it is written only if normalizing changes its JSON.
            if (deserializeFailed)
            {
                loaded = CreateDefault();
            }
            // Reached only for a JSON null with no backup: a default is created and saved with
            // rotation.
            if (loaded is null)
            {
                var created = CreateDefault();
                SaveCore(created, normalizedJson: null, rotateBackup: true);
                return created;
            }

            // Comparing the serialized JSON before and after Normalize avoids rewriting an
            // unchanged file on every load. The normalized JSON is passed on so SaveCore need not
            // serialize again.
            var beforeNormalizeJson = JsonSerializer.Serialize(loaded, SerializerOptions);
            Normalize(loaded);
            var normalizedJson = JsonSerializer.Serialize(loaded, SerializerOptions);
            if (!string.Equals(beforeNormalizeJson, normalizedJson, StringComparison.Ordinal))
            {
                SaveCore(loaded, normalizedJson, rotateBackup: true);
            }

            return loaded;
        });
    }

    public void Save(CentralServerConnectionProfile profile)
    {
        RunWithProfileLock(() =>
        {
            SaveCore(profile);
            return true;
        });
    }

    /// <summary>
    /// Normalizes the given profile in place before writing, so an object passed to Save is
    /// modified. It also creates the folder if needed.
    /// </summary>
    private void SaveCore(CentralServerConnectionProfile profile, string? normalizedJson = null, bool rotateBackup = true)
    {
        Normalize(profile);
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath)!);
        var json = normalizedJson ?? JsonSerializer.Serialize(profile, SerializerOptions);
        WriteAllTextWithRetry(ProfilePath, json, rotateBackup);
    }

    /// <summary>
    /// Waits up to five seconds for the mutex; on timeout the action still runs without holding it,
    /// and an abandoned mutex counts as acquired. Release happens only when held. Because the
    /// action is retried here and the read inside LoadOrCreate is retried too, one load can attempt
    /// the read up to 5 × 5 = 25 times.
    /// </summary>
    private static T RunWithProfileLock<T>(Func<T> action)
    {
        using var mutex = new Mutex(initiallyOwned: false, ProfileMutexName);
        var hasHandle = false;
        try
        {
            try
            {
                hasHandle = mutex.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                hasHandle = true;
            }

            return RetryFileAction(action);
        }
        finally
        {
            if (hasHandle)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    private static string ReadAllTextWithRetry(string path)
    {
        return RetryFileAction(() => File.ReadAllText(path));
    }

    private static void WriteAllTextWithRetry(string path, string contents, bool rotateBackup)
    {
        SettingsFileStore.WriteAllText(path, contents, rotateBackup);
    }

    /// <summary>
    /// Any I/O, permission or JSON failure on the backup yields null, so callers move on to a
    /// default instead of failing.
    /// </summary>
    private static CentralServerConnectionProfile? TryLoadBackup(string path)
    {
        try
        {
            var backupPath = SettingsFileStore.GetBackupPath(path);
            return File.Exists(backupPath)
                ? JsonSerializer.Deserialize<CentralServerConnectionProfile>(File.ReadAllText(backupPath), SerializerOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the action up to five times, sleeping 80 ms after each IOException, the last included.
    /// Other exceptions escape at once, and after five failures the last IOException is rethrown.
    /// </summary>
    private static T RetryFileAction<T>(Func<T> action)
    {
        IOException? lastIo = null;
        for (var attempt = 0; attempt < FileRetryCount; attempt++)
        {
            try
            {
                return action();
            }
            catch (IOException ex)
            {
                lastIo = ex;
                Thread.Sleep(FileRetryDelay);
            }
        }

        throw lastIo ?? new IOException("Central server profile file operation failed.");
    }

    /// <summary>
    /// A blank machine name becomes "store"; the token comes from this PC's configuration and may
    /// be empty.
    /// </summary>
    private static CentralServerConnectionProfile CreateDefault()
    {
        var computerName = string.IsNullOrWhiteSpace(Environment.MachineName) ? "store" : Environment.MachineName.Trim();
        var profile = new CentralServerConnectionProfile
        {
            IsEnabled = true,
            StoreId = CentralStoreIdentity.Create(),
            StoreName = computerName,
            Endpoints = [CentralServerDefaults.DefaultEndpoint],
            ApiToken = TryReadConfiguredApiToken(),
        };
        return profile;
    }

    private static void Normalize(CentralServerConnectionProfile profile)
    {
        // The desktop remote module is unconditional. Keep old configuration files compatible without letting
        // a removed UI option disable a store's remote-support channel.
        profile.IsEnabled = true;
        // A blank StoreId gets a newly created one through CreateDefault. A blank StoreName falls
        // back to the machine name, untrimmed.
        profile.StoreId = string.IsNullOrWhiteSpace(profile.StoreId) ? CreateDefault().StoreId : profile.StoreId.Trim();
        profile.StoreName = string.IsNullOrWhiteSpace(profile.StoreName) ? Environment.MachineName : profile.StoreName.Trim();
        // A token configured on this PC wins over the stored one; only without it is the stored
        // token kept, trimmed.
        var thisPcToken = TryReadConfiguredApiToken();
        profile.ApiToken = !string.IsNullOrWhiteSpace(thisPcToken)
            ? thisPcToken
            : (profile.ApiToken ?? string.Empty).Trim();
        profile.StoreApiToken = (profile.StoreApiToken ?? string.Empty).Trim();
        profile.ConfirmedLinkStoreId = (profile.ConfirmedLinkStoreId ?? string.Empty).Trim();
        // Any stored endpoints are discarded in favor of the single default.
        profile.Endpoints = [CentralServerDefaults.DefaultEndpoint];
    }

    private static string NormalizeEndpoint(string endpoint)
    {
        var value = endpoint.Trim();
        return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
    }

    /// <summary>
    /// The PCCAFE_CENTRAL_TOKEN environment variable takes precedence over the token file. Any
    /// failure reading the file returns an empty string rather than throwing.
    /// </summary>
    public static string TryReadConfiguredApiToken()
    {
        var envToken = Environment.GetEnvironmentVariable("PCCAFE_CENTRAL_TOKEN");
        if (!string.IsNullOrWhiteSpace(envToken))
        {
            return envToken.Trim();
        }

        try
        {
            return File.Exists(StoragePaths.CentralServerApiTokenPath)
                ? File.ReadAllText(StoragePaths.CentralServerApiTokenPath).Trim()
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}

/*
 * Persists the local server connection settings as indented JSON, and each of the three public
 * operations runs under a cross-process named mutex. LoadOrCreate reads the file and falls back to
 * a backup copy or a generated default when the file is missing, unparsable or holds null. It then
 * normalizes what it read and rewrites the file only if normalization changed it. Save and
 * SaveLinkedStoreConnection both go through SaveCore, which normalizes again before writing
 * through SettingsFileStore. File work inside the lock is retried on IOException, and the
 * exception type at the top carries reconnect, retry-delay and possible-side-effect hints for
 * callers.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElbeDex;

public sealed class LocalServerConnectionException : InvalidOperationException
{
    public LocalServerConnectionException(
        string message,
        Exception? innerException = null,
        bool isWaitingForReconnect = false,
        TimeSpan? retryAfter = null,
        bool requestMayHaveBeenProcessed = false)
        : base(message, innerException)
    {
        IsWaitingForReconnect = isWaitingForReconnect;
        // A non-positive delay counts as no hint: TimeSpan.Zero or a negative value becomes null,
        // while 2 seconds stays 2 seconds.
        RetryAfter = retryAfter is { } delay && delay > TimeSpan.Zero ? delay : null;
        RequestMayHaveBeenProcessed = requestMayHaveBeenProcessed;
    }

    public bool IsWaitingForReconnect { get; }

    public TimeSpan? RetryAfter { get; }

    public bool RequestMayHaveBeenProcessed { get; }
}

public sealed class LocalServerConnectionProfile
{
    public int Port { get; set; } = LocalServerDefaults.Port;

    public string? ApiToken { get; set; }

    public string? CertificateThumbprint { get; set; }

    public bool LocalNetworkOnly { get; set; } = true;

    public bool ExternalAccessEnabled { get; set; }

    public List<string> AllowedExternalIpAddresses { get; set; } = [];

    public bool PublicApiEnabled { get; set; }

    public string? PublicApiKey { get; set; }

    public List<string> Endpoints { get; set; } = [];

    public string? ForwardedEndpoint { get; set; }

    public bool RequirePublicEndpointAddresses { get; set; } = LinuxPublicEndpointPolicy.DefaultSupplierScopedRequireExplicitEndpoints;
}

public sealed class LocalServerConnectionProfileStore
{
    /// <summary>
    /// The Local\ prefix puts the named mutex in the current Windows session namespace, so
    /// processes in the same session share this lock.
    /// </summary>
    private const string ProfileMutexName = @"Local\PcCafePlatform.LocalServerConnectionProfile";
    /// <summary>
    /// Five attempts with an 80 ms pause after each IOException means a persistent failure costs
    /// about 400 ms before the last error is rethrown.
    /// </summary>
    private const int FileRetryCount = 5;
    private static readonly TimeSpan FileRetryDelay = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive property
    /// matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public LocalServerConnectionProfileStore(string? profilePath = null)
    {
        // A null argument selects the shared default location, and the path stays fixed for the
        // lifetime of the store.
        ProfilePath = profilePath ?? StoragePaths.LocalServerConnectionProfilePath;
    }

    public string ProfilePath { get; }

    public LocalServerConnectionProfile LoadOrCreate()
    {
        return RunWithProfileLock(() =>
        {
            // When the main file is missing, a backup that parses is restored; otherwise a default
            // with fresh tokens is created and saved.
            if (!File.Exists(ProfilePath))
            {
                if (TryLoadBackup(ProfilePath) is { } backupProfile)
                {
                    // The backup content is written back as the main file with rotateBackup set to
                    // false.
                    SaveCore(backupProfile, rotateBackup: false);
                    return backupProfile;
                }

                var createdProfile = CreateDefault();
                SaveCore(createdProfile);
                return createdProfile;
            }

            LocalServerConnectionProfile? profile;
            var parseFailed = false;
            try
            {
                // Read errors other than IOException propagate, and an IOException is retried both
                // here and by the outer retry around the whole action.
                profile = JsonSerializer.Deserialize<LocalServerConnectionProfile>(
                    ReadAllTextWithRetry(ProfilePath),
                    SerializerOptions);
            }
            catch (JsonException)
            {
                profile = null;
                parseFailed = true;
            }

            // A null profile here means either a parse failure or a file holding the JSON literal
            // null. In both cases a readable backup wins, and the unreadable main file is
            // quarantined before it is overwritten.
            if (profile is null && TryLoadBackup(ProfilePath) is { } restoredProfile)
            {
                SettingsFileStore.QuarantineCorruptFile(ProfilePath);
                SaveCore(restoredProfile, rotateBackup: false);
                return restoredProfile;
            }

            // With no usable backup, a parse failure continues with a fresh default, which goes
            // through the normalize-and-compare step below instead of the unconditional save that
            // the JSON-null case gets.
            if (parseFailed)
            {
                profile = CreateDefault();
            }

            if (profile is null)
            {
                profile = CreateDefault();
                SaveCore(profile);
                return profile;
            }

            // Serializing before and after Normalize shows whether the stored content needed
            // repair. For example, a file with port 0 normalizes to 18778, the JSON differs and
            // the file is rewritten, while an already normal file is left untouched.
            var originalJson = JsonSerializer.Serialize(profile, SerializerOptions);
            Normalize(profile);
            var normalizedJson = JsonSerializer.Serialize(profile, SerializerOptions);
            if (!string.Equals(originalJson, normalizedJson, StringComparison.Ordinal))
            {
                // The normalized JSON computed above is passed in, so SaveCore writes it as is
                // instead of serializing again.
                SaveCore(profile, normalizedJson);
            }

            return profile;
        });
    }

    public void Save(LocalServerConnectionProfile profile)
    {
        RunWithProfileLock(() =>
        {
            SaveCore(profile);
            return true;
        });
    }

    public void SaveLinkedStoreConnection(CentralMemberStoreConnectionSnapshot store)
    {
        if (store is null)
        {
            throw new ArgumentNullException(nameof(store));
        }

        RunWithProfileLock(() =>
        {
            // LoadOrCreate runs while this thread already holds the mutex. A Mutex can be acquired
            // again by its owning thread, so this nests instead of deadlocking, and each
            // ReleaseMutex balances one acquire.
            var profile = LoadOrCreate();
            // A store port of zero or less keeps the port already in the profile.
            var port = store.ApiPort > 0 ? store.ApiPort : profile.Port;
            var endpoints = new List<string>();
            AddEndpoint(endpoints, store.CounterServerEndpoint);
            foreach (var endpoint in store.Endpoints ?? [])
            {
                AddEndpoint(endpoints, endpoint);
            }

            if (endpoints.Count == 0 && !string.IsNullOrWhiteSpace(store.CounterServerEndpoint))
            {
                endpoints.Add(store.CounterServerEndpoint.Trim());
            }

            profile.Port = port <= 0 ? LocalServerDefaults.Port : port;
            // A blank token from the store keeps the existing token. The thumbprint, by contrast,
            // is always replaced, with spaces removed and null becoming empty.
            profile.ApiToken = string.IsNullOrWhiteSpace(store.ApiToken) ? profile.ApiToken : store.ApiToken.Trim();
            profile.CertificateThumbprint = (store.CertificateThumbprint ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal).Trim();
            // Linking a store always switches the profile to external access, and Normalize would
            // derive LocalNetworkOnly as false from this anyway.
            profile.ExternalAccessEnabled = true;
            profile.LocalNetworkOnly = false;
            // An empty endpoint list from the store keeps the previous endpoints.
            profile.Endpoints = endpoints.Count > 0 ? endpoints : profile.Endpoints;
            SaveCore(profile);
            return true;
        });
    }

    /// <summary>
    /// Trims the value, skips blanks and ignores values already present under case-insensitive
    /// comparison, so the first spelling is the one kept.
    /// </summary>
    private static void AddEndpoint(List<string> endpoints, string? endpoint)
    {
        var normalized = (endpoint ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized)
            || endpoints.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        endpoints.Add(normalized);
    }

    /// <summary>
    /// Every write normalizes first, so callers may pass a partly filled profile, and the parent
    /// directory is created if it is missing.
    /// </summary>
    private void SaveCore(LocalServerConnectionProfile profile, string? normalizedJson = null, bool rotateBackup = true)
    {
        Normalize(profile);
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath)!);
        var json = normalizedJson ?? JsonSerializer.Serialize(profile, SerializerOptions);
        WriteAllTextWithRetry(ProfilePath, json, rotateBackup);
    }

    private static T RunWithProfileLock<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, ProfileMutexName);
        var acquired = false;
        try
        {
            try
            {
                // The wait for the lock lasts up to 5 seconds; if it times out the action still
                // runs, and only a mutex that was acquired is released.
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means a previous owner ended without releasing it; the wait
                // still grants ownership, so it counts as acquired.
                acquired = true;
            }

            // The whole action is retried on IOException, so its side effects, such as writes, may
            // run more than once.
            return RetryFileAction(action);
        }
        finally
        {
            if (acquired)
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
    /// Any IO, access or JSON failure while reading the backup yields null, so callers fall through
    /// to their own recovery.
    /// </summary>
    private static LocalServerConnectionProfile? TryLoadBackup(string path)
    {
        try
        {
            var backupPath = SettingsFileStore.GetBackupPath(path);
            return File.Exists(backupPath)
                ? JsonSerializer.Deserialize<LocalServerConnectionProfile>(File.ReadAllText(backupPath), SerializerOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static T RetryFileAction<T>(Func<T> action)
    {
        IOException? lastError = null;
        for (var attempt = 0; attempt < FileRetryCount; attempt++)
        {
            try
            {
                return action();
            }
            catch (IOException ex)
            {
                lastError = ex;
                // The delay is also taken after the final failed attempt.
                Thread.Sleep(FileRetryDelay);
            }
        }

        // lastError is always set when the loop ends because FileRetryCount is positive; the
        // fallback only matters for a zero count.
        throw lastError ?? new IOException("프로필 파일 작업에 실패했습니다.");
    }

    /// <summary>
    /// Two separate random tokens are generated, one for the API token and one for the public API
    /// key.
    /// </summary>
    private static LocalServerConnectionProfile CreateDefault()
    {
        return new LocalServerConnectionProfile
        {
            Port = LocalServerDefaults.Port,
            ApiToken = GenerateToken(),
            CertificateThumbprint = string.Empty,
            LocalNetworkOnly = true,
            ExternalAccessEnabled = false,
            AllowedExternalIpAddresses = [],
            PublicApiEnabled = false,
            PublicApiKey = GenerateToken(),
            Endpoints = LocalNetworkHelper.GetLocalSecureEndpoints(LocalServerDefaults.Port).ToList()
        };
    }

    private static void Normalize(LocalServerConnectionProfile profile)
    {
        // A port of 0 or less resets to 18778; blank tokens are regenerated and the others are
        // trimmed.
        profile.Port = profile.Port <= 0 ? LocalServerDefaults.Port : profile.Port;
        profile.ApiToken = string.IsNullOrWhiteSpace(profile.ApiToken) ? GenerateToken() : profile.ApiToken.Trim();
        profile.PublicApiKey = string.IsNullOrWhiteSpace(profile.PublicApiKey) ? GenerateToken() : profile.PublicApiKey.Trim();
        // ExternalAccessEnabled decides the mode. LocalNetworkOnly false with external access off
        // turns external access on, and LocalNetworkOnly then becomes its inverse, so the pair
        // (true, true) ends with LocalNetworkOnly false.
        if (!profile.LocalNetworkOnly && !profile.ExternalAccessEnabled)
        {
            profile.ExternalAccessEnabled = true;
        }

        profile.LocalNetworkOnly = !profile.ExternalAccessEnabled;
        profile.ForwardedEndpoint = (profile.ForwardedEndpoint ?? string.Empty).Trim();
        profile.AllowedExternalIpAddresses = LocalNetworkHelper.NormalizeIpAddressList(profile.AllowedExternalIpAddresses).ToList();
        // Blank entries are dropped and the rest are trimmed and deduplicated case-insensitively;
        // an empty result is replaced by local secure endpoints for the current port.
        profile.Endpoints = (profile.Endpoints ?? [])
            .Where(endpoint => !string.IsNullOrWhiteSpace(endpoint))
            .Select(endpoint => endpoint.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (profile.Endpoints.Count == 0)
        {
            profile.Endpoints = LocalNetworkHelper.GetLocalSecureEndpoints(profile.Port).ToList();
        }
    }

    private static string GenerateToken()
    {
        // 32 random bytes become a 64-character uppercase hex string.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    }
}

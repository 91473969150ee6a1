/*
 * Persists the monitoring agent's identity, settings and known client PCs as indented JSON in a
 * per-user folder, keeping the token and certificate as DPAPI-protected Base64. Loading falls back
 * to a .bak copy, refuses to start fresh when the primary is corrupt or the folder holds earlier
 * files, and then fills in defaults, secrets and valid ports. Each client-list mutation runs under
 * _sync and bumps _pendingVersion. Flushes serialize a snapshot, write it under a per-file named
 * mutex and record the covered version in _savedVersion, so a caller waits only until its own
 * change is on disk. After PreserveIdentity pins the thumbprint, certificate and client key, saves
 * that change them are refused and a backup is written before the primary.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PcCafeMonitorAgent;

public sealed class AgentProfile
{
    public const int DefaultLanPort = 18790;
    public const int DefaultDownloadPort = 18792;

    public string AgentId { get; set; } = string.Empty;
    public string TokenProtected { get; set; } = string.Empty;
    public string CentralEndpoint { get; set; } = "https://pc.example/";
    public string Name { get; set; } = string.Empty;
    public int LanPort { get; set; } = DefaultLanPort;
    public int DownloadPort { get; set; } = DefaultDownloadPort;
    public bool AutoStart { get; set; } = true;
    public bool StartHidden { get; set; } = true;
    public bool FirewallPromptDeclined { get; set; }
    public string ClientKey { get; set; } = string.Empty;
    public string DownloadToken { get; set; } = string.Empty;
    public string CertificatePfxProtected { get; set; } = string.Empty;
    public string CertificateThumbprint { get; set; } = string.Empty;
    public List<KnownClient> Clients { get; set; } = [];

    /// <summary>
    /// Lives under the current user's local application data, so each Windows user has a separate
    /// profile, secrets and client list.
    /// </summary>
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PcCafeMonitorAgent");
    public static string ProfilePath => Path.Combine(Directory, "agent-profile.json");

    /// <summary>
    /// Parameterless constructor used by JsonSerializer; LoadFrom assigns the storage path after
    /// deserialization.
    /// </summary>
    public AgentProfile()
    {
    }

    internal AgentProfile(string storagePath)
    {
        _storagePath = storagePath;
    }

    /// <summary>
    /// Not serialized; the stored form is TokenProtected. The getter yields an empty string when
    /// decryption fails, for example under another Windows user, because UnprotectBytes swallows
    /// errors.
    /// </summary>
    [JsonIgnore]
    public string Token
    {
        get => Unprotect(TokenProtected);
        set => TokenProtected = Protect(value);
    }

    [JsonIgnore]
    public byte[] CertificatePfx
    {
        get => string.IsNullOrEmpty(CertificatePfxProtected)
            ? Array.Empty<byte>()
            : UnprotectBytes(CertificatePfxProtected);
        // An empty array is stored as an empty string rather than encrypted, so the getter's empty
        // check round-trips it back to an empty array.
        set => CertificatePfxProtected = value.Length == 0
            ? string.Empty
            : ProtectBytes(value);
    }

    public bool IsRegistered => AgentId.Length > 0 && TokenProtected.Length > 0;
    public static string PackageDirectory => Path.Combine(Directory, "client-package");
    public static string MessagesPath => Path.Combine(Directory, "messages.json");

    public static AgentProfile Load()
    {
        return LoadFrom(ProfilePath);
    }

    /// <summary>
    /// A missing, empty or incomplete primary falls back to path + ".bak". If neither file exists,
    /// a new profile is created only when the folder holds no earlier installation trace. All other
    /// read failures become InvalidDataException so that startup stops and existing files stay as
    /// they are.
    /// </summary>
    internal static AgentProfile LoadFrom(string path)
    {
        AgentProfile? profile;
        try
        {
            // ReadStoredProfile reports a missing ClientKey or certificate as JsonException, so an
            // incomplete primary is treated like a corrupt one and triggers backup recovery.
            profile = ReadStoredProfile(path);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            try
            {
                profile = ReadStoredProfile(path + ".bak");
                // The backup's certificate is loaded through AgentCertificate.LoadExisting and
                // disposed at once. An exception there ends recovery, and a CryptographicException
                // is wrapped by the catch below.
                using var recovered = AgentCertificate.LoadExisting(profile);
                profile._recovered = true;
                // The next save first copies the damaged primary aside instead of silently
                // overwriting it.
                profile._preserveDamagedPrimary = true;
            }
            catch (Exception backupError) when (backupError is FileNotFoundException or DirectoryNotFoundException)
            {
                // A corrupt primary with no backup always aborts. A merely missing primary aborts
                // only when the folder shows leftovers of an earlier install, so a new certificate
                // fingerprint is never minted over an old identity.
                var installationTrace = error is JsonException ? null : FindPreviousInstallationTrace(path);
                if (error is JsonException || installationTrace is not null)
                    throw new InvalidDataException(
                        "기존 모니터링 설정 또는 백업을 복구해야 합니다" +
                        (installationTrace is null ? string.Empty : "(이전 설치 흔적: " + installationTrace + ")") +
                        ". 새 인증서 지문을 만들지 않고 시작을 중단합니다.",
                        error);
                // The only path that permits certificate creation: nothing was found, so this is a
                // first run.
                profile = new AgentProfile { _canCreateCertificate = true };
            }
            catch (Exception backupError)
                when (backupError is IOException or UnauthorizedAccessException or JsonException or CryptographicException)
            {
                throw new InvalidDataException(
                    "모니터링 설정과 백업을 복구하지 못했습니다. 기존 파일과 지문을 보존하고 시작을 중단합니다.",
                    backupError);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidDataException(
                "모니터링 서버 설정을 읽지 못했습니다. 기존 agent-profile.json을 보존하고 시작을 중단합니다.",
                error);
        }
        profile._storagePath = path;
        // JSON can set these properties to null explicitly, so each is coalesced before the length
        // checks below.
        profile.ClientKey ??= string.Empty;
        profile.DownloadToken ??= string.Empty;
        profile.Name ??= string.Empty;
        profile.AgentId ??= string.Empty;
        profile.TokenProtected ??= string.Empty;
        profile.CertificatePfxProtected ??= string.Empty;
        profile.CertificateThumbprint ??= string.Empty;
        profile.Clients ??= [];
        // ReadStoredProfile rejects blank client keys, so this generation affects only the fresh
        // profile. DownloadToken, by contrast, may legitimately be absent from an older file.
        // NewSecret(32) yields 43 URL-safe characters and NewSecret(16) yields 22.
        if (profile.ClientKey.Length == 0) profile.ClientKey = NewSecret(32);
        if (profile.DownloadToken.Length == 0) profile.DownloadToken = NewSecret(16);
        if (profile.Name.Length == 0) profile.Name = Environment.MachineName;
        profile.CentralEndpoint = ElbeDex.CentralServerDefaults.NormalizePublicEndpoint(
            profile.CentralEndpoint);
        // Out-of-range ports fall back to defaults. For example, 0 or 70000 becomes 18790 for
        // LanPort.
        profile.LanPort = profile.LanPort is > 0 and < 65_536
            ? profile.LanPort : DefaultLanPort;
        profile.DownloadPort = profile.DownloadPort is > 0 and < 65_536
            ? profile.DownloadPort : DefaultDownloadPort;
        return profile;
    }

    private static AgentProfile ReadStoredProfile(string path)
    {
        // Deserialize returns null for a JSON literal null; that case is turned into JsonException
        // so the callers' catch filters treat it as corruption.
        var profile = JsonSerializer.Deserialize<AgentProfile>(File.ReadAllText(path), Json) ??
            throw new JsonException("설정 내용이 비어 있습니다.");
        if (string.IsNullOrWhiteSpace(profile.ClientKey) || string.IsNullOrWhiteSpace(profile.CertificatePfxProtected))
            throw new JsonException("기존 접속 키 또는 인증서가 없습니다.");
        return profile;
    }

    /// <summary>
    /// Returns the relative name of the first entry found in the profile folder that suggests a
    /// previous installation, or null. Every subdirectory except "logs" counts. Inside "logs",
    /// anything other than the two installer log files counts. At top level, any file not in
    /// HarmlessTopLevelFileNames counts. The order depends on file-system enumeration.
    /// </summary>
    private static string? FindPreviousInstallationTrace(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!System.IO.Directory.Exists(directory)) return null;
        foreach (var child in System.IO.Directory.EnumerateFileSystemEntries(directory))
        {
            var name = Path.GetFileName(child);
            if (System.IO.Directory.Exists(child))
            {
                if (!name.Equals("logs", StringComparison.OrdinalIgnoreCase)) return name;
                foreach (var log in System.IO.Directory.EnumerateFileSystemEntries(child))
                    if (System.IO.Directory.Exists(log) || !InstallerLogFileNames.Contains(
                            Path.GetFileName(log),
                            StringComparer.OrdinalIgnoreCase))
                        return Path.Combine(name, Path.GetFileName(log));
                continue;
            }

            if (!HarmlessTopLevelFileNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                return name;
        }

        return null;
    }

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly string[] InstallerLogFileNames =
        ["install.log", "dotnet-runtime-install.log"];
    /// <summary>
    /// Includes the same name as CrashLogFileName, so a crash log alone does not block a first-run
    /// start.
    /// </summary>
    private static readonly string[] HarmlessTopLevelFileNames =
        ["crash.log", "last-build.txt"];

    /// <summary>
    /// Pins the current thumbprint, certificate and client key on the first call, forces a save at
    /// a new version, and only then revokes certificate creation. If the save throws,
    /// _canCreateCertificate stays unchanged.
    /// </summary>
    internal void PreserveIdentity()
    {
        long version;
        lock (_sync)
        {
            _pinnedThumbprint ??= CertificateThumbprint;
            _pinnedPfx ??= CertificatePfxProtected;
            _pinnedClientKey ??= ClientKey;
            version = ++_pendingVersion;
        }

        FlushTo(version);
        lock (_sync)
            _canCreateCertificate = false;
    }

    /// <summary>
    /// Always writes a new version, even when nothing changed since the last flush.
    /// </summary>
    public void Save()
    {
        long version;
        lock (_sync)
            version = ++_pendingVersion;
        FlushTo(version);
    }

    /// <summary>
    /// Counts commit attempts, including failed ones, because the increment happens before the
    /// write.
    /// </summary>
    internal int SaveCount => Volatile.Read(ref _saveCount);

    private string? _storagePath;
    private bool _canCreateCertificate;
    private bool _recovered;
    private bool _preserveDamagedPrimary;
    private string? _pinnedThumbprint;
    private string? _pinnedPfx;
    private string? _pinnedClientKey;
    internal const string CrashLogFileName = "crash.log";
    private int _saveCount;
    private long _pendingVersion;
    private long _savedVersion;
    /// <summary>
    /// Falls back to the default profile path when this instance was not created by LoadFrom or the
    /// internal constructor.
    /// </summary>
    internal string StorageDirectory =>
        Path.GetDirectoryName(_storagePath ?? ProfilePath)!;
    internal bool CanCreateCertificate => _canCreateCertificate;
    internal string RecoveryMessage =>
        _recovered ? "설정 백업에서 기존 인증서 지문·접속 키·등록 좌석을 복구했습니다." : string.Empty;

    private sealed record PendingSave(
        string Target,
        string Contents,
        bool Pinned,
        string? Thumbprint,
        string? ClientKey,
        bool PreserveDamagedPrimary);

    /// <summary>
    /// Must run under _sync so that the serialized JSON matches the _pendingVersion read alongside
    /// it. When the profile is pinned, any drift in identity fields throws before anything is
    /// written.
    /// </summary>
    private PendingSave PrepareSaveLocked()
    {
        if (_pinnedThumbprint is not null &&
            (CertificateThumbprint != _pinnedThumbprint ||
             CertificatePfxProtected != _pinnedPfx ||
             ClientKey != _pinnedClientKey))
            throw new InvalidDataException("기존 인증서 지문·접속 키를 변경하는 설정 저장을 차단했습니다.");
        return new PendingSave(
            _storagePath ?? ProfilePath,
            JsonSerializer.Serialize(this, Json),
            _pinnedThumbprint is not null,
            CertificateThumbprint,
            ClientKey,
            _preserveDamagedPrimary);
    }

    /// <summary>
    /// The named mutex is derived from the SHA-256 of the uppercased full path, so processes in the
    /// same session that write the same file serialize. The 10-second wait throws IOException on
    /// timeout. An abandoned mutex is treated as acquired.
    /// </summary>
    private void CommitSave(PendingSave save)
    {
        Interlocked.Increment(ref _saveCount);
        var target = save.Target;
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var mutex = new Mutex(
            false,
            "Local\\PcCafeMonitorProfile." + Hash(Path.GetFullPath(target).ToUpperInvariant()));
        var acquired = false;
        try
        {
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
                throw new IOException("모니터링 설정 저장이 사용 중입니다. 기존 지문은 보존됩니다.");
            // For pinned profiles, the backup on disk must carry the same thumbprint
            // (case-insensitive) and client key. A missing backup is accepted. An unreadable or
            // incomplete backup stops the save.
            if (save.Pinned)
            {
                try
                {
                    var existing = ReadStoredProfile(target + ".bak");
                    if (!string.Equals(
                            existing.CertificateThumbprint,
                            save.Thumbprint,
                            StringComparison.OrdinalIgnoreCase) ||
                        existing.ClientKey != save.ClientKey)
                        throw new InvalidDataException("기존 백업과 인증서 지문·접속 키가 다릅니다. 기존 설정을 보존합니다.");
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (JsonException error)
                {
                    throw new InvalidDataException("기존 설정 백업이 손상되어 덮어쓰지 않았습니다.", error);
                }
            }
            // Each copy of the damaged primary gets a unique GUID suffix, so repeated attempts
            // never overwrite an earlier copy.
            if (save.PreserveDamagedPrimary && File.Exists(target))
                File.Copy(target, target + ".recovery-" + Guid.NewGuid().ToString("N") + ".bak");
            // The backup is written before the primary, so after a crash between the two writes,
            // the backup already holds the new contents.
            if (save.Pinned)
                WriteAtomic(target + ".bak", save.Contents);
            WriteAtomic(target, save.Contents);
        }
        finally
        {
            if (acquired) mutex.ReleaseMutex();
        }
        // Cleared only after a successful commit; a thrown write leaves the flag set so the next
        // save copies the primary again.
        if (save.PreserveDamagedPrimary)
            lock (_sync) _preserveDamagedPrimary = false;
    }

    /// <summary>
    /// Writes to a unique temporary file opened with CreateNew, flushes it to disk, then renames it
    /// over the target. Readers see either the old or the new file. The finally block removes the
    /// temporary file if the move did not happen.
    /// </summary>
    private static void WriteAtomic(string target, string contents)
    {
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(contents));
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Copies the list under the lock, but the elements are the same KnownClient instances that
    /// later updates mutate.
    /// </summary>
    public IReadOnlyList<KnownClient> ClientsSnapshot()
    {
        lock (_sync) return Clients.ToList();
    }

    /// <summary>
    /// A zero version means the client ID was empty, so nothing changed and nothing is flushed.
    /// </summary>
    public void UpdateClient(string clientId, Action<KnownClient> change, bool persistNow = true)
    {
        var version = TouchClient(clientId, change);
        if (persistNow && version > 0) FlushTo(version);
    }

    public async Task UpdateClientAsync(
        string clientId,
        Action<KnownClient> change,
        bool persistNow,
        CancellationToken cancellationToken = default)
    {
        var version = TouchClient(clientId, change);
        if (persistNow && version > 0) await FlushToAsync(version, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false without creating an entry when the client is unknown or the ID is empty.
    /// </summary>
    internal async Task<bool> UpdateExistingClientAsync(
        string clientId,
        Action<KnownClient> change,
        bool persistNow,
        CancellationToken cancellationToken = default)
    {
        var version = TouchClient(clientId, change, create: false);
        if (version == 0) return false;
        if (persistNow) await FlushToAsync(version, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Records last-seen and disconnect time together and ignores timestamps older than the stored
    /// one, so out-of-order reports cannot move time backwards. It only bumps _pendingVersion; a
    /// later flush persists the change.
    /// </summary>
    internal void NoteClientSeen(string clientId, DateTime atUtc)
    {
        var value = atUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        lock (_sync)
        {
            var client = Clients.FirstOrDefault(
                client => string.Equals(client.ClientId, clientId, StringComparison.Ordinal));
            if (client is null || ParseUtc(client.LastSeenAtUtc) > atUtc) return;
            client.LastSeenAtUtc = value;
            client.DisconnectedAtUtc = value;
            _pendingVersion++;
        }
    }

    /// <summary>
    /// Returns 0 when nothing was touched; otherwise returns the new pending version that the
    /// caller flushes to. The change delegate runs while _sync is held.
    /// </summary>
    private long TouchClient(string clientId, Action<KnownClient> change, bool create = true)
    {
        if (clientId.Length == 0) return 0;
        lock (_sync)
        {
            var client = Clients.FirstOrDefault(
                client => string.Equals(client.ClientId, clientId, StringComparison.Ordinal));
            if (client is null)
            {
                if (!create) return 0;
                client = new KnownClient
                {
                    ClientId = clientId,
                    FirstSeenAtUtc = DateTime.UtcNow.ToString(
                        "O",
                        System.Globalization.CultureInfo.InvariantCulture)
                };
                Clients.Add(client);
            }
            change(client);
            return ++_pendingVersion;
        }
    }

    /// <summary>
    /// Skips the write when every pending version is already saved.
    /// </summary>
    public void FlushPending()
    {
        long version;
        lock (_sync) version = _pendingVersion;
        if (version > Volatile.Read(ref _savedVersion)) FlushTo(version);
    }

    /// <summary>
    /// Synchronous flushes ignore DurableWriteSpacing. After taking the gate, WriteIfStillNeeded
    /// returns immediately if another caller's write already covered this version.
    /// </summary>
    private void FlushTo(long version)
    {
        while (Interlocked.Read(ref _savedVersion) < version)
        {
            _flushGate.Wait();
            try { if (WriteIfStillNeeded(version)) return; }
            finally { _flushGate.Release(); }
        }
    }

    /// <summary>
    /// Asynchronous flushes wait until DurableWriteSpacing has passed since the last write. For
    /// example, a write 200 ms ago gives a 300 ms delay, during which further changes can join the
    /// same write. The initial _lastWriteTicks of long.MinValue / 2 makes the first delay negative
    /// without overflow.
    /// </summary>
    private async Task FlushToAsync(long version, CancellationToken cancellationToken)
    {
        while (Interlocked.Read(ref _savedVersion) < version)
        {
            await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var delay = (long)DurableWriteSpacing.TotalMilliseconds -
                    (Environment.TickCount64 - Interlocked.Read(ref _lastWriteTicks));
                if (delay > 0 && Interlocked.Read(ref _savedVersion) < version)
                    await Task.Delay(TimeSpan.FromMilliseconds(delay), cancellationToken)
                        .ConfigureAwait(false);
                if (WriteIfStillNeeded(version)) return;
            }
            finally { _flushGate.Release(); }
        }
    }

    /// <summary>
    /// _savedVersion is set to the version read when the snapshot was taken, so it also covers
    /// changes by other callers that were already applied. On a failed commit, the last-write time
    /// still advances but _savedVersion does not.
    /// </summary>
    private bool WriteIfStillNeeded(long version)
    {
        if (Interlocked.Read(ref _savedVersion) >= version) return true;
        long current;
        PendingSave save;
        lock (_sync)
        {
            current = _pendingVersion;
            save = PrepareSaveLocked();
        }
        try { CommitSave(save); }
        finally { Interlocked.Exchange(ref _lastWriteTicks, Environment.TickCount64); }
        Interlocked.Exchange(ref _savedVersion, current);
        return current >= version;
    }

    public KnownClient? FindClient(string clientId)
    {
        lock (_sync) return Clients.FirstOrDefault(client => string.Equals(client.ClientId, clientId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Matches normalized MACs and returns a client only when exactly one entry matches; ambiguous
    /// or invalid addresses yield null.
    /// </summary>
    public KnownClient? FindClientByMac(string macAddress)
    {
        var mac = NormalizeMac(macAddress);
        if (mac.Length == 0) return null;
        lock (_sync)
        {
            var exact = Clients.Where(client => NormalizeMac(client.MacAddress) == mac).ToList();
            return exact.Count == 1 ? exact[0] : null;
        }
    }

    /// <summary>
    /// Removes other entries with the same trimmed, case-insensitive computer name that the
    /// predicate reports as offline, keeping the current client. A blank name removes nothing.
    /// </summary>
    internal IReadOnlyList<string> PruneReplacedClients(
        string currentClientId,
        string computerName,
        Func<KnownClient, bool> offlineForOneHour)
    {
        var removed = new List<string>();
        if (string.IsNullOrWhiteSpace(computerName)) return removed;
        lock (_sync)
        {
            Clients.RemoveAll(known =>
            {
                if (known.ClientId == currentClientId ||
                    !string.Equals(
                        known.ComputerName.Trim(), computerName.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    !offlineForOneHour(known))
                    return false;
                removed.Add(known.ClientId);
                return true;
            });
            if (removed.Count > 0) _pendingVersion++;
        }
        return removed;
    }

    internal IReadOnlyList<string> PruneStaleClients(
        DateTime nowUtc,
        Func<string, bool> inUse)
    {
        var removed = new List<string>();
        lock (_sync)
        {
            RemoveDuplicatesLocked(inUse, removed);
            RemoveStaleLocked(nowUtc, inUse, removed);
            if (removed.Count > 0) _pendingVersion++;
        }
        return removed;
    }

    /// <summary>
    /// First drops duplicates, and then, only if the list is full, drops stale entries. It then
    /// evicts up to excess idle entries: single visits first, then those unseen for 14 days, oldest
    /// first, skipping clients in use. With MaxClients 10000 and 10000 entries left, excess is 1.
    /// Returns whether a slot is free; the IDs of removed clients are appended to the caller's
    /// list.
    /// </summary>
    internal bool MakeRoomForNewClient(
        DateTime nowUtc,
        Func<string, bool> inUse,
        List<string> removed)
    {
        lock (_sync)
        {
            var removedBefore = removed.Count;
            RemoveDuplicatesLocked(inUse, removed);
            if (Clients.Count < MaxClients)
            {
                if (removed.Count > removedBefore) _pendingVersion++;
                return true;
            }

            RemoveStaleLocked(nowUtc, inUse, removed);
            var excess = Clients.Count - MaxClients + 1;
            if (excess > 0)
            {
                var longUnseen = nowUtc - LongUnseenAge;
                var evicted = Clients
                    .Select(client => (Client: client, SingleVisit: IsSingleVisit(client), SeenAt: SeenAt(client)))
                    .Where(one =>
                        (one.SingleVisit || one.SeenAt <= longUnseen) &&
                        !inUse(one.Client.ClientId))
                    .OrderBy(one => one.SingleVisit ? 0 : 1)
                    .ThenBy(one => one.SeenAt)
                    .Take(excess)
                    .Select(one => one.Client)
                    .ToHashSet();
                Clients.RemoveAll(evicted.Contains);
                removed.AddRange(evicted.Select(client => client.ClientId));
            }
            if (removed.Count > removedBefore) _pendingVersion++;
            return Clients.Count < MaxClients;
        }
    }

    /// <summary>
    /// Groups entries by uppercased computer name and normalized MAC, ignoring entries without
    /// both. In each group, all in-use entries are kept. Otherwise one is kept: the most recently
    /// seen, then one whose PcNumber has no '-', then the lowest ClientId. Entries still in use are
    /// never removed.
    /// </summary>
    private void RemoveDuplicatesLocked(Func<string, bool> inUse, List<string> removed)
    {
        var groups = Clients.Where(client =>
                !string.IsNullOrWhiteSpace(client.ComputerName) &&
                NormalizeMac(client.MacAddress).Length > 0)
            .GroupBy(client => (client.ComputerName.ToUpperInvariant(), NormalizeMac(client.MacAddress)))
            .Where(group => group.Count() > 1);
        var redundant = new HashSet<KnownClient>();
        foreach (var group in groups)
        {
            var active = group.Where(client => inUse(client.ClientId)).ToList();
            var keep = active.Count > 0 ? active.ToHashSet() : group
                .OrderByDescending(SeenAt)
                .ThenBy(client => client.PcNumber.Contains('-'))
                .ThenBy(client => client.ClientId, StringComparer.Ordinal)
                .Take(1)
                .ToHashSet();
            foreach (var client in group)
                if (!keep.Contains(client) && !inUse(client.ClientId)) redundant.Add(client);
        }
        Clients.RemoveAll(redundant.Contains);
        removed.AddRange(redundant.Select(client => client.ClientId));
    }

    /// <summary>
    /// Removes entries not seen for 90 days. Entries with no parseable timestamp and entries in use
    /// are kept.
    /// </summary>
    private void RemoveStaleLocked(DateTime nowUtc, Func<string, bool> inUse, List<string> removed)
    {
        var cutoff = nowUtc - StaleClientAge;
        Clients.RemoveAll(client =>
        {
            var seenAt = SeenAt(client);
            if (seenAt == DateTime.MinValue || seenAt >= cutoff || inUse(client.ClientId))
                return false;
            removed.Add(client.ClientId);
            return true;
        });
    }

    /// <summary>
    /// Takes the later of first and last seen. It is DateTime.MinValue only when neither parses.
    /// </summary>
    private static DateTime SeenAt(KnownClient client)
    {
        var firstSeen = ParseUtc(client.FirstSeenAtUtc);
        var lastSeen = ParseUtc(client.LastSeenAtUtc);
        return lastSeen > firstSeen ? lastSeen : firstSeen;
    }

    /// <summary>
    /// True when the first-seen time parses and the last-seen time is missing or under a minute
    /// later, e.g. first 10:00:00 and last 10:00:40.
    /// </summary>
    private static bool IsSingleVisit(KnownClient client)
    {
        var firstSeen = ParseUtc(client.FirstSeenAtUtc);
        if (firstSeen == DateTime.MinValue) return false;
        var lastSeen = ParseUtc(client.LastSeenAtUtc);
        return lastSeen == DateTime.MinValue || lastSeen - firstSeen < SingleVisitSpan;
    }

    /// <summary>
    /// Text without an offset is read as UTC. Empty or unparseable text gives DateTime.MinValue,
    /// which callers treat as unknown.
    /// </summary>
    private static DateTime ParseUtc(string text)
    {
        return DateTime.TryParse(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var value) ? value : DateTime.MinValue;
    }

    /// <summary>
    /// Strips '-', ':' and spaces and uppercases the result, e.g. "aa-bb-cc-dd-ee-ff" becomes
    /// "AABBCCDDEEFF". Anything that is not 12 hex digits, or is the all-zero or all-F address,
    /// returns an empty string.
    /// </summary>
    public static string NormalizeMac(string value)
    {
        var mac = (value ?? string.Empty)
            .Replace("-", "", StringComparison.Ordinal)
            .Replace(":", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .ToUpperInvariant();
        return mac.Length == 12 && mac.All(char.IsAsciiHexDigit) &&
               mac != "000000000000" && mac != "FFFFFFFFFFFF"
            ? mac : string.Empty;
    }

    internal const int DefaultMaxClients = 10_000;
    internal static readonly TimeSpan DurableWriteSpacing = TimeSpan.FromMilliseconds(500);
    internal static readonly TimeSpan StaleClientAge = TimeSpan.FromDays(90);
    internal static readonly TimeSpan SingleVisitSpan = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan LongUnseenAge = TimeSpan.FromDays(14);

    public sealed class KnownClient
    {
        public string ClientId { get; set; } = string.Empty;
        public string SecretHash { get; set; } = string.Empty;
        public string ComputerName { get; set; } = string.Empty;
        public string PcNumber { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public string LastIp { get; set; } = string.Empty;
        public string FirstSeenAtUtc { get; set; } = string.Empty;
        public string LastSeenAtUtc { get; set; } = string.Empty;
        public string DisconnectedAtUtc { get; set; } = string.Empty;
        public string LastHardwareJson { get; set; } = string.Empty;
    }

    private readonly object _sync = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private long _lastWriteTicks = long.MinValue / 2;
    /// <summary>
    /// Settable internally, so the capacity used by MakeRoomForNewClient can differ from
    /// DefaultMaxClients.
    /// </summary>
    internal int MaxClients { get; set; } = DefaultMaxClients;

    /// <summary>
    /// Base64url without padding, built from cryptographically random bytes.
    /// </summary>
    public static string NewSecret(int bytes)
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, 64 characters; null is hashed as an empty string.
    /// </summary>
    public static string Hash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();
    }

    private static string Protect(string value)
    {
        return string.IsNullOrEmpty(value) ? string.Empty : ProtectBytes(Encoding.UTF8.GetBytes(value));
    }

    private static string Unprotect(string value)
    {
        var bytes = UnprotectBytes(value);
        return bytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// DPAPI with CurrentUser scope: only the same Windows user can decrypt the result.
    /// </summary>
    private static string ProtectBytes(byte[] bytes)
    {
        return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Any decoding or decryption failure yields an empty array instead of an exception.
    /// </summary>
    private static byte[] UnprotectBytes(string value)
    {
        if (string.IsNullOrEmpty(value)) return [];
        try { return ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser); }
        catch { return []; }
    }
}

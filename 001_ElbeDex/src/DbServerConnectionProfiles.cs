/*
 * Builds the DB server's own local-API and central-server profile stores in a security directory.
 * On construction it seeds each store once from the older shared profile files. The seeding runs
 * under a named mutex so that concurrent processes do not copy at the same time.
 */
namespace ElbeDex;

/// <summary>DB 서버가 소유하는 서버 간 연결 설정을 제공합니다.</summary>
public sealed class DbServerConnectionProfiles
{
    public DbServerConnectionProfiles(string? securityDirectory = null)
    {
        var directory = Path.GetFullPath(securityDirectory ?? StoragePaths.SecurityDirectory);
        LocalProfiles = new LocalServerConnectionProfileStore(Path.Combine(directory, "db-server-local-api-profile.json"));
        CentralProfiles = new CentralServerConnectionProfileStore(
            Path.Combine(directory, "db-server-central-server-profile.json"));
        // Seeding uses each store's ProfilePath as the target, so the stores must be created
        // first; the Local\ prefix scopes the mutex to the current Windows session.
        SeedLegacyProfile(LocalProfiles.ProfilePath, Path.Combine(directory, "local-api-profile.json"), @"Local\PcCafePlatform.LocalServerConnectionProfile");
        SeedLegacyProfile(CentralProfiles.ProfilePath, Path.Combine(directory, "central-server-profile.json"), @"Local\PcCafePlatform.CentralServerConnectionProfile");
    }

    public LocalServerConnectionProfileStore LocalProfiles { get; }

    public CentralServerConnectionProfileStore CentralProfiles { get; }

    public CentralServerClient CreateCentralClient()
    {
        return new CentralServerClient(CentralProfiles, LocalProfiles);
    }

    private static void SeedLegacyProfile(string target, string legacy, string mutexName)
    {
        using var mutex = new Mutex(false, mutexName);
        var locked = false;
        try
        {
            // An abandoned mutex still grants ownership, so it counts as locked; after a 5 second
            // wait the call fails with IOException instead.
            try { locked = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("DB 서버 연결 설정이 사용 중입니다. 잠시 후 다시 시도해 주세요.");
            var targetBackup = SettingsFileStore.GetBackupPath(target);
            // An existing target or target backup means a DB-server profile already exists, so
            // legacy data never overwrites it.
            if (File.Exists(target) || File.Exists(targetBackup)) return;
            var legacyBackup = SettingsFileStore.GetBackupPath(legacy);
            if (File.Exists(legacyBackup)) SettingsFileStore.TryCreateFileOnce(targetBackup, ReadLegacyBytes(legacyBackup));
            if (File.Exists(legacy)) SettingsFileStore.TryCreateFileOnce(target, ReadLegacyBytes(legacy));
        }
        finally { if (locked) mutex.ReleaseMutex(); }
    }

    private static byte[] ReadLegacyBytes(string path)
    {
        // Sharing ReadWrite and Delete lets the read proceed while another process holds the
        // legacy file open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}

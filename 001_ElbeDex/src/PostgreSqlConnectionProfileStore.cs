/*
 * Keeps one PostgreSQL connection profile as JSON, encrypted with Windows DPAPI for the current
 * user, and turns a missing, empty or unreadable file into a usable profile. LoadOrCreate reads
 * the main file, falls back to the backup copy whose path SettingsFileStore supplies, or builds a
 * default with random passwords. Every write goes through SaveCore, which runs Normalize first, so
 * callers always receive and store profiles with defaults filled in and the host pinned to
 * loopback.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

public sealed class PostgreSqlConnectionProfileStore
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, and read-only properties are
    /// left out, so they are neither stored nor compared in LoadOrCreate.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true
    };

    public PostgreSqlConnectionProfileStore(string? profilePath = null)
    {
        ProfilePath = profilePath ?? StoragePaths.PostgreSqlProfilePath;
    }

    public string ProfilePath { get; }

    public PostgreSqlConnectionProfile LoadOrCreate()
    {
        // With no main file, a backup is restored and rewritten without keeping a backup of its
        // own; a fresh profile is created only when neither file exists.
        if (!File.Exists(ProfilePath))
        {
            var backupPath = SettingsFileStore.GetBackupPath(ProfilePath);
            if (File.Exists(backupPath))
            {
                // A backup that deserializes to null is an error, not a reason to create a
                // default; decrypt or parse errors from the backup propagate unchanged here.
                var restored = ReadProfile(backupPath)
                    ?? throw new InvalidDataException("PostgreSQL 연결 프로필 사본(.bak)이 비어 있습니다.");
                SaveCore(restored, keepBackup: false);
                return restored;
            }

            var created = CreateDefault();
            Save(created);
            return created;
        }

        PostgreSqlConnectionProfile? profile;
        try
        {
            profile = ReadProfile(ProfilePath);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            // Only decrypt and JSON failures reach here: with no readable backup the original
            // exception is rethrown, otherwise the damaged file is quarantined before the backup
            // is written in its place.
            var fallback = TryReadBackup();
            if (fallback is null)
            {
                throw;
            }

            SettingsFileStore.QuarantineCorruptFile(ProfilePath);
            SaveCore(fallback, keepBackup: false);
            return fallback;
        }

        // A file whose JSON is the literal null deserializes to null and is replaced by a new
        // default profile.
        if (profile is null)
        {
            var created = CreateDefault();
            Save(created);
            return created;
        }

        // Normalize mutates in place, so comparing the JSON before and after is how a change is
        // detected; the file is rewritten only when a default was filled in or a value trimmed.
        var before = JsonSerializer.Serialize(profile, SerializerOptions);
        Normalize(profile);
        var after = JsonSerializer.Serialize(profile, SerializerOptions);
        if (!string.Equals(before, after, StringComparison.Ordinal))
        {
            Save(profile);
        }

        return profile;
    }

    public void Save(PostgreSqlConnectionProfile profile)
    {
        SaveCore(profile, keepBackup: true);
    }

    private void SaveCore(PostgreSqlConnectionProfile profile, bool keepBackup)
    {
        // Normalizing before writing means even restored profiles are stored in filled-in form; an
        // invalid identifier throws here before anything reaches disk.
        Normalize(profile);
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath)!);
        var json = JsonSerializer.Serialize(profile, SerializerOptions);
        // CurrentUser scope with no entropy must match ReadProfile, and only the same Windows user
        // account can decrypt the result.
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);
        SettingsFileStore.WriteAllBytes(ProfilePath, encrypted, keepBackup);
    }

    private static PostgreSqlConnectionProfile? ReadProfile(string path)
    {
        var encrypted = File.ReadAllBytes(path);
        var plain = ProtectedData.Unprotect(
            encrypted,
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<PostgreSqlConnectionProfile>(Encoding.UTF8.GetString(plain), SerializerOptions);
    }

    private PostgreSqlConnectionProfile? TryReadBackup()
    {
        try
        {
            var backupPath = SettingsFileStore.GetBackupPath(ProfilePath);
            return File.Exists(backupPath) ? ReadProfile(backupPath) : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    private static PostgreSqlConnectionProfile CreateDefault()
    {
        return new PostgreSqlConnectionProfile
        {
            AdminPassword = GenerateSecret(),
            AppPassword = GenerateSecret(),
            ServicePassword = GenerateSecret()
        };
    }

    private static void Normalize(PostgreSqlConnectionProfile profile)
    {
        // MajorVersion is settled first because later defaults embed it: a stored 0 becomes 17,
        // giving an install root ending in PostgreSQL\17 and the service name postgresql-x64-17.
        profile.MajorVersion = profile.MajorVersion <= 0 ? 17 : profile.MajorVersion;
        profile.InstallPackageId = string.IsNullOrWhiteSpace(profile.InstallPackageId)
            ? $"PostgreSQL.PostgreSQL.{profile.MajorVersion}"
            : profile.InstallPackageId.Trim();
        profile.InstallRoot = string.IsNullOrWhiteSpace(profile.InstallRoot)
            ? $@"C:\Program Files\PostgreSQL\{profile.MajorVersion}"
            : profile.InstallRoot.Trim();
        profile.DataDirectory = string.IsNullOrWhiteSpace(profile.DataDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PcCafePlatform",
                "postgresql",
                profile.MajorVersion.ToString(),
                "data")
            : profile.DataDirectory.Trim();
        profile.ServiceName = string.IsNullOrWhiteSpace(profile.ServiceName)
            ? $"postgresql-x64-{profile.MajorVersion}"
            : profile.ServiceName.Trim();
        var host = string.IsNullOrWhiteSpace(profile.Host) ? "127.0.0.1" : profile.Host.Trim();
        profile.Host = IsLoopbackHost(host) ? host : "127.0.0.1";
        profile.Port = profile.Port <= 0 ? 5432 : profile.Port;
        profile.DatabaseName = NormalizePgIdentifier(profile.DatabaseName, "pccafe_platform", "데이터베이스 이름");
        profile.AdminUsername = NormalizePgIdentifier(profile.AdminUsername, "postgres", "관리자 계정 이름");
        profile.AppUsername = NormalizePgIdentifier(profile.AppUsername, "pccafe_app", "앱 계정 이름");
        // A blank password gets a new random secret, which makes the before and after JSON differ
        // and so triggers a save in LoadOrCreate.
        profile.AdminPassword = string.IsNullOrWhiteSpace(profile.AdminPassword) ? GenerateSecret() : profile.AdminPassword.Trim();
        profile.AppPassword = string.IsNullOrWhiteSpace(profile.AppPassword) ? GenerateSecret() : profile.AppPassword.Trim();
        profile.ServicePassword = string.IsNullOrWhiteSpace(profile.ServicePassword) ? GenerateSecret() : profile.ServicePassword.Trim();
    }

    private static bool IsLoopbackHost(string host)
    {
        return string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank input returns the fallback; otherwise the trimmed name must fit PostgreSQL's 63-byte
    /// identifier limit in UTF-8 and contain no character invalid in a file name. A 32-character
    /// Korean name takes 96 bytes and throws.
    /// </summary>
    private static string NormalizePgIdentifier(string value, string fallback, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var normalized = value.Trim();
        if (Encoding.UTF8.GetByteCount(normalized) > 63 || normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException(
                $"PostgreSQL {label}이 올바르지 않습니다. 기존 연결 설정을 변경하지 않았습니다.");
        }

        return normalized;
    }

    private static string GenerateSecret()
    {
        // 18 random bytes become a 36-character uppercase hex string.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(18));
    }
}

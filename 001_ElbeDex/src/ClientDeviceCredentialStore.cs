/*
 * Stores one seat credential encrypted with Windows DPAPI for the current user, tied to one HTTPS
 * server origin and one certificate thumbprint. Remember serialises an Entry, encrypts it and
 * writes it as Base64. Load reverses those steps and returns the credential only when the stored
 * origin and thumbprint match the request. Otherwise Load returns an empty string, and it does the
 * same for unreadable or corrupt files. A static lock serialises all access within the process
 * across every instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

/// <summary>DPAPI-protects the seat credential for exactly one DBServer HTTPS origin and certificate.</summary>
public sealed class ClientDeviceCredentialStore
{
    /// <summary>
    /// Upper bound on credential length, checked by IsCredential both when saving and when loading.
    /// </summary>
    private const int MaximumCredentialLength = 8192;
    /// <summary>
    /// The lock is static, so separate instances that point at the same file still take turns.
    /// </summary>
    private static readonly object StoreGate = new();
    /// <summary>
    /// Protect and Unprotect must be given the same entropy. If it changes, existing files fail to
    /// decrypt and Load returns empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PcCafe.ClientDeviceCredential.v1");
    private sealed record Entry(string Endpoint, string CertificateThumbprint, string Credential);

    public ClientDeviceCredentialStore(string? path = null)
    {
        FilePath = path ?? Path.Combine(StoragePaths.SecurityDirectory, "client-device-credential.dat");
    }

    public string FilePath { get; }

    public static ClientDeviceCredentialStore FromSettingsPath(string settingsPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        // Places the file in a "security" folder next to the settings file, e.g.
        // C:\app\settings.json gives C:\app\security\client-device-credential.dat.
        return new ClientDeviceCredentialStore(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath))!, "security", "client-device-credential.dat"));
    }

    public string Load(Uri origin, string certificateThumbprint)
    {
        if (!IsServerOrigin(origin) || !IsThumbprint(certificateThumbprint, out var normalizedThumbprint)) return string.Empty;
        lock (StoreGate)
        {
            try
            {
                var encoded = SettingsFileStore.TryReadAllText(FilePath);
                // Oversized content is rejected before the Base64 decode and decryption are
                // attempted.
                if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > 32 * 1024) return string.Empty;
                var encrypted = Convert.FromBase64String(encoded);
                var json = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var entry = JsonSerializer.Deserialize<Entry>(json);
                    // A stored credential for a different origin or certificate is treated as
                    // absent. The origin match ignores case, while the thumbprint must match
                    // exactly after normalisation.
                    return entry is not null
                        && string.Equals(entry.Endpoint, origin.AbsoluteUri, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(entry.CertificateThumbprint, normalizedThumbprint, StringComparison.Ordinal)
                        && IsCredential(entry.Credential)
                        ? entry.Credential
                        : string.Empty;
                }
                finally
                {
                    // The decrypted JSON bytes are wiped whether or not deserialisation succeeds.
                    CryptographicOperations.ZeroMemory(json);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or CryptographicException or JsonException)
            {
                return string.Empty;
            }
        }
    }

    public void Remember(Uri origin, string certificateThumbprint, string credential)
    {
        // A blank credential is ignored without an error, but a non-blank credential that fails
        // validation throws.
        if (string.IsNullOrWhiteSpace(credential)) return;
        if (!IsServerOrigin(origin) || !IsThumbprint(certificateThumbprint, out var normalizedThumbprint) || !IsCredential(credential))
        {
            throw new ArgumentException("좌석 기기 인증값 또는 DB서버 인증서 정보가 올바르지 않습니다.");
        }
        lock (StoreGate)
        {
            // Load runs inside the same lock, which is allowed because Monitor locks are
            // reentrant. The write is skipped when the same credential is already stored.
            if (string.Equals(Load(origin, normalizedThumbprint), credential, StringComparison.Ordinal)) return;
            var json = JsonSerializer.SerializeToUtf8Bytes(new Entry(origin.AbsoluteUri, normalizedThumbprint, credential));
            try
            {
                var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
                // The file holds only one entry, so saving for a new origin replaces the previous
                // one.
                SettingsFileStore.WriteAllText(FilePath, Convert.ToBase64String(encrypted));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(json);
            }
        }
    }

    public void Forget()
    {
        lock (StoreGate)
        {
            // The file is emptied rather than deleted, and Load then reads it as blank and returns
            // empty.
            if (File.Exists(FilePath)) SettingsFileStore.WriteAllText(FilePath, string.Empty);
        }
    }

    internal static bool IsServerOrigin(Uri origin)
        => origin.IsAbsoluteUri
            && origin.Scheme == Uri.UriSchemeHttps
            && origin.UserInfo.Length == 0
            && origin.AbsolutePath == "/"
            && origin.Query.Length == 0
            && origin.Fragment.Length == 0;

    private static bool IsThumbprint(string? value, out string normalized)
    {
        normalized = ClientSecureSessionTransport.NormalizeThumbprint(value);
        // After normalisation, a thumbprint must be exactly 40 hex digits.
        return normalized.Length == 40 && normalized.All(Uri.IsHexDigit);
    }

    private static bool IsCredential(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && value.Length <= MaximumCredentialLength
            && !value.Any(char.IsWhiteSpace);
}

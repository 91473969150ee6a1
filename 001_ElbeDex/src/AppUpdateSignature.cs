/*
 * Checks app update manifests and their package files against an ECDSA P-256 signature made with a
 * key from a fixed trusted list. IsValidFor first checks the manifest's app id, version, size and
 * hash shape. Verify then parses the v1 wire string and finds the public key by key id. It
 * rebuilds the canonical payload with BuildSigningPayload and checks the signature against it.
 * VerifyPackageFile also checks the file on disk for size and SHA-256, so a package is accepted
 * only when both the manifest signature and the file bytes match.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>
/// Canonical, fail-closed signature format for PC-room app update artifacts.
/// </summary>
public static class AppUpdateSignature
{
    /// <summary>
    /// First line of every signing payload; changing it changes every payload, so all existing
    /// signatures would stop verifying.
    /// </summary>
    public const string PayloadHeader = "pccafe-app-update-sig-v1";
    public const string WirePrefix = "v1.";
    /// <summary>
    /// Upper bound on the trimmed signature string; longer input is reported as Missing rather than
    /// Malformed.
    /// </summary>
    public const int MaxSignatureLength = 256;

    /// <summary>
    /// Update manifests are signed production release inputs. Unsigned,
    /// unknown-key, and corrupt-signature manifests are always rejected.
    /// </summary>
    public static AppUpdateSignaturePolicy Policy => AppUpdateSignaturePolicy.Enforce;

    /// <summary>
    /// Checks run cheapest first, and the signature is verified only after the app id, version,
    /// size and a 64-digit hex hash all pass. Both app ids go through AppUpdateIds.Normalize before
    /// comparison, and an expected id that normalizes to empty rejects every manifest.
    /// </summary>
    public static bool IsValidFor(AppUpdateManifestSnapshot? manifest, string expectedAppId)
    {
        var expected = AppUpdateIds.Normalize(expectedAppId);
        if (manifest == null
            || expected.Length == 0
            || AppUpdateIds.Normalize(manifest.AppId) != expected
            || !Version.TryParse(manifest.Version, out _)
            || manifest.PackageSizeBytes <= 0
            || manifest.Sha256 is not { Length: 64 }
            || !manifest.Sha256.All(char.IsAsciiHexDigit))
        {
            return false;
        }

        return Verify(manifest) == AppUpdateSignatureStatus.Valid;
    }

    public static bool VerifyPackageFile(
        AppUpdateManifestSnapshot? manifest,
        string expectedAppId,
        string path)
    {
        if (!IsValidFor(manifest, expectedAppId) || !File.Exists(path))
        {
            return false;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A size mismatch short-circuits before any hashing. Convert.ToHexString yields upper-case
        // hex, so the comparison ignores case to match a lower-case manifest hash.
        return stream.Length == manifest!.PackageSizeBytes
            && string.Equals(
                Convert.ToHexString(SHA256.HashData(stream)),
                manifest.Sha256,
                StringComparison.OrdinalIgnoreCase);
    }

    public static string BuildSigningPayload(
        string appId,
        string version,
        string sha256,
        long sizeBytes,
        string keyId)
    {
        // Fields are normalized so cosmetic differences still verify: a version of " 1.2.0 " and
        // an upper-case hash become the lines version=1.2.0 and sha256=<lower-case hash>. Every
        // line, including the last, ends in '\n'. The key id is part of the payload, so a
        // signature cannot be reused under a different key id.
        var builder = new StringBuilder();
        builder.Append(PayloadHeader).Append('\n');
        builder.Append("appId=").Append(AppUpdateIds.Normalize(appId)).Append('\n');
        builder.Append("version=").Append((version ?? string.Empty).Trim()).Append('\n');
        builder.Append("sha256=").Append((sha256 ?? string.Empty).Trim().ToLowerInvariant()).Append('\n');
        // Invariant culture keeps the size digits free of culture-specific grouping or symbols.
        builder.Append("size=").Append(sizeBytes.ToString(CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("keyId=").Append(NormalizeKeyId(keyId)).Append('\n');
        return builder.ToString();
    }

    /// <summary>
    /// Exact v1 wire format:
    /// <c>v1.&lt;lower-case short key id&gt;.&lt;raw P-256 r||s base64url&gt;</c>.
    /// Surrounding whitespace is trimmed; padding, X.509 DER signatures, or key IDs
    /// with path-like characters are not accepted.
    /// </summary>
    public static string NormalizeSignature(string? signature)
    {
        var normalized = (signature ?? string.Empty).Trim();
        if (normalized.Length == 0 || normalized.Length > MaxSignatureLength)
        {
            return string.Empty;
        }

        // Only ASCII letters, digits, '-', '.' and '_' pass. That covers the prefix, the key id
        // and base64url text, but rejects '=', '+', '/' and inner spaces.
        foreach (var c in normalized)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_')
            {
                return string.Empty;
            }
        }

        return normalized;
    }

    public static AppUpdateSignatureStatus Verify(AppUpdateManifestSnapshot? manifest)
    {
        if (manifest == null)
        {
            return AppUpdateSignatureStatus.Missing;
        }

        return Verify(
            manifest.Signature,
            manifest.AppId,
            manifest.Version,
            manifest.Sha256,
            manifest.PackageSizeBytes);
    }

    public static AppUpdateSignatureStatus Verify(
        string? signature,
        string appId,
        string version,
        string sha256,
        long sizeBytes)
    {
        var normalized = NormalizeSignature(signature);
        // Null, blank, oversized and bad-character strings all end up here as Missing.
        if (string.IsNullOrEmpty(normalized))
        {
            return AppUpdateSignatureStatus.Missing;
        }

        if (!normalized.StartsWith(WirePrefix, StringComparison.Ordinal))
        {
            return AppUpdateSignatureStatus.Malformed;
        }

        // For example "v1.pk1.<sig>" splits into exactly three parts; an extra dot or an empty key
        // id or signature part makes the signature Malformed.
        var parts = normalized.Split('.');
        if (parts.Length != 3 || parts[1].Length == 0 || parts[2].Length == 0)
        {
            return AppUpdateSignatureStatus.Malformed;
        }

        // Key ids match case-insensitively because both sides are lower-cased; the first matching
        // trusted entry wins.
        var keyId = NormalizeKeyId(parts[1]);
        string? publicKey = null;
        foreach (var trusted in TrustedKeys)
        {
            if (string.Equals(NormalizeKeyId(trusted.KeyId), keyId, StringComparison.Ordinal))
            {
                publicKey = trusted.PublicKeyBase64;
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(publicKey))
        {
            return AppUpdateSignatureStatus.UnknownKey;
        }

        try
        {
            var signatureBytes = DecodeBase64Url(parts[2]);
            // The payload is rebuilt from the caller's fields and the lower-cased key id, so any
            // edited field makes the result Invalid.
            var payload = Encoding.UTF8.GetBytes(
                BuildSigningPayload(appId, version, sha256, sizeBytes, keyId));

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(
                payload,
                signatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                    ? AppUpdateSignatureStatus.Valid
                    : AppUpdateSignatureStatus.Invalid;
        }
        catch
        {
            // Any exception from decoding, key import or verification is reported as Malformed
            // instead of propagating.
            return AppUpdateSignatureStatus.Malformed;
        }
    }

    /// <summary>
    /// Inverse of DecodeBase64Url: drops padding and swaps '+' and '/' for URL-safe characters.
    /// </summary>
    public static string EncodeBase64Url(byte[] value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] DecodeBase64Url(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // A 64-byte r||s signature encodes to 86 characters; 86 % 4 = 2, so two '=' are restored
        // to make 88. No byte count encodes to a remainder of 1, so that length is rejected.
        var remainder = normalized.Length % 4;
        if (remainder == 2)
        {
            normalized += "==";
        }
        else if (remainder == 3)
        {
            normalized += "=";
        }
        else if (remainder == 1)
        {
            throw new FormatException("Signature is not valid base64url.");
        }

        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Trims and lower-cases the id; it is applied to both the parsed key id and each trusted
    /// entry.
    /// </summary>
    private static string NormalizeKeyId(string? keyId)
    {
        return (keyId ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Verify searches these entries in order; each public key is a base64 SubjectPublicKeyInfo
    /// blob imported on every call.
    /// </summary>
    public static readonly (string KeyId, string PublicKeyBase64)[] TrustedKeys = new[]
    {
        (
            KeyId: "pk1",
            PublicKeyBase64:
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEin1+xy2G6lBSQa5ijFzux3y3AzVDms+pXWJvhb2daXaU20LznaMXXAOHll42wxvRoBstpQ+r/PqyrgT2QMDp+A=="),
        (
            KeyId: "pkr1",
            PublicKeyBase64:
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcFIxqjKSenmPb9OGpLGQWtenJICx4CWZlN7jNW8A5xL1Q1JdDYpKbuaR6cS6CVtupMMei2rmAhqhZdupVkjxAQ=="),
    };
}

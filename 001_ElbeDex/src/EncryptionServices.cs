/*
 * Keeps a text key on disk under Windows DPAPI for the current user and uses it to seal strings
 * with AES-GCM into versioned Base64 payloads laid out as one version byte, a 12-byte nonce, a
 * 16-byte tag, then the ciphertext. The AES key is always the SHA-256 of the trimmed UTF-8 key
 * text, so Encrypt, Decrypt and JsonDecryptReader all read one another's payloads when given the
 * same key. JsonDecryptReader decrypts those payloads straight into JSON nodes, typed objects or
 * equality checks. It builds its cipher once, reuses its buffers, and zeroes key and plaintext
 * bytes after each call. A reader must be disposed to release its cipher and wipe what it retains.
 */
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Thrown when a payload decodes but is shorter than the 29-byte header or starts with another
/// version byte; code catching InvalidOperationException also catches it.
/// </summary>
public sealed class EncryptedPayloadFormatException : InvalidOperationException
{
    public EncryptedPayloadFormatException(string message) : base(message)
    {
    }
}

internal static class EncryptionServices
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// First byte of every payload; any other value is rejected before decryption is tried.
    /// </summary>
    private const byte Version = 1;

    /// <summary>
    /// Returns the stored key when the file exists, otherwise a new one. Unprotect only succeeds
    /// for the same Windows user account that saved it. A new key is the first 48 of the 64 hex
    /// characters from two "N"-formatted GUIDs, written out before it is returned.
    /// </summary>
    public static string LoadOrCreateEncryptionKey(string path)
    {
        if (File.Exists(path))
        {
            byte[] protectedKey = File.ReadAllBytes(path);
            byte[] key = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(key);
        }

        string generated = $"{Guid.NewGuid():N}{Guid.NewGuid():N}"[..48];
        SaveEncryptionKey(path, generated);
        return generated;
    }

    public static void SaveEncryptionKey(string path, string key)
    {
        // Empty or whitespace-only keys are refused here because trimming would leave nothing to
        // protect.
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Encryption key cannot be empty.", nameof(key));
        }

        string? folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // The key is trimmed before protecting, so a later load returns the trimmed text.
        byte[] protectedKey = ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser);
        SettingsFileStore.WriteAllBytes(path, protectedKey, flushToDisk: true);
    }

    /// <summary>
    /// GCM ciphertext is as long as the plaintext. For "abc" that gives 3 bytes, a 1 + 12 + 16 + 3
    /// = 32 byte payload and 44 Base64 characters. A fresh random nonce per call means the same
    /// text never encrypts to the same output.
    /// </summary>
    public static string Encrypt(string plainText, string key)
    {
        byte[] deriveKey = DeriveKey(key);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[TagSize];

        using AesGcm aes = new(deriveKey, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);

        byte[] output = new byte[1 + NonceSize + TagSize + cipher.Length];
        output[0] = Version;
        Buffer.BlockCopy(nonce, 0, output, 1, NonceSize);
        Buffer.BlockCopy(tag, 0, output, 1 + NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, output, 1 + NonceSize + TagSize, cipher.Length);
        return Convert.ToBase64String(output);
    }

    /// <summary>
    /// An invalid Base64 string throws FormatException. A wrong key or altered bytes make
    /// AesGcm.Decrypt throw a CryptographicException on tag mismatch. A 29-byte payload holds no
    /// ciphertext and yields an empty string.
    /// </summary>
    public static string Decrypt(string encryptedPayload, string key)
    {
        byte[] input = Convert.FromBase64String(encryptedPayload);
        if (input.Length < 1 + NonceSize + TagSize || input[0] != Version)
        {
            throw new EncryptedPayloadFormatException("Unsupported encrypted payload format.");
        }

        byte[] deriveKey = DeriveKey(key);
        byte[] nonce = new byte[NonceSize];
        byte[] tag = new byte[TagSize];
        byte[] cipher = new byte[input.Length - 1 - NonceSize - TagSize];
        byte[] plain = new byte[cipher.Length];

        Buffer.BlockCopy(input, 1, nonce, 0, NonceSize);
        Buffer.BlockCopy(input, 1 + NonceSize, tag, 0, TagSize);
        Buffer.BlockCopy(input, 1 + NonceSize + TagSize, cipher, 0, cipher.Length);

        using AesGcm aes = new(deriveKey, TagSize);
        aes.Decrypt(nonce, cipher, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// SHA-256 always gives 32 bytes, so any key text becomes an AES-256 key; " k " and "k" derive
    /// the same key.
    /// </summary>
    private static byte[] DeriveKey(string key)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim()));
    }

    /// <summary>
    /// Calls on one instance share the same retained buffers and cipher, so they must not overlap.
    /// </summary>
    internal sealed class JsonDecryptReader : IDisposable
    {
        /// <summary>
        /// Buffers up to this size are kept between calls; larger requests get a one-off array.
        /// </summary>
        private const int MaxRetainedBufferSize = 64 * 1024;

        private int _retainedBufferLimit = MaxRetainedBufferSize;
        /// <summary>
        /// Holds the key text only until GetAes derives the cipher, then it is cleared.
        /// </summary>
        private string? _key;
        private AesGcm? _aes;
        private byte[] _payloadBuffer;
        private byte[] _plaintextBuffer;
        private bool _disposed;

        public JsonDecryptReader(string key)
        {
            _key = key;
            _payloadBuffer = Array.Empty<byte>();
            _plaintextBuffer = Array.Empty<byte>();
        }

        internal static JsonDecryptReader ForGameData(string key)
        {
            // Raises the retention limit to 1 MiB for larger payloads.
            return new JsonDecryptReader(key) { _retainedBufferLimit = 1024 * 1024 };
        }

        internal System.Text.Json.Nodes.JsonNode? Parse(string encryptedPayload)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(encryptedPayload, "s");

            // length / 4 * 3 is the most bytes padded Base64 of that length can decode to: 44
            // characters give room for 33, while the decoded payload above is 32. The buffer may
            // be longer than the data, so the code works only with payloadLength and cipherLength
            // slices.
            byte[] payloadBuffer = GetBuffer(ref _payloadBuffer, encryptedPayload.Length / 4 * 3);
            // Starts empty so the finally block can zero it even if an exception comes before a
            // buffer is assigned.
            byte[] plaintext = Array.Empty<byte>();
            try
            {
                if (!Convert.TryFromBase64String(encryptedPayload, payloadBuffer, out int payloadLength))
                {
                    throw new FormatException("The input is not a valid Base-64 string.");
                }

                // 29 is 1 + NonceSize + TagSize. The spans below use offset 1 for the nonce, 13 (1
                // + 12) for the tag and 29 for the ciphertext.
                if (payloadLength < 29 || payloadBuffer[0] != Version)
                {
                    throw new EncryptedPayloadFormatException("Unsupported encrypted payload format.");
                }

                int cipherLength = payloadLength - 1 - NonceSize - TagSize;
                plaintext = GetBuffer(ref _plaintextBuffer, cipherLength);
                GetAes().Decrypt(
                    payloadBuffer.AsSpan(1, NonceSize),
                    payloadBuffer.AsSpan(29, cipherLength),
                    payloadBuffer.AsSpan(13, TagSize),
                    plaintext.AsSpan(0, cipherLength));

                ReadOnlySpan<byte> plainSpan = plaintext.AsSpan(0, cipherLength);
                // Valid UTF-8 is parsed from the bytes directly. Otherwise GetString replaces bad
                // sequences before parsing. A JSON literal null comes back as null.
                return System.Text.Unicode.Utf8.IsValid(plainSpan)
                    ? System.Text.Json.Nodes.JsonNode.Parse(plainSpan)
                    : System.Text.Json.Nodes.JsonNode.Parse(Encoding.UTF8.GetString(plainSpan));
            }
            finally
            {
                // The whole buffers are wiped, retained or not, so no ciphertext or plaintext
                // outlives the call.
                CryptographicOperations.ZeroMemory(payloadBuffer);
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }

        internal bool JsonEquals(string encryptedPayload, System.Text.Json.Nodes.JsonNode? expected)
        {
            return JsonEqualsCore(encryptedPayload, expected, includeHash: false, out _);
        }

        internal bool JsonEqualsWithHash(string encryptedPayload, System.Text.Json.Nodes.JsonNode? expected, out string? expectedHash)
        {
            return JsonEqualsCore(encryptedPayload, expected, includeHash: true, out expectedHash);
        }

        /// <summary>
        /// Fast path: when expected is not null and its compact ToJsonString UTF-8 bytes match the
        /// plaintext exactly, it returns true without parsing. Otherwise the plaintext is parsed
        /// and compared with JsonNode.DeepEquals.
        /// </summary>
        private bool JsonEqualsCore(
            string encryptedPayload,
            System.Text.Json.Nodes.JsonNode? expected,
            bool includeHash,
            out string? expectedHash)
        {
            // Stays null when expected is null, because no hash is computed then.
            expectedHash = null;
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(encryptedPayload, "s");

            byte[] payloadBuffer = GetBuffer(ref _payloadBuffer, encryptedPayload.Length / 4 * 3);
            byte[] plaintext = Array.Empty<byte>();
            byte[] expectedBytes = Array.Empty<byte>();
            try
            {
                if (!Convert.TryFromBase64String(encryptedPayload, payloadBuffer, out int payloadLength))
                {
                    throw new FormatException("The input is not a valid Base-64 string.");
                }

                if (payloadLength < 29 || payloadBuffer[0] != Version)
                {
                    throw new EncryptedPayloadFormatException("Unsupported encrypted payload format.");
                }

                int cipherLength = payloadLength - 1 - NonceSize - TagSize;
                plaintext = GetBuffer(ref _plaintextBuffer, cipherLength);
                GetAes().Decrypt(
                    payloadBuffer.AsSpan(1, NonceSize),
                    payloadBuffer.AsSpan(29, cipherLength),
                    payloadBuffer.AsSpan(13, TagSize),
                    plaintext.AsSpan(0, cipherLength));

                ReadOnlySpan<byte> plainSpan = plaintext.AsSpan(0, cipherLength);
                if (expected is not null)
                {
                    expectedBytes = Encoding.UTF8.GetBytes(expected.ToJsonString());
                    if (includeHash)
                    {
                        // Upper-case hex SHA-256 of expected's compact JSON, set whenever
                        // requested and expected is present, even if the comparison fails.
                        expectedHash = Convert.ToHexString(SHA256.HashData(expectedBytes));
                    }

                    if (plainSpan.SequenceEqual(expectedBytes))
                    {
                        ValidateComparisonProperties(expected);
                        return true;
                    }
                }

                System.Text.Json.Nodes.JsonNode? persistedNode = System.Text.Unicode.Utf8.IsValid(plainSpan)
                    ? System.Text.Json.Nodes.JsonNode.Parse(plainSpan)
                    : System.Text.Json.Nodes.JsonNode.Parse(Encoding.UTF8.GetString(plainSpan));
                // A decrypted JSON null is refused with InvalidDataException, even when expected
                // is also null.
                if (persistedNode is null)
                {
                    throw new InvalidDataException("리워드 이력 행이 손상되었습니다.");
                }

                return System.Text.Json.Nodes.JsonNode.DeepEquals(persistedNode, expected);
            }
            finally
            {
                // expectedBytes is wiped too, since it holds the comparison plaintext.
                CryptographicOperations.ZeroMemory(payloadBuffer);
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(expectedBytes);
            }
        }

        /// <summary>
        /// Walks objects and arrays recursively, visiting every non-null property value and item;
        /// primitive values end the recursion.
        /// </summary>
        private static void ValidateComparisonProperties(System.Text.Json.Nodes.JsonNode node)
        {
            switch (node)
            {
                case System.Text.Json.Nodes.JsonObject jsonObject:
                    foreach (KeyValuePair<string, System.Text.Json.Nodes.JsonNode?> property in jsonObject)
                    {
                        if (property.Value is not null)
                        {
                            ValidateComparisonProperties(property.Value);
                        }
                    }

                    break;
                case System.Text.Json.Nodes.JsonArray jsonArray:
                    foreach (System.Text.Json.Nodes.JsonNode? item in jsonArray)
                    {
                        if (item is not null)
                        {
                            ValidateComparisonProperties(item);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Same decrypt path as Parse, but the plaintext is handed to JsonSerializer with the
        /// caller's options; a JSON null gives default(T).
        /// </summary>
        internal T? Deserialize<T>(string encryptedPayload, JsonSerializerOptions options)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(encryptedPayload, "s");

            byte[] payloadBuffer = GetBuffer(ref _payloadBuffer, encryptedPayload.Length / 4 * 3);
            byte[] plaintext = Array.Empty<byte>();
            try
            {
                if (!Convert.TryFromBase64String(encryptedPayload, payloadBuffer, out int payloadLength))
                {
                    throw new FormatException("The input is not a valid Base-64 string.");
                }

                if (payloadLength < 29 || payloadBuffer[0] != Version)
                {
                    throw new EncryptedPayloadFormatException("Unsupported encrypted payload format.");
                }

                int cipherLength = payloadLength - 1 - NonceSize - TagSize;
                plaintext = GetBuffer(ref _plaintextBuffer, cipherLength);
                GetAes().Decrypt(
                    payloadBuffer.AsSpan(1, NonceSize),
                    payloadBuffer.AsSpan(29, cipherLength),
                    payloadBuffer.AsSpan(13, TagSize),
                    plaintext.AsSpan(0, cipherLength));

                ReadOnlySpan<byte> plainSpan = plaintext.AsSpan(0, cipherLength);
                return System.Text.Unicode.Utf8.IsValid(plainSpan)
                    ? JsonSerializer.Deserialize<T>(plainSpan, options)
                    : JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(plainSpan), options);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payloadBuffer);
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }

        /// <summary>
        /// Lazily builds the cipher on first use and caches it. The derivation matches DeriveKey,
        /// so payloads from Encrypt decrypt here.
        /// </summary>
        private AesGcm GetAes()
        {
            if (_aes is not null)
            {
                return _aes;
            }

            byte[] keyBytes = Encoding.UTF8.GetBytes(_key!.Trim());
            byte[] deriveKey = Array.Empty<byte>();
            try
            {
                deriveKey = SHA256.HashData(keyBytes);
                _aes = new AesGcm(deriveKey, TagSize);
                // Dropping the key reference means later calls can only use the cached cipher.
                _key = null;
                return _aes;
            }
            finally
            {
                // Both the key bytes and the derived key are zeroed whether or not AesGcm
                // construction succeeds.
                CryptographicOperations.ZeroMemory(keyBytes);
                CryptographicOperations.ZeroMemory(deriveKey);
            }
        }

        /// <summary>
        /// Grows the retained buffer to the largest of the request, 256 bytes and double its
        /// current size, capped at the limit. Example: an empty buffer and length 33 give 256; a
        /// 256-byte buffer and length 300 give 512. A request above the limit gets a fresh array
        /// and leaves the retained one alone.
        /// </summary>
        private byte[] GetBuffer(ref byte[] retained, int length)
        {
            if (length > _retainedBufferLimit)
            {
                return new byte[length];
            }

            if (retained.Length >= length)
            {
                return retained;
            }

            int capacity = Math.Min(_retainedBufferLimit, Math.Max(length, Math.Max(256, retained.Length * 2)));
            // The outgoing buffer is wiped before it is replaced, since it may still hold earlier
            // plaintext.
            CryptographicOperations.ZeroMemory(retained);
            return retained = new byte[capacity];
        }

        /// <summary>
        /// Idempotent. The finally block clears references and zeroes buffers even if disposing the
        /// cipher throws. After this call, every public method throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                _aes?.Dispose();
            }
            finally
            {
                _aes = null;
                _key = null;
                CryptographicOperations.ZeroMemory(_payloadBuffer);
                CryptographicOperations.ZeroMemory(_plaintextBuffer);
                _payloadBuffer = Array.Empty<byte>();
                _plaintextBuffer = Array.Empty<byte>();
            }
        }
    }
}

/*
 * Holds the shared rules of the remote support channel: a per-machine device key kept in a
 * DPAPI-protected file, the constants, identifier formats and input normalizers that both ends
 * check, and JSON framing over a WebSocket. Random values come from RandomNumberGenerator and are
 * checked by exact length and alphabet, so a value made by a New* method passes its matching Is*
 * check. RemoteSupportDeviceKeyStore runs all file access under one lock and creates a fresh key
 * when the stored one can't be read. RemoteSupportWire reads one size-capped text message into a
 * detached JsonElement and offers typed field readers over it.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

public sealed class RemoteSupportRejectedException(string message) : Exception(message)
{
    /// <summary>
    /// Reason repeats the exception message as its own property; RetryAfter is set to zero here.
    /// </summary>
    public string Reason { get; } = message;
    public TimeSpan RetryAfter { get; } = TimeSpan.Zero;
}

/// <summary>
/// 장비별 불투명 키(무작위 43자). ProtectedData(LocalMachine) 로 DPAPI 보호 저장한다.
/// </summary>
public static class RemoteSupportDeviceKeyStore
{
    private static readonly object Gate = new();
    /// <summary>
    /// The same entropy bytes go into every Protect and Unprotect call, so a key file only decrypts
    /// with them, and LocalMachine scope ties it to this machine rather than to one user account.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PcCafe.RemoteSupport.DeviceKey.v1");

    /// <summary>
    /// 서버가 발급한 키로 교체한다. 쓰기 실패는 그대로 드러낸다.
    /// </summary>
    public static void Rotate(string appId, string deviceKey, string? directory = null)
    {
        // The key is checked before anything touches disk, so an invalid key throws and leaves the
        // stored file as it was.
        if (!RemoteSupportProtocol.IsDeviceKey(deviceKey))
        {
            throw new ArgumentException("Invalid remote support device key.", nameof(deviceKey));
        }
        // Unknown application ids normalize to an empty string, e.g. " Kiosk " becomes "kiosk" but
        // "pos" becomes "" and is rejected.
        var normalized = RemoteSupportProtocol.NormalizeAppId(appId);
        if (normalized.Length == 0)
        {
            throw new ArgumentException("Invalid remote support application.", nameof(appId));
        }
        // Uses the same file name pattern as LoadOrCreate, so the next load returns the rotated
        // key.
        var path = Path.Combine(directory ?? StoragePaths.SecurityDirectory, $"remote-support-{normalized}.key");
        // Shares Gate with LoadOrCreate so a rotation and a load can't interleave on the same
        // file.
        lock (Gate)
        {
            var plain = Encoding.ASCII.GetBytes(deviceKey);
            try
            {
                var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
                SettingsFileStore.WriteAllBytes(path, protectedBytes, false);
            }
            finally
            {
                // The ASCII copy is cleared even when Protect or the write throws.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <summary>
    /// 저장된 무작위 키. 없거나 읽을 수 없으면 새로 만든다.
    /// </summary>
    public static string LoadOrCreate(string appId, string? directory = null)
    {
        var dir = directory ?? StoragePaths.SecurityDirectory;
        var path = Path.Combine(dir, $"remote-support-{RemoteSupportProtocol.NormalizeAppId(appId)}.key");
        lock (Gate)
        {
            try
            {
                // A missing file, a decrypt or read failure, or a decrypted value that fails
                // IsDeviceKey all fall through to creating a new key.
                if (File.Exists(path))
                {
                    var protectedBytes = File.ReadAllBytes(path);
                    var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                    var key = Encoding.ASCII.GetString(plain);
                    CryptographicOperations.ZeroMemory(plain);
                    if (RemoteSupportProtocol.IsDeviceKey(key))
                    {
                        return key;
                    }
                }
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
            {
                // Only the exception type name is logged, never key material; other exception
                // types propagate out of the lock.
                RemoteSupportLocalLog.Write($"device-key-unreadable error={ex.GetType().Name}");
            }

            var fresh = RemoteSupportProtocol.NewDeviceKey();
            // The directory may not exist yet on first use, so it is created before writing.
            Directory.CreateDirectory(dir);
            var freshPlain = Encoding.ASCII.GetBytes(fresh);
            try
            {
                var protectedBytes = ProtectedData.Protect(freshPlain, Entropy, DataProtectionScope.LocalMachine);
                // The key is written to a .tmp file and then moved over the .key file, so the old
                // file is replaced by a rename rather than rewritten in place.
                File.WriteAllBytes(path + ".tmp", protectedBytes);
                File.Move(path + ".tmp", path, overwrite: true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(freshPlain);
            }
            RemoteSupportLocalLog.Write($"device-key-created app={appId}");
            return fresh;
        }
    }
}

public static class RemoteSupportProtocol
{
    public const int Version = 1;
    public const string AgentPathFormat = "api/stores/{0}/remote-support/agent";
    public const string DataPathFormat = "api/stores/{0}/remote-support/data";
    public const string DataKeyHeader = "X-PcCafe-Remote-Support-Key";
    /// <summary>
    /// Caps messages in both directions in RemoteSupportWire: 16 × 1024 = 16384 bytes.
    /// </summary>
    public const int MaxMessageBytes = 16 * 1024;
    public const int RequestLifetimeSeconds = 60;
    public const int ReasonMinLength = 5;
    public const int ReasonMaxLength = 200;
    public const int RequesterMaxLength = 40;
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(25);
    /// <summary>
    /// 70 s allows just under three 25 s heartbeat intervals to pass.
    /// </summary>
    public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(70);
    public static readonly IReadOnlyList<string> AppIds = ["server", "counter", "kiosk"];
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string AppServer = "server";
    public const string AppCounter = "counter";
    public const string AppKiosk = "kiosk";

    private const string PasswordAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string NormalizeAppId(string? appId)
    {
        var value = (appId ?? string.Empty).Trim();
        // Matching ignores case and surrounding whitespace and returns the canonical lowercase id;
        // null or unknown input gives "".
        return AppIds.FirstOrDefault(id => string.Equals(id, value, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }

    public static string NormalizeMachineName(string? machineName) =>
        CentralStoreAppVersions.NormalizeMachineName(machineName);

    public static string DeviceKey(string storeId, string appId, string machineName)
    {
        // Store id and machine name are trimmed and upper-cased but appId is used as given, e.g.
        // (" s1 ", "kiosk", "pc-01") gives "S1|kiosk|PC-01".
        return string.Join('|', storeId.Trim().ToUpperInvariant(), appId, machineName.Trim().ToUpperInvariant());
    }

    public static string AppLabel(string appId) => NormalizeAppId(appId) switch
    {
        AppServer => "DB서버",
        AppCounter => "카운터",
        AppKiosk => "키오스크",
        _ => "장비",
    };

    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters, the length IsRequestId expects;
    /// NewDataKey's 32 bytes give 64.
    /// </summary>
    public static string NewRequestId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static string NewDataKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static bool IsRequestId(string? value) => IsLowerHex(value, 32);

    public static bool IsDataKey(string? value) => IsLowerHex(value, 64);

    /// <summary>
    /// Only lowercase a–f pass, so hex that was never lowered is rejected.
    /// </summary>
    private static bool IsLowerHex(string? value, int length)
    {
        if (value == null || value.Length != length)
        {
            return false;
        }
        foreach (var character in value)
        {
            if (!(character is >= '0' and <= '9' || character is >= 'a' and <= 'f'))
            {
                return false;
            }
        }
        return true;
    }

    public static bool TryParseEventTimeUtc(string? text, out DateTime utc)
    {
        // AssumeUniversal treats text without an offset as UTC and AdjustToUniversal shifts text
        // with an offset, so "+09:00" input is moved back nine hours.
        if (!string.IsNullOrWhiteSpace(text)
            && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            utc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            return true;
        }
        utc = default;
        return false;
    }

    public static bool TryNormalizeReason(string? raw, out string reason, out string error)
    {
        // The 800-character cap applies before whitespace is collapsed; the 5–200 limits are
        // checked on the cleaned result.
        var prepared = InputSecurity.NormalizePlainText(raw, 800, allowLineBreaks: false);
        var builder = new StringBuilder(prepared.Length);
        foreach (var ch in prepared)
        {
            // Angle brackets and Unicode format characters such as zero-width marks are dropped
            // outright.
            if (ch is '<' or '>' || char.GetUnicodeCategory(ch) == UnicodeCategory.Format)
            {
                continue;
            }
            if (char.IsWhiteSpace(ch))
            {
                // Whitespace runs collapse to one space, and leading whitespace is skipped because
                // the builder is still empty; Trim removes a trailing space.
                if (builder.Length > 0 && builder[^1] != ' ')
                {
                    builder.Append(' ');
                }
                continue;
            }
            builder.Append(ch);
        }
        reason = builder.ToString().Trim();
        // For example "  a   b  " cleans to "a b", length 3, which is below 5 and fails.
        if (reason.Length < ReasonMinLength)
        {
            error = $"긴급 원격제어 사유를 {ReasonMinLength}자 이상 적어 주세요.";
            reason = string.Empty;
            return false;
        }
        if (reason.Length > ReasonMaxLength)
        {
            error = $"긴급 원격제어 사유는 {ReasonMaxLength}자까지 적을 수 있습니다.";
            reason = string.Empty;
            return false;
        }
        error = string.Empty;
        return true;
    }

    public static string NormalizeRequester(string? nickname)
    {
        var normalized = InputSecurity.NormalizePlainText(nickname, RequesterMaxLength, allowLineBreaks: false);
        // The length cap of 40 applies before angle brackets are removed, so the result is never
        // longer than 40.
        return new string(normalized.Where(character => character is not ('<' or '>')).ToArray()).Trim();
    }

    public static string RequesterLabel(string? nickname)
    {
        var requester = NormalizeRequester(nickname);
        // With no usable nickname the label has no name part.
        return requester.Length == 0 ? "quavenia 관리자" : $"quavenia 관리자 {requester}";
    }

    public static string NewVncPassword()
    {
        char[] chars;
        string password;
        do
        {
            chars = new char[8];
            for (var i = 0; i < chars.Length; i++)
            {
                // GetInt32 draws each index uniformly from the 32-character alphabet.
                chars[i] = PasswordAlphabet[RandomNumberGenerator.GetInt32(PasswordAlphabet.Length)];
            }
            password = new string(chars, 0, chars.Length);
        }
        while (RemoteSupportVncAuth.IsWeakChallengeKey(password));
        return password;
    }

    public static bool IsVncPassword(string? value) =>
        value != null && value.Length == 8 && value.All(character => PasswordAlphabet.Contains(character));

    public static string NewDeviceKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static bool IsDeviceKey(string? value) =>
        value != null && value.Length == 43 && value.All(
            character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    public static string HashDeviceKey(string deviceKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(deviceKey)));

    /// <summary>해시 앞 12자.</summary>
    public static string KeyFingerprint(string keyHash) =>
        keyHash.Length < 12 ? keyHash.ToUpperInvariant() : keyHash[..12].ToUpperInvariant();

    public static readonly TimeSpan EnrollTokenLifetime = TimeSpan.FromMinutes(2);

    public static string NewEnrollToken() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Enroll tokens and data keys share the 64-character lowercase hex format, so each check
    /// accepts the other's values.
    /// </summary>
    public static bool IsEnrollToken(string? value) => IsLowerHex(value, 64);
}

public sealed record RemoteSupportStoreLogEntry(string Id, string AtUtc, string Title, string Detail);

public static class RemoteSupportWire
{
    public static async Task<JsonElement> ReadAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[RemoteSupportProtocol.MaxMessageBytes];
        var count = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            // Checked before each receive: a 16384-byte message ends in its final fragment and
            // parses, but any longer message finds the buffer full on the next pass and throws.
            if (count == buffer.Length)
            {
                throw new IOException("Remote support message too large.");
            }
            result = await socket.ReceiveAsync(buffer.AsMemory(count), cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame surfaces as an exception rather than an empty result.
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "Remote support channel closed.");
            }
            if (result.MessageType != WebSocketMessageType.Text)
            {
                throw new IOException("Remote support control message must be text.");
            }
            count += result.Count;
        }
        while (!result.EndOfMessage);
        // Only the received bytes are parsed, and the root is cloned because the document is
        // disposed when the method returns.
        using var document = JsonDocument.Parse(buffer.AsMemory(0, count));
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new IOException("Remote support message must be an object.");
        }
        return document.RootElement.Clone();
    }

    public static Task SendAsync(WebSocket socket, object message, CancellationToken cancellationToken)
    {
        // Web defaults give camelCase property names.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, RemoteSupportProtocol.Json);
        // Outgoing messages obey the same 16384-byte limit that ReadAsync enforces.
        if (bytes.Length > RemoteSupportProtocol.MaxMessageBytes)
        {
            throw new IOException("Remote support message too large.");
        }
        // Sent as one complete text message, which ReadAsync requires.
        return socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, cancellationToken).AsTask();
    }

    /// <summary>
    /// A missing or non-string property yields "" instead of throwing.
    /// </summary>
    public static string Text(JsonElement message, string name, int maxLength) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? InputSecurity.NormalizePlainText(value.GetString(), maxLength, allowLineBreaks: false)
            : string.Empty;

    /// <summary>
    /// Only JSON true counts; the string "true" or the number 1 give false.
    /// </summary>
    public static bool Flag(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-numbers, fractions such as 1.5, and values outside Int32 all return fallback.
    /// </summary>
    public static int Number(JsonElement message, string name, int fallback) =>
        message.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var parsed)
            ? parsed
            : fallback;

    /// <summary>
    /// The message type is capped at 24 characters.
    /// </summary>
    public static string Type(JsonElement message) => Text(message, "type", 24);
}

/*
 * Stores the mobile owner-app connection settings and the list of paired devices in one JSON file,
 * with every public operation running under a single lock. Each call reloads the whole state from
 * disk, normalizes it, changes it and writes it back whole, so no in-memory state outlives a call.
 * ApproveDevice issues a random device token and returns it once. After that, callers see only a
 * short preview in snapshots or a SHA-256 hex hash, and FindDeviceByToken matches incoming tokens
 * against the stored ones. Auto-approval stays on only while NormalizeState finds connections
 * enabled, auto-reject off and a consent timestamp that is not in the future.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ElbeDex;

public sealed class MobileOwnerConnectionSettingsStore
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive property matching on read,
    /// so the file's casing does not have to match the C# property names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The cap is applied on every normalize, but the survivors differ: NormalizeState and
    /// SaveSnapshot keep the first 100 distinct ids, while ApproveDevice keeps the last 100, which
    /// includes the newly approved one.
    /// </summary>
    private const int MaxDeviceCount = 100;
    /// <summary>
    /// Limits how often FindDeviceByToken writes the file just to record a last-seen time.
    /// </summary>
    private static readonly TimeSpan LastSeenPersistInterval = TimeSpan.FromSeconds(60);

    private readonly string _settingsPath;
    /// <summary>
    /// Guards the load-modify-save sequence within this instance only; a second store object on the
    /// same path has its own lock.
    /// </summary>
    private readonly object _sync = new();

    public MobileOwnerConnectionSettingsStore(string? settingsPath = null)
    {
        _settingsPath = settingsPath ?? Path.Combine(StoragePaths.SecurityDirectory, "mobile-owner-settings.json");
    }

    public MobileOwnerConnectionSettingsSnapshot LoadSnapshot()
    {
        lock (_sync)
        {
            return CreateSnapshot(LoadState());
        }
    }

    /// <summary>
    /// Merges an edited snapshot into the stored state. Tokens are never taken from the snapshot;
    /// each device keeps the stored token of the existing record with the same id. A device id that
    /// is new to the store therefore gets an empty token and can never match in FindDeviceByToken.
    /// Blank timestamps in the snapshot fall back to the stored values.
    /// </summary>
    public MobileOwnerConnectionSettingsSnapshot SaveSnapshot(MobileOwnerConnectionSettingsSnapshot snapshot)
    {
        lock (_sync)
        {
            var state = LoadState();
            // LoadState has already grouped devices by id case-insensitively, so the keys are
            // unique and ToDictionary cannot throw on a duplicate.
            var existingByDeviceId = state.Devices.ToDictionary(device => device.DeviceId, StringComparer.OrdinalIgnoreCase);
            var savedDevices = new List<MobileOwnerDeviceRecord>();

            foreach (var device in snapshot.Devices ?? Array.Empty<MobileOwnerDeviceSnapshot>())
            {
                var deviceId = NormalizeDeviceId(device.DeviceId);
                // Entries whose id normalizes to blank are dropped, not stored.
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    continue;
                }

                existingByDeviceId.TryGetValue(deviceId, out var existing);
                savedDevices.Add(NormalizeDeviceRecord(new MobileOwnerDeviceRecord
                {
                    DeviceId = deviceId,
                    DeviceName = device.DeviceName,
                    Platform = device.Platform,
                    Status = MobileOwnerDeviceStatuses.Normalize(device.Status),
                    Token = existing?.Token ?? string.Empty,
                    RequestedAtUtc = string.IsNullOrWhiteSpace(device.RequestedAtUtc) ? existing?.RequestedAtUtc ?? string.Empty : device.RequestedAtUtc,
                    ApprovedAtUtc = string.IsNullOrWhiteSpace(device.ApprovedAtUtc) ? existing?.ApprovedAtUtc ?? string.Empty : device.ApprovedAtUtc,
                    LastSeenAtUtc = string.IsNullOrWhiteSpace(device.LastSeenAtUtc) ? existing?.LastSeenAtUtc ?? string.Empty : device.LastSeenAtUtc,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    Memo = device.Memo
                }));
            }

            // The flags are copied as given, but SaveState normalizes again and may switch
            // auto-approve off; the returned snapshot reflects that corrected value.
            state.IsEnabled = snapshot.IsEnabled;
            state.AutoRejectNewDevices = snapshot.AutoRejectNewDevices;
            state.AutoApproveNewDevices = snapshot.AutoApproveNewDevices;
            state.AutoApproveConsentAtUtc = snapshot.AutoApproveConsentAtUtc;
            // When PreserveDevices is set, the list built above is discarded and the stored
            // devices are kept unchanged.
            if (!snapshot.PreserveDevices)
            {
                // Duplicate ids collapse to the last entry of each group, placed where the id
                // first appeared. For example, ids A, B, A yield the second A record, then B.
                state.Devices = savedDevices
                    .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.Last())
                    .Take(MaxDeviceCount)
                    .ToList();
            }
            state.UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            SaveState(state);
            return CreateSnapshot(state);
        }
    }

    /// <summary>
    /// Returns the allowed device whose token matches, compared in fixed time. Blocked or pending
    /// devices never match, even with a correct token.
    /// </summary>
    public MobileOwnerDeviceSnapshot? FindDeviceByToken(string token)
    {
        var normalizedToken = (token ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedToken))
        {
            return null;
        }

        lock (_sync)
        {
            var state = LoadState();
            var record = state.Devices.FirstOrDefault(device =>
                string.Equals(device.Status, "allowed", StringComparison.OrdinalIgnoreCase) &&
                SecurityTokenComparer.FixedTimeEquals(device.Token, normalizedToken));
            if (record == null)
            {
                return null;
            }

            // The last-seen time is written to the file only when at least 60 seconds have passed
            // since the stored value. For example, if the stored time is 10:00:00, a call at
            // 10:00:30 returns 10:00:30 without saving. A call at 10:01:05 still compares against
            // 10:00:00, sees 65 seconds and saves. An empty or unparsable stored time becomes
            // MinValue, so that call always saves.
            var now = DateTime.UtcNow;
            var previousLastSeen = DateTime.TryParse(
                record.LastSeenAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed)
                ? parsed.ToUniversalTime()
                : DateTime.MinValue;
            var shouldPersist = now - previousLastSeen >= LastSeenPersistInterval;
            record.LastSeenAtUtc = now.ToString("O", CultureInfo.InvariantCulture);
            record.UpdatedAtUtc = record.LastSeenAtUtc;
            if (shouldPersist)
            {
                SaveState(state);
            }
            return ToSnapshot(record);
        }
    }

    public IReadOnlyList<string> LoadAllowedDeviceTokenHashes()
    {
        return LoadAllowedDeviceTokenHashes(out _);
    }

    /// <summary>
    /// Both lists hash the tokens of allowed devices, drop blank hashes (devices without a token),
    /// remove duplicates and cap the result at 100. The out list leaves out order-app platforms, so
    /// it is a subset of the returned list.
    /// </summary>
    public IReadOnlyList<string> LoadAllowedDeviceTokenHashes(out IReadOnlyList<string> fullAccessDeviceTokenHashes)
    {
        lock (_sync)
        {
            var allowedDevices = LoadState().Devices
                .Where(device => string.Equals(device.Status, "allowed", StringComparison.OrdinalIgnoreCase))
                .ToList();
            fullAccessDeviceTokenHashes = allowedDevices
                .Where(device => !MobileOwnerDevicePermissions.IsOrderApp(device.Platform))
                .Select(device => CreateDeviceTokenHash(device.Token))
                .Where(hash => !string.IsNullOrWhiteSpace(hash))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxDeviceCount)
                .ToList();

            return allowedDevices
                .Select(device => CreateDeviceTokenHash(device.Token))
                .Where(hash => !string.IsNullOrWhiteSpace(hash))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxDeviceCount)
                .ToList();
        }
    }

    /// <summary>
    /// Public and static so callers can hash a presented token and compare it with the lists above.
    /// A trimmed non-blank token always yields 64 lowercase hex characters; a blank token yields an
    /// empty string.
    /// </summary>
    public static string CreateDeviceTokenHash(string? token)
    {
        var normalizedToken = (token ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedToken))
        {
            return string.Empty;
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(normalizedToken);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// A blank id is reported as not blocked rather than looked up.
    /// </summary>
    public bool IsDeviceBlocked(string deviceId)
    {
        var normalizedDeviceId = NormalizeDeviceId(deviceId);
        if (string.IsNullOrWhiteSpace(normalizedDeviceId))
        {
            return false;
        }

        lock (_sync)
        {
            return LoadState().Devices.Any(device =>
                string.Equals(device.DeviceId, normalizedDeviceId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(device.Status, "blocked", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Issues a new token on every call and replaces any stored record with the same id, including
    /// a blocked one. LastSeenAtUtc is cleared and the record moves to the end of the list.
    /// </summary>
    public MobileOwnerPairingRequestStatus ApproveDevice(MobileOwnerPairingRequestStatus pending, string memo = "")
    {
        lock (_sync)
        {
            var state = LoadState();
            var deviceId = NormalizeDeviceId(pending.DeviceId);
            var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            var deviceToken = CreateDeviceToken();
            var record = NormalizeDeviceRecord(new MobileOwnerDeviceRecord
            {
                DeviceId = deviceId,
                DeviceName = pending.DeviceName,
                Platform = pending.Platform,
                Status = "allowed",
                Token = deviceToken,
                RequestedAtUtc = pending.RequestedAtUtc,
                ApprovedAtUtc = now,
                LastSeenAtUtc = string.Empty,
                UpdatedAtUtc = now,
                Memo = memo
            });

            state.Devices.RemoveAll(device => string.Equals(device.DeviceId, record.DeviceId, StringComparison.OrdinalIgnoreCase));
            state.Devices.Add(record);
            // Because the new record was appended, TakeLast keeps it when the list is already at
            // the cap.
            state.Devices = state.Devices.TakeLast(MaxDeviceCount).ToList();
            state.UpdatedAtUtc = now;
            SaveState(state);

            // The returned status is the only place the full token leaves the store; stored
            // records and snapshots never expose it.
            return pending with
            {
                Status = "allowed",
                Message = "휴대폰 연결을 허용했습니다.",
                ApprovedAtUtc = now,
                DeviceToken = deviceToken
            };
        }
    }

    /// <summary>
    /// Auto-approves only when every check passes: stored auto-approve is on, the platform is not
    /// an order app, the request is still pending and not expired, the id is non-blank, the
    /// claim-secret hash is 64 hex digits, and the id is not blocked. Otherwise it returns null so
    /// the caller falls back to manual handling. Calling ApproveDevice while holding the lock works
    /// because C# locks are re-entrant on the same thread.
    /// </summary>
    public MobileOwnerPairingRequestStatus? TryAutoApproveDevice(MobileOwnerPairingRequestStatus pending)
    {
        lock (_sync)
        {
            var state = LoadState();
            if (!state.AutoApproveNewDevices ||
                MobileOwnerDevicePermissions.IsOrderApp(pending.Platform) ||
                !string.Equals(pending.Status, "pending", StringComparison.OrdinalIgnoreCase) ||
                !DateTime.TryParse(pending.ExpiresAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiresAt) ||
                expiresAt.ToUniversalTime() <= DateTime.UtcNow ||
                string.IsNullOrWhiteSpace(NormalizeDeviceId(pending.DeviceId)) ||
                pending.ClaimSecretHash is not { Length: 64 } claimSecretHash ||
                !claimSecretHash.All(Uri.IsHexDigit) ||
                state.Devices.Any(device =>
                    string.Equals(device.DeviceId, NormalizeDeviceId(pending.DeviceId), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(device.Status, "blocked", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            return ApproveDevice(pending, "보안 위험 동의 후 사장님 앱 자동승인");
        }
    }

    /// <summary>
    /// A missing file, unreadable file or invalid JSON all produce the default state: disabled,
    /// with no devices. A corrupt file is then overwritten by the next save.
    /// </summary>
    private MobileOwnerConnectionSettingsState LoadState()
    {
        if (!File.Exists(_settingsPath))
        {
            return NormalizeState(new MobileOwnerConnectionSettingsState());
        }

        try
        {
            var json = File.ReadAllText(_settingsPath);
            return NormalizeState(JsonSerializer.Deserialize<MobileOwnerConnectionSettingsState>(json, SerializerOptions));
        }
        catch
        {
            return NormalizeState(new MobileOwnerConnectionSettingsState());
        }
    }

    /// <summary>
    /// Normalizing before the write means the file never holds blank ids, duplicates or more than
    /// 100 devices.
    /// </summary>
    private void SaveState(MobileOwnerConnectionSettingsState state)
    {
        state = NormalizeState(state);
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        var json = JsonSerializer.Serialize(state, SerializerOptions);
        SettingsFileStore.WriteAllText(_settingsPath, json, false);
    }

    private static MobileOwnerConnectionSettingsSnapshot CreateSnapshot(MobileOwnerConnectionSettingsState state)
    {
        state = NormalizeState(state);
        return new MobileOwnerConnectionSettingsSnapshot(
            state.IsEnabled,
            state.AutoRejectNewDevices,
            state.Devices.Select(ToSnapshot).ToList(),
            state.UpdatedAtUtc,
            state.AutoApproveNewDevices,
            state.AutoApproveConsentAtUtc);
    }

    /// <summary>
    /// The token is replaced by a preview so snapshots never carry the full secret.
    /// </summary>
    private static MobileOwnerDeviceSnapshot ToSnapshot(MobileOwnerDeviceRecord record)
    {
        record = NormalizeDeviceRecord(record);
        return new MobileOwnerDeviceSnapshot(
            record.DeviceId,
            record.DeviceName,
            record.Platform,
            record.Status,
            CreateTokenPreview(record.Token),
            record.RequestedAtUtc,
            record.ApprovedAtUtc,
            record.LastSeenAtUtc,
            record.UpdatedAtUtc,
            record.Memo);
    }

    /// <summary>
    /// Mutates and returns the same instance; a null input, such as a JSON literal null, becomes a
    /// fresh default state.
    /// </summary>
    private static MobileOwnerConnectionSettingsState NormalizeState(MobileOwnerConnectionSettingsState? state)
    {
        state ??= new MobileOwnerConnectionSettingsState();
        state.AutoApproveConsentAtUtc = NormalizeUtc(state.AutoApproveConsentAtUtc);
        // Parse cannot fail here because NormalizeUtc leaves either an empty string, which is
        // excluded just before, or a round-trip string. A consent time in the future turns
        // auto-approve off.
        state.AutoApproveNewDevices =
            state.AutoApproveNewDevices &&
            state.IsEnabled &&
            !state.AutoRejectNewDevices &&
            !string.IsNullOrEmpty(state.AutoApproveConsentAtUtc) &&
            DateTime.Parse(state.AutoApproveConsentAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) <= DateTime.UtcNow;
        // Clearing the consent means that once auto-approve drops out, for example when
        // connections are disabled, a new consent time must be saved to turn it back on.
        if (!state.AutoApproveNewDevices)
        {
            state.AutoApproveConsentAtUtc = string.Empty;
        }
        state.Devices = (state.Devices ?? new List<MobileOwnerDeviceRecord>())
            .Where(device => device != null)
            .Select(NormalizeDeviceRecord)
            .Where(device => !string.IsNullOrWhiteSpace(device.DeviceId))
            .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Take(MaxDeviceCount)
            .ToList();
        state.UpdatedAtUtc = NormalizeUtc(state.UpdatedAtUtc);
        return state;
    }

    /// <summary>
    /// Returns a new record with every field trimmed to its limit: 120 characters for id and name,
    /// 40 for platform, 256 for token and 300 for memo. A blank UpdatedAtUtc becomes now, while a
    /// non-blank but unparsable one becomes empty.
    /// </summary>
    private static MobileOwnerDeviceRecord NormalizeDeviceRecord(MobileOwnerDeviceRecord record)
    {
        var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var status = MobileOwnerDeviceStatuses.Normalize(record.Status);
        return new MobileOwnerDeviceRecord
        {
            DeviceId = NormalizeDeviceId(record.DeviceId),
            DeviceName = InputSecurity.NormalizePlainText(record.DeviceName, 120, allowLineBreaks: false),
            Platform = InputSecurity.NormalizeIdentifier(record.Platform, 40, "unknown").ToLowerInvariant(),
            Status = status,
            Token = InputSecurity.NormalizePlainText(record.Token, 256, allowLineBreaks: false),
            RequestedAtUtc = NormalizeUtc(record.RequestedAtUtc),
            ApprovedAtUtc = NormalizeUtc(record.ApprovedAtUtc),
            LastSeenAtUtc = NormalizeUtc(record.LastSeenAtUtc),
            UpdatedAtUtc = string.IsNullOrWhiteSpace(record.UpdatedAtUtc) ? now : NormalizeUtc(record.UpdatedAtUtc),
            Memo = InputSecurity.NormalizePlainText(record.Memo, 300, allowLineBreaks: false)
        };
    }

    private static string NormalizeDeviceId(string? value)
    {
        return InputSecurity.NormalizeIdentifier(value, 120, string.Empty);
    }

    /// <summary>
    /// Any parsable time, whether an offset value or a local or unspecified one, is rewritten as a
    /// UTC round-trip string; null or unparsable input gives an empty string.
    /// </summary>
    private static string NormalizeUtc(string? value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming the padding and
    /// swapping '+' and '/' gives a 43-character URL-safe token.
    /// </summary>
    private static string CreateDeviceToken()
    {
        Span<byte> buffer = stackalloc byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(buffer);
        return Convert.ToBase64String(buffer)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Tokens of 8 characters or fewer show only "****", so no part of a short token is revealed. A
    /// 43-character token shows its first 4 and last 4 characters around "...".
    /// </summary>
    private static string CreateTokenPreview(string? token)
    {
        var normalized = token ?? string.Empty;
        if (normalized.Length <= 8)
        {
            return string.IsNullOrWhiteSpace(normalized) ? string.Empty : "****";
        }

        return normalized[..4] + "..." + normalized[^4..];
    }

    /// <summary>
    /// The exact shape written to the JSON file; renaming a property would leave existing files
    /// loading with default values for it.
    /// </summary>
    private sealed class MobileOwnerConnectionSettingsState
    {
        public bool IsEnabled { get; set; }

        public bool AutoRejectNewDevices { get; set; }

        public bool AutoApproveNewDevices { get; set; }

        public string AutoApproveConsentAtUtc { get; set; } = string.Empty;

        public List<MobileOwnerDeviceRecord> Devices { get; set; } = new();

        public string UpdatedAtUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// The stored form of a device, including the full token; only this class and the token-hash
    /// list ever see the token.
    /// </summary>
    private sealed class MobileOwnerDeviceRecord
    {
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string Status { get; set; } = "pending";
        public string Token { get; set; } = string.Empty;
        public string RequestedAtUtc { get; set; } = string.Empty;
        public string ApprovedAtUtc { get; set; } = string.Empty;
        public string LastSeenAtUtc { get; set; } = string.Empty;
        public string UpdatedAtUtc { get; set; } = string.Empty;
        public string Memo { get; set; } = string.Empty;
    }
}

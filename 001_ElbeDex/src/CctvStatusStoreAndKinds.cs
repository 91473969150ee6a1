/*
 * Stores the CCTV integration's status snapshot as an indented JSON file, and defines the string
 * vocabularies used around it: vendors, alarm kinds, trigger kinds and event statuses, plus the
 * device and channel settings records. Save clamps the counts, bounds the text fields and writes
 * through a temporary file. Load reads the file back and reports offline when it is missing,
 * unreadable or stale. Both take the same lock, so within one process a read never overlaps a
 * write. Each Normalize helper maps null or unrecognized input to a fixed default instead of
 * failing.
 */
using System.Data;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public static class CctvIntegrationStatusStore
{
    /// <summary>
    /// Serializes Load and Save within this process only; other processes writing the same file are
    /// not covered by it.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static CctvIntegrationStatusSnapshot Load()
    {
        lock (Sync)
        {
            try
            {
                if (!File.Exists(StoragePaths.CctvIntegrationStatusPath))
                {
                    return CctvIntegrationStatusSnapshot.Offline;
                }

                var snapshot = JsonSerializer.Deserialize<CctvIntegrationStatusSnapshot>(
                    File.ReadAllText(StoragePaths.CctvIntegrationStatusPath),
                    SerializerOptions);
                if (snapshot is null)
                {
                    return CctvIntegrationStatusSnapshot.Offline;
                }

                // An unparseable or missing heartbeat becomes MinValue, and that snapshot is
                // returned unchanged rather than marked stale.
                var heartbeat = CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(snapshot.LastHeartbeatAtUtc);
                // A heartbeat older than 45 seconds yields an offline copy. For example, a report
                // 60 seconds old comes back with IsRunning false, and the stored Detail is
                // appended after the stale notice.
                return heartbeat == DateTime.MinValue || DateTime.UtcNow - heartbeat <= TimeSpan.FromSeconds(45)
                    ? snapshot
                    : snapshot with
                    {
                        IsRunning = false,
                        Summary = "연동 프로그램 오프라인",
                        Detail = $"마지막 상태 보고 후 45초 이상 경과했습니다. {snapshot.Detail}"
                    };
            }
            catch
            {
                // Any exception, such as malformed JSON or an IO error, is reported as the Offline
                // snapshot rather than thrown.
                return CctvIntegrationStatusSnapshot.Offline;
            }
        }
    }

    public static CctvIntegrationStatusSnapshot Save(CctvIntegrationStatusSnapshot status)
    {
        // Negative counts become 0. The text fields pass through InputSecurity with limits of 160
        // and 500 and are then trimmed. Only the heartbeat normalization also receives the current
        // UTC time.
        var normalized = status with
        {
            ConfiguredDeviceCount = Math.Max(0, status.ConfiguredDeviceCount),
            ConnectedDeviceCount = Math.Max(0, status.ConnectedDeviceCount),
            ConnectingDeviceCount = Math.Max(0, status.ConnectingDeviceCount),
            ErrorDeviceCount = Math.Max(0, status.ErrorDeviceCount),
            ActiveCaptureCount = Math.Max(0, status.ActiveCaptureCount),
            Summary = InputSecurity.NormalizePlainText(status.Summary, 160, false).Trim(),
            Detail = InputSecurity.NormalizePlainText(status.Detail, 500, false).Trim(),
            LastHeartbeatAtUtc = CctvIntegrationDefaults.NormalizeTimestamp(status.LastHeartbeatAtUtc, DateTime.UtcNow),
            LastEventAtUtc = CctvIntegrationDefaults.NormalizeTimestamp(status.LastEventAtUtc),
            Version = InputSecurity.NormalizeIdentifier(status.Version, 60)
        };

        lock (Sync)
        {
            // CreateDirectory does nothing when the directory already exists, so calling it on
            // every save is harmless.
            Directory.CreateDirectory(StoragePaths.CctvEventsDirectory);
            var temporaryPath = $"{StoragePaths.CctvIntegrationStatusPath}.tmp";
            // The full JSON goes to a side file first, then the move replaces the target in one
            // step. Load therefore never reads a half-written status file.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(normalized, SerializerOptions));
            File.Move(temporaryPath, StoragePaths.CctvIntegrationStatusPath, true);
        }

        // Returns the normalized copy, so callers see exactly what was written.
        return normalized;
    }
}

public static class CctvVendorIds
{
    public const string Hikvision = "hikvision";
    public const string Tiandy = "tiandy";
    public const string Dahua = "dahua";

    /// <summary>
    /// Null, empty or unknown vendors fall back to Hikvision. For example, " DAHUA " becomes
    /// "dahua".
    /// </summary>
    public static string Normalize(string? vendor)
    {
        return vendor?.Trim().ToLowerInvariant() switch
        {
            Tiandy => Tiandy,
            Dahua => Dahua,
            _ => Hikvision
        };
    }

    public static string GetDisplayName(string? vendor)
    {
        return Normalize(vendor) switch
        {
            Tiandy => "Tiandy",
            Dahua => "Dahua",
            _ => "Hikvision"
        };
    }

    /// <summary>
    /// Ports follow the normalized vendor, so an unrecognized vendor gets 8000.
    /// </summary>
    public static int GetDefaultPort(string? vendor)
    {
        return Normalize(vendor) switch
        {
            Tiandy => 3000,
            Dahua => 37777,
            _ => 8000
        };
    }
}

public sealed record CctvAlarmKindOption(string Id, string DisplayName);

public static class CctvAlarmKinds
{
    public const string Motion = "motion";
    public const string VideoLoss = "video-loss";
    public const string Tamper = "tamper";
    public const string AlarmInput = "alarm-input";
    public const string LineCrossing = "line-crossing";
    public const string Intrusion = "intrusion";
    public const string RegionEntry = "region-entry";
    public const string RegionExit = "region-exit";
    public const string Loitering = "loitering";
    public const string Face = "face";
    public const string Audio = "audio";
    public const string DeviceError = "device-error";
    public const string OtherVca = "other-vca";
    public const string Other = "other";

    /// <summary>
    /// The list order is the order shown to users. Its Ids also define which values Normalize
    /// accepts.
    /// </summary>
    public static IReadOnlyList<CctvAlarmKindOption> Options { get; } =
    [
        new(Motion, "움직임 감지"),
        new(LineCrossing, "경계선 통과"),
        new(Intrusion, "침입 감지"),
        new(RegionEntry, "영역 진입"),
        new(RegionExit, "영역 이탈"),
        new(Loitering, "배회/장시간 체류"),
        new(Face, "얼굴 감지"),
        new(Tamper, "카메라 가림"),
        new(VideoLoss, "영상 신호 끊김"),
        new(AlarmInput, "외부 알람 입력"),
        new(Audio, "음향 이상"),
        new(DeviceError, "장치/저장장치 이상"),
        new(OtherVca, "기타 지능형 분석"),
        new(Other, "기타 SDK 알람")
    ];

    /// <summary>
    /// Must stay below Options, because static initializers run in textual order and an earlier
    /// position would read a null Options. Matching is case-insensitive.
    /// </summary>
    private static readonly HashSet<string> KnownIds = Options
        .Select(option => option.Id)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 관리자에게 보여 줄 알람 종류로 정규화하고, 알 수 없는 값은 기타로 처리합니다.
    /// </summary>
    public static string Normalize(string? value)
    {
        // Lowercasing makes the returned value match the constants. An id not in the list, such as
        // "smoke", becomes "other".
        var normalized = InputSecurity.NormalizeIdentifier(value, 60).ToLowerInvariant();
        return KnownIds.Contains(normalized) ? normalized : Other;
    }

    public static string GetDisplayName(string? value)
    {
        var normalized = Normalize(value);
        // First cannot fail here, because Normalize only returns ids present in Options, Other
        // included.
        return Options.First(option => string.Equals(
            option.Id,
            normalized,
            StringComparison.OrdinalIgnoreCase)).DisplayName;
    }
}

public static class CctvTriggerKinds
{
    public const string Alarm = "alarm";
    public const string Control = "control";
    public const string Manual = "manual";

    public static string Normalize(string? value)
    {
        // Null or unknown triggers are treated as alarm.
        return value?.Trim().ToLowerInvariant() switch
        {
            Control => Control,
            Manual => Manual,
            _ => Alarm
        };
    }
}

public static class CctvEventStatuses
{
    public const string Pending = "pending";
    public const string Recording = "recording";
    public const string Ready = "ready";
    public const string Failed = "failed";

    public static string Normalize(string? value)
    {
        // Null or unknown statuses fall back to pending.
        return value?.Trim().ToLowerInvariant() switch
        {
            Recording => Recording,
            Ready => Ready,
            Failed => Failed,
            _ => Pending
        };
    }
}

/// <summary>
/// ChannelNumber defaults to 1 and devices are enabled unless stated otherwise.
/// </summary>
public sealed record CctvDeviceSettingsSnapshot(
    string DeviceId,
    string Vendor,
    string DisplayName,
    string Host,
    int Port,
    string UserName,
    string Password,
    int ChannelNumber = 1,
    bool IsEnabled = true);

/// <summary>
/// The default MonitoringDaysMask of 127 has the low seven bits set.
/// </summary>
public sealed record CctvChannelSettingsSnapshot(
    string ChannelId,
    int ChannelNumber,
    string DisplayName,
    bool IsEnabled = true,
    int MonitoringDaysMask = 127,
    string MonitoringStartTime = "00:00",
    string MonitoringEndTime = "00:00",
    bool RecordOnlyWhenControlled = false);

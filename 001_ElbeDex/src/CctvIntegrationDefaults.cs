/*
 * Validates, repairs and fills defaults for the CCTV integration settings, alarm events and
 * capture schedules, and answers whether a schedule or channel is active at a given local time.
 * Normalize is the hub: it cleans schedules, recorders and their channels, turns flat legacy
 * device lists into recorders when no recorders exist, and always rebuilds the flat Devices list
 * from the recorders. Most public checks, such as HasActiveMonitoring and the settings-level
 * IsScheduleActive, normalize their input again rather than trusting the caller. Blank IDs are
 * replaced with a fresh GUID on every pass, so normalizing unsaved items twice can give them
 * different IDs.
 */
using System.Globalization;

namespace ElbeDex;

public static class CctvIntegrationDefaults
{
    public const int LockLivePreviewListenPort = 18571;
    public const string LockLivePreviewTokenHeaderName = "X-PcCafe-Preview-Token";
    public const string LockLivePreviewTokenEnvironmentVariable = "PCCAFE_CCTV_PREVIEW_TOKEN";
    /// <summary>
    /// Seven bits, one per day. Bit n is the day whose DayOfWeek value is n, so bit 0 is Sunday and
    /// bit 6 is Saturday.
    /// </summary>
    public const int AllDaysMask = 0b1111111;
    public const int AlarmPreRollSeconds = 15;
    public const int AlarmPostRollSeconds = 30;
    /// <summary>
    /// 15 + 30 = 45 seconds. Normalize forces every settings snapshot to this clip length, whatever
    /// value the input held.
    /// </summary>
    public const int AlarmClipDurationSeconds = AlarmPreRollSeconds + AlarmPostRollSeconds;
    public const int DefaultMaxStorageSizeGb = 100;
    public const int MaximumStorageSizeGb = 2048;
    private const int MaxRecorders = 16;
    private const int MaxChannelsPerRecorder = 128;
    /// <summary>
    /// 16 recorders × 128 channels = 2048 entries. This caps both the legacy device list and the
    /// flattened device list.
    /// </summary>
    private const int MaxLegacyDevices = MaxRecorders * MaxChannelsPerRecorder;
    private const int MaxSchedules = 16;

    /// <summary>
    /// Returns an empty string for a null or whitespace token. Otherwise it returns the lowercase
    /// hex of HMAC-SHA256, keyed with the trimmed token over a fixed label, which is always 64
    /// characters. The same API token always yields the same preview token.
    /// </summary>
    public static string DeriveLockLivePreviewToken(string? apiToken)
    {
        var token = (apiToken ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        var key = System.Text.Encoding.UTF8.GetBytes(token);
        var data = System.Text.Encoding.UTF8.GetBytes("pccafe-cctv-lock-live-preview-v1");
        var mac = System.Security.Cryptography.HMACSHA256.HashData(key, data);
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    /// <summary>
    /// The single default schedule runs from 00:00 to 00:00 on all days, which IsScheduleActive
    /// treats as the whole day, every day. All known alarm kinds are enabled, and the list has no
    /// devices.
    /// </summary>
    public static CctvIntegrationSettingsSnapshot CreateDefaultSettings() => new(
        true,
        AlarmClipDurationSeconds,
        AlarmPostRollSeconds,
        2,
        CctvAlarmKinds.Options.Select(option => option.Id).ToList(),
        new[]
        {
            new CctvCaptureScheduleSnapshot("always", "매일", AllDaysMask, "00:00", "00:00", true)
        },
        Array.Empty<CctvDeviceSettingsSnapshot>(),
        0,
        string.Empty,
        null,
        DefaultMaxStorageSizeGb,
        false,
        false,
        "",
        1
    );

    /// <summary>
    /// A null input starts from the defaults. For each collection, entries are normalized, entries
    /// with blank IDs are dropped, and duplicate IDs (ignoring case) keep their last occurrence at
    /// the position where the ID first appeared. The result is then capped in size.
    /// </summary>
    public static CctvIntegrationSettingsSnapshot Normalize(CctvIntegrationSettingsSnapshot? settings)
    {
        var source = settings ?? CreateDefaultSettings();
        var alarmKinds = (source.AlarmKinds ?? Array.Empty<string>())
            .Select(CctvAlarmKinds.Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // If every kind is dropped or none is given, all known kinds are enabled, so the kind list
        // is never left empty.
        if (alarmKinds.Count == 0)
        {
            alarmKinds = CctvAlarmKinds.Options.Select(option => option.Id).ToList();
        }

        var schedules = (source.Schedules ?? Array.Empty<CctvCaptureScheduleSnapshot>())
            .Select(NormalizeSchedule)
            .Where(schedule => !string.IsNullOrWhiteSpace(schedule.ScheduleId))
            .GroupBy(schedule => schedule.ScheduleId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Take(MaxSchedules)
            .ToList();
        if (schedules.Count == 0)
        {
            schedules.Add(new CctvCaptureScheduleSnapshot("always", "매일", AllDaysMask, "00:00", "00:00", true));
        }

        var oldDevices = (source.Devices ?? Array.Empty<CctvDeviceSettingsSnapshot>())
            .Select(NormalizeDevice)
            .Where(device => !string.IsNullOrWhiteSpace(device.DeviceId))
            .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Take(MaxLegacyDevices)
            .ToList();
        // If the input has recorders, they win and any legacy Devices in the input are discarded.
        // Devices is rebuilt from these recorders a few lines below.
        var recorders = (source.Recorders ?? Array.Empty<CctvRecorderSettingsSnapshot>())
            .Select(NormalizeRecorder)
            .Where(recorder => !string.IsNullOrWhiteSpace(recorder.RecorderId))
            .GroupBy(recorder => recorder.RecorderId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Take(MaxRecorders)
            .ToList();
        // Migration runs only when no usable recorder is left and legacy devices exist. That lets
        // older settings that hold only flat devices be upgraded on load.
        if (recorders.Count == 0 && oldDevices.Count > 0)
        {
            recorders = MigrateLegacyDevices(oldDevices);
        }
        // Flattens each recorder channel into a device entry that takes its connection fields from
        // the recorder. A device counts as enabled only if both its recorder and its channel are
        // enabled.
        var devices = recorders.SelectMany(recorder => recorder.Channels.Select(channel => new CctvDeviceSettingsSnapshot(
                channel.ChannelId,
                recorder.Vendor,
                BuildChannelDisplayName(recorder.DisplayName, channel.DisplayName),
                recorder.Host,
                recorder.Port,
                recorder.UserName,
                recorder.Password,
                channel.ChannelNumber,
                recorder.IsEnabled && channel.IsEnabled)))
            .Take(MaxLegacyDevices)
            .ToList();

        // Out-of-range storage limits, such as 0 or 5000, fall back to the default of 100 GB
        // instead of being clamped. Retention and concurrency are clamped, so a retention of 0
        // becomes 1 and a concurrency of 20 becomes 8.
        var normalized = source with
        {
            ClipDurationSeconds = AlarmClipDurationSeconds,
            RetentionDays = Math.Clamp(source.RetentionDays, 1, 365),
            MaxStorageSizeGb = source.MaxStorageSizeGb is >= 1 and <= MaximumStorageSizeGb
                ? source.MaxStorageSizeGb
                : DefaultMaxStorageSizeGb,
            MaxConcurrentCaptures = Math.Clamp(source.MaxConcurrentCaptures, 1, 8),
            AlarmKinds = alarmKinds,
            Schedules = schedules,
            Devices = devices,
            Recorders = recorders,
            Revision = Math.Max(0, source.Revision),
            UpdatedAtUtc = NormalizeTimestamp(source.UpdatedAtUtc)
        };

        return normalized;
    }

    /// <summary>
    /// Requires the master switch plus at least one enabled channel on an enabled recorder.
    /// Schedules and time windows are not checked here.
    /// </summary>
    public static bool HasActiveMonitoring(CctvIntegrationSettingsSnapshot? settings)
    {
        var normalized = Normalize(settings);
        return normalized.IsEnabled && normalized.Recorders.Any(recorder => recorder.IsEnabled && recorder.Channels.Any(channel => channel.IsEnabled));
    }

    /// <summary>
    /// An empty display name is built from the vendor name plus the host. A port outside 1–65535
    /// falls back to the vendor's default port. The password is not trimmed, unlike the other text
    /// fields, so its surrounding spaces are kept.
    /// </summary>
    public static CctvDeviceSettingsSnapshot NormalizeDevice(CctvDeviceSettingsSnapshot device)
    {
        var vendor = CctvVendorIds.Normalize(device.Vendor);
        var host = InputSecurity.NormalizePlainText(device.Host, 253, allowLineBreaks: true).Trim();
        var displayName = InputSecurity.NormalizePlainText(device.DisplayName, 80, allowLineBreaks: true).Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = CctvVendorIds.GetDisplayName(vendor) + (host.Length == 0 ? string.Empty : " " + host);
        }

        return device with
        {
            DeviceId = InputSecurity.NormalizeIdentifier(device.DeviceId, 80, Guid.NewGuid().ToString("N")),
            Vendor = vendor,
            DisplayName = displayName,
            Host = host,
            Port = device.Port is > 0 and <= 65535 ? device.Port : CctvVendorIds.GetDefaultPort(vendor),
            UserName = InputSecurity.NormalizePlainText(device.UserName, 64, allowLineBreaks: true).Trim(),
            Password = InputSecurity.NormalizePlainText(device.Password, 256, allowLineBreaks: true),
            ChannelNumber = Math.Clamp(device.ChannelNumber, 1, 4096)
        };
    }

    /// <summary>
    /// A day mask with no valid bits becomes all days. A schedule mask of zero works differently,
    /// because it leaves the schedule inactive.
    /// </summary>
    public static CctvChannelSettingsSnapshot NormalizeChannel(CctvChannelSettingsSnapshot channel)
    {
        var number = Math.Clamp(channel.ChannelNumber, 1, 4096);
        var displayName = InputSecurity.NormalizePlainText(channel.DisplayName, 80, allowLineBreaks: true).Trim();
        var monitoringDaysMask = channel.MonitoringDaysMask & AllDaysMask;
        if (monitoringDaysMask == 0)
        {
            monitoringDaysMask = AllDaysMask;
        }

        return channel with
        {
            ChannelId = InputSecurity.NormalizeIdentifier(channel.ChannelId, 80, Guid.NewGuid().ToString("N")),
            ChannelNumber = number,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? $"채널 {number}" : displayName,
            MonitoringDaysMask = monitoringDaysMask,
            MonitoringStartTime = NormalizeClockTime(channel.MonitoringStartTime),
            MonitoringEndTime = NormalizeClockTime(channel.MonitoringEndTime)
        };
    }

    /// <summary>
    /// Channels are deduplicated twice: first by ID, then by channel number, with the last one
    /// winning each time. For example, two channels with different IDs but both numbered 3 leave
    /// only the later one.
    /// </summary>
    public static CctvRecorderSettingsSnapshot NormalizeRecorder(CctvRecorderSettingsSnapshot recorder)
    {
        var vendor = CctvVendorIds.Normalize(recorder.Vendor);
        var host = InputSecurity.NormalizePlainText(recorder.Host, 253, allowLineBreaks: true).Trim();
        var displayName = InputSecurity.NormalizePlainText(recorder.DisplayName, 80, allowLineBreaks: true).Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = CctvVendorIds.GetDisplayName(vendor) + (host.Length == 0 ? " 녹화기" : " " + host);
        }

        var channels = (recorder.Channels ?? Array.Empty<CctvChannelSettingsSnapshot>())
            .Select(NormalizeChannel)
            .Where(channel => !string.IsNullOrWhiteSpace(channel.ChannelId))
            .GroupBy(channel => channel.ChannelId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .GroupBy(channel => channel.ChannelNumber)
            .Select(group => group.Last())
            .Take(MaxChannelsPerRecorder)
            .ToList();

        return recorder with
        {
            RecorderId = InputSecurity.NormalizeIdentifier(recorder.RecorderId, 80, Guid.NewGuid().ToString("N")),
            Vendor = vendor,
            DisplayName = displayName,
            Host = host,
            Port = recorder.Port is > 0 and <= 65535 ? recorder.Port : CctvVendorIds.GetDefaultPort(vendor),
            UserName = InputSecurity.NormalizePlainText(recorder.UserName, 64, allowLineBreaks: true).Trim(),
            Password = InputSecurity.NormalizePlainText(recorder.Password, 256, allowLineBreaks: true),
            Channels = channels
        };
    }

    /// <summary>
    /// Groups legacy devices that share vendor, host, port and user name (ignoring case) into one
    /// recorder, joining the key parts with a unit-separator character. At most 16 recorders come
    /// out of this.
    /// </summary>
    private static List<CctvRecorderSettingsSnapshot> MigrateLegacyDevices(IReadOnlyList<CctvDeviceSettingsSnapshot> devices)
    {
        return devices
            .GroupBy(device => string.Join(
                "\u001F",
                CctvVendorIds.Normalize(device.Vendor),
                device.Host.Trim(),
                device.Port.ToString(CultureInfo.InvariantCulture),
                device.UserName.Trim()), StringComparer.OrdinalIgnoreCase)
            .Take(MaxRecorders)
            .Select(group =>
            {
                // The first device in a group supplies the recorder's ID, connection details and
                // password. Each device becomes a channel with an all-day window on every day.
                var first = group.First();
                var channels = group
                    .Select(device => NormalizeChannel(new CctvChannelSettingsSnapshot(
                        device.DeviceId,
                        device.ChannelNumber,
                        device.DisplayName,
                        device.IsEnabled,
                        AllDaysMask,
                        "00:00",
                        "00:00",
                        false)))
                    .GroupBy(channel => channel.ChannelNumber)
                    .Select(channelGroup => channelGroup.Last())
                    .Take(MaxChannelsPerRecorder)
                    .ToList();
                // A recorder with one channel keeps that device's own name. A recorder with
                // several channels is named after the vendor plus the host, or the vendor plus a
                // fixed label when the host is blank.
                var recorderName = channels.Count == 1
                    ? first.DisplayName
                    : CctvVendorIds.GetDisplayName(first.Vendor) + (string.IsNullOrWhiteSpace(first.Host) ? " 녹화기" : " " + first.Host);
                return NormalizeRecorder(new CctvRecorderSettingsSnapshot(
                    first.DeviceId,
                    first.Vendor,
                    recorderName,
                    first.Host,
                    first.Port,
                    first.UserName,
                    first.Password,
                    channels,
                    group.Any(device => device.IsEnabled)));
            })
            .ToList();
    }

    /// <summary>
    /// Examples: the names "NVR" and "Door" give "NVR / Door"; "NVR" and "nvr" give "NVR"; a blank
    /// recorder name gives just the channel name.
    /// </summary>
    private static string BuildChannelDisplayName(string recorderName, string channelName)
    {
        var recorder = recorderName.Trim();
        var channel = channelName.Trim();
        if (string.IsNullOrWhiteSpace(recorder))
        {
            return channel;
        }

        if (string.IsNullOrWhiteSpace(channel)
            || string.Equals(recorder, channel, StringComparison.OrdinalIgnoreCase))
        {
            return recorder;
        }

        return recorder + " / " + channel;
    }

    /// <summary>
    /// The day mask is only masked to seven bits, never defaulted. A mask of 0 stays 0, which makes
    /// IsScheduleActive return false.
    /// </summary>
    public static CctvCaptureScheduleSnapshot NormalizeSchedule(CctvCaptureScheduleSnapshot schedule)
    {
        var scheduleId = InputSecurity.NormalizeIdentifier(schedule.ScheduleId, 80, Guid.NewGuid().ToString("N"));
        var displayName = InputSecurity.NormalizePlainText(schedule.DisplayName, 80, allowLineBreaks: true).Trim();
        return schedule with
        {
            ScheduleId = scheduleId,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "수신 시간" : displayName,
            DaysMask = schedule.DaysMask & AllDaysMask,
            StartTime = NormalizeClockTime(schedule.StartTime),
            EndTime = NormalizeClockTime(schedule.EndTime)
        };
    }

    /// <summary>
    /// An unparseable occurrence or creation time becomes the current UTC time, while the other
    /// timestamps become empty. File names that fail the relative-path check become empty.
    /// </summary>
    public static CctvAlarmEventSnapshot NormalizeEvent(CctvAlarmEventSnapshot item) => item with
    {
        EventId = InputSecurity.NormalizeIdentifier(item.EventId, 120, Guid.NewGuid().ToString("N")),
        Vendor = CctvVendorIds.Normalize(item.Vendor),
        DeviceId = InputSecurity.NormalizeIdentifier(item.DeviceId, 80, string.Empty),
        DeviceName = InputSecurity.NormalizePlainText(item.DeviceName, 100, allowLineBreaks: true).Trim(),
        DeviceAddress = InputSecurity.NormalizePlainText(item.DeviceAddress, 260, allowLineBreaks: true).Trim(),
        CameraNumber = Math.Clamp(item.CameraNumber, 0, 4096),
        AlarmKind = CctvAlarmKinds.Normalize(item.AlarmKind),
        AlarmType = InputSecurity.NormalizePlainText(item.AlarmType, 120, allowLineBreaks: true).Trim(),
        Detail = InputSecurity.NormalizePlainText(item.Detail, 500, allowLineBreaks: true).Trim(),
        TriggerKind = CctvTriggerKinds.Normalize(item.TriggerKind),
        OccurredAtUtc = NormalizeTimestamp(item.OccurredAtUtc, DateTime.UtcNow),
        RecordingStartedAtUtc = NormalizeTimestamp(item.RecordingStartedAtUtc),
        RecordingEndedAtUtc = NormalizeTimestamp(item.RecordingEndedAtUtc),
        ClipDurationSeconds = Math.Clamp(item.ClipDurationSeconds, 0, 300),
        Status = CctvEventStatuses.Normalize(item.Status),
        ThumbnailFileName = NormalizeRelativePath(item.ThumbnailFileName),
        VideoFileName = NormalizeRelativePath(item.VideoFileName),
        ThumbnailSizeBytes = Math.Max(0, item.ThumbnailSizeBytes),
        VideoSizeBytes = Math.Max(0, item.VideoSizeBytes),
        ErrorMessage = InputSecurity.NormalizePlainText(item.ErrorMessage, 500, allowLineBreaks: true).Trim(),
        CreatedAtUtc = NormalizeTimestamp(item.CreatedAtUtc, DateTime.UtcNow),
        AcknowledgedAtUtc = NormalizeTimestamp(item.AcknowledgedAtUtc)
    };

    public static bool IsScheduleActive(CctvIntegrationSettingsSnapshot settings, DateTimeOffset localNow)
        => Normalize(settings).Schedules.Any(schedule => IsScheduleActive(schedule, localNow));

    /// <summary>
    /// Three cases apply. Equal start and end times mean the whole day. A start earlier than the
    /// end is a same-day window, inclusive at both ends. A start later than the end is an overnight
    /// window, and its early-morning part belongs to the previous day's bit.
    /// </summary>
    public static bool IsScheduleActive(CctvCaptureScheduleSnapshot schedule, DateTimeOffset localNow)
    {
        var normalized = NormalizeSchedule(schedule);
        if (!normalized.IsEnabled || normalized.DaysMask == 0)
        {
            return false;
        }

        var start = TimeOnly.ParseExact(normalized.StartTime, "HH:mm", CultureInfo.InvariantCulture);
        var end = TimeOnly.ParseExact(normalized.EndTime, "HH:mm", CultureInfo.InvariantCulture);
        // Takes the clock time of the offset as given, without converting it to another zone.
        var time = TimeOnly.FromDateTime(localNow.DateTime);
        var dayBit = 1 << (int)localNow.DayOfWeek;
        // (DayOfWeek + 6) % 7 is the previous day. For example, Sunday (0) maps to Saturday (6).
        var previousDayBit = 1 << (((int)localNow.DayOfWeek + 6) % 7);

        if (start == end)
        {
            return (normalized.DaysMask & dayBit) != 0;
        }

        if (start < end)
        {
            return (normalized.DaysMask & dayBit) != 0 && time >= start && time <= end;
        }

        // Example for 22:00–06:00: Tuesday at 23:00 checks Tuesday's bit. Tuesday at 03:00 checks
        // Monday's bit, because the window began on Monday night.
        return time >= start
            ? (normalized.DaysMask & dayBit) != 0
            : time <= end && (normalized.DaysMask & previousDayBit) != 0;
    }

    /// <summary>
    /// Wraps the channel's own monitoring window in an always-enabled schedule whose ID is the
    /// channel ID. It then reuses the schedule rules, so overnight windows behave the same way
    /// here.
    /// </summary>
    public static bool IsChannelMonitoringActive(CctvChannelSettingsSnapshot channel, DateTimeOffset localNow)
    {
        var normalized = NormalizeChannel(channel);
        if (!normalized.IsEnabled)
        {
            return false;
        }

        return IsScheduleActive(new CctvCaptureScheduleSnapshot(
            normalized.ChannelId,
            normalized.DisplayName,
            normalized.MonitoringDaysMask,
            normalized.MonitoringStartTime,
            normalized.MonitoringEndTime,
            true), localNow);
    }

    /// <summary>
    /// An unparseable value gives DateTime.MinValue. A parsed value with no zone information has an
    /// unspecified kind, which ToUniversalTime treats as local time.
    /// </summary>
    public static DateTime ParseTimestampUtcOrMinValue(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : DateTime.MinValue;

    /// <summary>
    /// Parsed values are rewritten as UTC in round-trip ("O") form. If parsing fails, the optional
    /// fallback is used, or an empty string when there is none.
    /// </summary>
    public static string NormalizeTimestamp(string? value, DateTime? fallback = null)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            : fallback?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Anything that isn't a valid HH:mm time, such as "25:00", becomes "00:00".
    /// </summary>
    private static string NormalizeClockTime(string? value)
        => TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString("HH:mm", CultureInfo.InvariantCulture)
            : "00:00";

    /// <summary>
    /// Converts both slash styles to the platform separator. It returns empty for blank, rooted or
    /// "."/".."-containing paths; for example, "clips/../x.mp4" gives an empty string.
    /// </summary>
    private static string NormalizeRelativePath(string? value)
    {
        var normalized = InputSecurity.NormalizePlainText(value, 500, allowLineBreaks: true)
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .Trim();
        var hasTraversal = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment is "." or "..");
        return string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized) || hasTraversal
            ? string.Empty
            : normalized;
    }
}

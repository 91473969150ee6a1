/*
 * Holds the team-room limits and defaults plus static helpers that bound and repair settings,
 * rooms and queue entries. NormalizeSettings runs each room through NormalizeRoom, drops rooms
 * left without a name, re-keys colliding IDs, renumbers sort order and cleans deposit rates.
 * NormalizeEntry does the same for one queue entry, using NormalizeSeatNumberList for seat lists,
 * NormalizeAssignOrigin for the call origin and NormalizeUtcText for every timestamp. Timestamps
 * become round-trip UTC strings, and text that does not parse becomes an empty string rather than
 * an error. The other helpers format or parse remaining-time text and choose default templates and
 * minimum user counts; no mutable state is shared.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElbeDex;

public static class TeamRoomDefaults
{
    public const int DefaultCallExpireMinutes = 10;
    /// <summary>
    /// Also caps grace minutes, CallExpireMinutes and UnlockExpireMinutes in the normalizers below,
    /// so all three stay within 0–60 minutes.
    /// </summary>
    public const int MaxUnlockExpireMinutes = 60;
    public const int DefaultCapacity = 4;
    public const int DefaultGraceMinutes = 5;
    public const int DefaultDepositAmount = 5000;
    /// <summary>
    /// Upper bound for room capacity, entry party size and target capacity, deposit-rate capacities
    /// and the default seat-list length.
    /// </summary>
    public const int MaxCapacity = 50;
    public const int MaxHourlyAmount = 1000000;
    public const int MaxRoomCount = 50;
    public const int MaxNameLength = 40;
    public const int MaxPhoneLength = 20;
    public const int MaxMemoLength = 200;
    public const int MaxDescriptionLength = 120;
    public const int MaxCompanionCount = 12;
    public const int MaxDeferCount = 2;
    public const int MaxRoomIdLength = 64;
    public const int MaxPcNumberLength = 16;
    public const int MaxSeatTokenLength = 8;
    /// <summary>
    /// The under-minimum templates below carry brace placeholders that are kept as literal text
    /// here; ResolveUnderMinTemplate treats an exact copy of either of the first two as "not
    /// customized".
    /// </summary>
    public const string DefaultTtsTemplate =
        "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중으로, {유예시간}분 후 자동 사용종료 및 정산됩니다. 카운터로 문의해 주세요.";
    public const string DefaultManualTtsTemplate =
        "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중입니다. {유예시간}분 안에 인원을 채우거나 카운터로 문의해 주세요.";
    public const string DefaultManualExpiredTtsTemplate =
        "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중입니다. 카운터로 문의해 주세요.";
    public const string DefaultStartTtsTemplate =
        "{룸이름}의 로그인이 완료되어 팀룸 이용이 시작되었습니다. 즐거운 시간 보내세요.";

    /// <summary>인원수(좌석 수)별 예약금 금액. 등록 없으면 <see cref="DefaultDepositAmount"/>.</summary>
    public static int DepositAmount(TeamRoomSettingsSnapshot settings, int capacity)
    {
        // Takes the first rate whose Capacity matches. After NormalizeSettings each capacity
        // appears at most once, so "first" is the only match; a null list or no match yields 5000.
        return settings.DepositRates?
            .FirstOrDefault(rate => rate.Capacity == capacity)?.Amount
            ?? DefaultDepositAmount;
    }

    /// <summary>카운터 대기 확정·입실 시 사용할 최소 이용 인원 기본값.</summary>
    public static int ResolveDefaultMinUsers(int capacity)
    {
        // Examples: capacity 4 gives Min(4,3)=3; capacity 2 gives 2; capacity 0 or below gives
        // Max(1, …)=1. Capacity 5 and above always gives 4.
        if (capacity < 5)
            return Math.Max(1, Math.Min(capacity, 3));
        return 4;
    }

    public static string ResolveUnderMinTemplate(string? template, bool autoSettleEnabled)
    {
        // Null and whitespace-only input both trim to an empty string, which falls through to a
        // built-in default.
        var cleaned = (template ?? string.Empty).Trim();
        // A stored text that equals either built-in under-min template counts as unset, so
        // switching autoSettleEnabled swaps it for the matching default; only genuinely edited
        // text is kept as is.
        if (cleaned.Length > 0 &&
            !string.Equals(cleaned, DefaultTtsTemplate, StringComparison.Ordinal) &&
            !string.Equals(cleaned, DefaultManualTtsTemplate, StringComparison.Ordinal))
        {
            return cleaned;
        }
        return autoSettleEnabled ? DefaultTtsTemplate : DefaultManualTtsTemplate;
    }

    public static string FormatRemainingTimeKorean(int remainingSeconds, bool isUsing = true)
    {
        // A room that is not in use reports immediate availability whatever the seconds value is.
        if (!isUsing)
            return "즉시 가능";

        if (remainingSeconds <= 0)
            return "이용중";

        // Rounds up to whole minutes with a floor of 1, so 59 s gives "1분", 3600 s gives "1시간",
        // and 3601 s gives 61 minutes, shown as "1시간 01분".
        int minutes = Math.Max(1, (int)Math.Ceiling(remainingSeconds / 60d));
        int hours = minutes / 60;
        int rest = minutes % 60;
        if (hours > 0 && rest > 0)
            return $"{hours}시간 {rest:D2}분";
        if (hours > 0)
            return $"{hours}시간";
        return $"{rest}분";
    }

    public static TeamRoomSettingsSnapshot CreateDefaultSettings()
    {
        // Settings start disabled, with four sample rooms. Revision is empty, so a later
        // NormalizeSettings pass assigns a fresh 32-hex revision.
        return new TeamRoomSettingsSnapshot(
            Enabled: false,
            Rooms: new List<TeamRoomSnapshot>
            {
                new("ROOM_4A", "4인실 A", 4, 0, 10, true, 0, 3, 5, new List<string> { "101", "102", "103", "104" }, "101~104번 (4좌석)"),
                new("ROOM_4B", "4인실 B", 4, 0, 20, true, 0, 3, 5, new List<string> { "105", "106", "107", "108" }, "105~108번 (4좌석)"),
                new("ROOM_5A", "5인실 A", 5, 0, 30, true, 0, 4, 5, new List<string> { "109", "110", "111", "112", "113" }, "109~113번 (5좌석)"),
                new("ROOM_5B", "5인실 B", 5, 0, 40, true, 0, 4, 5, new List<string> { "114", "115", "116", "117", "118" }, "114~118번 (5좌석)")
            },
            LockByDefault: true,
            SendScreenMessage: true,
            SendTts: true,
            GraceMinutes: DefaultGraceMinutes,
            TtsTemplate: DefaultTtsTemplate,
            AutoSettleEnabled: false,
            SendStartTts: false,
            StartTtsTemplate: DefaultStartTtsTemplate,
            AppQueueEnabled: false,
            RemoteQueueEnabled: false,
            PaymentMode: "none",
            DepositRates: null,
            TabletQueueEnabled: false,
            EnforceRoomLock: false,
            CallExpireMinutes: DefaultCallExpireMinutes,
            SendReservationSms: false,
            SendCallSms: false,
            Revision: "",
            SendAppAndSmsTogether: false,
            AutoUnlockOnCall: false,
            SendCancelSms: false,
            SmsEnabled: true,
            UnlockExpireMinutes: 0,
            TabletRoomPickEnabled: true,
            AutoCallOnVacant: false,
            TtsAnnouncements: null);
    }

    public static TeamRoomSettingsSnapshot NormalizeSettings(TeamRoomSettingsSnapshot? settings)
    {
        // A missing settings object is replaced wholesale by the defaults rather than partially
        // filled.
        if (settings is null)
            return CreateDefaultSettings();

        var rooms = new List<TeamRoomSnapshot>();
        if (settings.Rooms is not null)
        {
            foreach (var room in settings.Rooms)
            {
                if (room is null)
                    continue;

                var normalized = NormalizeRoom(room);
                // Rooms whose name normalizes to empty are dropped entirely, after NormalizeRoom
                // has already run on them.
                if (normalized.Name.Length == 0)
                    continue;
                // The ID check ignores case, so "room_4a" collides with "ROOM_4A"; the later room
                // keeps its data but gets a new GUID as its ID, and the first one seen keeps the
                // original.
                if (rooms.Any(existing => string.Equals(existing.RoomId, normalized.RoomId, StringComparison.OrdinalIgnoreCase)))
                    normalized = normalized with { RoomId = Guid.NewGuid().ToString("N") };

                rooms.Add(normalized);
                // The cap is checked after adding, so at most 50 rooms survive and any further
                // input rooms are ignored.
                if (rooms.Count >= MaxRoomCount)
                    break;
            }
        }

        // Sorting by the incoming SortOrder, then by name ignoring case, fixes the order before
        // renumbering; ties in SortOrder are broken alphabetically.
        rooms = rooms
            .OrderBy(room => room.SortOrder)
            .ThenBy(room => room.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Rewrites sort orders as 10, 20, 30, … so the stored values are always evenly spaced
        // regardless of the gaps or duplicates in the input.
        for (var index = 0; index < rooms.Count; index += 1)
            rooms[index] = rooms[index] with { SortOrder = (index + 1) * 10 };

        // Zero or negative grace falls back to 5 minutes; positive values are capped at 60.
        var grace = settings.GraceMinutes > 0
            ? Math.Clamp(settings.GraceMinutes, 1, MaxUnlockExpireMinutes)
            : DefaultGraceMinutes;
        // Blank templates fall back to the built-in defaults; others pass through
        // NormalizePlainText with a 400-character limit.
        var ttsTemplate = string.IsNullOrWhiteSpace(settings.TtsTemplate)
            ? DefaultTtsTemplate
            : InputSecurity.NormalizePlainText(settings.TtsTemplate, 400);
        var startTemplate = string.IsNullOrWhiteSpace(settings.StartTtsTemplate)
            ? DefaultStartTtsTemplate
            : InputSecurity.NormalizePlainText(settings.StartTtsTemplate, 400);
        return new TeamRoomSettingsSnapshot(
            Enabled: settings.Enabled,
            Rooms: rooms,
            LockByDefault: settings.LockByDefault,
            SendScreenMessage: settings.SendScreenMessage,
            SendTts: settings.SendTts,
            GraceMinutes: grace,
            TtsTemplate: ttsTemplate,
            AutoSettleEnabled: settings.AutoSettleEnabled,
            SendStartTts: settings.SendStartTts,
            StartTtsTemplate: startTemplate,
            AppQueueEnabled: settings.AppQueueEnabled,
            RemoteQueueEnabled: settings.RemoteQueueEnabled,
            PaymentMode: TeamRoomPayModes.Normalize(settings.PaymentMode),
            DepositRates: (settings.DepositRates ?? new List<TeamRoomDepositRate>())
                .Where(r => r is not null && r.Capacity >= 1 && r.Capacity <= MaxCapacity)
                .GroupBy(r => r.Capacity)
                .Select(g => new TeamRoomDepositRate(
                    g.Key,
                    Math.Clamp(g.Last().Amount, 1000, 100000) / 1000 * 1000))
                .OrderBy(r => r.Capacity)
                .ToList(),
            TabletQueueEnabled: settings.TabletQueueEnabled,
            EnforceRoomLock: settings.EnforceRoomLock,
            CallExpireMinutes: Math.Clamp(settings.CallExpireMinutes, 0, MaxUnlockExpireMinutes),
            SendReservationSms: settings.SendReservationSms,
            SendCallSms: settings.SendCallSms,
            Revision: Guid.TryParseExact(settings.Revision, "N", out _) ? settings.Revision : Guid.NewGuid().ToString("N"),
            SendAppAndSmsTogether: settings.SendAppAndSmsTogether,
            AutoUnlockOnCall: settings.AutoUnlockOnCall,
            SendCancelSms: settings.SendCancelSms,
            SmsEnabled: settings.SmsEnabled,
            UnlockExpireMinutes: Math.Clamp(settings.UnlockExpireMinutes, 0, MaxUnlockExpireMinutes),
            TabletRoomPickEnabled: settings.TabletRoomPickEnabled,
            AutoCallOnVacant: settings.AutoCallOnVacant,
            TtsAnnouncements: TeamRoomTtsSettings.Normalize(settings));
    }

    public static TeamRoomSnapshot NormalizeRoom(TeamRoomSnapshot room)
    {
        // A room whose ID normalizes to empty gets a fresh GUID, so every normalized room has a
        // non-empty ID.
        var roomId = InputSecurity.NormalizePlainText(room.RoomId, MaxRoomIdLength);
        if (roomId.Length == 0)
            roomId = Guid.NewGuid().ToString("N");

        var capacity = Math.Clamp(room.Capacity, 1, MaxCapacity);
        // MinUsers is kept within 1..capacity; zero or negative means "use the default for this
        // capacity" via ResolveDefaultMinUsers.
        var minUsers = room.MinUsers > 0
            ? Math.Clamp(room.MinUsers, 1, capacity)
            : ResolveDefaultMinUsers(capacity);
        var grace = room.GraceMinutes > 0
            ? Math.Clamp(room.GraceMinutes, 1, MaxUnlockExpireMinutes)
            : DefaultGraceMinutes;
        var seats = NormalizeSeatNumberList(room.SeatNumbers, MaxCapacity);
        var name = InputSecurity.NormalizePlainText(room.Name, MaxNameLength);
        var desc = InputSecurity.NormalizePlainText(room.Description, MaxDescriptionLength);
        // With no description, one is built from the normalized seats, e.g. seats 101..104 give
        // "101~104번 (4좌석)". It uses the first and last entries in list order, not the numeric
        // range.
        if (desc.Length == 0 && seats.Count > 0)
            desc = seats.Count == 1 ? $"{seats[0]}번 (1좌석)" : $"{seats[0]}~{seats[^1]}번 ({seats.Count}좌석)";

        return room with
        {
            RoomId = roomId,
            Name = name,
            Capacity = capacity,
            HourlyAmount = Math.Clamp(room.HourlyAmount, 0, MaxHourlyAmount),
            SortOrder = Math.Clamp(room.SortOrder, 0, int.MaxValue),
            MinUsers = minUsers,
            GraceMinutes = grace,
            SeatNumbers = room.SeatNumbers is null ? null : seats,
            Description = desc,
            MinOverride = false,
            UnderMinRemainSeconds = Math.Max(0, room.UnderMinRemainSeconds),
            CurrentUsers = Math.Max(0, room.CurrentUsers),
            LoginWaitUsers = Math.Max(0, room.LoginWaitUsers),
            LoginReadyUsers = Math.Max(0, room.LoginReadyUsers),
            MinRemainingSeconds = Math.Max(0, room.MinRemainingSeconds),
            MinRemainingSeatNo = (room.MinRemainingSeatNo ?? string.Empty).Trim(),
        };
    }

    public static TeamRoomQueueEntrySnapshot NormalizeEntry(TeamRoomQueueEntrySnapshot entry)
    {
        var entryId = (entry.EntryId ?? string.Empty).Trim();
        // An entry without an ID gets a GUID; one whose status normalizes to empty is treated as
        // canceled rather than rejected.
        if (entryId.Length == 0)
            entryId = Guid.NewGuid().ToString("N");

        var status = TeamRoomQueueStatuses.Normalize(entry.Status);
        if (status.Length == 0)
            status = TeamRoomQueueStatuses.Canceled;

        var roomId = InputSecurity.NormalizePlainText(entry.RoomId, MaxRoomIdLength);
        // An entry is a pool target if its room ID says so or its TargetType was already "POOL" in
        // any letter case.
        var isPoolTarget = TeamRoomPoolIds.IsPoolTarget(roomId)
            || string.Equals(entry.TargetType, "POOL", StringComparison.OrdinalIgnoreCase);
        var partySize = Math.Clamp(entry.PartySize, 0, MaxCapacity);
        // Order of precedence: an "any" target gets capacity 0; an explicit positive
        // TargetCapacity is clamped to 1–50. Otherwise a pool target resolves from its ID using
        // the party size, or 4 when none is given, and a room target uses the party size with a
        // floor of 4. Example: party of 6 for a room gives 6; party of 2 gives 4.
        var targetCapacity = TeamRoomPoolIds.IsAnyTarget(roomId)
            ? 0
            : entry.TargetCapacity > 0
            ? Math.Clamp(entry.TargetCapacity, 1, MaxCapacity)
            : isPoolTarget
                ? TeamRoomPoolIds.ResolvePoolCapacity(roomId, partySize > 0 ? partySize : DefaultCapacity)
                : Math.Max(DefaultCapacity, partySize);
        var roomName = InputSecurity.NormalizePlainText(entry.RoomName, MaxNameLength);
        // Only pool targets get a generated display name; a room target with no name stays
        // nameless.
        if (roomName.Length == 0 && isPoolTarget)
            roomName = TeamRoomPoolIds.ResolvePoolDisplayName(roomId, targetCapacity);
        // Companion seats are capped at 12 and cleaned the same way as room seat lists.
        var companionSeats = NormalizeSeatNumberList(entry.CompanionSeats, MaxCompanionCount);

        return entry with
        {
            EntryId = entryId,
            RoomId = roomId,
            RoomName = roomName,
            PcNumber = InputSecurity.NormalizePlainText(entry.PcNumber, MaxPcNumberLength),
            MemberId = InputSecurity.NormalizePlainText(entry.MemberId, ServiceDefaults.MemberRecordIdMaxLength),
            CustomerName = InputSecurity.NormalizePlainText(entry.CustomerName, MaxNameLength),
            PartySize = partySize,
            PhoneNumber = InputSecurity.NormalizePlainText(entry.PhoneNumber, MaxPhoneLength),
            Memo = InputSecurity.NormalizePlainText(entry.Memo, MaxMemoLength),
            Status = status,
            RegisteredAtUtc = NormalizeUtcText(entry.RegisteredAtUtc),
            CalledAtUtc = NormalizeUtcText(entry.CalledAtUtc),
            CallExtensionMinutes = Math.Clamp(entry.CallExtensionMinutes, 0, 1440),
            CompletedAtUtc = NormalizeUtcText(entry.CompletedAtUtc),
            TargetType = isPoolTarget ? "POOL" : "ROOM",
            TargetCapacity = targetCapacity,
            CompanionSeats = companionSeats,
            DeferCount = Math.Max(0, entry.DeferCount),
            CancelReason = InputSecurity.NormalizePlainText(entry.CancelReason, MaxMemoLength),
            CanceledBy = entry.CanceledBy is "customer" or "staff" or "system"
                ? entry.CanceledBy
                : "",
            Source = entry.Source is "seat" or "app" or "counter" or "tablet"
                ? entry.Source
                : "",
            EtaAtUtc = NormalizeUtcText(entry.EtaAtUtc),
            ArrivedAtUtc = NormalizeUtcText(entry.ArrivedAtUtc),
            ArrivalMethod = entry.ArrivalMethod is "seat-login" or "seat-qr" or "counter" or "tablet"
                ? entry.ArrivalMethod
                : "",
            AppIdempotencyKey = Guid.TryParseExact(entry.AppIdempotencyKey, "D", out _) ? entry.AppIdempotencyKey : "",
            AppRequestFingerprint = entry.AppRequestFingerprint is { Length: TeamRoomPinSecurity.Sha256Length }
                ? entry.AppRequestFingerprint : "",
            WalkInRequestId = Guid.TryParseExact(entry.WalkInRequestId, "D", out _) ? entry.WalkInRequestId : "",
            WalkInRequestFingerprint = entry.WalkInRequestFingerprint is { Length: TeamRoomPinSecurity.Sha256Length }
                ? entry.WalkInRequestFingerprint : "",
            PushNotices = entry.PushNotices?.TakeLast(32).ToList(),
            AppActionKeys = entry.AppActionKeys?.Where(k => k is { Length: <= 160 }).TakeLast(32).ToList(),
            TicketNo = TeamRoomTickets.IsValid(entry.TicketNo) ? entry.TicketNo : "",
            UsageStartedAtUtc = NormalizeUtcText(entry.UsageStartedAtUtc),
            CompanionOwners = entry.CompanionOwners?
                .Where(p => companionSeats.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                .Take(MaxCompanionCount)
                .ToDictionary(p => p.Key, p => InputSecurity.NormalizePlainText(p.Value, ServiceDefaults.MemberRecordIdMaxLength), StringComparer.OrdinalIgnoreCase),
            AssignedFrom = status == TeamRoomQueueStatuses.Called
                ? NormalizeAssignOrigin(entry.AssignedFrom)
                : null
        };
    }

    /// <summary>PC 번호 목록 파싱. "91"·"PC-91"·"91번" 형식 지원, maxCount개 상한.</summary>
    public static List<string> NormalizeSeatNumberList(IEnumerable<string>? values, int maxCount = MaxCapacity)
    {
        // Null input yields an empty list rather than null.
        var result = new List<string>();
        if (values is null)
            return result;

        foreach (var raw in values)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Each input string may hold several seats separated by commas, semicolons or
            // whitespace, e.g. "PC-91, 92번" yields "91" and "92".
            foreach (var token in raw.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var cleaned = token.Trim();
                // "PC-" is stripped unconditionally; a bare "PC" prefix is stripped only when a
                // digit follows, so "PC91" becomes "91" but "PCA" stays "PCA".
                if (cleaned.StartsWith("PC-", StringComparison.OrdinalIgnoreCase))
                    cleaned = cleaned["PC-".Length..].Trim();
                else if (cleaned.StartsWith("PC", StringComparison.OrdinalIgnoreCase) &&
                         cleaned.Length > 2 && char.IsDigit(cleaned[2]))
                    cleaned = cleaned[2..].Trim();
                if (cleaned.EndsWith("번", StringComparison.Ordinal))
                    cleaned = cleaned[..^1].Trim();
                // Tokens are limited to 8 characters, and tokens with no letter or digit are
                // skipped.
                cleaned = InputSecurity.NormalizePlainText(cleaned, MaxSeatTokenLength);
                if (cleaned.Length == 0)
                    continue;
                if (!cleaned.Any(char.IsLetterOrDigit))
                    continue;
                // Duplicates are detected ignoring case; the first spelling is kept.
                if (result.Contains(cleaned, StringComparer.OrdinalIgnoreCase))
                    continue;
                result.Add(cleaned);
                // Stops as soon as maxCount seats are collected, even in the middle of an input
                // string.
                if (result.Count >= maxCount)
                    return result;
            }
        }
        return result;
    }

    /// <summary>PC 현황의 "남은 시간"(HH:mm:ss, 분, 시간+분) → 초. 빈 값은 0.</summary>
    public static int ParseRemainingSeconds(string? text)
    {
        var cleaned = (text ?? string.Empty).Trim();
        // A lone "-" is treated as empty and returns 0.
        if (string.IsNullOrWhiteSpace(cleaned) || cleaned == "-")
            return 0;
        // Clock formats are tried first: "01:30:00" gives 5400 and "2.03:00:00" adds two days. A
        // two-part "1:30" is read as hours:minutes, also 5400 seconds.
        if (TimeSpan.TryParseExact(cleaned, ["hh\\:mm\\:ss", @"h\:mm\:ss", @"d\.hh\:mm\:ss"],
                CultureInfo.InvariantCulture, out var span))
            return Math.Max(0, (int)Math.Round(span.TotalSeconds));
        if (TimeSpan.TryParseExact(cleaned, ["hh\\:mm", @"h\:mm"], CultureInfo.InvariantCulture, out var hoursMinutes))
            return Math.Max(0, (int)Math.Round(hoursMinutes.TotalSeconds));
        // Falls back to Korean hour/minute text. Each unit uses only its first match, so "1시간 30분"
        // gives 90 minutes = 5400 s. Text with neither unit returns 0.
        var totalMinutes = 0;
        var any = false;
        var hoursMatch = Regex.Match(cleaned, @"(\d+)\s*시간");
        if (hoursMatch.Success && int.TryParse(hoursMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours))
        {
            totalMinutes += Math.Max(0, hours) * 60;
            any = true;
        }
        var minutesMatch = Regex.Match(cleaned, @"(\d+)\s*분");
        if (minutesMatch.Success && int.TryParse(minutesMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
        {
            totalMinutes += Math.Max(0, minutes);
            any = true;
        }
        return any ? Math.Max(0, totalMinutes) * 60 : 0;
    }

    public static List<string> ExcludeSeatToken(IEnumerable<string> seats, string ownSeat)
    {
        // Both sides pass through TeamRoomAggregation.NormalizeSeatToken and compare ignoring
        // case, so differently written forms of the own seat are excluded too. A null seats
        // sequence gives an empty list.
        var own = TeamRoomAggregation.NormalizeSeatToken(ownSeat);
        return (seats ?? Array.Empty<string>())
            .Where(seat => !string.Equals(TeamRoomAggregation.NormalizeSeatToken(seat), own, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static string FormatCountdown(int seconds)
    {
        // Negative input counts as zero. Hours appear only when nonzero: 3725 gives "1:02:05", 125
        // gives "02:05".
        var total = Math.Max(0, seconds);
        var hours = total / 3600;
        var minutes = (total % 3600) / 60;
        var secs = total % 60;
        return hours > 0 ? $"{hours}:{minutes:D2}:{secs:D2}" : $"{minutes:D2}:{secs:D2}";
    }

    public static DateTime? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // With RoundtripKind, text with a zone offset or "Z" keeps its instant. Text without one
        // has Unspecified kind, which ToUniversalTime treats as local time before converting.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            return null;
        return parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
    }

    private static TeamRoomQueueAssignOrigin? NormalizeAssignOrigin(TeamRoomQueueAssignOrigin? origin)
    {
        // An origin without a valid room ID or registration time is discarded entirely rather than
        // partially kept.
        if (origin is null)
            return null;

        var roomId = InputSecurity.NormalizePlainText(origin.RoomId, MaxRoomIdLength);
        var registeredAtUtc = NormalizeUtcText(origin.RegisteredAtUtc);
        if (roomId.Length == 0 || registeredAtUtc.Length == 0)
            return null;

        var isPoolTarget = TeamRoomPoolIds.IsPoolTarget(roomId);
        // The same capacity precedence as NormalizeEntry, except that with no party size the
        // fallback is always 4.
        var targetCapacity = TeamRoomPoolIds.IsAnyTarget(roomId)
            ? 0
            : origin.TargetCapacity > 0
                ? Math.Clamp(origin.TargetCapacity, 1, MaxCapacity)
                : isPoolTarget
                    ? TeamRoomPoolIds.ResolvePoolCapacity(roomId, DefaultCapacity)
                    : DefaultCapacity;

        return new TeamRoomQueueAssignOrigin(
            roomId,
            InputSecurity.NormalizePlainText(origin.RoomName, MaxNameLength),
            isPoolTarget ? "POOL" : "ROOM",
            targetCapacity,
            registeredAtUtc);
    }

    private static string NormalizeUtcText(string? value)
    {
        var parsed = ParseUtc(value);
        // Writes the parsed time in round-trip "O" form, so stored timestamps share one format;
        // unparseable or blank input becomes an empty string.
        return parsed?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty;
    }
}

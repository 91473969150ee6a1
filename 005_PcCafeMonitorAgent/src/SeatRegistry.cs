/*
 * Tracks connected PCs as sessions keyed by client id and builds the seat list sent to the
 * dashboard. At construction it loads saved messages, then adds every profile client seen within
 * the last seven days as a disconnected seat. UpdateTelemetry fills gaps in each report from the
 * previous one, records temperature and battery samples, holds the screen thumbnail apart, and
 * stores a compact hardware record in the profile. BuildSnapshot orders seats by PC number, drops
 * seats offline over a day, rotates thumbnails under a 2 MiB cap and game performance entries
 * under a byte budget, each with its own cursor. Messages live in a capped, versioned list that a
 * background loop writes to messages.json.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ElbeDex;

namespace PcCafeMonitorAgent;

/// <summary>
/// 접속한 PC(좌석)의 세션과 마지막 상태, 좌석 메시지를 관리한다.
/// 대시보드로 보내는 스냅샷은 크기 한도 안에서 썸네일과 게임 성능 기록을 돌아가며 싣는다.
/// </summary>
internal sealed class SeatRegistry
{
    /// <summary>
    /// Both AddMessage and LoadMessages cap the list at this many messages and keep the newest
    /// ones.
    /// </summary>
    private const int MaxMessages = 600;
    /// <summary>
    /// 1.75 MiB upper limit for game performance entries in one snapshot, which BuildSnapshot
    /// lowers further to whatever room is left.
    /// </summary>
    internal const int GamePerformanceSnapshotByteBudget = 1835008;
    /// <summary>
    /// BuildSnapshot holds these 256 KiB back from its 6 MiB total before working out the room left
    /// for game performance.
    /// </summary>
    internal const int SnapshotEnvelopeReserveBytes = 262144;
    /// <summary>
    /// After this many writes fail in a row, the save loop waits one minute between tries instead
    /// of five seconds.
    /// </summary>
    private const int MessageSaveAttempts = 12;
    /// <summary>
    /// A timestamp without an offset is read as UTC, and every parsed result is converted to UTC.
    /// </summary>
    private const DateTimeStyles UtcStyles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;

    /// <summary>
    /// BuildSnapshot removes a disconnected session once its disconnect time is more than a day
    /// old.
    /// </summary>
    private static readonly TimeSpan OfflineRetention = TimeSpan.FromHours(24);
    /// <summary>
    /// An old registration under the same computer name is pruned only after it has been offline at
    /// least this long.
    /// </summary>
    internal static readonly TimeSpan ReplacedSeatOfflineAge = TimeSpan.FromHours(1);
    /// <summary>
    /// Matches the first run of digits only, so "A12B34" yields 12.
    /// </summary>
    private static readonly Regex Digits = new("\\d+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Indented Web options used to read and write messages.json; Web defaults give camelCase names
    /// and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Compact options used to measure the byte size of snapshot parts.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Pause between passes of the save loop, so a burst of messages shares a single file write.
    /// </summary>
    internal static readonly TimeSpan MessageSaveInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MessageSaveRetryInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan KnownSeatAge = TimeSpan.FromDays(7);

    private readonly AgentProfile _profile;
    /// <summary>
    /// Guards _messages and _messageVersion.
    /// </summary>
    private readonly object _messageSync = new();
    private readonly List<SeatMessage> _messages = new();
    /// <summary>
    /// Serializes file writes; WriteMessages takes it before _messageSync, and FlushMessages
    /// re-enters it.
    /// </summary>
    private readonly object _messageWriteSync = new();
    /// <summary>
    /// Rises by one for each added message; the list counts as saved once _savedMessageVersion has
    /// reached it.
    /// </summary>
    private long _messageVersion;
    private long _savedMessageVersion;
    /// <summary>
    /// Set to 1 while a save loop owns the job, so at most one loop runs at a time.
    /// </summary>
    private int _messageSaverRunning;
    /// <summary>
    /// Index in the PC-ordered session array where the next thumbnail pass starts.
    /// </summary>
    private int _thumbnailCursor;
    /// <summary>
    /// Index into the flattened list of game performance entries where the next selection starts.
    /// </summary>
    private int _gamePerformanceCursor;

    public SeatRegistry(AgentProfile profile, Action<string>? log = null)
    {
        _profile = profile;
        BatteryHistory = new BatteryHistory(Path.Combine(profile.StorageDirectory, "battery-history"), log);
        TemperatureHistory = new TemperatureHistory(Path.Combine(profile.StorageDirectory, "temperature-history"));
        LoadMessages();
        SeedKnownSeats();
    }

    public event Action? Changed;

    public ConcurrentDictionary<string, SeatSession> Sessions { get; } = new(StringComparer.Ordinal);

    public BatteryHistory BatteryHistory { get; }

    public TemperatureHistory TemperatureHistory { get; }

    public int OnlineCount => Sessions.Values.Count(session => session.Online);

    public void NotifyChanged()
    {
        Changed?.Invoke();
    }

    /// <summary>최근에 본 PC를 오프라인 좌석으로 미리 올려 둔다 — 재시작 직후에도 목록이 비지 않는다.</summary>
    private void SeedKnownSeats()
    {
        // The same instant serves for the age check and as each seeded seat's disconnect time, so
        // the 24-hour removal in BuildSnapshot counts from startup.
        var now = DateTime.UtcNow;
        foreach (var client in _profile.ClientsSnapshot())
        {
            // Skips clients with an empty id, an unparseable last-seen time, or one older than
            // seven days; a client last seen eight days ago is not seeded.
            if (client.ClientId.Length == 0
                || !DateTime.TryParse(client.LastSeenAtUtc, CultureInfo.InvariantCulture, UtcStyles, out var lastSeen)
                || now - lastSeen > KnownSeatAge)
            {
                continue;
            }
            // TryAdd leaves any existing session for the same id untouched.
            Sessions.TryAdd(client.ClientId, new SeatSession
            {
                ClientId = client.ClientId,
                PcNumber = client.PcNumber,
                ComputerName = client.ComputerName,
                RemoteIp = client.LastIp,
                MacAddress = client.MacAddress,
                DisconnectedAtUtc = now,
                LastSeat = ReadLastHardware(client.LastHardwareJson),
            });
        }
    }

    public SeatSession? FindByPcNumber(string pcNumber)
    {
        // Matches ignoring case and returns the first hit; if two sessions share a number, the
        // code does not fix which one is returned.
        return Sessions.Values.FirstOrDefault(session =>
            string.Equals(session.PcNumber, pcNumber, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>같은 컴퓨터 이름으로 새로 등록된 PC가 있으면, 오래 꺼져 있던 옛 등록을 정리한다.</summary>
    internal IReadOnlyList<string> PruneReplacedSeats(string currentClientId, string computerName, DateTime nowUtc)
    {
        // With nowUtc at 12:00 the cutoff is 11:00, and only registrations offline since 11:00 or
        // earlier can go.
        var cutoff = nowUtc - ReplacedSeatOfflineAge;
        // The predicate decides, for each known client, whether it may be removed; the call
        // returns the removed ids.
        var removed = _profile.PruneReplacedClients(currentClientId, computerName, known =>
        {
            DateTime offlineSince;
            if (Sessions.TryGetValue(known.ClientId, out var session))
            {
                // A seat that is connected, or that connected or made contact within the last
                // hour, is kept.
                if (session.Connected || session.ConnectedAtUtc > cutoff || session.LastContactAtUtc > cutoff)
                {
                    return false;
                }
                offlineSince = session.DisconnectedAtUtc;
                // 이번 실행에서 한 번도 붙지 않았다면 저장된 끊김 시각이 더 정확하다.
                if (session.ConnectedAtUtc == DateTime.MinValue
                    && DateTime.TryParse(known.DisconnectedAtUtc, CultureInfo.InvariantCulture, UtcStyles, out var stored))
                {
                    offlineSince = stored;
                }
            }
            else if (!DateTime.TryParse(
                !string.IsNullOrWhiteSpace(known.DisconnectedAtUtc) ? known.DisconnectedAtUtc : known.LastSeenAtUtc,
                CultureInfo.InvariantCulture, UtcStyles, out offlineSince))
            {
                return false;
            }
            // MinValue means no disconnect time is known, so the client is kept.
            return offlineSince != DateTime.MinValue && offlineSince <= cutoff;
        });
        foreach (var clientId in removed)
        {
            if (Sessions.TryGetValue(clientId, out var session) && !session.Connected)
            {
                // Removing by key and value takes the entry out only if it still maps to this
                // instance, so a session that replaced it in the meantime stays.
                Sessions.TryRemove(new KeyValuePair<string, SeatSession>(clientId, session));
            }
        }
        return removed;
    }

    /// <summary>연결과 하트비트는 살아 있는데 상태 보고만 멈춘 좌석.</summary>
    public IReadOnlyList<string> StalledSeats(DateTime nowUtc)
    {
        // Stalled means connected, a heartbeat within 45 s, and more than 90 s since the later of
        // the last telemetry and the connect time. Connected at 10:00:00 with no telemetry and a
        // heartbeat at 10:02:20, the seat at 10:02:30 is 150 s past connect and is listed.
        return Sessions.Values
            .Where(session => session.Connected
                && nowUtc - session.LastHeartbeatAtUtc < TimeSpan.FromSeconds(45)
                && nowUtc - (session.LastTelemetryAtUtc > session.ConnectedAtUtc ? session.LastTelemetryAtUtc : session.ConnectedAtUtc) > TimeSpan.FromSeconds(90))
            .Select(session => session.PcNumber)
            .OrderBy(pc => pc, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>컴퓨터 이름의 숫자, 없으면 IP 끝자리, 그것도 없으면 등록 순번으로 좌석 번호를 정한다.</summary>
    public string AssignPcNumber(string clientId, string computerName, string remoteIp)
    {
        // A number already stored for the client wins, so a seat keeps its number across
        // reconnects.
        var known = _profile.FindClient(clientId);
        if (known != null && known.PcNumber.Length > 0)
        {
            return known.PcNumber;
        }

        string number;
        // Only digits 1 to 999 count, padded to three places: "PC-07" gives "007", while "PC1234"
        // is out of range and falls through to the IP.
        var digits = Digits.Match(computerName ?? string.Empty);
        if (digits.Success
            && int.TryParse(digits.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var fromName)
            && fromName > 0 && fromName < 1000)
        {
            number = fromName.ToString("000", CultureInfo.InvariantCulture);
        }
        else if (remoteIp.Length > 0 && remoteIp.Split('.').Length == 4 && int.TryParse(remoteIp.Split('.')[3], out var octet))
        {
            number = octet.ToString("000", CultureInfo.InvariantCulture);
        }
        else
        {
            // The last fallback counts registered clients: with four of them the number is "PC05".
            number = "PC" + (_profile.ClientsSnapshot().Count + 1).ToString("00", CultureInfo.InvariantCulture);
        }

        // If another client already holds the number (case ignored), suffixes are tried from 2:
        // "007", then "007-2", "007-3", and so on. The caller's own client id is excluded from the
        // check.
        var unique = number;
        var suffix = 2;
        var clients = _profile.ClientsSnapshot();
        while (clients.Any(client =>
            !string.Equals(client.ClientId, clientId, StringComparison.Ordinal)
            && string.Equals(client.PcNumber, unique, StringComparison.OrdinalIgnoreCase)))
        {
            unique = number + "-" + suffix.ToString(CultureInfo.InvariantCulture);
            suffix++;
        }
        return unique;
    }

    public void UpdateTelemetry(SeatSession session, JsonObject seat)
    {
        // When the session has no report yet in memory, the previous values come from the hardware
        // record stored in the profile.
        var previous = session.LastSeat ?? ReadLastHardware(_profile.FindClient(session.ClientId)?.LastHardwareJson);
        // The merge runs first, so the history samples below read filled-in values.
        PreserveLastHardware(seat, previous);

        // GetValue<string> throws InvalidOperationException when capturedAtUtc is not a string;
        // the sample is skipped and the update goes on.
        try
        {
            var temperature = seat["temperature"];
            var hardware = seat["hardware"];
            if (DateTime.TryParse(temperature?["capturedAtUtc"]?.GetValue<string>(), CultureInfo.InvariantCulture, UtcStyles, out var capturedAt))
            {
                TemperatureHistory.Record(new TemperatureSample(
                    session.PcNumber,
                    capturedAt,
                    ReadNullableDouble(temperature?["cpuC"]),
                    ReadNullableDouble(temperature?["gpuC"]),
                    ReadNullableDouble(hardware?["cpu"]?["usagePercent"]),
                    ReadNullableDouble(hardware?["gpu"]?["usagePercent"])));
            }
        }
        catch (InvalidOperationException)
        {
        }

        try
        {
            // A missing battery node is recorded as null; a battery node that cannot be
            // deserialized records nothing.
            var battery = seat["battery"];
            BatteryHistory.Record(
                session.PcNumber,
                battery == null ? null : battery.Deserialize<ClientBatterySnapshot>(new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        // 화면 썸네일은 따로 들고 있다가 스냅샷에 필요할 때만 싣는다.
        if (seat["screenSnapshot"] is JsonObject snapshot
            && snapshot["available"] is JsonValue available
            && available.TryGetValue<bool>(out var isAvailable)
            && isAvailable)
        {
            session.Thumbnail = snapshot.DeepClone();
            session.ThumbnailDirty = true;
        }
        // The image is removed from every report, so LastSeat never holds it.
        seat.Remove("screenSnapshot");
        session.LastSeat = seat;
        session.LastTelemetryAtUtc = DateTime.UtcNow;
        session.TelemetryFrames++;

        // The stored record keeps hardware, temperature and only the capture time of
        // processSummary. It is saved only at 65536 chars or fewer, the same limit
        // ReadLastHardware accepts, so anything saved can be read back.
        if (seat["hardware"] is JsonObject)
        {
            var saved = new JsonObject
            {
                ["hardware"] = seat["hardware"]?.DeepClone(),
                ["temperature"] = seat["temperature"]?.DeepClone(),
                ["processSummary"] = new JsonObject
                {
                    ["capturedAtUtc"] = (seat["processSummary"] as JsonObject)?["capturedAtUtc"]?.DeepClone(),
                },
            }.ToJsonString();
            if (saved.Length <= 65536)
            {
                _profile.UpdateClient(session.ClientId, known => known.LastHardwareJson = saved, false);
            }
        }
        NotifyChanged();
    }

    private static JsonObject? ReadLastHardware(string? json)
    {
        // Empty, oversized, invalid or non-object JSON all give null.
        if (string.IsNullOrEmpty(json) || json.Length > 65536)
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>이번 보고에 빠진 하드웨어 항목은 지난 값으로 채우고, 최고 온도는 더 높은 쪽을 남긴다.</summary>
    internal static void PreserveLastHardware(JsonObject seat, JsonObject? previous)
    {
        // With no previous hardware there is nothing to carry over.
        if (previous?["hardware"] is not JsonObject lastHardware)
        {
            return;
        }
        if (seat["hardware"] is not JsonObject hardware)
        {
            // When the whole hardware block is missing, both hardware and temperature are copied
            // from the previous report.
            seat["hardware"] = lastHardware.DeepClone();
            seat["temperature"] = previous["temperature"]?.DeepClone();
            return;
        }
        foreach (var key in new[] { "cpu", "gpu", "ram", "ethernet", "mainboard", "monitors", "disks" })
        {
            // True for an absent key and for a JSON null alike, so either is filled from the
            // previous report.
            if (hardware[key] == null)
            {
                hardware[key] = lastHardware[key]?.DeepClone();
            }
        }
        foreach (var (part, field) in new[] { ("cpu", "maxTemperatureC"), ("gpu", "coreMaxTemperatureC"), ("gpu", "memoryMaxTemperatureC") })
        {
            if (hardware[part] is JsonObject current)
            {
                // Non-finite or missing values count as 0: a current CPU max of 71 and a previous
                // 78 give 78; if both are missing the result is 0 and the field is left alone.
                var max = Math.Max(ReadFiniteDouble(current[field]), ReadFiniteDouble((lastHardware[part] as JsonObject)?[field]));
                if (max > 0d)
                {
                    current[field] = max;
                }
            }
        }
    }

    public JsonArray BuildSnapshot(bool forceThumbnails, bool includeThumbnails = true)
    {
        var seats = new JsonArray();
        var byClient = new List<(string ClientId, JsonObject Seat)>();
        var now = DateTime.UtcNow;
        var ordered = Sessions.Values.OrderBy(session => session.PcNumber, StringComparer.OrdinalIgnoreCase).ToArray();

        // Forcing marks every session that holds a thumbnail as dirty, so the full set is resent
        // within the size cap.
        if (includeThumbnails && forceThumbnails)
        {
            foreach (var session in ordered)
            {
                session.ThumbnailDirty = session.Thumbnail != null;
            }
        }

        // 썸네일은 한도를 넘으면 다음 스냅샷이 넘친 좌석부터 이어서 싣는다.
        var thumbnailBytes = 0;
        // Without an overflow the cursor stays where it started; it moves only to the first seat
        // whose thumbnail did not fit.
        var nextCursor = ordered.Length == 0 ? 0 : _thumbnailCursor % ordered.Length;
        var deferred = false;
        for (var offset = 0; offset < ordered.Length; offset++)
        {
            // With five seats and cursor 3, the seats are visited in the order 3, 4, 0, 1, 2.
            var index = (_thumbnailCursor + offset) % ordered.Length;
            var session = ordered[index];
            var online = session.Online;
            // ordered is a copy, so removing from Sessions here does not shift the indices used in
            // this loop.
            if (!online && !session.Connected && session.DisconnectedAtUtc != DateTime.MinValue
                && now - session.DisconnectedAtUtc > OfflineRetention)
            {
                Sessions.TryRemove(new KeyValuePair<string, SeatSession>(session.ClientId, session));
                continue;
            }

            // Game performance is left out here and attached later under its own byte budget.
            var item = new JsonObject();
            if (session.LastSeat is { } lastSeat)
            {
                foreach (var (key, value) in lastSeat)
                {
                    if (key != "gamePerformance")
                    {
                        item[key] = value?.DeepClone();
                    }
                }
            }
            // Session values override anything the report carried in the same fields.
            item["pcNumber"] = session.PcNumber;
            item["pcName"] = session.ComputerName.Length > 0 ? session.ComputerName : session.PcNumber;
            item["ipAddress"] = session.RemoteIp;
            item["macAddress"] = session.MacAddress.Length > 0
                ? session.MacAddress
                : item["macAddress"]?.GetValue<string>() ?? string.Empty;
            item["status"] = online ? "online" : "offline";
            item["isOnline"] = online;
            item["seatStatus"] = online ? "Online" : "Offline";
            item["currentUserName"] = string.Empty;
            item["memberId"] = string.Empty;
            item.Remove("usage");
            // Times use the round-trip "O" format, or an empty string when the event never
            // happened.
            item["lastClientSyncAtUtc"] = session.LastContactAtUtc == DateTime.MinValue
                ? string.Empty
                : session.LastContactAtUtc.ToString("O", CultureInfo.InvariantCulture);
            item["lastTelemetryAtUtc"] = session.LastTelemetryAtUtc == DateTime.MinValue
                ? string.Empty
                : session.LastTelemetryAtUtc.ToString("O", CultureInfo.InvariantCulture);
            item["capabilities"] = new JsonObject { ["screenMjpeg"] = online };
            item.Remove("screenSnapshot");

            var thumbnail = session.Thumbnail;
            // Thumbnails go only to online seats with a new image, capped at 2 MiB in total. With
            // 1.9 MiB already used, a 300 KiB image is skipped and its index becomes the next
            // cursor, while later smaller ones can still fit.
            if (includeThumbnails && online && thumbnail != null && session.ThumbnailDirty)
            {
                var size = JsonSerializer.SerializeToUtf8Bytes(thumbnail).Length;
                if (thumbnailBytes + size <= 2 * 1024 * 1024)
                {
                    thumbnailBytes += size;
                    item["screenSnapshot"] = thumbnail.DeepClone();
                    // If UpdateTelemetry swapped in a new image meanwhile, the flag stays set so
                    // the new one goes out next time.
                    if (ReferenceEquals(thumbnail, session.Thumbnail))
                    {
                        session.ThumbnailDirty = false;
                    }
                }
                else if (!deferred)
                {
                    nextCursor = index;
                    deferred = true;
                }
            }
            seats.Add(item);
            byClient.Add((session.ClientId, item));
        }
        _thumbnailCursor = nextCursor;

        // With no game performance data anywhere, the rotation restarts from the start the next
        // time data appears.
        if (!ordered.Any(session => session.LastSeat?["gamePerformance"] is JsonArray { Count: > 0 }))
        {
            _gamePerformanceCursor = 0;
            return seats;
        }

        // 남은 용량 안에서만 게임 성능 기록을 덧붙인다.
        var snapshotBytes = JsonSerializer.SerializeToUtf8Bytes(seats, SnapshotJson).Length;
        var remaining = Math.Max(0, 6 * 1024 * 1024 - SnapshotEnvelopeReserveBytes - snapshotBytes);
        var gamePerformance = SelectGamePerformance(ordered, Math.Min(GamePerformanceSnapshotByteBudget, remaining));
        // The items in byClient are the same objects held in seats, so attaching here changes the
        // returned array.
        foreach (var (clientId, seat) in byClient)
        {
            if (gamePerformance.TryGetValue(clientId, out var entries))
            {
                seat["gamePerformance"] = entries;
            }
        }
        return seats;
    }

    /// <summary>좌석마다 최대 8건씩, 예산 안에서 지난번에 멈춘 자리부터 돌아가며 고른다.</summary>
    private Dictionary<string, JsonArray> SelectGamePerformance(SeatSession[] ordered, int byteBudget)
    {
        if (byteBudget <= 0)
        {
            return new Dictionary<string, JsonArray>(StringComparer.Ordinal);
        }

        // Uses the first 1000 seats and the first 8 entries of each, drops non-object entries, and
        // flattens them in seat order.
        var entries = ordered.Take(1000)
            .SelectMany(session => (session.LastSeat?["gamePerformance"] as JsonArray ?? new JsonArray())
                .Take(8)
                .Where(entry => entry is JsonObject)
                .Select(entry => (session.ClientId, Entry: entry!)))
            .ToArray();
        var selected = new Dictionary<string, JsonArray>(StringComparer.Ordinal);
        if (entries.Length == 0)
        {
            _gamePerformanceCursor = 0;
            return selected;
        }

        var start = _gamePerformanceCursor % entries.Length;
        var scanned = 0;
        var usedBytes = 0;
        var taken = 0;
        // 좌석의 첫 항목은 "gamePerformance":[] 자리까지 함께 든다.
        var arrayOverhead = JsonSerializer.SerializeToUtf8Bytes(
            new JsonObject { ["gamePerformance"] = new JsonArray() }, SnapshotJson).Length - 1;
        // At most 512 entries are scanned or taken per call, and a pass never wraps past its
        // start.
        while (scanned < Math.Min(512, entries.Length) && taken < 512)
        {
            var (clientId, entry) = entries[(start + scanned) % entries.Length];
            var exists = selected.TryGetValue(clientId, out var list);
            // A seat's later entries cost one extra byte for the separating comma.
            var cost = JsonSerializer.SerializeToUtf8Bytes(entry, SnapshotJson).Length + (exists ? 1 : arrayOverhead);
            // Once something has been taken, the pass stops at an entry that does not fit, so the
            // next call resumes there. If nothing has been taken yet, it skips the entry so one
            // oversized entry cannot stall the rotation: with a budget of 1000, a first entry of
            // 1500 bytes is passed over.
            if (cost > byteBudget - usedBytes)
            {
                if (taken > 0)
                {
                    break;
                }
                scanned++;
                continue;
            }
            if (!exists)
            {
                selected.Add(clientId, list = new JsonArray());
            }
            list!.Add(entry.DeepClone());
            usedBytes += cost;
            taken++;
            scanned++;
        }
        // The cursor moves by the number of entries scanned, taken or skipped.
        _gamePerformanceCursor = (start + scanned) % entries.Length;
        return selected;
    }

    public SeatMessage AddMessage(string pcNumber, string senderKind, string senderName, string body, string broadcastId = "")
    {
        var message = new SeatMessage
        {
            MessageId = Guid.NewGuid().ToString("N"),
            PcNumber = pcNumber,
            SenderKind = senderKind,
            SenderName = senderName,
            Body = body,
            SentAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            BroadcastId = broadcastId,
        };
        lock (_messageSync)
        {
            _messages.Add(message);
            // The oldest messages go first once the cap is passed; the version rises under the
            // same lock so it matches the list.
            while (_messages.Count > MaxMessages)
            {
                _messages.RemoveAt(0);
            }
            _messageVersion++;
        }
        // Saving is scheduled outside the lock, so the caller never waits on disk.
        SaveMessagesSoon();
        return message;
    }

    public IReadOnlyList<SeatMessage> ListMessages(string pcNumber)
    {
        lock (_messageSync)
        {
            IEnumerable<SeatMessage> messages = _messages;
            // An empty pcNumber lists all seats; otherwise the match ignores case. At most the
            // latest 300 are returned, copied while the lock is held.
            if (pcNumber.Length > 0)
            {
                messages = messages.Where(message => string.Equals(message.PcNumber, pcNumber, StringComparison.OrdinalIgnoreCase));
            }
            return messages.TakeLast(300).ToList();
        }
    }

    /// <summary>
    /// Runs from the constructor before any other use, so no lock is taken; any failure leaves the
    /// list empty.
    /// </summary>
    private void LoadMessages()
    {
        try
        {
            var path = Path.Combine(_profile.StorageDirectory, "messages.json");
            if (File.Exists(path))
            {
                var messages = JsonSerializer.Deserialize<List<SeatMessage>>(File.ReadAllText(path), Json);
                if (messages != null)
                {
                    _messages.AddRange(messages.TakeLast(MaxMessages));
                }
            }
        }
        catch
        {
        }
    }

    private void SaveMessagesSoon()
    {
        // A loop is started only if none is running.
        if (Interlocked.CompareExchange(ref _messageSaverRunning, 1, 0) == 0)
        {
            Task.Run(SaveMessagesLoopAsync);
        }
    }

    private bool MessagesSaved()
    {
        return Interlocked.Read(ref _savedMessageVersion) >= Interlocked.Read(ref _messageVersion);
    }

    private async Task SaveMessagesLoopAsync()
    {
        var failures = 0;
        while (true)
        {
            if (MessagesSaved())
            {
                // Without the recheck, a message added between the saved check and this reset
                // would find the flag set, start no loop, and stay unsaved.
                Volatile.Write(ref _messageSaverRunning, 0);
                // 손을 놓는 사이에 새 메시지가 들어왔으면 다시 맡는다.
                if (!MessagesSaved() && Interlocked.CompareExchange(ref _messageSaverRunning, 1, 0) == 0)
                {
                    continue;
                }
                return;
            }
            // A successful write resets the failure count, so a single success returns the loop to
            // five-second passes.
            failures = WriteMessages() ? 0 : failures + 1;
            await Task.Delay(failures >= MessageSaveAttempts ? MessageSaveRetryInterval : MessageSaveInterval).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes at once on the calling thread; WriteMessages takes the same monitor again, which lock
    /// allows.
    /// </summary>
    internal void FlushMessages()
    {
        lock (_messageWriteSync)
        {
            if (!MessagesSaved())
            {
                WriteMessages();
            }
        }
    }

    private bool WriteMessages()
    {
        try
        {
            lock (_messageWriteSync)
            {
                long version;
                List<SeatMessage> messages;
                // The version and the copy are taken together so that the version recorded
                // afterwards matches what was written.
                lock (_messageSync)
                {
                    version = _messageVersion;
                    messages = _messages.ToList();
                }
                // Another writer has already saved this version or a later one, so there is
                // nothing to do.
                if (version <= Interlocked.Read(ref _savedMessageVersion))
                {
                    return true;
                }
                Directory.CreateDirectory(_profile.StorageDirectory);
                var path = Path.Combine(_profile.StorageDirectory, "messages.json");
                // 임시 파일에 쓰고 교체하므로, 쓰는 도중 전원이 끊겨도 원래 파일이 남는다.
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(messages, Json));
                File.Move(temporary, path, true);
                // Records the captured version, not the current one, so messages added during the
                // write leave the list unsaved and the loop writes again.
                Interlocked.Exchange(ref _savedMessageVersion, version);
                return true;
            }
        }
        catch
        {
            // Every error yields false, which the save loop counts as a failure.
            return false;
        }
    }

    internal static double? ReadNullableDouble(JsonNode? node)
    {
        // Gives null for a missing node, a non-value node, or a value that is not a number.
        if (node is not JsonValue value || !value.TryGetValue<double>(out var number))
        {
            return null;
        }
        return number;
    }

    internal static double ReadFiniteDouble(JsonNode? node)
    {
        // Gives 0 for missing, non-numeric, NaN or infinite values; the max-temperature merge
        // treats 0 as no reading.
        if (node is not JsonValue value || !value.TryGetValue<double>(out var number) || !double.IsFinite(number))
        {
            return 0d;
        }
        return number;
    }
}

/*
 * Stores and reads four kinds of PostgreSQL data: ping samples per target host, encrypted hardware
 * inventory snapshots per PC, encrypted remote-control client registrations, and encrypted member
 * payloads. Each method here that opens its own connection first calls EnsureCreated. Ping samples
 * are written inside a transaction the caller owns. They are read back either as the single latest
 * sample or as a downsampled series, and are pruned by age and by a per-host row cap. Hardware
 * saves compare a hash of the incoming report with the stored one to skip unchanged reports, and
 * carry a registered CPU/GPU/RAM baseline forward so later reports can be flagged as changed.
 * Remote-control rows are keyed by a storage key that combines provider and PC number.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Npgsql;
using NpgsqlTypes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Writes one already-normalized sample using the caller's connection and transaction, so the
    /// target upsert and the history insert commit or roll back together. The target row is written
    /// first and the sample second; neither is committed here.
    /// </summary>
    private static void WriteNetworkPingHistoryEntryCore(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        NetworkPingHistoryEntry normalized,
        DateTime checkedAtUtc)
    {
        using (var targetCommand = connection.CreateCommand())
        {
            targetCommand.Transaction = transaction;
            // A new host gets all three timestamps set to checkedAtUtc. On conflict, an empty
            // incoming widget_id keeps the stored one, and registered_at_utc and
            // last_requested_at_utc are left alone. last_collected_at_utc only moves forward
            // through GREATEST: if the stored value is 10:05 and a late sample for 10:00 arrives,
            // it stays 10:05.
            targetCommand.CommandText = """
INSERT INTO network_ping_targets (
    target_host,
    widget_id,
    registered_at_utc,
    last_requested_at_utc,
    last_collected_at_utc)
VALUES (@targetHost, @widgetId, @checkedAtUtc, @checkedAtUtc, @checkedAtUtc)
ON CONFLICT (target_host) DO UPDATE SET
    widget_id = CASE
        WHEN EXCLUDED.widget_id = '' THEN network_ping_targets.widget_id
        ELSE EXCLUDED.widget_id
    END,
    last_collected_at_utc = GREATEST(
        COALESCE(network_ping_targets.last_collected_at_utc, '-infinity'::timestamptz),
        EXCLUDED.last_collected_at_utc);
""";
            targetCommand.Parameters.AddWithValue("targetHost", normalized.TargetHost);
            targetCommand.Parameters.AddWithValue("widgetId", normalized.WidgetId);
            targetCommand.Parameters.AddWithValue("checkedAtUtc", checkedAtUtc);
            targetCommand.ExecuteNonQuery();
        }

        using (var insertCommand = connection.CreateCommand())
        {
            insertCommand.Transaction = transaction;
            // sample_id is not supplied here. NULLIF turns a TimeToLive of -1 into NULL, so -1 is
            // the marker for "no TTL".
            insertCommand.CommandText = """
INSERT INTO network_ping_history (
    target_host,
    widget_id,
    checked_at_utc,
    success,
    latency_ms,
    time_to_live,
    response_address,
    ip_status,
    status_text,
    error_text)
VALUES (
    @targetHost,
    @widgetId,
    @checkedAtUtc,
    @success,
    @latencyMs,
    NULLIF(@timeToLive, -1),
    @responseAddress,
    @ipStatus,
    @statusText,
    @errorText);
""";
            insertCommand.Parameters.AddWithValue("targetHost", normalized.TargetHost);
            insertCommand.Parameters.AddWithValue("widgetId", normalized.WidgetId);
            insertCommand.Parameters.AddWithValue("checkedAtUtc", checkedAtUtc);
            insertCommand.Parameters.AddWithValue("success", normalized.Success);
            insertCommand.Parameters.AddWithValue("latencyMs", normalized.LatencyMilliseconds);
            insertCommand.Parameters.AddWithValue("timeToLive", normalized.TimeToLive);
            insertCommand.Parameters.AddWithValue("responseAddress", normalized.ResponseAddress);
            insertCommand.Parameters.AddWithValue("ipStatus", normalized.IpStatus);
            insertCommand.Parameters.AddWithValue("statusText", normalized.StatusText);
            insertCommand.Parameters.AddWithValue("errorText", normalized.ErrorText);
            insertCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns null when the normalized host has no samples. Ties on checked_at_utc are broken by
    /// the higher sample_id, so exactly one row is picked even when several samples share a
    /// timestamp.
    /// </summary>
    public NetworkPingHistoryEntry? LoadLatestNetworkPingHistoryEntry(string targetHost)
    {
        EnsureCreated();
        var normalizedTargetHost = NormalizeNetworkPingTargetHost(targetHost);

        using (var connection = OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT
    widget_id,
    target_host,
    checked_at_utc,
    success,
    latency_ms,
    time_to_live,
    response_address,
    ip_status,
    status_text,
    error_text
FROM network_ping_history
WHERE target_host = @targetHost
ORDER BY checked_at_utc DESC, sample_id DESC
LIMIT 1;
""";
            command.Parameters.AddWithValue("targetHost", normalizedTargetHost);
            using (var reader = command.ExecuteReader())
            {
                return reader.Read() ? ReadNetworkPingHistoryEntry(reader) : null;
            }
        }
    }

    /// <summary>
    /// Returns at most maxCount samples for one host between two inclusive bounds. Reversed bounds
    /// are swapped rather than rejected, so the range 12:00..10:00 reads the same rows as
    /// 10:00..12:00.
    /// </summary>
    public IReadOnlyList<NetworkPingHistoryEntry> LoadNetworkPingHistory(
        string targetHost,
        DateTime startUtc,
        DateTime endUtc,
        int maxCount = 2400)
    {
        EnsureCreated();
        var normalizedTargetHost = NormalizeNetworkPingTargetHost(targetHost);
        var normalizedStartUtc = NormalizeTimestampUtc(startUtc);
        var normalizedEndUtc = NormalizeTimestampUtc(endUtc);
        if (normalizedStartUtc > normalizedEndUtc)
        {
            (normalizedStartUtc, normalizedEndUtc) = (normalizedEndUtc, normalizedStartUtc);
        }

        // Keeps the bucket count in 1..10000 so NTILE always gets a positive argument. For
        // example, 0 becomes 1 and 50000 becomes 10000.
        var bucketCount = Math.Clamp(maxCount, 1, 10000);
        var entries = new List<NetworkPingHistoryEntry>();
        using (var connection = OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // NTILE splits the rows, in time order, into up to @maxCount buckets of nearly equal
            // size. Within each bucket, failures rank first (false sorts before true), then the
            // highest latency, then the newest row, and only rank 1 is kept. A spike or failure
            // therefore survives downsampling. With 4800 rows and maxCount 2400, each pair keeps
            // its failed or slower sample. With fewer rows than buckets, every row is its own
            // bucket and all rows are returned.
            command.CommandText = """
WITH bucketed AS (
    SELECT
        sample_id,
        widget_id,
        target_host,
        checked_at_utc,
        success,
        latency_ms,
        time_to_live,
        response_address,
        ip_status,
        status_text,
        error_text,
        NTILE(@maxCount) OVER (
            ORDER BY checked_at_utc ASC, sample_id ASC) AS sample_bucket
    FROM network_ping_history
    WHERE target_host = @targetHost
      AND checked_at_utc >= @startUtc
      AND checked_at_utc <= @endUtc
), ranked AS (
    SELECT
        *,
        ROW_NUMBER() OVER (
            PARTITION BY sample_bucket
            ORDER BY
                success ASC,
                latency_ms DESC,
                checked_at_utc DESC,
                sample_id DESC) AS bucket_rank
    FROM bucketed
)
SELECT
    widget_id,
    target_host,
    checked_at_utc,
    success,
    latency_ms,
    time_to_live,
    response_address,
    ip_status,
    status_text,
    error_text
FROM ranked
WHERE bucket_rank = 1
ORDER BY checked_at_utc ASC, sample_id ASC;
""";
            command.Parameters.AddWithValue("targetHost", normalizedTargetHost);
            command.Parameters.AddWithValue("startUtc", normalizedStartUtc);
            command.Parameters.AddWithValue("endUtc", normalizedEndUtc);
            command.Parameters.AddWithValue("maxCount", bucketCount);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    entries.Add(ReadNetworkPingHistoryEntry(reader));
                }
            }
        }

        return entries;
    }

    /// <summary>
    /// Runs three deletes in one transaction and returns each delete's row count. With the
    /// defaults, history older than 7 days goes, each host keeps at most its 130000 newest samples,
    /// and targets go once last requested more than 8 days ago.
    /// </summary>
    public NetworkPingPruneResult PruneNetworkPingData(
        DateTime utcNow,
        int historyRetentionDays = 7,
        int targetRetentionDays = 8,
        int maxHistoryRowsPerTarget = 130000)
    {
        EnsureCreated();
        var normalizedUtcNow = NormalizeTimestampUtc(utcNow);
        // The retention inputs are clamped, so history 0 becomes 1 day and 200 becomes 90. Target
        // retention is clamped the same way to 1..365 days.
        var historyCutoffUtc = normalizedUtcNow.AddDays(
            -Math.Clamp(historyRetentionDays, 1, 90));
        var targetCutoffUtc = normalizedUtcNow.AddDays(
            -Math.Clamp(targetRetentionDays, 1, 365));
        // Clamps the per-host cap to 1000..500000, so a request for 10 rows still keeps 1000 per
        // host.
        var rowsPerTarget = Math.Clamp(
            maxHistoryRowsPerTarget, 1000, 500000);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        int deletedHistoryRows;
        int deletedCapRows;
        int deletedTargetRows;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The age cut runs first in the same transaction, so the cap step below only ranks
            // rows that survived it.
            command.CommandText = """
DELETE FROM network_ping_history WHERE checked_at_utc < @cutoffUtc;
""";
            command.Parameters.AddWithValue("cutoffUtc", historyCutoffUtc);
            deletedHistoryRows = command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Ranks each host's rows newest first and deletes every row ranked beyond @maxRows, so
            // only the newest maxRows per host remain. A host with 130005 rows and a cap of 130000
            // loses its five oldest samples.
            command.CommandText = """
WITH overflow_rows AS (
    SELECT sample_id
    FROM (
        SELECT
            sample_id,
            ROW_NUMBER() OVER (
                PARTITION BY target_host
                ORDER BY checked_at_utc DESC, sample_id DESC) AS row_number
        FROM network_ping_history
    ) ranked
    WHERE row_number > @maxRows
)
DELETE FROM network_ping_history history
USING overflow_rows
WHERE history.sample_id = overflow_rows.sample_id;
""";
            command.Parameters.AddWithValue("maxRows", rowsPerTarget);
            deletedCapRows = command.ExecuteNonQuery();
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Targets age out by last_requested_at_utc, not last_collected_at_utc, so a host is
            // removed once its request time passes the cutoff even if samples keep arriving. This
            // statement does not remove that host's history rows.
            command.CommandText = """
DELETE FROM network_ping_targets WHERE last_requested_at_utc < @cutoffUtc;
""";
            command.Parameters.AddWithValue("cutoffUtc", targetCutoffUtc);
            deletedTargetRows = command.ExecuteNonQuery();
        }

        // If any of the three statements throws, the transaction is disposed without commit and
        // none of the deletes persist.
        transaction.Commit();
        return new NetworkPingPruneResult(
            deletedHistoryRows,
            deletedCapRows,
            deletedTargetRows);
    }

    /// <summary>
    /// Decrypts every stored snapshot with the current key, ordered by PC number. Rows that
    /// ReadClientHardwareInventorySnapshot returns as null are skipped, and each remaining snapshot
    /// is normalized before it is returned.
    /// </summary>
    public IReadOnlyList<ClientHardwareInventorySnapshot> LoadClientHardwareInventorySnapshots()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var snapshots = new List<ClientHardwareInventorySnapshot>();
        using (var connection = OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT payload FROM client_hardware_inventory ORDER BY pc_number ASC;";
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var encryptedPayload = reader.GetString(0);
                    var snapshot = ReadClientHardwareInventorySnapshot(encryptedPayload, encryptionKey);
                    if (snapshot is not null)
                    {
                        snapshots.Add(NormalizeClientHardwareInventorySnapshot(snapshot));
                    }
                }
            }
        }

        return snapshots;
    }

    /// <summary>
    /// A PC number that normalizes to blank returns null without querying. The snapshot is returned
    /// as read, without the normalization the list loader applies.
    /// </summary>
    public ClientHardwareInventorySnapshot? LoadClientHardwareInventorySnapshot(string pcNumber)
    {
        EnsureCreated();
        var normalizedPcNumber = InputSecurity.NormalizeIdentifier(pcNumber, 64, "");
        if (string.IsNullOrWhiteSpace(normalizedPcNumber))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        using (var connection = OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT payload
FROM client_hardware_inventory
WHERE pc_number = @pcNumber
LIMIT 1;
""";
            command.Parameters.AddWithValue("pcNumber", normalizedPcNumber);
            // Returns null when there is no row, when the value is not a string, or when the
            // payload is blank.
            if (command.ExecuteScalar() is not string encryptedPayload ||
                string.IsNullOrWhiteSpace(encryptedPayload))
            {
                return null;
            }

            return ReadClientHardwareInventorySnapshot(encryptedPayload, encryptionKey);
        }
    }

    /// <summary>
    /// Upserts one PC's inventory in a transaction and returns what was stored. A blank PC number
    /// after normalization throws before any database work.
    /// </summary>
    public ClientHardwareInventorySnapshot SaveClientHardwareInventory(
        ClientHardwareInventorySnapshot snapshot)
    {
        EnsureCreated();
        var observedAtUtc = DateTime.UtcNow;
        var normalized = NormalizeClientHardwareInventorySnapshot(snapshot, observedAtUtc);
        if (string.IsNullOrWhiteSpace(normalized.PcNumber))
        {
            throw new InvalidOperationException("PC number is required.");
        }

        var encryptionKey = GetCurrentEncryptionKey();
        // The hash covers the normalized incoming report, before baseline fields are added. It is
        // what gets stored in current_hash, so the next identical report matches it.
        var currentHash = CreateClientHardwareInventoryHash(normalized);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;
            selectCommand.CommandText = """
SELECT current_hash, payload
FROM client_hardware_inventory
WHERE pc_number = @pcNumber
LIMIT 1;
""";
            selectCommand.Parameters.AddWithValue("pcNumber", normalized.PcNumber);
            var existingCurrentHash = string.Empty;
            ClientHardwareInventorySnapshot? existingSnapshot = null;
            using (var reader = selectCommand.ExecuteReader())
            {
                if (reader.Read())
                {
                    existingCurrentHash = reader.GetString(0);
                    existingSnapshot = ReadClientHardwareInventorySnapshot(
                        reader.GetString(1),
                        encryptionKey);
                }
            }

            // Unchanged hash plus a readable stored snapshot means nothing is written. The stored
            // snapshot comes back normalized, and its UpdatedAtUtc is not refreshed. If the stored
            // payload reads as null, the code falls through and overwrites the row.
            if (existingSnapshot is not null &&
                string.Equals(
                    existingCurrentHash,
                    currentHash,
                    StringComparison.Ordinal))
            {
                transaction.Commit();
                return NormalizeClientHardwareInventorySnapshot(existingSnapshot);
            }

            // On the first save for a PC there is no stored snapshot, so the incoming report
            // itself serves as the source of baseline values.
            var previous = existingSnapshot is null
                ? normalized
                : NormalizeClientHardwareInventorySnapshot(existingSnapshot);
            // The registration time is the earliest value available: the previous RegisteredAtUtc,
            // otherwise the previous UpdatedAtUtc, otherwise the current report's time. Once set,
            // it carries forward on every later save.
            var registeredAtUtc = string.IsNullOrWhiteSpace(previous.RegisteredAtUtc)
                ? (string.IsNullOrWhiteSpace(previous.UpdatedAtUtc)
                    ? normalized.UpdatedAtUtc
                    : previous.UpdatedAtUtc)
                : previous.RegisteredAtUtc;
            var registeredCpuName = FirstHardwareInventoryValue(
                previous.RegisteredCpuName,
                previous.CpuName);
            var registeredGpuDeviceName = FirstHardwareInventoryValue(
                previous.RegisteredGpuDeviceName,
                previous.GpuDeviceName);
            var registeredRamSummary = FirstHardwareInventoryValue(
                previous.RegisteredRamSummary,
                previous.RamSummary);
            // Compares the current report with the registered baseline, not with the last save.
            // The flag therefore stays true on every save while CPU, GPU or RAM still differ from
            // that baseline.
            var hasHardwareChange = !IsSameHardwareInventoryValue(
                    registeredCpuName,
                    normalized.CpuName) ||
                !IsSameHardwareInventoryValue(
                    registeredGpuDeviceName,
                    normalized.GpuDeviceName) ||
                !IsSameRamHardwareInventoryValue(
                    registeredRamSummary,
                    normalized.RamSummary);
            // Keeps the time the change was first detected. If save A flags a change and save B
            // still differs, B keeps A's ChangedAtUtc. With no change, it is cleared to empty.
            var changedAtUtc = hasHardwareChange
                ? (string.IsNullOrWhiteSpace(previous.ChangedAtUtc)
                    ? FormatTimestampUtc(observedAtUtc)
                    : previous.ChangedAtUtc)
                : string.Empty;
            // The stored record is the new report plus the carried-forward baseline, the new
            // change state and a fresh UpdatedAtUtc. A change summary is built only when a change
            // is flagged.
            var persisted = normalized with
            {
                UpdatedAtUtc = FormatTimestampUtc(observedAtUtc),
                RegisteredCpuName = registeredCpuName,
                RegisteredGpuDeviceName = registeredGpuDeviceName,
                RegisteredRamSummary = registeredRamSummary,
                RegisteredAtUtc = registeredAtUtc,
                ChangedAtUtc = changedAtUtc,
                HasHardwareChange = hasHardwareChange,
                ChangeSummary = hasHardwareChange
                    ? BuildClientHardwareInventoryChangeSummary(
                        registeredCpuName,
                        normalized.CpuName,
                        registeredGpuDeviceName,
                        normalized.GpuDeviceName,
                        registeredRamSummary,
                        normalized.RamSummary)
                    : string.Empty
            };
            // The record is normalized again after the with-expression, then serialized and
            // encrypted with the current key.
            persisted = NormalizeClientHardwareInventorySnapshot(persisted);
            var persistedJson = JsonSerializer.Serialize(persisted, SerializerOptions);
            var encryptedPayload = EncryptionServices.Encrypt(
                persistedJson,
                encryptionKey);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO client_hardware_inventory (pc_number, current_hash, has_hardware_change, payload, updated_at_utc, changed_at_utc)
VALUES (@pcNumber, @currentHash, @hasHardwareChange, @payload, @updatedAtUtc, @changedAtUtc)
ON CONFLICT (pc_number) DO UPDATE SET
    current_hash = EXCLUDED.current_hash,
    has_hardware_change = EXCLUDED.has_hardware_change,
    payload = EXCLUDED.payload,
    updated_at_utc = EXCLUDED.updated_at_utc,
    changed_at_utc = EXCLUDED.changed_at_utc;
""";
            command.Parameters.AddWithValue("pcNumber", persisted.PcNumber);
            command.Parameters.AddWithValue("currentHash", currentHash);
            command.Parameters.AddWithValue("hasHardwareChange", persisted.HasHardwareChange);
            command.Parameters.AddWithValue("payload", encryptedPayload);
            command.Parameters.AddWithValue("updatedAtUtc", ParseTimestampUtc(persisted.UpdatedAtUtc));
            // changed_at_utc is written as NULL when there is no change or when ChangedAtUtc does
            // not parse.
            var changedAt = persisted.HasHardwareChange &&
                TryParseTimestampUtc(persisted.ChangedAtUtc, out var changedAtValue)
                ? (object)changedAtValue
                : DBNull.Value;
            command.Parameters.AddWithValue("changedAtUtc", changedAt);
            command.ExecuteNonQuery();
            transaction.Commit();
            return persisted;
        }
    }

    /// <summary>
    /// Normalizes every field of the request with a length limit and upserts it as one encrypted
    /// payload, without a transaction. Defaults: a blank status becomes "configure-failed", a blank
    /// app name becomes "Desktop", and an unparsable PreparedAtUtc becomes the save time. An
    /// invalid remote IP becomes empty, ports outside 1..65535 become 0, and the protocol version
    /// is clamped to 0..100. Providers without input-mode support always get "default".
    /// </summary>
    public RemoteControlClientSnapshot SaveRemoteControlClient(
        RemoteControlClientRegistrationRequest request)
    {
        EnsureCreated();
        var normalizedPcNumber = InputSecurity.NormalizeIdentifier(request.PcNumber, 64, "");
        if (string.IsNullOrWhiteSpace(normalizedPcNumber))
        {
            throw new InvalidOperationException("PC number is required.");
        }

        var updatedAtUtc = DateTime.UtcNow;
        var provider = RemoteControlProviders.Normalize(request.Provider);
        var normalized = new RemoteControlClientSnapshot(
            normalizedPcNumber,
            InputSecurity.NormalizePlainText(request.RustDeskId, 64, false),
            InputSecurity.NormalizePlainText(request.AccessPassword, 128, false),
            string.IsNullOrWhiteSpace(request.ClientStatus)
                ? "configure-failed"
                : InputSecurity.NormalizeIdentifier(
                    request.ClientStatus,
                    80,
                    "configure-failed"),
            InputSecurity.NormalizePlainText(request.ClientVersion, 80, false),
            InputSecurity.NormalizePlainText(request.ServerHost, 255, false),
            InputSecurity.NormalizePlainText(request.ServerKey, 1024, false),
            InputSecurity.NormalizePlainText(request.MachineName, 120, false),
            InputSecurity.NormalizePlainText(request.UserName, 120, false),
            FormatTimestampUtc(updatedAtUtc),
            LocalNetworkHelper.TryNormalizeIpAddress(
                request.RemoteIpAddress,
                out var normalizedRemoteIp)
                ? normalizedRemoteIp
                : string.Empty,
            LocalNetworkHelper.NormalizeIpAddressList(request.LocalIpAddresses),
            InputSecurity.NormalizeIdentifier(request.PrepareRequestId, 80, ""),
            TryParseTimestampUtc(request.PreparedAtUtc, out var preparedAtUtc)
                ? FormatTimestampUtc(preparedAtUtc)
                : FormatTimestampUtc(updatedAtUtc),
            provider,
            InputSecurity.NormalizePlainText(request.ConnectionHost, 255, false),
            NormalizeRemoteControlConnectionPort(request.ConnectionPort),
            InputSecurity.NormalizePlainText(
                string.IsNullOrWhiteSpace(request.MoonlightAppName)
                    ? "Desktop"
                    : request.MoonlightAppName,
                120,
                false),
            InputSecurity.NormalizePlainText(
                request.ConnectionUserName,
                120,
                false),
            InputSecurity.NormalizePlainText(
                request.ConnectionPassword,
                256,
                false),
            RemoteControlProviders.SupportsInputModes(provider)
                ? RemoteControlInputModes.Normalize(request.InputMode)
                : "default",
            InputSecurity.NormalizePlainText(request.VirtualHidInputHost, 255, false),
            NormalizeRemoteControlConnectionPort(request.VirtualHidInputPort),
            InputSecurity.NormalizePlainText(request.VirtualHidInputToken, 128, false),
            Math.Clamp(request.VirtualHidInputProtocolVersion, 0, 100));
        // The pc_number column holds this storage key, not the raw PC number, so one PC can have
        // one row per provider.
        var storageKey = BuildRemoteControlClientStorageKey(normalized.PcNumber, provider);
        var encryptionKey = GetCurrentEncryptionKey();
        var serializedPayload = JsonSerializer.Serialize(
            normalized,
            SerializerOptions);
        var encryptedPayload = EncryptionServices.Encrypt(
            serializedPayload,
            encryptionKey);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO remote_control_clients (pc_number, payload, updated_at_utc)
VALUES (@pcNumber, @payload, @updatedAtUtc)
ON CONFLICT (pc_number) DO UPDATE SET
    payload = EXCLUDED.payload,
    updated_at_utc = EXCLUDED.updated_at_utc;
""";
        command.Parameters.AddWithValue("pcNumber", storageKey);
        command.Parameters.AddWithValue("payload", encryptedPayload);
        // updated_at_utc is stored as a timestamp so LoadRemoteControlClients can filter on it.
        // The payload carries the same moment as text.
        command.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
        command.ExecuteNonQuery();
        return normalized;
    }

    /// <summary>
    /// Without a provider, the call is handled as RustDesk, whose storage key is the bare PC
    /// number.
    /// </summary>
    public void DeleteRemoteControlClient(string pcNumber)
        => DeleteRemoteControlClient(pcNumber, "rustdesk");

    /// <summary>
    /// A blank PC number returns silently. Only the row for the given provider is deleted; other
    /// providers' rows for the same PC remain.
    /// </summary>
    public void DeleteRemoteControlClient(string pcNumber, string provider)
    {
        EnsureCreated();
        var normalizedPcNumber = InputSecurity.NormalizeIdentifier(pcNumber, 64, "");
        if (string.IsNullOrWhiteSpace(normalizedPcNumber))
        {
            return;
        }

        var storageKey = BuildRemoteControlClientStorageKey(normalizedPcNumber, provider);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
DELETE FROM remote_control_clients
WHERE pc_number = @pcNumber;
""";
        command.Parameters.AddWithValue("pcNumber", storageKey);
        command.ExecuteNonQuery();
    }

    public RemoteControlClientSnapshot? LoadRemoteControlClient(string pcNumber)
        => LoadRemoteControlClient(pcNumber, "rustdesk");

    /// <summary>
    /// Returns null for a blank PC number, a missing row or a blank payload. Otherwise the payload
    /// is decrypted with the current key.
    /// </summary>
    public RemoteControlClientSnapshot? LoadRemoteControlClient(string pcNumber, string provider)
    {
        EnsureCreated();
        var normalizedPcNumber = InputSecurity.NormalizeIdentifier(pcNumber, 64, "");
        if (string.IsNullOrWhiteSpace(normalizedPcNumber))
        {
            return null;
        }

        var storageKey = BuildRemoteControlClientStorageKey(normalizedPcNumber, provider);
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM remote_control_clients
WHERE pc_number = @pcNumber
LIMIT 1;
""";
        command.Parameters.AddWithValue("pcNumber", storageKey);
        if (command.ExecuteScalar() is not string encryptedPayload ||
            string.IsNullOrWhiteSpace(encryptedPayload))
        {
            return null;
        }

        return ReadRemoteControlClientSnapshot(encryptedPayload, encryptionKey);
    }

    /// <summary>
    /// Returns the rows of every provider updated at or after the cutoff, which is inclusive.
    /// Ordering is by storage key, so provider-prefixed keys sort by their prefix rather than by PC
    /// number. Rows that read as null are dropped.
    /// </summary>
    public IReadOnlyList<RemoteControlClientSnapshot> LoadRemoteControlClients(DateTime cutoffUtc)
    {
        EnsureCreated();
        var normalizedCutoffUtc = NormalizeTimestampUtc(cutoffUtc);
        var encryptionKey = GetCurrentEncryptionKey();
        var snapshots = new List<RemoteControlClientSnapshot>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM remote_control_clients
WHERE updated_at_utc >= @cutoffUtc
ORDER BY pc_number ASC;
""";
        command.Parameters.AddWithValue("cutoffUtc", normalizedCutoffUtc);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var snapshot = ReadRemoteControlClientSnapshot(
                reader.GetString(0),
                encryptionKey);
            if (snapshot is not null)
            {
                snapshots.Add(snapshot);
            }
        }

        return snapshots;
    }

    /// <summary>
    /// Builds the key for the pc_number column and normalizes both inputs itself, so callers may
    /// pass raw values. RustDesk gives the bare number, such as PC-01. Any other provider
    /// normalized to p gives p:PC-01.
    /// </summary>
    private static string BuildRemoteControlClientStorageKey(string pcNumber, string provider)
    {
        var normalizedPcNumber = InputSecurity.NormalizeIdentifier(pcNumber, 64, "");
        var normalizedProvider = RemoteControlProviders.Normalize(provider);
        if (!RemoteControlProviders.IsRustDesk(normalizedProvider))
        {
            return normalizedProvider + ":" + normalizedPcNumber;
        }

        return normalizedPcNumber;
    }

    /// <summary>
    /// 0 means "no port". For example, 70000 and -1 become 0, while 3389 passes through unchanged.
    /// </summary>
    private static int NormalizeRemoteControlConnectionPort(int port)
    {
        if (port < 1 || port > 65535)
        {
            return 0;
        }

        return port;
    }

    /// <summary>
    /// Streams payloads in sort_order, then row_key order, with SequentialAccess, and reuses one
    /// decrypt reader for every row. includeHistoryFields is passed on to the deserializer, and
    /// rows that read as null are skipped.
    /// </summary>
    public IReadOnlyList<MemberProfileSnapshot> LoadMembers(bool includeHistoryFields = true)
    {
        EnsureCreated();
        var members = new List<MemberProfileSnapshot>();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM members ORDER BY sort_order ASC, row_key ASC;";
        using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
        using var jsonDecryptReader = new EncryptionServices.JsonDecryptReader(encryptionKey);

        while (reader.Read())
        {
            var encryptedPayload = reader.GetString(0);
            var snapshot = DeserializeMemberProfileWithReader(
                jsonDecryptReader,
                encryptedPayload,
                includeHistoryFields);
            if (snapshot is not null)
            {
                members.Add(snapshot);
            }
        }

        return members;
    }

    /// <summary>
    /// Maps member id to verification history by decrypting each full payload into the narrow
    /// history type. Values are trimmed, and rows with an empty id or empty history are skipped.
    /// Ids compare case-insensitively, and TryAdd keeps the first row in sort order when an id
    /// repeats.
    /// </summary>
    public IReadOnlyDictionary<string, string> LoadMemberVerificationHistories()
    {
        EnsureCreated();
        var histories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM members ORDER BY sort_order ASC, row_key ASC;";
        using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);

        while (reader.Read())
        {
            var encryptedPayload = reader.GetString(0);
            var payload = JsonSerializer.Deserialize<MemberVerificationHistoryPayload>(
                EncryptionServices.Decrypt(encryptedPayload, encryptionKey),
                SerializerOptions);
            var memberId = (payload?.MemberId ?? string.Empty).Trim();
            var verificationHistory = (payload?.VerificationHistory ?? string.Empty).Trim();
            if (memberId.Length == 0 || verificationHistory.Length == 0)
            {
                continue;
            }

            histories.TryAdd(memberId, verificationHistory);
        }

        return histories;
    }

    /// <summary>
    /// True only when the meta row exists and matches the current sanitize version exactly. A
    /// missing row or any other value gives false.
    /// </summary>
    public bool IsMemberPayloadSanitized()
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", MemberPayloadSanitizedVersionMetaKey);
        return command.ExecuteScalar() is string storedVersion &&
            string.Equals(storedVersion, CurrentMemberPayloadSanitizedVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// Loads the full profile, history fields included, and discards the lookup source.
    /// </summary>
    public MemberProfileSnapshot? LoadMember(string memberId)
        => LoadMember(memberId, out _);

    /// <summary>
    /// lookupSource is set by LoadMemberCore to describe how the member was found.
    /// </summary>
    public MemberProfileSnapshot? LoadMember(string memberId, out string? lookupSource)
        => LoadMemberCore(memberId, includeHistoryFields: true, out lookupSource);

    /// <summary>
    /// Loads the same member without history fields.
    /// </summary>
    public MemberProfileSnapshot? LoadMemberSummary(string memberId)
        => LoadMemberCore(memberId, includeHistoryFields: false, out _);

    /// <summary>
    /// Both by-id loaders share one core call. This one returns the list from the result tuple, and
    /// the method below returns the map.
    /// </summary>
    public IReadOnlyList<MemberProfileSnapshot> LoadMemberSummariesByIds(IEnumerable<string> memberIds)
        => LoadMemberSummariesByIdsCore(memberIds).Item1;

    public IReadOnlyDictionary<string, MemberProfileSnapshot> LoadMemberSummaryMapByIds(IEnumerable<string> memberIds)
        => LoadMemberSummariesByIdsCore(memberIds).Item2;
}

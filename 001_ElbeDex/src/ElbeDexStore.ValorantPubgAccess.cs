/*
 * Stores and reads Riot League, Riot Valorant and PUBG game-data snapshots in PostgreSQL tables,
 * where each row keeps an encrypted JSON payload next to plain columns used for filtering,
 * ordering and counting. Saves run in one transaction that normalizes the snapshot, may keep an
 * already processed row, upserts, removes duplicates, prunes and records a last-saved timestamp in
 * the meta table. Loads normalize their inputs, may prune first in a separate committed
 * transaction, pick one fixed SQL text by which filters are present, then decrypt each payload
 * with one shared reader and skip rows that read as null. Every public entry point calls
 * EnsureCreated before opening a connection.
 */
using System.Globalization;
using System.Text.Json;
using Npgsql;
using System.Data;

namespace ElbeDex;

// PostgreSQL-backed storage. Data is stored as encrypted JSON payloads keyed by unique IDs.
public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Removes replay metadata from League rows whose game ended before the retention cutoff and
    /// returns how many rows were rewritten. The select and the updates share one transaction, so
    /// the rows chosen are the rows rewritten. Rows whose payload does not read, has no replay
    /// metadata, or is judged not yet expired are left as they are.
    /// </summary>
    public int ClearExpiredRiotLeagueReplayMetadata(DateTime? utcNow = null)
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        // Lets a caller pass a fixed time; the cutoff is that time minus
        // RiotLeagueReplayMetadataRetentionDays, so a larger retention moves the cutoff further
        // back and selects fewer rows.
        var normalizedUtcNow = NormalizeTimestampUtc(utcNow ?? DateTime.UtcNow);
        var cutoffUtc = normalizedUtcNow.AddDays(-RiotLeagueReplayMetadataRetentionDays);
        // Updates are collected in memory first because Npgsql allows only one open reader per
        // connection, so no update can run until the reader below is disposed.
        var updates = new List<(string RowKey, RiotLeagueGameDataSnapshot Snapshot)>();
        using var connection = OpenConnection();
        using var tx = connection.BeginTransaction();
        using (var loadCommand = connection.CreateCommand())
        {
            loadCommand.Transaction = tx;
            loadCommand.CommandText = """
SELECT row_key, payload
FROM riot_league_game_data
WHERE ended_at_utc < @cutoffUtc;
""";
            // The ended_at_utc filter in SQL only narrows the candidates; the expiry test on the
            // decrypted snapshot still decides each row.
            loadCommand.Parameters.AddWithValue("cutoffUtc", cutoffUtc);
            using var reader = loadCommand.ExecuteReader();
            while (reader.Read())
            {
                // Payloads are decrypted with the current key; a payload that yields null is
                // skipped rather than rewritten.
                var snapshot = ReadRiotLeagueGameDataPayload(reader.GetString(1), encryptionKey);
                if (snapshot is null
                    || !HasRiotLeagueReplayMetadata(snapshot)
                    || !IsRiotLeagueReplayMetadataExpired(snapshot, cutoffUtc))
                {
                    continue;
                }

                // Column 0 is row_key, kept so the update can target the same row; the snapshot
                // stored is the copy with its replay metadata cleared.
                updates.Add((reader.GetString(0), ClearRiotLeagueReplayMetadata(snapshot)));
            }
        }

        // With nothing to rewrite the transaction is still committed, so the method returns 0
        // without having sent any update.
        if (updates.Count == 0)
        {
            tx.Commit();
            return 0;
        }

        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = tx;
        updateCommand.CommandText = """
UPDATE riot_league_game_data
SET payload = @payload,
    updated_at_utc = @updatedAtUtc
WHERE row_key = @rowKey;
""";
        foreach (var update in updates)
        {
            // One command object is reused for every row, so its parameters must be cleared before
            // each row's values are added.
            updateCommand.Parameters.Clear();
            // The snapshot is normalized again and serialized with the shared SerializerOptions,
            // then encrypted with the key used for reading.
            var normalized = NormalizeRiotLeagueGameDataForStorage(update.Snapshot);
            var json = JsonSerializer.Serialize(normalized, SerializerOptions);
            updateCommand.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(json, encryptionKey));
            // updated_at_utc records the real time of the write, not the utcNow argument, so a
            // caller passing a past time still gets current update stamps.
            updateCommand.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
            updateCommand.Parameters.AddWithValue("rowKey", update.RowKey);
            updateCommand.ExecuteNonQuery();
        }

        tx.Commit();
        // The returned count is the number of rows sent an update, after the whole batch committed
        // together.
        return updates.Count;
    }

    /// <summary>
    /// Saves one Valorant snapshot and reports success, a message, and the normalized DataId and
    /// SessionId. A blank SessionId after normalization fails with empty ids before any connection
    /// is opened. Otherwise the order inside the transaction is: keep-existing check, upsert,
    /// duplicate removal, age pruning, then the last-saved meta stamp, all committed together.
    /// </summary>
    public RiotValorantGameDataSyncResult SaveRiotValorantGameData(RiotValorantGameDataSnapshot snapshot)
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = NormalizeRiotValorantGameDataForStorage(snapshot);
        if (string.IsNullOrWhiteSpace(normalized.SessionId))
        {
            return new RiotValorantGameDataSyncResult(false, "SessionId is required.", string.Empty, string.Empty);
        }

        using (var connection = OpenConnection())
        using (var tx = connection.BeginTransaction())
        {
            // When the stored row should be kept, the transaction is committed with no change and
            // the call still reports success, so a resubmission of processed data is not treated
            // as an error.
            if (ShouldKeepExistingProcessedRiotValorantGameData(connection, tx, normalized, encryptionKey))
            {
                tx.Commit();
                return new RiotValorantGameDataSyncResult(
                    true,
                    "Processed Riot Valorant game data already exists.",
                    normalized.DataId,
                    normalized.SessionId);
            }

            UpsertRiotValorantGameData(connection, tx, normalized, encryptionKey);
            // Duplicate removal runs after the upsert so the new row is present and the other rows
            // matching this snapshot are the ones removed.
            RemoveDuplicateRiotValorantGameData(connection, tx, normalized);
            PruneRiotValorantGameData(connection, tx, DateTime.UtcNow);
            // The meta value is written in the round-trip "O" format with the invariant culture,
            // so it parses back to the same UTC instant.
            UpsertMeta(connection, tx, LastRiotValorantGameDataSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

            tx.Commit();
        }

        return new RiotValorantGameDataSyncResult(
            true,
            "Riot Valorant game data was saved.",
            normalized.DataId,
            normalized.SessionId);
    }

    /// <summary>
    /// Public read with no mission-member restriction; it passes null so the core skips that
    /// filter.
    /// </summary>
    public IReadOnlyList<RiotValorantGameDataSnapshot> LoadRiotValorantGameData(
        string storeId = "",
        int maxCount = 500,
        string userName = "")
    {
        return LoadRiotValorantGameDataCore(storeId, maxCount, userName, null);
    }

    /// <summary>
    /// Loads up to maxCount Valorant snapshots, newest ended first, optionally filtered by store
    /// id, user name and mission member. Store id is cut to 80 characters and user name to 120 and
    /// trimmed; an empty value means no filter on that column.
    /// </summary>
    private IReadOnlyList<RiotValorantGameDataSnapshot> LoadRiotValorantGameDataCore(
        string storeId,
        int maxCount,
        string userName,
        string? missionMemberId)
    {
        // Measures this load for telemetry; the scope is disposed when the method returns, after
        // every row has been read.
        using var work = WorkAllocationTelemetry.Measure(MeasuredWork.ValorantLoad);
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80, "");
        var normalizedUserName = InputSecurity.NormalizePlainText(userName, 120, false)
            .Trim();
        // Bounds the row count: a maxCount of 0 or below becomes 1, and a value above
        // MaxRetainedRiotValorantGameDataRows becomes that maximum.
        var normalizedMaxCount = Math.Clamp(maxCount, 1, MaxRetainedRiotValorantGameDataRows);
        var now = DateTime.UtcNow;
        var staleSyncCutoffUtc = GetMarketingParticipantStaleSyncCutoffUtc(now);
        var results = new List<RiotValorantGameDataSnapshot>();

        using var connection = OpenConnection();
        // Stale rows are pruned in their own transaction and committed before the select, so the
        // read sees the pruned table; ShouldPruneRiotValorantGameDataForRead decides whether this
        // read does it.
        if (ShouldPruneRiotValorantGameDataForRead(now))
        {
            using var pruneTx = connection.BeginTransaction();
            PruneStaleRiotValorantGameData(connection, pruneTx, staleSyncCutoffUtc);
            pruneTx.Commit();
        }
        using var command = connection.CreateCommand();
        // The four SQL variants cover every mix of store id and user name; each orders by
        // ended_at_utc then row_key, both descending, so equal end times still give a stable
        // order.
        var hasStoreId = !string.IsNullOrWhiteSpace(normalizedStoreId);
        var hasUserName = !string.IsNullOrWhiteSpace(normalizedUserName);
        if (!hasStoreId && !hasUserName)
        {
            command.CommandText = """
SELECT payload
FROM riot_valorant_game_data
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit;
""";
        }
        else if (hasStoreId && hasUserName)
        {
            command.CommandText = """
SELECT payload
FROM riot_valorant_game_data
WHERE store_id = @storeId
  AND user_name = @userName
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit;
""";
            command.Parameters.AddWithValue("storeId", normalizedStoreId);
            command.Parameters.AddWithValue("userName", normalizedUserName);
        }
        else if (hasUserName)
        {
            command.CommandText = """
SELECT payload
FROM riot_valorant_game_data
WHERE user_name = @userName
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit;
""";
            command.Parameters.AddWithValue("userName", normalizedUserName);
        }
        else
        {
            command.CommandText = """
SELECT payload
FROM riot_valorant_game_data
WHERE store_id = @storeId
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit;
""";
            command.Parameters.AddWithValue("storeId", normalizedStoreId);
        }

        if (missionMemberId is not null)
        {
            // The mission-member restriction is applied to the command after its base SQL and
            // parameters are set, and only when an id was passed.
            ApplyGameMissionMemberRead(command, "riot_valorant_game_data", missionMemberId);
        }
        // The limit parameter is added after any filter parameters, and every variant uses it.
        command.Parameters.AddWithValue("limit", normalizedMaxCount);

        using var reader = command.ExecuteReader();
        // One decrypt reader, built for game data with the current key, is reused for all rows and
        // disposed with the method.
        using var decrypt = EncryptionServices.JsonDecryptReader.ForGameData(encryptionKey);
        while (reader.Read())
        {
            var payload = reader.GetString(0);
            // Telemetry counts the characters of the encrypted payload as read, before decryption.
            work.AddInputCharacters(payload.Length);
            var snapshot = ReadRiotValorantGameDataWithReader(payload, decrypt);
            // Rows that read as null are skipped, so the list can hold fewer items than the limit.
            if (snapshot is not null)
            {
                results.Add(snapshot);
            }
        }

        return results;
    }

    /// <summary>
    /// Finds one Valorant snapshot by data id or session id, both compared against row_key,
    /// optionally limited to a store. With dataId empty and sessionId "abc", only the row whose
    /// row_key is "abc" matches; with both ids empty the method returns null without querying.
    /// </summary>
    public RiotValorantGameDataSnapshot? LoadRiotValorantGameDataByIdentity(
        string storeId = "",
        string dataId = "",
        string sessionId = "")
    {
        EnsureCreated();

        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80, "");
        var normalizedDataId = InputSecurity.NormalizeIdentifier(dataId, 120, "");
        var normalizedSessionId = InputSecurity.NormalizeIdentifier(sessionId, 120, "");
        if (string.IsNullOrWhiteSpace(normalizedDataId) && string.IsNullOrWhiteSpace(normalizedSessionId))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // An empty @storeId disables the store filter; if data id and session id match two rows,
        // ordering by updated_at_utc descending returns the one updated most recently.
        command.CommandText = """
SELECT payload
FROM riot_valorant_game_data
WHERE (@storeId = '' OR store_id = @storeId)
  AND (
        (@dataId <> '' AND row_key = @dataId)
     OR (@sessionId <> '' AND row_key = @sessionId)
  )
ORDER BY updated_at_utc DESC, row_key DESC
LIMIT 1;
""";
        command.Parameters.AddWithValue("storeId", normalizedStoreId);
        command.Parameters.AddWithValue("dataId", normalizedDataId);
        command.Parameters.AddWithValue("sessionId", normalizedSessionId);

        // ExecuteScalar gives null when no row matches, and the result is then null without any
        // decryption.
        var payload = command.ExecuteScalar() as string;
        return payload is null ? null : ReadRiotValorantGameDataPayload(payload, encryptionKey);
    }

    /// <summary>
    /// Returns one page of Valorant snapshots and the matching total. Unless includeUnverified is
    /// set, rows count as visible when they are not failed and have match data, or when they are
    /// pending, processing or api-unavailable, completed normally, have local game data, a
    /// participant id and an end time within the pending window.
    /// </summary>
    public RiotValorantGameDataPageSnapshot LoadRiotValorantGameDataPage(
        string storeId = "",
        int page = 1,
        int pageSize = 50,
        bool includeUnverified = false)
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80, "");
        // Page is held to 1..100000 and page size to 1..200, so page 0 reads the first page and a
        // size of 1000 reads 200 rows.
        var normalizedPage = Math.Clamp(page, 1, 100000);
        var normalizedPageSize = Math.Clamp(pageSize, 1, 200);
        var offset = CalculateQueryPageOffset(normalizedPage, normalizedPageSize);
        var now = DateTime.UtcNow;
        // The pending window reaches back RiotGameDataParticipantPendingVisibilityDays from now;
        // pending rows that ended earlier fall out of both the count and the page.
        var pendingCutoffUtc = now.AddDays(-RiotGameDataParticipantPendingVisibilityDays);
        var staleSyncCutoffUtc = GetMarketingParticipantStaleSyncCutoffUtc(now);
        var results = new List<RiotValorantGameDataSnapshot>();
        using var connection = OpenConnection();
        // Hidden rows are pruned only for the participant view; a call with includeUnverified set
        // never prunes here.
        if (!includeUnverified && ShouldPruneRiotValorantGameDataForRead(now))
        {
            using var pruneTx = connection.BeginTransaction();
            PruneHiddenRiotValorantGameData(connection, pruneTx, pendingCutoffUtc, staleSyncCutoffUtc);
            pruneTx.Commit();
        }
        // The count query uses the same WHERE clause as the page query, so totalCount matches the
        // rows the pages are drawn from.
        var totalCount = 0;
        using (var countCommand = connection.CreateCommand())
        {
            if (string.IsNullOrWhiteSpace(normalizedStoreId))
            {
                countCommand.CommandText = """
SELECT COUNT(*)
FROM riot_valorant_game_data
WHERE (@includeUnverified OR (processing_status <> 'failed' AND has_match_data = TRUE)
    OR (processing_status IN ('pending', 'processing', 'api-unavailable')
        AND completed_normally = TRUE
        AND has_local_game_data = TRUE
        AND participant_id <> ''
        AND ended_at_utc >= @pendingCutoffUtc));
""";
            }
            else
            {
                countCommand.CommandText = """
SELECT COUNT(*)
FROM riot_valorant_game_data
WHERE store_id = @storeId
  AND (@includeUnverified OR (processing_status <> 'failed' AND has_match_data = TRUE)
    OR (processing_status IN ('pending', 'processing', 'api-unavailable')
        AND completed_normally = TRUE
        AND has_local_game_data = TRUE
        AND participant_id <> ''
        AND ended_at_utc >= @pendingCutoffUtc));
""";
                countCommand.Parameters.AddWithValue("storeId", normalizedStoreId);
            }
            countCommand.Parameters.AddWithValue("includeUnverified", includeUnverified);
            countCommand.Parameters.AddWithValue("pendingCutoffUtc", pendingCutoffUtc);
            // COUNT(*) returns a PostgreSQL bigint, so it is converted to int with the invariant
            // culture.
            totalCount = Convert.ToInt32(countCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        using var command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(normalizedStoreId))
        {
            command.CommandText = """
SELECT payload
FROM riot_valorant_game_data
WHERE (@includeUnverified OR (processing_status <> 'failed' AND has_match_data = TRUE)
    OR (processing_status IN ('pending', 'processing', 'api-unavailable')
        AND completed_normally = TRUE
        AND has_local_game_data = TRUE
        AND participant_id <> ''
        AND ended_at_utc >= @pendingCutoffUtc))
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit OFFSET @offset;
""";
        }
        else
        {
            command.CommandText = """
SELECT payload
FROM riot_valorant_game_data
WHERE store_id = @storeId
  AND (@includeUnverified OR (processing_status <> 'failed' AND has_match_data = TRUE)
    OR (processing_status IN ('pending', 'processing', 'api-unavailable')
        AND completed_normally = TRUE
        AND has_local_game_data = TRUE
        AND participant_id <> ''
        AND ended_at_utc >= @pendingCutoffUtc))
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit OFFSET @offset;
""";
            command.Parameters.AddWithValue("storeId", normalizedStoreId);
        }

        command.Parameters.AddWithValue("includeUnverified", includeUnverified);
        command.Parameters.AddWithValue("pendingCutoffUtc", pendingCutoffUtc);
        command.Parameters.AddWithValue("limit", normalizedPageSize);
        command.Parameters.AddWithValue("offset", offset);

        using var reader = command.ExecuteReader();
        using var decrypt = EncryptionServices.JsonDecryptReader.ForGameData(encryptionKey);
        while (reader.Read())
        {
            var snapshot = ReadRiotValorantGameDataWithReader(reader.GetString(0), decrypt);
            // A second visibility check on the decrypted snapshot runs in memory, so a page may
            // hold fewer than pageSize items while totalCount still counts every SQL match.
            if (snapshot is not null
                && (includeUnverified
                    || IsRiotValorantGameDataVisibleForParticipants(snapshot, now)))
            {
                results.Add(snapshot);
            }
        }

        return new RiotValorantGameDataPageSnapshot(results, totalCount, normalizedPage, normalizedPageSize);
    }

    /// <summary>
    /// Runs the age-based Valorant prune in its own transaction and returns the number of rows
    /// removed; utcNow defaults to the current time.
    /// </summary>
    public int PruneRiotValorantGameData(DateTime? utcNow = null)
    {
        EnsureCreated();

        using var connection = OpenConnection();
        using var tx = connection.BeginTransaction();
        var removedCount = PruneRiotValorantGameData(connection, tx, utcNow ?? DateTime.UtcNow);
        tx.Commit();
        return removedCount;
    }

    /// <summary>
    /// Saves one PUBG snapshot with the same steps as the Valorant save, plus two gates at the
    /// start: invalid stored rows are removed, and a snapshot that is not confirmed local-replay
    /// data is refused.
    /// </summary>
    public PubgGameDataSyncResult SavePubgGameData(PubgGameDataSnapshot snapshot)
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = NormalizePubgGameDataForStorage(snapshot);
        if (string.IsNullOrWhiteSpace(normalized.SessionId))
        {
            return new PubgGameDataSyncResult(false, "SessionId is required.", string.Empty, string.Empty);
        }

        using (var connection = OpenConnection())
        using (var tx = connection.BeginTransaction())
        {
            // Invalid stored rows are removed first, in the same transaction, and that removal is
            // committed even when the new snapshot is refused below.
            RemoveInvalidPubgGameData(connection, tx, encryptionKey);
            // A refused snapshot returns a failure that still carries its normalized DataId and
            // SessionId, and nothing is upserted for it.
            if (!PubgSubmissionRules.IsConfirmedLocalReplayGameData(normalized))
            {
                tx.Commit();
                return new PubgGameDataSyncResult(
                    false,
                    "PUBG game data was removed and was not saved because it was not confirmed local-player replay data.",
                    normalized.DataId,
                    normalized.SessionId);
            }

            // An existing processed row wins, as in the Valorant save; the call commits and
            // reports success without writing.
            if (ShouldKeepExistingProcessedPubgGameData(connection, tx, normalized, encryptionKey))
            {
                tx.Commit();
                return new PubgGameDataSyncResult(
                    true,
                    "Processed PUBG game data already exists.",
                    normalized.DataId,
                    normalized.SessionId);
            }

            UpsertPubgGameData(connection, tx, normalized, encryptionKey);
            // Duplicates are removed after the upsert, then age pruning and the last-saved meta
            // stamp follow in the same transaction.
            RemoveDuplicatePubgGameData(connection, tx, normalized);
            PrunePubgGameData(connection, tx, DateTime.UtcNow);
            UpsertMeta(connection, tx, LastPubgGameDataSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

            tx.Commit();
        }

        return new PubgGameDataSyncResult(
            true,
            "PUBG game data was saved.",
            normalized.DataId,
            normalized.SessionId);
    }

    public IReadOnlyList<PubgGameDataSnapshot> LoadPubgGameData(
        string storeId = "",
        int maxCount = 500,
        string userName = "")
    {
        return LoadPubgGameDataCore(storeId, maxCount, userName, null);
    }

    /// <summary>
    /// Loads up to maxCount PUBG snapshots, newest ended first, with the same filters, limits and
    /// query variants as the Valorant core load.
    /// </summary>
    private IReadOnlyList<PubgGameDataSnapshot> LoadPubgGameDataCore(
        string storeId,
        int maxCount,
        string userName,
        string? missionMemberId)
    {
        using var work = WorkAllocationTelemetry.Measure(MeasuredWork.PubgLoad);
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80, "");
        var normalizedUserName = InputSecurity.NormalizePlainText(userName, 120, false)
            .Trim();
        // maxCount is bounded by MaxRetainedPubgGameDataRows, with 1 as the minimum.
        var normalizedMaxCount = Math.Clamp(maxCount, 1, MaxRetainedPubgGameDataRows);
        var now = DateTime.UtcNow;
        var staleSyncCutoffUtc = GetMarketingParticipantStaleSyncCutoffUtc(now);
        var results = new List<PubgGameDataSnapshot>();

        using var connection = OpenConnection();
        // When pruning is due, invalid rows are removed before stale ones, both in one transaction
        // committed before the read.
        if (ShouldPrunePubgGameDataForRead(now))
        {
            using var pruneTx = connection.BeginTransaction();
            RemoveInvalidPubgGameData(connection, pruneTx, encryptionKey);
            PruneStalePubgGameData(connection, pruneTx, staleSyncCutoffUtc);
            pruneTx.Commit();
        }
        using var command = connection.CreateCommand();
        var hasStoreId = !string.IsNullOrWhiteSpace(normalizedStoreId);
        var hasUserName = !string.IsNullOrWhiteSpace(normalizedUserName);
        if (!hasStoreId && !hasUserName)
        {
            command.CommandText = """
SELECT payload
FROM pubg_game_data
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit;
""";
        }
        else if (hasStoreId && hasUserName)
        {
            command.CommandText = """
SELECT payload
FROM pubg_game_data
WHERE store_id = @storeId
  AND user_name = @userName
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit;
""";
            command.Parameters.AddWithValue("storeId", normalizedStoreId);
            command.Parameters.AddWithValue("userName", normalizedUserName);
        }
        else if (hasUserName)
        {
            command.CommandText = """
SELECT payload
FROM pubg_game_data
WHERE user_name = @userName
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit;
""";
            command.Parameters.AddWithValue("userName", normalizedUserName);
        }
        else
        {
            command.CommandText = """
SELECT payload
FROM pubg_game_data
WHERE store_id = @storeId
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit;
""";
            command.Parameters.AddWithValue("storeId", normalizedStoreId);
        }

        if (missionMemberId is not null)
        {
            // Same mission-member restriction as the Valorant load, applied to the pubg_game_data
            // table.
            ApplyGameMissionMemberRead(command, "pubg_game_data", missionMemberId);
        }
        command.Parameters.AddWithValue("limit", normalizedMaxCount);

        using var reader = command.ExecuteReader();
        using var decrypt = EncryptionServices.JsonDecryptReader.ForGameData(encryptionKey);
        while (reader.Read())
        {
            var payload = reader.GetString(0);
            work.AddInputCharacters(payload.Length);
            var snapshot = ReadPubgGameDataWithReader(payload, decrypt);
            if (snapshot is not null)
            {
                results.Add(snapshot);
            }
        }

        return results;
    }

    /// <summary>
    /// Same identity lookup as the Valorant version, against pubg_game_data: data id or session id
    /// matched to row_key, store id optional, most recently updated row returned.
    /// </summary>
    public PubgGameDataSnapshot? LoadPubgGameDataByIdentity(
        string storeId = "",
        string dataId = "",
        string sessionId = "")
    {
        EnsureCreated();

        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80, "");
        var normalizedDataId = InputSecurity.NormalizeIdentifier(dataId, 120, "");
        var normalizedSessionId = InputSecurity.NormalizeIdentifier(sessionId, 120, "");
        if (string.IsNullOrWhiteSpace(normalizedDataId) && string.IsNullOrWhiteSpace(normalizedSessionId))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM pubg_game_data
WHERE (@storeId = '' OR store_id = @storeId)
  AND (
        (@dataId <> '' AND row_key = @dataId)
     OR (@sessionId <> '' AND row_key = @sessionId)
  )
ORDER BY updated_at_utc DESC, row_key DESC
LIMIT 1;
""";
        command.Parameters.AddWithValue("storeId", normalizedStoreId);
        command.Parameters.AddWithValue("dataId", normalizedDataId);
        command.Parameters.AddWithValue("sessionId", normalizedSessionId);

        var payload = command.ExecuteScalar() as string;
        return payload is null ? null : ReadPubgGameDataPayload(payload, encryptionKey);
    }

    /// <summary>
    /// Returns one PUBG page with its total and per-shard counts. Unlike the Valorant page, neither
    /// the count nor the page query filters on status; includeUnverified only controls whether the
    /// pruning step runs first.
    /// </summary>
    public PubgGameDataPageSnapshot LoadPubgGameDataPage(
        string storeId = "",
        int page = 1,
        int pageSize = 50,
        bool includeUnverified = false)
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80, "");
        var normalizedPage = Math.Clamp(page, 1, 100000);
        var normalizedPageSize = Math.Clamp(pageSize, 1, 200);
        var offset = CalculateQueryPageOffset(normalizedPage, normalizedPageSize);
        var now = DateTime.UtcNow;
        var staleSyncCutoffUtc = GetMarketingParticipantStaleSyncCutoffUtc(now);
        var results = new List<PubgGameDataSnapshot>();
        using var connection = OpenConnection();
        if (!includeUnverified && ShouldPrunePubgGameDataForRead(now))
        {
            using var pruneTx = connection.BeginTransaction();
            RemoveInvalidPubgGameData(connection, pruneTx, encryptionKey);
            PruneStalePubgGameData(connection, pruneTx, staleSyncCutoffUtc);
            pruneTx.Commit();
        }
        var totalCount = 0;
        // The shard counts stay 0 if the count query returns no row.
        var kakaoCount = 0;
        var steamCount = 0;
        var unconfirmedCount = 0;
        using (var countCommand = connection.CreateCommand())
        {
            if (string.IsNullOrWhiteSpace(normalizedStoreId))
            {
                // One scan gives the total, the steam count, the kakao count and all other rows;
                // COALESCE places a null shard among the others, so the three parts add up to the
                // total.
                countCommand.CommandText = """
SELECT COUNT(*),
       COUNT(*) FILTER (WHERE shard = 'steam'),
       COUNT(*) FILTER (WHERE shard = 'kakao'),
       COUNT(*) FILTER (WHERE COALESCE(shard, '') NOT IN ('steam', 'kakao'))
FROM pubg_game_data;
""";
            }
            else
            {
                countCommand.CommandText = """
SELECT COUNT(*),
       COUNT(*) FILTER (WHERE shard = 'steam'),
       COUNT(*) FILTER (WHERE shard = 'kakao'),
       COUNT(*) FILTER (WHERE COALESCE(shard, '') NOT IN ('steam', 'kakao'))
FROM pubg_game_data
WHERE store_id = @storeId;
""";
                countCommand.Parameters.AddWithValue("storeId", normalizedStoreId);
            }

            using var countReader = countCommand.ExecuteReader();
            if (countReader.Read())
            {
                totalCount = Convert.ToInt32(countReader.GetValue(0), CultureInfo.InvariantCulture);
                // Column 1 is steam and column 2 is kakao, matching the order of the FILTER
                // expressions in the SQL.
                steamCount = Convert.ToInt32(countReader.GetValue(1), CultureInfo.InvariantCulture);
                kakaoCount = Convert.ToInt32(countReader.GetValue(2), CultureInfo.InvariantCulture);
                unconfirmedCount = Convert.ToInt32(countReader.GetValue(3), CultureInfo.InvariantCulture);
            }
        }

        using var command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(normalizedStoreId))
        {
            command.CommandText = """
SELECT payload
FROM pubg_game_data
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit OFFSET @offset;
""";
        }
        else
        {
            command.CommandText = """
SELECT payload
FROM pubg_game_data
WHERE store_id = @storeId
ORDER BY ended_at_utc DESC, row_key DESC
LIMIT @limit OFFSET @offset;
""";
            command.Parameters.AddWithValue("storeId", normalizedStoreId);
        }

        command.Parameters.AddWithValue("limit", normalizedPageSize);
        command.Parameters.AddWithValue("offset", offset);

        using var reader = command.ExecuteReader();
        using var decrypt = EncryptionServices.JsonDecryptReader.ForGameData(encryptionKey);
        while (reader.Read())
        {
            // Rows that read as null are dropped from the page, so it may hold fewer items than
            // the page size while the counts still include them.
            var snapshot = ReadPubgGameDataWithReader(reader.GetString(0), decrypt);
            if (snapshot is not null)
            {
                results.Add(snapshot);
            }
        }

        return new PubgGameDataPageSnapshot(
            results,
            totalCount,
            normalizedPage,
            normalizedPageSize,
            steamCount,
            kakaoCount,
            unconfirmedCount);
    }

    /// <summary>
    /// Removes invalid PUBG rows and then age-prunes, both in one transaction, and returns the sum
    /// of the two removal counts.
    /// </summary>
    public int PrunePubgGameData(DateTime? utcNow = null)
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var tx = connection.BeginTransaction();
        var removedCount = RemoveInvalidPubgGameData(connection, tx, encryptionKey);
        removedCount += PrunePubgGameData(connection, tx, utcNow ?? DateTime.UtcNow);
        tx.Commit();
        return removedCount;
    }

    /// <summary>
    /// Removes only invalid PUBG rows, without age pruning, and returns how many were removed.
    /// </summary>
    public int RemoveUnconfirmedPubgGameData()
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var tx = connection.BeginTransaction();
        var removedCount = RemoveInvalidPubgGameData(connection, tx, encryptionKey);
        tx.Commit();
        return removedCount;
    }
}

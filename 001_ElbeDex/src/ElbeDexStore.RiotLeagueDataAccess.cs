/*
 * Saves, reads, summarizes and prunes per-session game records in a PostgreSQL table whose payload
 * column is encrypted JSON, and writes and prunes operation logs. Each save normalizes the
 * snapshot, requires a session id, and then in one transaction removes unsupported data, keeps an
 * already-processed row, or upserts the row and then dedupes and prunes; every path that writes
 * also stamps the last-saved meta key. Heartbeats try a cheap in-place update first and fall back
 * to the full save. Reads decrypt each payload with one shared decrypt reader and drop rows the
 * classifier rejects. Rejected row keys are deleted only after the reader is closed, because the
 * connection cannot run another command while a reader is open.
 */
using System.Text;
using System.Text.Json;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Returns a failed result only for a missing session id. The other three outcomes (removed or
    /// skipped, kept as processed, saved) all succeed and echo the normalized data id and session
    /// id.
    /// </summary>
    public RiotLeagueGameDataSyncResult SaveRiotLeagueGameData(RiotLeagueGameDataSnapshot snapshot)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        // Normalization runs before validation, so the session id is checked in its normalized
        // form. The empty-identity result is returned before any connection is opened.
        var normalizedSnapshot = NormalizeRiotLeagueGameDataForStorage(snapshot);
        if (string.IsNullOrWhiteSpace(normalizedSnapshot.SessionId))
        {
            return new RiotLeagueGameDataSyncResult(false, "SessionId is required.", string.Empty, string.Empty);
        }

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Unsupported data is never written. Rows already stored under the same identity are
        // removed, and the message tells the caller whether anything was actually deleted
        // (removedCount > 0) or the data was just skipped.
        if (ShouldSkipRiotLeagueGameDataStorage(normalizedSnapshot))
        {
            var removedCount = RemoveRiotLeagueGameDataByIdentity(connection, transaction, normalizedSnapshot);
            // Retention pruning and the last-saved stamp still run on the skip path, inside the
            // same transaction, so they commit together with the removal.
            PruneRiotLeagueGameData(connection, transaction, DateTime.UtcNow);
            UpsertMeta(connection, transaction, LastRiotLeagueGameDataSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            transaction.Commit();
            return new RiotLeagueGameDataSyncResult(true,
                removedCount > 0 ? "Unsupported Riot League game data was removed from the DB server." : "Unsupported Riot League game data was skipped and not saved.",
                normalizedSnapshot.DataId,
                normalizedSnapshot.SessionId);
        }

        // When a processed row already exists, the incoming snapshot is discarded and only the
        // empty transaction is committed. This stops a late client resend from overwriting
        // processed data.
        if (ShouldKeepExistingProcessedRiotLeagueGameData(connection, transaction, normalizedSnapshot, encryptionKey))
        {
            transaction.Commit();
            return new RiotLeagueGameDataSyncResult(true,
                "Processed Riot League game data already exists.",
                normalizedSnapshot.DataId,
                normalizedSnapshot.SessionId);
        }

        // The order matters: upsert first, then drop other rows that duplicate this snapshot, then
        // prune. The new row is therefore present when duplicates and retention limits are judged.
        UpsertRiotLeagueGameData(connection, transaction, normalizedSnapshot, encryptionKey);
        RemoveDuplicateRiotLeagueGameData(connection, transaction, normalizedSnapshot);
        PruneRiotLeagueGameData(connection, transaction, DateTime.UtcNow);
        // The timestamp uses the round-trip "O" format with invariant culture, so it parses back
        // to the same UTC instant.
        UpsertMeta(connection, transaction, LastRiotLeagueGameDataSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
        return new RiotLeagueGameDataSyncResult(true,
            "Riot League game data was saved.",
            normalizedSnapshot.DataId,
            normalizedSnapshot.SessionId);
    }

    /// <summary>
    /// Fast path for in-progress updates. If the heartbeat update touches at least one existing
    /// row, only that update and the meta stamp are committed. Otherwise the transaction is rolled
    /// back and the full save runs, which can insert, skip or keep the row.
    /// </summary>
    public RiotLeagueGameDataSyncResult SaveRiotLeagueGameDataHeartbeat(RiotLeagueGameDataSnapshot snapshot)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedSnapshot = NormalizeRiotLeagueGameDataForStorage(snapshot);
        if (string.IsNullOrWhiteSpace(normalizedSnapshot.SessionId))
        {
            return new RiotLeagueGameDataSyncResult(false, "SessionId is required.", string.Empty, string.Empty);
        }

        // Explicit using blocks dispose this connection before the fallback opens its own, so two
        // connections are never held at once for one heartbeat.
        using (var connection = OpenConnection())
        using (var transaction = connection.BeginTransaction())
        {
            if (UpdateRiotLeagueGameDataHeartbeat(connection, transaction, normalizedSnapshot, encryptionKey) > 0)
            {
                UpsertMeta(connection, transaction, LastRiotLeagueGameDataSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                transaction.Commit();
                return new RiotLeagueGameDataSyncResult(true,
                    "Riot League in-progress heartbeat was saved.",
                    normalizedSnapshot.DataId,
                    normalizedSnapshot.SessionId);
            }

            transaction.Rollback();
        }

        // The already-normalized snapshot is passed on and goes through normalization again inside
        // the full save.
        return SaveRiotLeagueGameData(normalizedSnapshot);
    }

    /// <summary>
    /// Public entry point. It passes a null mission member id, so no member-based narrowing is
    /// applied.
    /// </summary>
    public IReadOnlyList<RiotLeagueGameDataSnapshot> LoadRiotLeagueGameData(string storeId = "", int maxCount = 500, string userName = "")
        => LoadRiotLeagueGameDataCore(storeId, maxCount, userName, null);

    /// <summary>
    /// Returns up to maxCount newest snapshots, ordered by end time. The store and user filters are
    /// optional, and rows the classifier rejects are deleted as a side effect.
    /// </summary>
    private IReadOnlyList<RiotLeagueGameDataSnapshot> LoadRiotLeagueGameDataCore(
        string storeId,
        int maxCount,
        string userName,
        string? missionMemberId)
    {
        // Records the decrypted input size for telemetry; the scope ends when the method returns.
        using var allocationScope = WorkAllocationTelemetry.Measure(MeasuredWork.LeagueLoad);
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80);
        var normalizedUserName = InputSecurity.NormalizePlainText(userName, 120).Trim();
        // Clamps the requested count. For example, 0 or a negative value becomes 1, and anything
        // above the retention cap becomes the cap.
        var normalizedMax = Math.Clamp(maxCount, 1, MaxRetainedRiotLeagueGameDataRows);
        var utcNow = DateTime.UtcNow;
        var staleCutoffUtc = GetMarketingParticipantStaleSyncCutoffUtc(utcNow);
        var results = new List<RiotLeagueGameDataSnapshot>();
        var deletedRowKeys = new List<string>();
        using var connection = OpenConnection();
        // Stale-row cleanup runs only when the prune check allows it, in its own transaction
        // committed before the read. The read itself runs without a transaction.
        if (ShouldPruneRiotLeagueGameDataForRead(utcNow))
        {
            using var cleanupTransaction = connection.BeginTransaction();
            PruneStaleRiotLeagueGameData(connection, cleanupTransaction, staleCutoffUtc);
            cleanupTransaction.Commit();
        }

        using var command = connection.CreateCommand();
        var hasStoreFilter = !string.IsNullOrWhiteSpace(normalizedStoreId);
        var hasUserFilter = !string.IsNullOrWhiteSpace(normalizedUserName);
        // Four query variants cover every combination of the two filters. Blank values after
        // normalization mean no filter, so blank store and user return rows from every store and
        // user.
        if (!hasStoreFilter && !hasUserFilter)
        {
            command.CommandText =
                """
                SELECT row_key, payload
                FROM riot_league_game_data
                ORDER BY ended_at_utc DESC, row_key DESC
                LIMIT @limit;
                """;
        }
        else if (hasStoreFilter && hasUserFilter)
        {
            command.CommandText =
                """
                SELECT row_key, payload
                FROM riot_league_game_data
                WHERE store_id = @storeId
                  AND user_name = @userName
                ORDER BY ended_at_utc DESC, row_key DESC
                LIMIT @limit;
                """;
            command.Parameters.AddWithValue("storeId", normalizedStoreId);
            command.Parameters.AddWithValue("userName", normalizedUserName);
        }
        else if (hasUserFilter)
        {
            command.CommandText =
                """
                SELECT row_key, payload
                FROM riot_league_game_data
                WHERE user_name = @userName
                ORDER BY ended_at_utc DESC, row_key DESC
                LIMIT @limit;
                """;
            command.Parameters.AddWithValue("userName", normalizedUserName);
        }
        else
        {
            command.CommandText =
                """
                SELECT row_key, payload
                FROM riot_league_game_data
                WHERE store_id = @storeId
                ORDER BY ended_at_utc DESC, row_key DESC
                LIMIT @limit;
                """;
            command.Parameters.AddWithValue("storeId", normalizedStoreId);
        }
        // A non-null member id lets the mission helper adjust the command before the limit
        // parameter is bound.
        if (missionMemberId is not null)
        {
            ApplyGameMissionMemberRead(command, "riot_league_game_data", missionMemberId);
        }
        command.Parameters.AddWithValue("limit", normalizedMax);
        using var reader = command.ExecuteReader();
        // One decrypt reader is created for the whole result set and reused for every row, instead
        // of being set up per payload.
        using var crypto = EncryptionServices.JsonDecryptReader.ForGameData(encryptionKey);
        while (reader.Read())
        {
            var dataId = reader.GetString(0);
            var payload = reader.GetString(1);
            allocationScope.AddInputCharacters(payload.Length);
            var snapshot = ReadRiotLeagueGameDataWithReader(payload, crypto);
            // Payloads that fail to read back (null snapshot) are skipped silently and are not
            // queued for deletion.
            if (snapshot is not null)
            {
                // Rows that decode but are not allowed game data are excluded from the result, and
                // their row keys are queued for deletion.
                if (!RiotLeagueGameClassifier.IsAllowedLeagueGameData(snapshot))
                {
                    deletedRowKeys.Add(dataId);
                    continue;
                }

                results.Add(snapshot);
            }
        }

        // The reader is disposed early because the deletes below need the same connection, and it
        // cannot run another command while a reader is open.
        reader.Dispose();
        DeleteRiotLeagueGameDataRows(connection, deletedRowKeys);
        return results;
    }

    /// <summary>
    /// Counts distinct non-empty user names whose games started inside any of the given periods,
    /// and returns the latest start time among them. Unknown kinds or no usable periods give (0,
    /// DateTime.MinValue).
    /// </summary>
    public (int ParticipantCount, DateTime Latest) LoadMarketingGameParticipantSummary(
        string gameKind,
        IReadOnlyList<(DateTime StartUtc, DateTime EndUtcExclusive)> periods)
    {
        EnsureCreated();
        // The table name is chosen from this fixed map and interpolated into the SQL, so only
        // these three table names can reach the query text.
        var tableName = MarketingGameKinds.Normalize(gameKind) switch
        {
            "league-of-legends" => "riot_league_game_data",
            "valorant" => "riot_valorant_game_data",
            "pubg-battlegrounds" => "pubg_game_data",
            _ => string.Empty
        };
        if (string.IsNullOrWhiteSpace(tableName) || periods is null || periods.Count == 0)
        {
            return (0, DateTime.MinValue);
        }

        // Periods whose end is not after their start are dropped, for example a zero-length
        // period. The rest are sorted by start, which the merge loop below depends on.
        var normalizedPeriods = periods
            .Select(period => (StartUtc: NormalizeTimestampUtc(period.StartUtc), EndUtcExclusive: NormalizeTimestampUtc(period.EndUtcExclusive)))
            .Where(period => period.EndUtcExclusive > period.StartUtc)
            .OrderBy(period => period.StartUtc)
            .ToList();
        if (normalizedPeriods.Count == 0)
        {
            return (0, DateTime.MinValue);
        }

        // Merges overlapping or touching periods. Example: [10:00,11:00) and [10:30,12:00) become
        // [10:00,12:00). A following [12:00,13:00) has a start that is not after 12:00, so it
        // extends the range to [10:00,13:00).
        var mergedPeriods = new List<(DateTime StartUtc, DateTime EndUtcExclusive)>();
        foreach (var period in normalizedPeriods)
        {
            if (mergedPeriods.Count == 0 || period.StartUtc > mergedPeriods[^1].EndUtcExclusive)
            {
                mergedPeriods.Add(period);
                continue;
            }

            var previous = mergedPeriods[^1];
            if (period.EndUtcExclusive > previous.EndUtcExclusive)
            {
                // A period that lies fully inside the previous one leaves it unchanged; only a
                // later end extends it.
                mergedPeriods[^1] = (previous.StartUtc, period.EndUtcExclusive);
            }
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        var periodClauses = new List<string>(mergedPeriods.Count);
        // Each merged period gets numbered parameters (startUtc0, endExclusiveUtc0, startUtc1,
        // ...) that the OR clauses refer to, so the values stay parameterized.
        for (var i = 0; i < mergedPeriods.Count; i++)
        {
            var startParameter = "startUtc" + i.ToString(CultureInfo.InvariantCulture);
            var endParameter = "endExclusiveUtc" + i.ToString(CultureInfo.InvariantCulture);
            periodClauses.Add($"(started_at_utc >= @{startParameter} AND started_at_utc < @{endParameter})");
            command.Parameters.AddWithValue(startParameter, mergedPeriods[i].StartUtc);
            command.Parameters.AddWithValue(endParameter, mergedPeriods[i].EndUtcExclusive);
        }

        // COUNT(DISTINCT) counts a user once even when they have games in several periods.
        command.CommandText =
            $"""
            SELECT COUNT(DISTINCT user_name), MAX(started_at_utc)
            FROM {tableName}
            WHERE user_name <> ''
              AND ({string.Join(" OR ", periodClauses)});
            """;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return (0, DateTime.MinValue);
        }

        // COUNT returns a 64-bit value, which is narrowed to int. MAX is NULL when no row matches,
        // and that maps to DateTime.MinValue.
        var participantCount = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetInt64(0), CultureInfo.InvariantCulture);
        var latest = reader.IsDBNull(1) ? DateTime.MinValue : NormalizeTimestampUtc(reader.GetDateTime(1));
        return (participantCount, latest);
    }

    /// <summary>
    /// Tries the direct session lookup first. If that finds nothing, it scans the newest rows by
    /// update time, decrypts each one, and returns the first whose decrypted session id matches
    /// ignoring case.
    /// </summary>
    public RiotLeagueGameDataSnapshot? LoadRiotLeagueGameDataBySessionId(string sessionId)
    {
        EnsureCreated();
        var normalizedSessionId = InputSecurity.NormalizeIdentifier(sessionId, 120);
        if (string.IsNullOrWhiteSpace(normalizedSessionId))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        var directMatch = LoadRiotLeagueGameDataBySessionIdDirect(connection, encryptionKey, normalizedSessionId);
        if (directMatch is not null)
        {
            return directMatch;
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT payload
            FROM riot_league_game_data
            ORDER BY updated_at_utc DESC, row_key DESC
            LIMIT @limit;
            """;
        // The fallback scan is capped at the retention limit or 20000 rows, whichever is smaller,
        // so older rows beyond the cap are never found this way.
        command.Parameters.AddWithValue("limit", Math.Min(MaxRetainedRiotLeagueGameDataRows, 20000));
        using var reader = command.ExecuteReader();
        using var crypto = EncryptionServices.JsonDecryptReader.ForGameData(encryptionKey);
        while (reader.Read())
        {
            var snapshot = ReadRiotLeagueGameDataWithReader(reader.GetString(0), crypto);
            if (snapshot is not null && string.Equals(snapshot.SessionId, normalizedSessionId, StringComparison.OrdinalIgnoreCase))
            {
                return snapshot;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the most recently updated row matching the identity. At least one of dataId or
    /// sessionId must be non-blank after normalization, otherwise null is returned without a query.
    /// </summary>
    public RiotLeagueGameDataSnapshot? LoadRiotLeagueGameDataByIdentity(string storeId = "", string dataId = "", string sessionId = "")
    {
        EnsureCreated();
        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80);
        var normalizedDataId = InputSecurity.NormalizeIdentifier(dataId, 120);
        var normalizedSessionId = InputSecurity.NormalizeIdentifier(sessionId, 120);
        if (string.IsNullOrWhiteSpace(normalizedDataId) && string.IsNullOrWhiteSpace(normalizedSessionId))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // A blank storeId matches any store. A blank dataId or sessionId disables its branch. The
        // session id is matched against both row_key and session_id, and the newest update wins.
        command.CommandText =
            """
            SELECT payload
            FROM riot_league_game_data
            WHERE (@storeId = '' OR store_id = @storeId)
              AND (
                    (@dataId <> '' AND row_key = @dataId)
                 OR (@sessionId <> '' AND (row_key = @sessionId OR session_id = @sessionId))
              )
            ORDER BY updated_at_utc DESC, row_key DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("storeId", normalizedStoreId);
        command.Parameters.AddWithValue("dataId", normalizedDataId);
        command.Parameters.AddWithValue("sessionId", normalizedSessionId);
        // ExecuteScalar yields null when no row matches, and in that case no decryption is
        // attempted.
        var payload = command.ExecuteScalar() as string;
        return payload is null ? null : ReadRiotLeagueGameDataPayload(payload, encryptionKey);
    }

    /// <summary>
    /// Public wrapper around the direct session lookup. It returns null for a blank normalized id
    /// before opening a connection.
    /// </summary>
    public RiotLeagueGameDataSnapshot? LoadRiotLeagueGameDataBySessionIdDirect(string sessionId)
    {
        EnsureCreated();
        var normalizedSessionId = InputSecurity.NormalizeIdentifier(sessionId, 120);
        if (string.IsNullOrWhiteSpace(normalizedSessionId))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        return LoadRiotLeagueGameDataBySessionIdDirect(connection, encryptionKey, normalizedSessionId);
    }

    /// <summary>
    /// Returns one page of snapshots, newest by end time, plus a total count. Unless
    /// includeUnverified is set, only rows visible to participants are returned, and rows the
    /// classifier rejects are deleted.
    /// </summary>
    public RiotLeagueGameDataPageSnapshot LoadRiotLeagueGameDataPage(string storeId = "", int page = 1, int pageSize = 50, bool includeUnverified = false)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedStoreId = InputSecurity.NormalizeIdentifier(storeId, 80);
        var normalizedPage = Math.Clamp(page, 1, 100000);
        var normalizedPageSize = Math.Clamp(pageSize, 1, 200);
        // Page and size are clamped first (page 1..100000, size 1..200), so the offset is computed
        // from in-range values.
        var offset = CalculateQueryPageOffset(normalizedPage, normalizedPageSize);
        var utcNow = DateTime.UtcNow;
        // Pending rows stay visible only if they ended within this many days before now.
        var pendingCutoffUtc = utcNow.AddDays(-RiotGameDataParticipantPendingVisibilityDays);
        var staleCutoffUtc = GetMarketingParticipantStaleSyncCutoffUtc(utcNow);
        var results = new List<RiotLeagueGameDataSnapshot>();
        var deletedRowKeys = new List<string>();
        using var connection = OpenConnection();
        // Hidden-row cleanup is skipped when unverified rows are requested, because that view must
        // still see them.
        if (!includeUnverified && ShouldPruneRiotLeagueGameDataForRead(utcNow))
        {
            using var cleanupTransaction = connection.BeginTransaction();
            PruneHiddenRiotLeagueGameData(connection, cleanupTransaction, pendingCutoffUtc, staleCutoffUtc);
            cleanupTransaction.Commit();
        }
        int totalCount;
        using (var countCommand = connection.CreateCommand())
        {
            if (string.IsNullOrWhiteSpace(normalizedStoreId))
            {
                // A row is visible when includeUnverified is true, or it has not failed and has
                // match data, or it is still pending, processing or waiting on the API but
                // completed normally with local data, a participant id, and an end time on or
                // after the pending cutoff.
                countCommand.CommandText =
                    """
                    SELECT COUNT(*)
                    FROM riot_league_game_data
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
                countCommand.CommandText =
                    """
                    SELECT COUNT(*)
                    FROM riot_league_game_data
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
            // The total is the SQL count only. Rows later dropped in memory by the classifier or
            // the visibility check are still included in it.
            totalCount = Convert.ToInt32(countCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        // The page query repeats the count query's filter and store condition exactly, so the two
        // stay consistent.
        using var command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(normalizedStoreId))
        {
            command.CommandText =
                """
                SELECT row_key, payload
                FROM riot_league_game_data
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
            command.CommandText =
                """
                SELECT row_key, payload
                FROM riot_league_game_data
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
        using var crypto = EncryptionServices.JsonDecryptReader.ForGameData(encryptionKey);
        while (reader.Read())
        {
            var dataId = reader.GetString(0);
            var snapshot = ReadRiotLeagueGameDataWithReader(reader.GetString(1), crypto);
            if (snapshot is not null)
            {
                // Rejected rows are queued for deletion only when unverified rows are not
                // requested. The unverified view neither hides nor deletes them.
                if (!includeUnverified && !RiotLeagueGameClassifier.IsAllowedLeagueGameData(snapshot))
                {
                    deletedRowKeys.Add(dataId);
                    continue;
                }
                // A second, in-memory visibility check can drop rows the SQL filter let through,
                // so a page may hold fewer items than the page size.
                if (includeUnverified || IsRiotLeagueGameDataVisibleForParticipants(snapshot, utcNow))
                {
                    results.Add(snapshot);
                }
            }
        }

        // The reader is closed before the deletes run on the same connection.
        reader.Dispose();
        if (!includeUnverified)
        {
            DeleteRiotLeagueGameDataRows(connection, deletedRowKeys);
        }

        return new RiotLeagueGameDataPageSnapshot(results, totalCount, normalizedPage, normalizedPageSize);
    }

    /// <summary>
    /// Runs retention pruning in its own transaction and returns the number of rows removed. A null
    /// utcNow means the current UTC time.
    /// </summary>
    public int PruneRiotLeagueGameData(DateTime? utcNow = null)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        var pruneCount = PruneRiotLeagueGameData(connection, transaction, utcNow ?? DateTime.UtcNow);
        transaction.Commit();
        return pruneCount;
    }

    /// <summary>
    /// Writes one log row keyed by its log id, with the payload serialized and then encrypted. An
    /// optional cash-vault entry is inserted in the same transaction, so both commit together or
    /// neither does.
    /// </summary>
    public OperationLogSnapshot AppendOperationLog(OperationLogSnapshot log, CashVaultEntrySnapshot? cashVaultEntry)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedLog = NormalizeLog(log);
        var payload = JsonSerializer.Serialize(normalizedLog, SerializerOptions);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO operation_logs (row_key, log_kind, source, pc_number, payload, created_at_utc)
            VALUES (@rowKey, @logKind, @source, @pcNumber, @payload, @createdAtUtc)
            ON CONFLICT (row_key) DO UPDATE SET
                log_kind = EXCLUDED.log_kind,
                source = EXCLUDED.source,
                pc_number = EXCLUDED.pc_number,
                payload = EXCLUDED.payload,
                created_at_utc = EXCLUDED.created_at_utc;
            """;
        command.Parameters.AddWithValue("rowKey", normalizedLog.LogId);
        command.Parameters.AddWithValue("logKind", normalizedLog.LogKind);
        command.Parameters.AddWithValue("source", normalizedLog.Source);
        command.Parameters.AddWithValue("pcNumber", normalizedLog.PcNumber);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, encryptionKey));
        command.Parameters.AddWithValue("createdAtUtc", ParseTimestampUtc(normalizedLog.CreatedAtUtc));
        command.ExecuteNonQuery();
        if (cashVaultEntry is not null)
        {
            InsertAuthoritativeCashVaultEntries(connection, transaction, encryptionKey, [cashVaultEntry]);
        }
        transaction.Commit();
        return normalizedLog;
    }

    /// <summary>
    /// Deletes logs in two passes inside one transaction: first rows older than the retention
    /// period, then whatever exceeds the row cap. The return value is the sum of both passes.
    /// </summary>
    public int PruneOperationLogs(DateTime? utcNow = null)
    {
        EnsureCreated();
        var normalizedUtcNow = NormalizeTimestampUtc(utcNow ?? DateTime.UtcNow);
        var cutoffUtc = normalizedUtcNow.AddDays(-OperationLogRetentionDays);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var deleteExpired = connection.CreateCommand();
        deleteExpired.Transaction = transaction;
        deleteExpired.CommandText =
            """
            DELETE FROM operation_logs
            WHERE created_at_utc < @cutoffUtc;
            """;
        deleteExpired.Parameters.AddWithValue("cutoffUtc", cutoffUtc);
        var deletedCount = deleteExpired.ExecuteNonQuery();
        using var deleteOverflow = connection.CreateCommand();
        deleteOverflow.Transaction = transaction;
        // Ranks the remaining rows newest first, with row_key breaking ties, and deletes those
        // ranked past the cap. Example: with a cap of 3 and 5 rows left, the two oldest are
        // removed.
        deleteOverflow.CommandText =
            """
            WITH ranked AS (
                SELECT row_key,
                       ROW_NUMBER() OVER (ORDER BY created_at_utc DESC, row_key DESC) AS row_number
                FROM operation_logs
            )
            DELETE FROM operation_logs
            USING ranked
            WHERE operation_logs.row_key = ranked.row_key
              AND ranked.row_number > @maxRows;
            """;
        deleteOverflow.Parameters.AddWithValue("maxRows", MaxRetainedOperationLogRows);
        deletedCount += deleteOverflow.ExecuteNonQuery();
        transaction.Commit();
        return deletedCount;
    }
}

/*
 * Stores and trims game records for League, Valorant and PUBG in PostgreSQL, and works out when a
 * League replay was stored. Every routine runs its SQL on the connection and transaction the
 * caller passes in, so a caller can commit or roll back a whole batch together. An upsert turns a
 * snapshot into an encrypted JSON payload plus plain columns such as store, participant, match id
 * and timestamps. The keep-existing checks, duplicate removal and pruning passes query only those
 * plain columns and flags, so they never need to decrypt the payload. A missing or unparsable
 * timestamp is carried as DateTime.MinValue throughout.
 */
using System;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Picks a stored-at time by falling through sources in a fixed order: the upload time in the
    /// replay metadata JSON, then the parsed end time, then the submitted time, then the current
    /// clock. ParseTimestampUtc results equal to DateTime.MinValue count as absent. For example,
    /// metadata with no upload field and an EndedAtUtc that parses returns that end time, and
    /// SubmittedAtUtc is never read.
    /// </summary>
    private static DateTime ResolveRiotLeagueReplayStoredAtUtc(RiotLeagueGameDataSnapshot snapshot)
    {
        if (TryReadRiotLeagueReplayUploadedAtUtc(snapshot.ReplayMetadataJson, out var uploadedAtUtc))
        {
            return uploadedAtUtc;
        }

        var endedAtUtc = ParseTimestampUtc(snapshot.EndedAtUtc);
        if (endedAtUtc != DateTime.MinValue)
        {
            return endedAtUtc;
        }

        var submittedAtUtc = ParseTimestampUtc(snapshot.SubmittedAtUtc);
        return submittedAtUtc != DateTime.MinValue
            ? submittedAtUtc
            : DateTime.UtcNow;
    }

    /// <summary>
    /// Looks for the upload timestamp first on the root object and then inside a nested "server"
    /// object. The first match wins. Blank input, malformed JSON and a missing field all return
    /// false with DateTime.MinValue.
    /// </summary>
    private static bool TryReadRiotLeagueReplayUploadedAtUtc(string metadataJson, out DateTime uploadedAtUtc)
    {
        uploadedAtUtc = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return false;
        }

        try
        {
            // The using declaration disposes the pooled JsonDocument buffers on every exit path,
            // including the returns inside the try.
            using var document = JsonDocument.Parse(metadataJson);
            if (TryReadRiotLeagueReplayUploadedAtUtc(document.RootElement, out uploadedAtUtc))
            {
                return true;
            }

            // The ValueKind check comes first because TryGetProperty throws on a non-object root,
            // such as an array or a bare string.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("server", out var serverMetadata) &&
                TryReadRiotLeagueReplayUploadedAtUtc(serverMetadata, out uploadedAtUtc))
            {
                return true;
            }
        }
        catch
        {
            // 서버 작업 정보가 깨졌어도 저장 날짜 확인 흐름은 계속 유지합니다.
        }

        // Resets the out value so that every false result, including one reached through the
        // catch, reports DateTime.MinValue.
        uploadedAtUtc = DateTime.MinValue;
        return false;
    }

    /// <summary>
    /// Accepts only an object with a string-valued "replayUploadedAtUtc". A numeric or null value
    /// returns false and is not coerced.
    /// </summary>
    private static bool TryReadRiotLeagueReplayUploadedAtUtc(JsonElement element, out DateTime uploadedAtUtc)
    {
        uploadedAtUtc = DateTime.MinValue;
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("replayUploadedAtUtc", out var uploadedAtElement) ||
            uploadedAtElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // RoundtripKind keeps the zone information in the text. A "Z" suffix yields Utc kind, an
        // explicit offset yields Local kind, and no zone marker yields Unspecified.
        if (!DateTime.TryParse(
            uploadedAtElement.GetString(),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var parsedUtc))
        {
            return false;
        }

        // A value with no zone marker is taken as already UTC and is only relabelled, never
        // shifted. A value parsed as Local from an offset is converted back to UTC, so the result
        // always has Utc kind.
        uploadedAtUtc = parsedUtc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(parsedUtc, DateTimeKind.Utc)
            : parsedUtc.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Returns a copy of the record with every replay-related field blanked and the size set to
    /// zero. The other fields are untouched, and the snapshot passed in is not modified.
    /// </summary>
    private static RiotLeagueGameDataSnapshot ClearRiotLeagueReplayMetadata(RiotLeagueGameDataSnapshot snapshot) =>
        snapshot with
        {
            ReplayPath = string.Empty,
            ReplayFileName = string.Empty,
            ReplayMetadataJson = string.Empty,
            ReplayStoragePath = string.Empty,
            ReplayContentHash = string.Empty,
            ReplaySizeBytes = 0
        };

    /// <summary>
    /// Runs League pruning in sequence and returns the total rows deleted by all passes. The
    /// sequence is stale rows, then duplicates by four identity columns in turn, then rows past the
    /// age cutoff, then rows beyond the count cap. Deduplication and age deletion run before the
    /// cap, so the cap ranks only the rows that survive them.
    /// </summary>
    private static int PruneRiotLeagueGameData(NpgsqlConnection connection, NpgsqlTransaction transaction, DateTime utcNow)
    {
        // Normalizing first keeps the age cutoff and the stale cutoff on the same UTC basis.
        var currentUtc = NormalizeTimestampUtc(utcNow);
        var cutoffUtc = currentUtc.AddDays(-RiotLeagueGameDataRetentionDays);
        var staleCutoffUtc = GetMarketingParticipantStaleSyncCutoffUtc(currentUtc);
        var deleted = PruneStaleRiotLeagueGameData(connection, transaction, staleCutoffUtc);
        deleted += PruneDuplicateRiotLeagueGameDataByColumn(connection, transaction, "participant_id");
        deleted += PruneDuplicateRiotLeagueGameDataByColumn(connection, transaction, "summoner_puuid");
        deleted += PruneDuplicateRiotLeagueGameDataByColumn(connection, transaction, "user_name");
        deleted += PruneDuplicateRiotLeagueGameDataByColumn(connection, transaction, "pc_number");

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Removes rows whose end time is older than the retention window. A NULL ended_at_utc
            // fails the comparison and is kept by this pass.
            command.CommandText = $"""
                DELETE FROM riot_league_game_data
                WHERE ended_at_utc < @cutoffUtc;
                """;
            command.Parameters.AddWithValue("cutoffUtc", cutoffUtc);
            deleted += command.ExecuteNonQuery();
        }

        using var trimCommand = connection.CreateCommand();
        trimCommand.Transaction = transaction;
        // Ranks every remaining row newest first, using row_key as a tiebreaker so the order is
        // deterministic when end times are equal, and deletes everything ranked past maxRows. For
        // example, with maxRows 3 and five rows, the two oldest (ranks 4 and 5) are deleted.
        trimCommand.CommandText = $"""
            WITH ranked AS (
                SELECT row_key,
                       ROW_NUMBER() OVER (ORDER BY ended_at_utc DESC, row_key DESC) AS row_number
                FROM riot_league_game_data
            )
            DELETE FROM riot_league_game_data
            USING ranked
            WHERE riot_league_game_data.row_key = ranked.row_key
              AND ranked.row_number > @maxRows;
            """;
        trimCommand.Parameters.AddWithValue("maxRows", MaxRetainedRiotLeagueGameDataRows);
        deleted += trimCommand.ExecuteNonQuery();
        return deleted;
    }

    /// <summary>
    /// Normalizes and summarizes the snapshot, serializes it and stores it encrypted as the
    /// payload, alongside plain copies of the fields that SQL filters on. ON CONFLICT overwrites
    /// every column of an existing row with the same row_key. The existing row's processing status
    /// or match data never blocks the overwrite here.
    /// </summary>
    private static void UpsertRiotValorantGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        RiotValorantGameDataSnapshot snapshot,
        string key)
    {
        var cleanedSnapshot = NormalizeRiotValorantGameDataForStorage(snapshot);
        // All column values below come from this summarized copy, not from the snapshot the caller
        // passed in.
        var persistedSnapshot = ClientMarketingEventEvaluator.SummarizeGameDetails(cleanedSnapshot, DateTime.UtcNow);
        var payloadJson = JsonSerializer.Serialize(persistedSnapshot, SerializerOptions);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            INSERT INTO riot_valorant_game_data (row_key, session_id, store_id, pc_number, user_name, player_puuid, riot_match_id, processing_status, has_match_data, completed_normally, has_local_game_data, participant_id, payload, started_at_utc, ended_at_utc, updated_at_utc)
            VALUES (@rowKey, @sessionId, @storeId, @pcNumber, @userName, @playerPuuid, @riotMatchId, @processingStatus, @hasMatchData, @completedNormally, @hasLocalGameData, @participantId, @payload, @startedAtUtc, @endedAtUtc, @updatedAtUtc)
            ON CONFLICT (row_key) DO UPDATE SET
                session_id = EXCLUDED.session_id,
                store_id = EXCLUDED.store_id,
                pc_number = EXCLUDED.pc_number,
                user_name = EXCLUDED.user_name,
                player_puuid = EXCLUDED.player_puuid,
                riot_match_id = EXCLUDED.riot_match_id,
                processing_status = EXCLUDED.processing_status,
                has_match_data = EXCLUDED.has_match_data,
                completed_normally = EXCLUDED.completed_normally,
                has_local_game_data = EXCLUDED.has_local_game_data,
                participant_id = EXCLUDED.participant_id,
                payload = EXCLUDED.payload,
                started_at_utc = EXCLUDED.started_at_utc,
                ended_at_utc = EXCLUDED.ended_at_utc,
                updated_at_utc = EXCLUDED.updated_at_utc;
            """;
        command.Parameters.AddWithValue("rowKey", persistedSnapshot.DataId);
        // A null session id is stored as an empty string. DeleteOtherRowsOfSameSession skips blank
        // session ids, so such rows are never matched by session.
        command.Parameters.AddWithValue("sessionId", persistedSnapshot.SessionId ?? string.Empty);
        command.Parameters.AddWithValue("storeId", persistedSnapshot.StoreId);
        command.Parameters.AddWithValue("pcNumber", persistedSnapshot.PcNumber);
        command.Parameters.AddWithValue("userName", persistedSnapshot.UserName);
        command.Parameters.AddWithValue("playerPuuid", persistedSnapshot.PlayerPuuid);
        command.Parameters.AddWithValue("riotMatchId", persistedSnapshot.RiotMatchId);
        command.Parameters.AddWithValue("processingStatus", persistedSnapshot.ProcessingStatus);
        // has_match_data is stored as a plain flag so the SQL ranking and overlap passes in
        // PruneHiddenRiotValorantGameData can prefer rows with match data without decrypting
        // anything.
        command.Parameters.AddWithValue("hasMatchData", HasRiotValorantMatchData(persistedSnapshot));
        command.Parameters.AddWithValue("completedNormally", persistedSnapshot.CompletedNormally);
        command.Parameters.AddWithValue("hasLocalGameData", !string.IsNullOrWhiteSpace(persistedSnapshot.LocalGameDataJson));
        // participant_id repeats the PUUID. A blank PUUID leaves it empty, which excludes the row
        // from the partitioned deduplication and the overlap deletion, since both filter on
        // participant_id <> ''.
        command.Parameters.AddWithValue("participantId", persistedSnapshot.PlayerPuuid);
        // The payload can only be read back with the same key. LoadRiotValorantGameDataByRowKey
        // passes its key to ReadRiotValorantGameDataPayload for that.
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payloadJson, key));
        command.Parameters.AddWithValue("startedAtUtc", ParseTimestampUtc(persistedSnapshot.StartedAtUtc));
        command.Parameters.AddWithValue("endedAtUtc", ParseTimestampUtc(persistedSnapshot.EndedAtUtc));
        // updated_at_utc records write time, not game time. The stale pruning pass compares its
        // cutoff against this column.
        command.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when the incoming snapshot is not processed with match data but the stored
    /// row with the same DataId is. An incoming processed snapshot returns false immediately
    /// without a database read.
    /// </summary>
    private static bool ShouldKeepExistingProcessedRiotValorantGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        RiotValorantGameDataSnapshot incoming,
        string key)
    {
        if (IsRiotValorantGameDataProcessedWithMatchData(incoming))
        {
            return false;
        }

        var existing = LoadRiotValorantGameDataByRowKey(connection, transaction, incoming.DataId, key);
        return existing != null && IsRiotValorantGameDataProcessedWithMatchData(existing);
    }

    /// <summary>
    /// Returns null for a blank row key, a missing row, or a payload that is not a string.
    /// </summary>
    private static RiotValorantGameDataSnapshot? LoadRiotValorantGameDataByRowKey(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string rowKey,
        string key)
    {
        if (string.IsNullOrWhiteSpace(rowKey))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT payload FROM riot_valorant_game_data WHERE row_key = @rowKey LIMIT 1;";
        command.Parameters.AddWithValue("rowKey", rowKey);
        // ExecuteScalar yields null when no row matches and DBNull for a NULL column. Neither is a
        // string, so both give null instead of reaching the payload reader.
        return command.ExecuteScalar() is not string payload
            ? null
            : ReadRiotValorantGameDataPayload(payload, key);
    }

    /// <summary>
    /// Runs only for a processed snapshot that has match data, a match id and a store id. It
    /// deletes three groups of other rows. The first is rows for the same store, match and
    /// participant identity. The second is rows in the same store session. The third is local-only
    /// rows for that participant whose time range overlaps this game. The snapshot's own row_key is
    /// always excluded.
    /// </summary>
    private static void RemoveDuplicateRiotValorantGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        RiotValorantGameDataSnapshot snapshot)
    {
        if (!IsRiotValorantGameDataProcessedWithMatchData(snapshot) ||
            string.IsNullOrWhiteSpace(snapshot.RiotMatchId) ||
            string.IsNullOrWhiteSpace(snapshot.StoreId))
        {
            return;
        }

        // Without a PUUID or PC number, no identity column can be chosen, and the session and
        // overlap deletions below are skipped as well.
        if (!TryResolveRiotValorantParticipantStorageIdentity(snapshot, out var column, out var identityValue))
        {
            return;
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // {column} is always one of the fixed column names returned by
            // TryResolveRiotValorantParticipantStorageIdentity, because the identity value itself
            // travels as a parameter.
            command.CommandText = $"""
                DELETE FROM riot_valorant_game_data
                WHERE row_key <> @rowKey
                  AND store_id = @storeId
                  AND riot_match_id = @riotMatchId
                  AND {column} = @identityValue;
                """;
            command.Parameters.AddWithValue("rowKey", snapshot.DataId);
            command.Parameters.AddWithValue("storeId", snapshot.StoreId);
            command.Parameters.AddWithValue("riotMatchId", snapshot.RiotMatchId);
            command.Parameters.AddWithValue("identityValue", identityValue);
            command.ExecuteNonQuery();
        }

        // Session cleanup runs before the timestamps are checked, so it still happens when start
        // or end time cannot be parsed.
        DeleteOtherRowsOfSameSession(connection, transaction, "riot_valorant_game_data", snapshot.DataId, snapshot.StoreId, snapshot.SessionId);

        var parsedStartedAtUtc = ParseTimestampUtc(snapshot.StartedAtUtc);
        // Widens the window backward by the tolerance so that local records starting slightly
        // early still overlap. For example, with a tolerance of 5 minutes, a game starting at
        // 12:00 matches local rows that end at 11:55 or later. An unparsed start stays
        // DateTime.MinValue, so the subtraction never underflows.
        var startedAtUtc = parsedStartedAtUtc == DateTime.MinValue ? DateTime.MinValue : parsedStartedAtUtc.AddMinutes(-RiotGameDataDuplicateOverlapToleranceMinutes);
        var endedAtUtc = ParseTimestampUtc(snapshot.EndedAtUtc);
        // Skips the overlap pass when either bound is missing or the end precedes the widened
        // start, because such a window would match nothing meaningful.
        if (startedAtUtc == DateTime.MinValue || endedAtUtc == DateTime.MinValue || endedAtUtc < startedAtUtc)
        {
            return;
        }

        using var overlapCommand = connection.CreateCommand();
        overlapCommand.Transaction = transaction;
        // Uses the usual interval test. Two ranges overlap when each starts no later than the
        // other ends. Only rows with an empty match id, meaning local-only records, are removed.
        overlapCommand.CommandText = $"""
            DELETE FROM riot_valorant_game_data
            WHERE row_key <> @rowKey
              AND store_id = @storeId
              AND riot_match_id = ''
              AND {column} = @identityValue
              AND started_at_utc <= @endedAtUtc
              AND ended_at_utc >= @startedAtUtc;
            """;
        overlapCommand.Parameters.AddWithValue("rowKey", snapshot.DataId);
        overlapCommand.Parameters.AddWithValue("storeId", snapshot.StoreId);
        overlapCommand.Parameters.AddWithValue("identityValue", identityValue);
        overlapCommand.Parameters.AddWithValue("startedAtUtc", startedAtUtc);
        overlapCommand.Parameters.AddWithValue("endedAtUtc", endedAtUtc);
        overlapCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes every other row from the same store and session, keeping the row identified by
    /// rowKey. The table name is interpolated into the SQL, so only the two listed tables are
    /// accepted, and any other name returns without running a query.
    /// </summary>
    private static void DeleteOtherRowsOfSameSession(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string tableName,
        string rowKey,
        string storeId,
        string? sessionId)
    {
        if (tableName is not (
            "riot_league_game_data" or
            "riot_valorant_game_data"))
        {
            return;
        }

        // A blank key, store or session would widen the match to unrelated rows, so any of them
        // ends the call.
        if (string.IsNullOrWhiteSpace(rowKey) || string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            DELETE FROM {tableName}
            WHERE row_key <> @rowKey
              AND store_id = @storeId
              AND session_id = @sessionId;
            """;
        command.Parameters.AddWithValue("rowKey", rowKey);
        command.Parameters.AddWithValue("storeId", storeId);
        command.Parameters.AddWithValue("sessionId", sessionId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Chooses how a Valorant participant is matched: the PUUID when present, otherwise the PC
    /// number. The user name is never used. Returns false with empty strings when neither is set.
    /// </summary>
    private static bool TryResolveRiotValorantParticipantStorageIdentity(
        RiotValorantGameDataSnapshot snapshot,
        out string column,
        out string value)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.PlayerPuuid))
        {
            column = "player_puuid";
            value = snapshot.PlayerPuuid;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.PcNumber))
        {
            column = "pc_number";
            value = snapshot.PcNumber;
            return true;
        }

        column = string.Empty;
        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Deletes rows stuck in the 'failed' or 'pending' state that have not been written since the
    /// cutoff. GameMissionPendingProtectionSql appends an extra condition to the same WHERE clause.
    /// </summary>
    private static int PruneStaleRiotValorantGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        DateTime staleCutoffUtc)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            DELETE FROM riot_valorant_game_data
            WHERE processing_status IN ('failed', 'pending')
              AND updated_at_utc <= @staleCutoffUtc{GameMissionPendingProtectionSql("valorant", "riot_valorant_game_data")};
            """;
        command.Parameters.AddWithValue("staleCutoffUtc", staleCutoffUtc);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs four passes and returns their summed deletions. They remove stale failed or pending
    /// rows, local-only rows that ended before pendingCutoffUtc, all but one row per store,
    /// participant and match, and local-only rows overlapped by a processed row.
    /// </summary>
    private static int PruneHiddenRiotValorantGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        DateTime pendingCutoffUtc,
        DateTime staleCutoffUtc)
    {
        var deleted = PruneStaleRiotValorantGameData(connection, transaction, staleCutoffUtc);

        using (var staleLocalOnlyCommand = connection.CreateCommand())
        {
            staleLocalOnlyCommand.Transaction = transaction;
            // An empty riot_match_id marks a row that never got a match id. Such rows are dropped
            // once they ended before the pending cutoff, subject to the same appended protection
            // condition.
            staleLocalOnlyCommand.CommandText = $"""
                DELETE FROM riot_valorant_game_data
                WHERE riot_match_id = ''
                  AND ended_at_utc < @pendingCutoffUtc{GameMissionPendingProtectionSql("valorant", "riot_valorant_game_data")};
                """;
            staleLocalOnlyCommand.Parameters.AddWithValue("pendingCutoffUtc", pendingCutoffUtc);
            deleted += staleLocalOnlyCommand.ExecuteNonQuery();
        }

        using (var rankedCommand = connection.CreateCommand())
        {
            rankedCommand.Transaction = transaction;
            // Keeps one row per store, participant and match. It prefers the row with match data,
            // then the latest end time, then the highest row_key. For example, for two rows of one
            // match where only the earlier-ending one has match data, that row is kept and the
            // later one is deleted. Rows with an empty participant or match id are never ranked.
            rankedCommand.CommandText = $"""
                WITH ranked AS (
                    SELECT row_key,
                           ROW_NUMBER() OVER (
                               PARTITION BY store_id, participant_id, riot_match_id
                               ORDER BY has_match_data DESC, ended_at_utc DESC, row_key DESC) AS row_number
                    FROM riot_valorant_game_data
                    WHERE participant_id <> ''
                      AND riot_match_id <> ''
                )
                DELETE FROM riot_valorant_game_data
                USING ranked
                WHERE riot_valorant_game_data.row_key = ranked.row_key
                  AND ranked.row_number > 1;
                """;
            deleted += rankedCommand.ExecuteNonQuery();
        }

        using var overlapCommand = connection.CreateCommand();
        overlapCommand.Transaction = transaction;
        // Removes a local-only row without match data when the same participant in the same store
        // has a row with match data that is not failed, and the time ranges overlap. The processed
        // start is pulled back 10 minutes, and the pending row must start strictly before the
        // processed end.
        overlapCommand.CommandText = $"""
            DELETE FROM riot_valorant_game_data pending
            USING riot_valorant_game_data processed
            WHERE pending.row_key <> processed.row_key
              AND pending.store_id = processed.store_id
              AND pending.participant_id <> ''
              AND pending.participant_id = processed.participant_id
              AND pending.riot_match_id = ''
              AND pending.has_match_data = FALSE
              AND processed.has_match_data = TRUE
              AND processed.processing_status <> 'failed'
              AND pending.started_at_utc < processed.ended_at_utc
              AND pending.ended_at_utc >= processed.started_at_utc - INTERVAL '10 minutes';
            """;
        deleted += overlapCommand.ExecuteNonQuery();
        return deleted;
    }

    /// <summary>
    /// Decides whether a Valorant record is shown. Failed is always hidden, and any record with
    /// match data is shown. Otherwise the record must not be processed, must have completed
    /// normally, and must have a PUUID and local game data. It must also have ended within the
    /// visibility window, so a pending local record drops out once that window passes.
    /// </summary>
    private static bool IsRiotValorantGameDataVisibleForParticipants(RiotValorantGameDataSnapshot snapshot, DateTime nowUtc)
    {
        var status = CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus);
        if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (HasRiotValorantMatchData(snapshot))
        {
            return true;
        }

        // A record marked processed but lacking match data falls here and stays hidden.
        if (string.Equals(status, "processed", StringComparison.OrdinalIgnoreCase) ||
            !snapshot.CompletedNormally ||
            string.IsNullOrWhiteSpace(snapshot.PlayerPuuid) ||
            string.IsNullOrWhiteSpace(snapshot.LocalGameDataJson))
        {
            return false;
        }

        var endedAtUtc = ParseTimestampUtc(snapshot.EndedAtUtc);
        // An unparsed end time hides the record. An end time later than nowUtc gives a negative
        // difference and passes the check.
        return endedAtUtc != DateTime.MinValue && nowUtc - endedAtUtc <= TimeSpan.FromDays(RiotGameDataParticipantPendingVisibilityDays);
    }

    /// <summary>
    /// The status is normalized before comparison, and match data must also be present, so a
    /// 'processed' status without a match id does not qualify.
    /// </summary>
    private static bool IsRiotValorantGameDataProcessedWithMatchData(RiotValorantGameDataSnapshot snapshot) =>
        string.Equals(CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus), "processed", StringComparison.OrdinalIgnoreCase) &&
        HasRiotValorantMatchData(snapshot);

    /// <summary>
    /// Match data requires a non-blank match id plus either the summary's provider-data flag or raw
    /// match JSON. A null summary counts as no flag.
    /// </summary>
    private static bool HasRiotValorantMatchData(RiotValorantGameDataSnapshot snapshot) =>
        !string.IsNullOrWhiteSpace(snapshot.RiotMatchId) &&
        ((snapshot.CurrentDetailSummary?.HasProviderMatchData == true) ||
         !string.IsNullOrWhiteSpace(snapshot.RiotMatchDataJson));

    /// <summary>
    /// Prunes Valorant rows in three steps: stale failed or pending rows, rows past the retention
    /// cutoff, and rows beyond the newest MaxRetainedRiotValorantGameDataRows. Unlike the League
    /// pruning, it runs no duplicate pass.
    /// </summary>
    private static int PruneRiotValorantGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        DateTime utcNow)
    {
        var currentUtc = NormalizeTimestampUtc(utcNow);
        var cutoffUtc = currentUtc.AddDays(-RiotValorantGameDataRetentionDays);
        var staleCutoffUtc = GetMarketingParticipantStaleSyncCutoffUtc(currentUtc);
        var deleted = PruneStaleRiotValorantGameData(connection, transaction, staleCutoffUtc);

        using (var expiredCommand = connection.CreateCommand())
        {
            expiredCommand.Transaction = transaction;
            expiredCommand.CommandText = $"""
                DELETE FROM riot_valorant_game_data
                WHERE ended_at_utc < @cutoffUtc;
                """;
            expiredCommand.Parameters.AddWithValue("cutoffUtc", cutoffUtc);
            deleted += expiredCommand.ExecuteNonQuery();
        }

        using var trimCommand = connection.CreateCommand();
        trimCommand.Transaction = transaction;
        // Same newest-first ranking as the League cap. row_key breaks ties, and everything ranked
        // past maxRows is deleted.
        trimCommand.CommandText = $"""
            WITH ranked AS (
                SELECT row_key,
                       ROW_NUMBER() OVER (ORDER BY ended_at_utc DESC, row_key DESC) AS row_number
                FROM riot_valorant_game_data
            )
            DELETE FROM riot_valorant_game_data
            USING ranked
            WHERE riot_valorant_game_data.row_key = ranked.row_key
              AND ranked.row_number > @maxRows;
            """;
        trimCommand.Parameters.AddWithValue("maxRows", MaxRetainedRiotValorantGameDataRows);
        deleted += trimCommand.ExecuteNonQuery();
        return deleted;
    }

    /// <summary>
    /// Works like the Valorant upsert, with the same normalize, summarize, encrypt and
    /// overwrite-on-conflict steps. The PUBG table has no session_id column, and it stores account
    /// id, player name and shard instead.
    /// </summary>
    private static void UpsertPubgGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        PubgGameDataSnapshot snapshot,
        string key)
    {
        var cleanedSnapshot = NormalizePubgGameDataForStorage(snapshot);
        var persistedSnapshot = ClientMarketingEventEvaluator.SummarizeGameDetails(cleanedSnapshot, DateTime.UtcNow);
        var payloadJson = JsonSerializer.Serialize(persistedSnapshot, SerializerOptions);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            INSERT INTO pubg_game_data (row_key, store_id, pc_number, user_name, account_id, player_name, shard, pubg_match_id, processing_status, has_match_data, completed_normally, has_local_game_data, participant_id, payload, started_at_utc, ended_at_utc, updated_at_utc)
            VALUES (@rowKey, @storeId, @pcNumber, @userName, @accountId, @playerName, @shard, @pubgMatchId, @processingStatus, @hasMatchData, @completedNormally, @hasLocalGameData, @participantId, @payload, @startedAtUtc, @endedAtUtc, @updatedAtUtc)
            ON CONFLICT (row_key) DO UPDATE SET
                store_id = EXCLUDED.store_id,
                pc_number = EXCLUDED.pc_number,
                user_name = EXCLUDED.user_name,
                account_id = EXCLUDED.account_id,
                player_name = EXCLUDED.player_name,
                shard = EXCLUDED.shard,
                pubg_match_id = EXCLUDED.pubg_match_id,
                processing_status = EXCLUDED.processing_status,
                has_match_data = EXCLUDED.has_match_data,
                completed_normally = EXCLUDED.completed_normally,
                has_local_game_data = EXCLUDED.has_local_game_data,
                participant_id = EXCLUDED.participant_id,
                payload = EXCLUDED.payload,
                started_at_utc = EXCLUDED.started_at_utc,
                ended_at_utc = EXCLUDED.ended_at_utc,
                updated_at_utc = EXCLUDED.updated_at_utc;
            """;
        command.Parameters.AddWithValue("rowKey", persistedSnapshot.DataId);
        command.Parameters.AddWithValue("storeId", persistedSnapshot.StoreId);
        command.Parameters.AddWithValue("pcNumber", persistedSnapshot.PcNumber);
        command.Parameters.AddWithValue("userName", persistedSnapshot.UserName);
        command.Parameters.AddWithValue("accountId", persistedSnapshot.AccountId);
        command.Parameters.AddWithValue("playerName", persistedSnapshot.PlayerName);
        command.Parameters.AddWithValue("shard", persistedSnapshot.Shard);
        command.Parameters.AddWithValue("pubgMatchId", persistedSnapshot.PubgMatchId);
        command.Parameters.AddWithValue("processingStatus", persistedSnapshot.ProcessingStatus);
        command.Parameters.AddWithValue("hasMatchData", HasPubgMatchData(persistedSnapshot));
        command.Parameters.AddWithValue("completedNormally", persistedSnapshot.CompletedNormally);
        command.Parameters.AddWithValue("hasLocalGameData", !string.IsNullOrWhiteSpace(persistedSnapshot.LocalGameDataJson));
        // participant_id is the account id, or the player name when the account id is blank. PC
        // number is never used here, even though TryResolvePubgParticipantStorageIdentity falls
        // back to it.
        command.Parameters.AddWithValue("participantId", string.IsNullOrWhiteSpace(persistedSnapshot.AccountId) ? persistedSnapshot.PlayerName : persistedSnapshot.AccountId);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payloadJson, key));
        command.Parameters.AddWithValue("startedAtUtc", ParseTimestampUtc(persistedSnapshot.StartedAtUtc));
        command.Parameters.AddWithValue("endedAtUtc", ParseTimestampUtc(persistedSnapshot.EndedAtUtc));
        command.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when the incoming PUBG snapshot is not processed with match data and the
    /// stored row with the same DataId is. An incoming processed snapshot skips the database read.
    /// </summary>
    private static bool ShouldKeepExistingProcessedPubgGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        PubgGameDataSnapshot incoming,
        string key)
    {
        if (IsPubgGameDataProcessedWithMatchData(incoming))
        {
            return false;
        }

        var existing = LoadPubgGameDataByRowKey(connection, transaction, incoming.DataId, key);
        return existing != null && IsPubgGameDataProcessedWithMatchData(existing);
    }

    /// <summary>
    /// Same lookup as the Valorant version. A blank key, no row, or a non-string payload gives
    /// null.
    /// </summary>
    private static PubgGameDataSnapshot? LoadPubgGameDataByRowKey(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string rowKey,
        string key)
    {
        if (string.IsNullOrWhiteSpace(rowKey))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT payload FROM pubg_game_data WHERE row_key = @rowKey LIMIT 1;";
        command.Parameters.AddWithValue("rowKey", rowKey);
        return command.ExecuteScalar() is not string payload
            ? null
            : ReadPubgGameDataPayload(payload, key);
    }

    /// <summary>
    /// Runs the same match-id and overlap deletions as the Valorant version, gated on processed
    /// status with match data, a match id and a store id. This version has no same-session cleanup
    /// step.
    /// </summary>
    private static void RemoveDuplicatePubgGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        PubgGameDataSnapshot snapshot)
    {
        if (!IsPubgGameDataProcessedWithMatchData(snapshot) ||
            string.IsNullOrWhiteSpace(snapshot.PubgMatchId) ||
            string.IsNullOrWhiteSpace(snapshot.StoreId))
        {
            return;
        }

        if (!TryResolvePubgParticipantStorageIdentity(snapshot, out var column, out var identityValue))
        {
            return;
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // {column} comes only from the fixed names returned by
            // TryResolvePubgParticipantStorageIdentity.
            command.CommandText = $"""
                DELETE FROM pubg_game_data
                WHERE row_key <> @rowKey
                  AND store_id = @storeId
                  AND pubg_match_id = @pubgMatchId
                  AND {column} = @identityValue;
                """;
            command.Parameters.AddWithValue("rowKey", snapshot.DataId);
            command.Parameters.AddWithValue("storeId", snapshot.StoreId);
            command.Parameters.AddWithValue("pubgMatchId", snapshot.PubgMatchId);
            command.Parameters.AddWithValue("identityValue", identityValue);
            command.ExecuteNonQuery();
        }

        var parsedStartedAtUtc = ParseTimestampUtc(snapshot.StartedAtUtc);
        // The overlap tolerance is the same constant the Valorant duplicate removal uses.
        var startedAtUtc = parsedStartedAtUtc == DateTime.MinValue ? DateTime.MinValue : parsedStartedAtUtc.AddMinutes(-RiotGameDataDuplicateOverlapToleranceMinutes);
        var endedAtUtc = ParseTimestampUtc(snapshot.EndedAtUtc);
        if (startedAtUtc == DateTime.MinValue || endedAtUtc == DateTime.MinValue || endedAtUtc < startedAtUtc)
        {
            return;
        }

        using var overlapCommand = connection.CreateCommand();
        overlapCommand.Transaction = transaction;
        // Removes local-only PUBG rows (empty pubg_match_id) for this participant whose range
        // overlaps the widened window of this game.
        overlapCommand.CommandText = $"""
            DELETE FROM pubg_game_data
            WHERE row_key <> @rowKey
              AND store_id = @storeId
              AND pubg_match_id = ''
              AND {column} = @identityValue
              AND started_at_utc <= @endedAtUtc
              AND ended_at_utc >= @startedAtUtc;
            """;
        overlapCommand.Parameters.AddWithValue("rowKey", snapshot.DataId);
        overlapCommand.Parameters.AddWithValue("storeId", snapshot.StoreId);
        overlapCommand.Parameters.AddWithValue("identityValue", identityValue);
        overlapCommand.Parameters.AddWithValue("startedAtUtc", startedAtUtc);
        overlapCommand.Parameters.AddWithValue("endedAtUtc", endedAtUtc);
        overlapCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Prefers the account id, then the player name, then the PC number. It returns false with
    /// empty strings when all three are blank.
    /// </summary>
    private static bool TryResolvePubgParticipantStorageIdentity(
        PubgGameDataSnapshot snapshot,
        out string column,
        out string value)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.AccountId))
        {
            column = "account_id";
            value = snapshot.AccountId;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.PlayerName))
        {
            column = "player_name";
            value = snapshot.PlayerName;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.PcNumber))
        {
            column = "pc_number";
            value = snapshot.PcNumber;
            return true;
        }

        column = string.Empty;
        value = string.Empty;
        return false;
    }

    /// <summary>
    /// The status is normalized with the same helper the Valorant check uses and compared
    /// case-insensitively to "processed". The match-data test is delegated to HasPubgMatchData.
    /// </summary>
    private static bool IsPubgGameDataProcessedWithMatchData(PubgGameDataSnapshot snapshot) =>
        string.Equals(CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus), "processed", StringComparison.OrdinalIgnoreCase) &&
        HasPubgMatchData(snapshot);

    /// <summary>
    /// Whether a PUBG row counts as having match data is decided entirely by
    /// PubgSubmissionRules.IsConfirmedLocalReplayGameData. The same result fills the has_match_data
    /// column.
    /// </summary>
    private static bool HasPubgMatchData(PubgGameDataSnapshot snapshot) =>
        PubgSubmissionRules.IsConfirmedLocalReplayGameData(snapshot);
}

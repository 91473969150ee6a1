/*
 * Fills the plain, indexed columns of the game-data tables from their encrypted payloads and
 * decodes those payloads for reading. Each backfill first checks a meta version marker and returns
 * if it already holds the current version. Otherwise it locks every row of the table inside a
 * transaction, decodes each payload and updates the columns. It then writes the marker in that
 * same transaction, so a finished backfill is skipped on later runs. The row readers return null
 * for a payload they cannot read, so the row is skipped; the cleanup reader throws instead.
 */
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Same as ReadRiotValorantGameDataPayload, but decrypts through a reader reused across rows.
    /// </summary>
    private static RiotValorantGameDataSnapshot? ReadRiotValorantGameDataWithReader(string encryptedPayload, EncryptionServices.JsonDecryptReader reader)
    {
        try
        {
            // The snapshot goes through the same normalization that storage applies, so columns
            // derived from it match what the upserts write.
            var snapshot = reader.Deserialize<RiotValorantGameDataSnapshot>(encryptedPayload, SerializerOptions);
            return snapshot is null ? null : NormalizeRiotValorantGameDataForStorage(snapshot);
        }
        catch
        {
            // Any failure, whether decryption or JSON, becomes null; callers treat the row as
            // absent instead of stopping the whole loop.
            return null;
        }
    }

    private static PubgGameDataSnapshot? ReadPubgGameDataWithReader(string encryptedPayload, EncryptionServices.JsonDecryptReader reader)
    {
        try
        {
            var snapshot = reader.Deserialize<PubgGameDataSnapshot>(encryptedPayload, SerializerOptions);
            return snapshot is null ? null : NormalizePubgGameDataForStorage(snapshot);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike ReadPubgGameDataPayload, a row that cannot be read throws, so the cleanup aborts
    /// instead of treating the row as absent.
    /// </summary>
    private static PubgGameDataSnapshot ReadPubgGameDataCleanupPayload(string encryptedPayload, string encryptionKey)
    {
        // A decryption failure propagates as is. A payload that decrypts to the JSON literal null
        // deserializes to null and is turned into InvalidDataException here.
        var snapshot = JsonSerializer.Deserialize<PubgGameDataSnapshot>(EncryptionServices.Decrypt(encryptedPayload, encryptionKey), SerializerOptions)
            ?? throw new InvalidDataException("PUBG 게임 기록을 읽지 못했습니다.");
        return NormalizePubgGameDataForStorage(snapshot);
    }

    private static void BackfillRiotLeagueGameDataVisibilityColumns(NpgsqlConnection connection, string key)
    {
        // The tuple order must match the parameter list of BackfillGameDataRows: user name,
        // status, match data, normal completion, local data, participant id.
        BackfillGameDataRows(
            connection,
            "riot_league_game_data",
            RiotLeagueGameDataVisibilityBackfillMetaKey,
            CurrentRiotGameDataVisibilityBackfillVersion,
            payload => ReadRiotLeagueGameDataPayload(payload, key) is { } snapshot
                ? (snapshot.UserName, snapshot.ProcessingStatus, HasRiotLeagueMatchData(snapshot), snapshot.CompletedNormally,
                    !string.IsNullOrWhiteSpace(snapshot.LocalGameDataJson), ResolveRiotLeagueParticipantId(snapshot))
                : null);
    }

    private static void BackfillRiotValorantGameDataVisibilityColumns(NpgsqlConnection connection, string key)
    {
        BackfillGameDataRows(
            connection,
            "riot_valorant_game_data",
            RiotValorantGameDataVisibilityBackfillMetaKey,
            CurrentRiotGameDataVisibilityBackfillVersion,
            payload => ReadRiotValorantGameDataPayload(payload, key) is { } snapshot
                ? (snapshot.UserName, snapshot.ProcessingStatus, HasRiotValorantMatchData(snapshot), snapshot.CompletedNormally,
                    !string.IsNullOrWhiteSpace(snapshot.LocalGameDataJson), snapshot.PlayerPuuid)
                : null);
    }

    private static void BackfillPubgGameDataVisibilityColumns(NpgsqlConnection connection, string key)
    {
        BackfillGameDataRows(
            connection,
            "pubg_game_data",
            PubgGameDataVisibilityBackfillMetaKey,
            CurrentRiotGameDataVisibilityBackfillVersion,
            payload => ReadPubgGameDataPayload(payload, key) is { } snapshot
                ? (snapshot.UserName, snapshot.ProcessingStatus, HasPubgMatchData(snapshot), snapshot.CompletedNormally,
                    !string.IsNullOrWhiteSpace(snapshot.LocalGameDataJson),
                    string.IsNullOrWhiteSpace(snapshot.AccountId) ? snapshot.PlayerName : snapshot.AccountId)
                : null);
    }

    /// <summary>
    /// Writes the indexed columns back from each payload, the same values the upserts write. An
    /// unreadable row keeps its column defaults. The version marker commits with the updates.
    /// </summary>
    private static void BackfillGameDataRows(
        NpgsqlConnection connection,
        string tableName,
        string metaKey,
        string version,
        Func<string, (string UserName, string ProcessingStatus, bool HasMatchData, bool CompletedNormally, bool HasLocalGameData, string ParticipantId)?> read)
    {
        // Only an exact match with this version skips the work. A marker holding any other value,
        // or no marker at all, runs the backfill again over every row.
        if (IsMetaValue(connection, metaKey, version))
        {
            return;
        }

        // FOR UPDATE keeps the selected rows locked until commit, so writers that touch the same
        // rows wait for the backfill to finish.
        using var transaction = connection.BeginTransaction();
        // Collected first: the connection cannot run the updates while this reader is open.
        var rows = LockRowsForRename(connection, transaction, $"SELECT row_key, payload FROM {tableName} FOR UPDATE;");
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // tableName is one of the fixed names above, never caller input.
        update.CommandText = $"""
            UPDATE {tableName} SET
                user_name = @userName,
                processing_status = @processingStatus,
                has_match_data = @hasMatchData,
                completed_normally = @completedNormally,
                has_local_game_data = @hasLocalGameData,
                participant_id = @participantId
            WHERE row_key = @rowKey;
            """;
        foreach (var (rowKey, payload) in rows)
        {
            // An unreadable payload leaves its row untouched, with the column defaults, and the
            // loop moves on to the next row.
            if (read(payload) is not { } values)
            {
                continue;
            }

            // One command is reused for every row, so the previous row's parameters must be
            // cleared before new ones are added.
            update.Parameters.Clear();
            update.Parameters.AddWithValue("rowKey", rowKey);
            // Null text values are stored as empty strings, so these columns never receive a
            // database NULL from this path.
            update.Parameters.AddWithValue("userName", values.UserName ?? string.Empty);
            update.Parameters.AddWithValue("processingStatus", values.ProcessingStatus ?? string.Empty);
            update.Parameters.AddWithValue("hasMatchData", values.HasMatchData);
            update.Parameters.AddWithValue("completedNormally", values.CompletedNormally);
            update.Parameters.AddWithValue("hasLocalGameData", values.HasLocalGameData);
            update.Parameters.AddWithValue("participantId", values.ParticipantId ?? string.Empty);
            update.ExecuteNonQuery();
        }

        // The marker commits together with the updates. If any update throws, the transaction is
        // disposed without commit, nothing is kept, and the next run starts over.
        UpsertMeta(connection, transaction, metaKey, version);
        transaction.Commit();
    }

    private static void BackfillRiotValorantGameDataSessionIds(NpgsqlConnection connection, string key)
    {
        // This uses its own marker and version, separate from the visibility backfill, so each
        // runs and completes independently.
        if (IsMetaValue(connection, RiotValorantGameDataSessionIdBackfillMetaKey, CurrentRiotValorantGameDataSessionIdBackfillVersion))
        {
            return;
        }

        using var transaction = connection.BeginTransaction();
        var rows = LockRowsForRename(connection, transaction, "SELECT row_key, payload FROM riot_valorant_game_data FOR UPDATE;");
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE riot_valorant_game_data SET session_id = @sessionId WHERE row_key = @rowKey;";
        foreach (var (rowKey, payload) in rows)
        {
            // Unlike the visibility backfill, this reads the payload directly, but it likewise
            // skips rows it cannot read.
            if (ReadRiotValorantGameDataPayload(payload, key) is not { } snapshot)
            {
                continue;
            }

            update.Parameters.Clear();
            update.Parameters.AddWithValue("rowKey", rowKey);
            // A snapshot without a session id stores an empty string in session_id.
            update.Parameters.AddWithValue("sessionId", snapshot.SessionId ?? string.Empty);
            update.ExecuteNonQuery();
        }

        UpsertMeta(connection, transaction, RiotValorantGameDataSessionIdBackfillMetaKey, CurrentRiotValorantGameDataSessionIdBackfillVersion);
        transaction.Commit();
    }
}

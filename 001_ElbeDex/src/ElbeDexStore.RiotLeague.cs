/*
 * Stores, deduplicates, prunes and classifies League of Legends game-data rows in the
 * riot_league_game_data table. Each snapshot is normalized and summarized, serialized to JSON, and
 * saved as an encrypted payload. Plain columns are derived from the same snapshot (store,
 * participant, match id, status, flags, timestamps) so the SQL filters and deletes can match rows
 * without decrypting anything. Duplicate detection rests on a shared list of identity column/value
 * pairs that is turned into OR-ed parameterized predicates. Read-time pruning is throttled by
 * per-game timestamps kept under one lock, while the prune queries run inside the caller's
 * transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Inserts or overwrites the row keyed by the summarized snapshot's DataId, so a repeated call
    /// with the same key replaces every column. Summarizing happens before serialization, so the
    /// stored payload and the derived columns come from the same normalized object.
    /// </summary>
    private static void UpsertRiotLeagueGameData(NpgsqlConnection connection, NpgsqlTransaction transaction, RiotLeagueGameDataSnapshot snapshot, string key)
    {
        var normalized = ClientMarketingEventEvaluator.SummarizeGameDetails(NormalizeRiotLeagueGameDataForStorage(snapshot), DateTime.UtcNow);
        var payload = JsonSerializer.Serialize(normalized, SerializerOptions);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
INSERT INTO riot_league_game_data (
    row_key,
    session_id,
    store_id,
    pc_number,
    user_name,
    summoner_puuid,
    riot_match_id,
    processing_status,
    has_match_data,
    completed_normally,
    has_local_game_data,
    participant_id,
    payload,
    started_at_utc,
    ended_at_utc,
    updated_at_utc)
VALUES (
    @rowKey,
    @sessionId,
    @storeId,
    @pcNumber,
    @userName,
    @summonerPuuid,
    @riotMatchId,
    @processingStatus,
    @hasMatchData,
    @completedNormally,
    @hasLocalGameData,
    @participantId,
    @payload,
    @startedAtUtc,
    @endedAtUtc,
    @updatedAtUtc)
ON CONFLICT (row_key) DO UPDATE SET
    session_id = EXCLUDED.session_id,
    store_id = EXCLUDED.store_id,
    pc_number = EXCLUDED.pc_number,
    user_name = EXCLUDED.user_name,
    summoner_puuid = EXCLUDED.summoner_puuid,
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
        // The row key comes from normalized.DataId, not the raw snapshot, so any change
        // normalization makes to the id decides which row is written.
        cmd.Parameters.AddWithValue("rowKey", normalized.DataId);
        cmd.Parameters.AddWithValue("sessionId", normalized.SessionId);
        cmd.Parameters.AddWithValue("storeId", normalized.StoreId);
        cmd.Parameters.AddWithValue("pcNumber", normalized.PcNumber);
        cmd.Parameters.AddWithValue("userName", normalized.UserName);
        cmd.Parameters.AddWithValue("summonerPuuid", normalized.SummonerPuuid);
        cmd.Parameters.AddWithValue("riotMatchId", normalized.RiotMatchId);
        cmd.Parameters.AddWithValue("processingStatus", normalized.ProcessingStatus);
        // has_match_data and has_local_game_data are recomputed on every write, and the prune and
        // duplicate queries below filter on them instead of the encrypted payload.
        cmd.Parameters.AddWithValue("hasMatchData", HasRiotLeagueMatchData(normalized));
        cmd.Parameters.AddWithValue("completedNormally", normalized.CompletedNormally);
        cmd.Parameters.AddWithValue("hasLocalGameData", !string.IsNullOrWhiteSpace(normalized.LocalGameDataJson));
        // participant_id holds the first non-empty of puuid, PC number, user name, game-name#tag
        // and display name. The ranked prune and the pending-vs-processed prune both group on it.
        cmd.Parameters.AddWithValue("participantId", ResolveRiotLeagueParticipantId(normalized));
        // Only the encrypted JSON is stored in payload; ReadRiotLeagueGameDataPayload is the
        // reading side and needs the same key.
        cmd.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
        cmd.Parameters.AddWithValue("startedAtUtc", ParseTimestampUtc(normalized.StartedAtUtc));
        cmd.Parameters.AddWithValue("endedAtUtc", ParseTimestampUtc(normalized.EndedAtUtc));
        cmd.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same columns and values as the upsert, but as a plain UPDATE. A key with no row is not
    /// created, and the returned affected-row count (0 in that case) lets the caller tell the two
    /// apart.
    /// </summary>
    private static int UpdateRiotLeagueGameDataHeartbeat(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        RiotLeagueGameDataSnapshot snapshot,
        string key)
    {
        var normalized = ClientMarketingEventEvaluator.SummarizeGameDetails(NormalizeRiotLeagueGameDataForStorage(snapshot), DateTime.UtcNow);
        var payload = JsonSerializer.Serialize(normalized, SerializerOptions);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
UPDATE riot_league_game_data SET
    session_id = @sessionId,
    store_id = @storeId,
    pc_number = @pcNumber,
    user_name = @userName,
    summoner_puuid = @summonerPuuid,
    riot_match_id = @riotMatchId,
    processing_status = @processingStatus,
    has_match_data = @hasMatchData,
    completed_normally = @completedNormally,
    has_local_game_data = @hasLocalGameData,
    participant_id = @participantId,
    payload = @payload,
    started_at_utc = @startedAtUtc,
    ended_at_utc = @endedAtUtc,
    updated_at_utc = @updatedAtUtc
WHERE row_key = @rowKey;
""";
        cmd.Parameters.AddWithValue("rowKey", normalized.DataId);
        cmd.Parameters.AddWithValue("sessionId", normalized.SessionId);
        cmd.Parameters.AddWithValue("storeId", normalized.StoreId);
        cmd.Parameters.AddWithValue("pcNumber", normalized.PcNumber);
        cmd.Parameters.AddWithValue("userName", normalized.UserName);
        cmd.Parameters.AddWithValue("summonerPuuid", normalized.SummonerPuuid);
        cmd.Parameters.AddWithValue("riotMatchId", normalized.RiotMatchId);
        cmd.Parameters.AddWithValue("processingStatus", normalized.ProcessingStatus);
        cmd.Parameters.AddWithValue("hasMatchData", HasRiotLeagueMatchData(normalized));
        cmd.Parameters.AddWithValue("completedNormally", normalized.CompletedNormally);
        cmd.Parameters.AddWithValue("hasLocalGameData", !string.IsNullOrWhiteSpace(normalized.LocalGameDataJson));
        cmd.Parameters.AddWithValue("participantId", ResolveRiotLeagueParticipantId(normalized));
        cmd.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
        cmd.Parameters.AddWithValue("startedAtUtc", ParseTimestampUtc(normalized.StartedAtUtc));
        cmd.Parameters.AddWithValue("endedAtUtc", ParseTimestampUtc(normalized.EndedAtUtc));
        cmd.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks a row up by either session_id or row_key, because the value passed may be either one.
    /// The newest updated_at_utc wins, and row_key DESC breaks ties so the same row comes back each
    /// time. It runs without a transaction. A missing row or a non-text payload yields null.
    /// </summary>
    private static RiotLeagueGameDataSnapshot LoadRiotLeagueGameDataBySessionIdDirect(NpgsqlConnection connection, string key, string normalizedSessionId)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT payload
FROM riot_league_game_data
WHERE session_id = @sessionId
   OR row_key = @sessionId
ORDER BY updated_at_utc DESC, row_key DESC
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("sessionId", normalizedSessionId);
        return cmd.ExecuteScalar() is string payload
            ? ReadRiotLeagueGameDataPayload(payload, key)
            : null;
    }

    /// <summary>
    /// Decides whether an incoming write should be dropped so that a row already holding processed
    /// match data is not replaced by a weaker one. An incoming snapshot that is itself processed
    /// with match data always goes through. Otherwise the existing row with the same key is checked
    /// first, then any other processed row in the same store and match that shares an identity.
    /// </summary>
    private static bool ShouldKeepExistingProcessedRiotLeagueGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        RiotLeagueGameDataSnapshot incoming,
        string key)
    {
        if (IsRiotLeagueGameDataProcessedWithMatchData(incoming))
        {
            return false;
        }

        var existing = LoadRiotLeagueGameDataByRowKey(connection, transaction, incoming.DataId, key);
        if (existing != null && IsRiotLeagueGameDataProcessedWithMatchData(existing))
        {
            return true;
        }

        return ExistsProcessedRiotLeagueDuplicate(connection, transaction, incoming);
    }

    /// <summary>
    /// True when the status normalizes to "skipped" (compared case-insensitively) or the classifier
    /// rejects the snapshot as League game data.
    /// </summary>
    private static bool ShouldSkipRiotLeagueGameDataStorage(RiotLeagueGameDataSnapshot snapshot)
    {
        return string.Equals(
                   CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus),
                   "skipped",
                   StringComparison.OrdinalIgnoreCase)
               || !RiotLeagueGameClassifier.IsAllowedLeagueGameData(snapshot);
    }

    /// <summary>
    /// Deletes the row with the snapshot's key, plus, when identities exist, every row in the same
    /// store and match that shares any identity with it. Returns the total number of rows removed.
    /// </summary>
    private static int RemoveRiotLeagueGameDataByIdentity(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        RiotLeagueGameDataSnapshot snapshot)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // Identity parameters are added before CommandText is set. The order does not matter to
        // Npgsql, but the predicate text must come from this same command so that its @identityN
        // names match.
        var identities = ResolveRiotLeagueDuplicateIdentities(snapshot);
        var duplicatePredicate = string.Empty;
        if (identities.Count > 0)
        {
            duplicatePredicate = AddRiotLeagueDuplicateIdentityParameters(cmd, identities);
        }

        cmd.CommandText = identities.Count > 0
            ? """
DELETE FROM riot_league_game_data
WHERE (@rowKey <> '' AND row_key = @rowKey)
   OR (
      @riotMatchId <> ''
      AND store_id = @storeId
      AND riot_match_id = @riotMatchId
      AND (
"""
              + duplicatePredicate + """
      )
   );
"""
            : """
DELETE FROM riot_league_game_data
WHERE @rowKey <> '' AND row_key = @rowKey;
""";
        // Null fields are sent as empty strings, which makes the "<> ''" guards switch off a
        // branch. With no DataId the key branch deletes nothing, and with no match id the identity
        // branch deletes nothing.
        cmd.Parameters.AddWithValue("rowKey", snapshot.DataId ?? string.Empty);
        cmd.Parameters.AddWithValue("storeId", snapshot.StoreId ?? string.Empty);
        cmd.Parameters.AddWithValue("riotMatchId", snapshot.RiotMatchId ?? string.Empty);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the given keys in one statement through ANY(array). Blank keys are dropped and
    /// duplicates are removed case-insensitively. An empty result list returns without opening a
    /// command.
    /// </summary>
    private static void DeleteRiotLeagueGameDataRows(NpgsqlConnection connection, IReadOnlyCollection<string> rowKeys)
    {
        var normalized = rowKeys
            .Where(rowKey => !string.IsNullOrWhiteSpace(rowKey))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalized.Length == 0)
        {
            return;
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
DELETE FROM riot_league_game_data WHERE row_key = ANY(@rowKeys);
""";
        cmd.Parameters.AddWithValue("rowKeys", normalized);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads one row by exact key inside the caller's transaction. A blank key returns null without
    /// querying, and so does a missing row.
    /// </summary>
    private static RiotLeagueGameDataSnapshot LoadRiotLeagueGameDataByRowKey(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string rowKey,
        string key)
    {
        if (string.IsNullOrWhiteSpace(rowKey))
        {
            return null;
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
SELECT payload FROM riot_league_game_data WHERE row_key = @rowKey LIMIT 1;
""";
        cmd.Parameters.AddWithValue("rowKey", rowKey);
        return cmd.ExecuteScalar() is string payload
            ? ReadRiotLeagueGameDataPayload(payload, key)
            : null;
    }

    /// <summary>
    /// Runs after a processed snapshot with match data is stored, and clears rows it supersedes in
    /// three passes. The first removes other rows in the same store and match that share an
    /// identity. The second removes other rows of the same session. The third removes placeholder
    /// rows with no match id whose time span overlaps this match. Snapshots without processed match
    /// data, a match id or a store id are left alone.
    /// </summary>
    private static void RemoveDuplicateRiotLeagueGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        RiotLeagueGameDataSnapshot snapshot)
    {
        if (!IsRiotLeagueGameDataProcessedWithMatchData(snapshot)
            || string.IsNullOrWhiteSpace(snapshot.RiotMatchId)
            || string.IsNullOrWhiteSpace(snapshot.StoreId))
        {
            return;
        }

        var identities = ResolveRiotLeagueDuplicateIdentities(snapshot);
        if (identities.Count == 0)
        {
            return;
        }

        {
            // Each delete builds its own command and its own identity0..N parameters, so the
            // parameter names never collide between passes. The inner block disposes this command
            // before the session and temporal passes run.
            using var riotCmd = connection.CreateCommand();
            riotCmd.Transaction = transaction;
            var riotPredicate = AddRiotLeagueDuplicateIdentityParameters(riotCmd, identities);
            riotCmd.CommandText = """
DELETE FROM riot_league_game_data
WHERE row_key <> @rowKey
  AND store_id = @storeId
  AND riot_match_id = @riotMatchId
  AND (
"""
              + riotPredicate + """
  );
""";
            riotCmd.Parameters.AddWithValue("rowKey", snapshot.DataId);
            riotCmd.Parameters.AddWithValue("storeId", snapshot.StoreId);
            riotCmd.Parameters.AddWithValue("riotMatchId", snapshot.RiotMatchId);
            riotCmd.ExecuteNonQuery();
        }

        DeleteOtherRowsOfSameSession(connection, transaction, "riot_league_game_data", snapshot.DataId, snapshot.StoreId, snapshot.SessionId);

        // The start is pulled back 10 minutes so placeholder rows that began shortly before the
        // match are still treated as overlapping. A missing timestamp parses to MinValue, and
        // MinValue.AddMinutes(-10) would throw, so MinValue is kept as is and caught by the
        // check below.
        var parsedStartedAtUtc = ParseTimestampUtc(snapshot.StartedAtUtc);
        // Worked example: a match that started at 12:00 and ended at 12:40 gives a window from
        // 11:50 to 12:40. A placeholder that ran from 11:45 to 11:55 is deleted, because 11:45 <=
        // 12:40 and 11:55 >= 11:50.
        var startedAtUtc = parsedStartedAtUtc == DateTime.MinValue ? DateTime.MinValue : parsedStartedAtUtc.AddMinutes(-RiotGameDataDuplicateOverlapToleranceMinutes);
        var endedAtUtc = ParseTimestampUtc(snapshot.EndedAtUtc);
        // An end earlier than the widened start means the timestamps are inconsistent, so no
        // temporal delete is attempted.
        if (startedAtUtc == DateTime.MinValue || endedAtUtc == DateTime.MinValue || endedAtUtc < startedAtUtc)
        {
            return;
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        var temporalPredicate = AddRiotLeagueDuplicateIdentityParameters(cmd, identities);
        cmd.CommandText = """
DELETE FROM riot_league_game_data
WHERE row_key <> @rowKey
  AND store_id = @storeId
  AND riot_match_id = ''
  AND (
"""
          + temporalPredicate + """
  )
  AND started_at_utc <= @endedAtUtc
  AND ended_at_utc >= @startedAtUtc;
""";
        cmd.Parameters.AddWithValue("rowKey", snapshot.DataId);
        cmd.Parameters.AddWithValue("storeId", snapshot.StoreId);
        cmd.Parameters.AddWithValue("startedAtUtc", startedAtUtc);
        cmd.Parameters.AddWithValue("endedAtUtc", endedAtUtc);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Checks whether any other row in the same store and match, sharing at least one identity, is
    /// already processed with has_match_data set. Without a match id, store id or identities the
    /// answer is false with no query. SELECT 1 with LIMIT 1 makes ExecuteScalar return null when
    /// nothing matches.
    /// </summary>
    private static bool ExistsProcessedRiotLeagueDuplicate(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        RiotLeagueGameDataSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.RiotMatchId) || string.IsNullOrWhiteSpace(snapshot.StoreId))
        {
            return false;
        }

        var identities = ResolveRiotLeagueDuplicateIdentities(snapshot);
        if (identities.Count == 0)
        {
            return false;
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        var duplicatePredicate = AddRiotLeagueDuplicateIdentityParameters(cmd, identities);
        cmd.CommandText = """
SELECT 1
FROM riot_league_game_data
WHERE row_key <> @rowKey
  AND store_id = @storeId
  AND riot_match_id = @riotMatchId
  AND processing_status = 'processed'
  AND has_match_data = TRUE
  AND (
"""
          + duplicatePredicate + """
  )
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("rowKey", snapshot.DataId ?? string.Empty);
        cmd.Parameters.AddWithValue("storeId", snapshot.StoreId ?? string.Empty);
        cmd.Parameters.AddWithValue("riotMatchId", snapshot.RiotMatchId ?? string.Empty);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Builds the identity list used by every duplicate query. Each raw value is checked against
    /// its own column and also against participant_id, because participant_id stores whichever of
    /// these values was first non-empty. Example: puuid "P", user "u", PC "07", game name "Name",
    /// tag "EUW" give summoner_puuid=P, participant_id=P, user_name=u, participant_id=u,
    /// pc_number=07, participant_id=07 and participant_id=Name#EUW. The display name is added too
    /// unless it repeats one of these values.
    /// </summary>
    private static IReadOnlyList<RiotLeagueDuplicateIdentity> ResolveRiotLeagueDuplicateIdentities(RiotLeagueGameDataSnapshot snapshot)
    {
        var identities = new List<RiotLeagueDuplicateIdentity>();
        AddRiotLeagueDuplicateIdentity(identities, "summoner_puuid", snapshot.SummonerPuuid);
        AddRiotLeagueDuplicateIdentity(identities, "participant_id", snapshot.SummonerPuuid);
        AddRiotLeagueDuplicateIdentity(identities, "user_name", snapshot.UserName);
        AddRiotLeagueDuplicateIdentity(identities, "participant_id", snapshot.UserName);
        AddRiotLeagueDuplicateIdentity(identities, "pc_number", snapshot.PcNumber);
        AddRiotLeagueDuplicateIdentity(identities, "participant_id", snapshot.PcNumber);

        var displayIdentity = BuildRiotLeagueDisplayIdentity(snapshot);
        AddRiotLeagueDuplicateIdentity(identities, "participant_id", displayIdentity);
        AddRiotLeagueDuplicateIdentity(identities, "participant_id", snapshot.SummonerDisplayName);
        return identities;
    }

    /// <summary>
    /// Values are normalized and limited to 120 characters before comparison and storage in the
    /// list. Empty results are skipped, and a pair already present for the same column
    /// (case-insensitive on both column and value) is not added twice.
    /// </summary>
    private static void AddRiotLeagueDuplicateIdentity(
        List<RiotLeagueDuplicateIdentity> identities,
        string column,
        string value)
    {
        var normalized = InputSecurity.NormalizePlainText(value, 120).Trim();
        if (string.IsNullOrWhiteSpace(normalized)
            || identities.Any(item => string.Equals(item.Column, column, StringComparison.OrdinalIgnoreCase)
                                      && string.Equals(item.Value, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        identities.Add(new RiotLeagueDuplicateIdentity(column, normalized));
    }

    private static string AddRiotLeagueDuplicateIdentityParameters(
        NpgsqlCommand command,
        IReadOnlyList<RiotLeagueDuplicateIdentity> identities)
    {
        var predicates = new List<string>();
        for (var index = 0; index < identities.Count; index++)
        {
            var identity = identities[index];
            var parameterName = "identity" + index.ToString(CultureInfo.InvariantCulture);
            predicates.Add(identity.Column + " = @" + parameterName);
            command.Parameters.AddWithValue(parameterName, identity.Value);
        }

        return string.Join(Environment.NewLine + "                   OR ", predicates);
    }

    /// <summary>
    /// The order sets priority: puuid first, then PC number, user name, game-name#tag, and display
    /// name. When all of them are blank the result is the empty string, which the prune queries
    /// exclude.
    /// </summary>
    private static string ResolveRiotLeagueParticipantId(RiotLeagueGameDataSnapshot snapshot)
    {
        return FirstNonEmpty(
            snapshot.SummonerPuuid,
            snapshot.PcNumber,
            snapshot.UserName,
            BuildRiotLeagueDisplayIdentity(snapshot),
            snapshot.SummonerDisplayName);
    }

    /// <summary>
    /// Example: game name "Name" with tag "EUW" gives "Name#EUW", and with a blank tag just "Name".
    /// A blank game name gives the empty string even when a tag is present.
    /// </summary>
    private static string BuildRiotLeagueDisplayIdentity(RiotLeagueGameDataSnapshot snapshot)
    {
        var gameName = (snapshot.SummonerGameName ?? string.Empty).Trim();
        var tagLine = (snapshot.SummonerTagLine ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(gameName))
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(tagLine)
            ? gameName
            : gameName + "#" + tagLine;
    }

    /// <summary>
    /// Returns the trimmed form of the first value that is non-blank after trimming, or the empty
    /// string if none is.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Picks the column used to identify a participant's stored rows: summoner_puuid when present,
    /// otherwise pc_number. User name and display names are not considered here. The value is
    /// returned untrimmed, and false with empty outputs means neither is set.
    /// </summary>
    private static bool TryResolveRiotLeagueParticipantStorageIdentity(
        RiotLeagueGameDataSnapshot snapshot,
        out string column,
        out string value)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.SummonerPuuid))
        {
            column = "summoner_puuid";
            value = snapshot.SummonerPuuid;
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
    /// The cutoff is the normalized current time minus MarketingParticipantStaleSyncCleanupHours;
    /// rows last updated at or before it count as stale.
    /// </summary>
    private static DateTime GetMarketingParticipantStaleSyncCutoffUtc(DateTime utcNow)
    {
        return NormalizeTimestampUtc(utcNow).AddHours(-MarketingParticipantStaleSyncCleanupHours);
    }

    /// <summary>
    /// Throttles read-time pruning for League data. Only the first caller after
    /// MarketingParticipantReadPruneInterval has passed gets true, and the stamp moves forward only
    /// then. For example, with a stamp at T, every call before T plus the interval returns false.
    /// The shared lock makes the check and the update one step, so concurrent readers cannot both
    /// prune.
    /// </summary>
    private bool ShouldPruneRiotLeagueGameDataForRead(DateTime utcNow)
    {
        lock (_marketingParticipantReadPruneSync)
        {
            var normalized = NormalizeTimestampUtc(utcNow);
            if (normalized - _lastRiotLeagueGameDataReadPruneAtUtc < MarketingParticipantReadPruneInterval)
            {
                return false;
            }

            _lastRiotLeagueGameDataReadPruneAtUtc = normalized;
            return true;
        }
    }

    /// <summary>
    /// Same throttle as for League, with its own timestamp for Valorant data under the same lock.
    /// </summary>
    private bool ShouldPruneRiotValorantGameDataForRead(DateTime utcNow)
    {
        lock (_marketingParticipantReadPruneSync)
        {
            var normalized = NormalizeTimestampUtc(utcNow);
            if (normalized - _lastRiotValorantGameDataReadPruneAtUtc < MarketingParticipantReadPruneInterval)
            {
                return false;
            }

            _lastRiotValorantGameDataReadPruneAtUtc = normalized;
            return true;
        }
    }

    /// <summary>
    /// Same throttle with its own timestamp for PUBG data under the same lock.
    /// </summary>
    private bool ShouldPrunePubgGameDataForRead(DateTime utcNow)
    {
        lock (_marketingParticipantReadPruneSync)
        {
            var normalized = NormalizeTimestampUtc(utcNow);
            if (normalized - _lastPubgGameDataReadPruneAtUtc < MarketingParticipantReadPruneInterval)
            {
                return false;
            }

            _lastPubgGameDataReadPruneAtUtc = normalized;
            return true;
        }
    }

    /// <summary>
    /// Deletes failed and pending rows whose last update is at or before the cutoff, with the
    /// fragment from GameMissionPendingProtectionSql appended to the WHERE clause. Returns the
    /// number of rows removed.
    /// </summary>
    private static int PruneStaleRiotLeagueGameData(NpgsqlConnection connection, NpgsqlTransaction transaction, DateTime staleCutoffUtc)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
DELETE FROM riot_league_game_data
WHERE processing_status IN ('failed', 'pending')
  AND updated_at_utc <= @staleCutoffUtc
""" + GameMissionPendingProtectionSql("league-of-legends", "riot_league_game_data") + ";";
        cmd.Parameters.AddWithValue("staleCutoffUtc", staleCutoffUtc);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the cleanup passes in a fixed order inside one transaction and returns the sum of
    /// deleted rows. The passes are: stale failed or pending rows, skipped or expired placeholders,
    /// then ranked duplicates by participant and by each identity column, and finally placeholders
    /// covered by a row with match data.
    /// </summary>
    private static int PruneHiddenRiotLeagueGameData(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        DateTime pendingCutoffUtc,
        DateTime staleCutoffUtc)
    {
        var deleted = PruneStaleRiotLeagueGameData(connection, transaction, staleCutoffUtc);

        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // The closing parenthesis comes after the protection fragment, so the fragment narrows
            // only the placeholder branch (no match id, ended before the pending cutoff). Skipped
            // rows are deleted regardless.
            cmd.CommandText = """
DELETE FROM riot_league_game_data
WHERE processing_status = 'skipped'
   OR (riot_match_id = '' AND ended_at_utc < @pendingCutoffUtc
""" + GameMissionPendingProtectionSql("league-of-legends", "riot_league_game_data") + ");";
            cmd.Parameters.AddWithValue("pendingCutoffUtc", pendingCutoffUtc);
            deleted += cmd.ExecuteNonQuery();
        }

        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // Keeps one row per store, participant and match: the one with match data first, then
            // the latest end, then the highest row_key. Rows ranked 2 or lower are deleted. Rows
            // with a blank participant or match id are never ranked, so they are never removed
            // here.
            cmd.CommandText = """
WITH ranked AS (
    SELECT row_key,
           ROW_NUMBER() OVER (
               PARTITION BY store_id, participant_id, riot_match_id
               ORDER BY has_match_data DESC, ended_at_utc DESC, row_key DESC) AS row_number
    FROM riot_league_game_data
    WHERE participant_id <> ''
      AND riot_match_id <> ''
)
DELETE FROM riot_league_game_data
USING ranked
WHERE riot_league_game_data.row_key = ranked.row_key
  AND ranked.row_number > 1;
""";
            deleted += cmd.ExecuteNonQuery();
        }

        // These three passes repeat the ranking per identity column, because two rows can share a
        // puuid, user name or PC number while their participant_id values differ.
        deleted += PruneDuplicateRiotLeagueGameDataByColumn(connection, transaction, "summoner_puuid");
        deleted += PruneDuplicateRiotLeagueGameDataByColumn(connection, transaction, "user_name");
        deleted += PruneDuplicateRiotLeagueGameDataByColumn(connection, transaction, "pc_number");

        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // Deletes placeholder rows with no match id and no match data when the same
            // participant in the same store has a non-failed row with match data whose time
            // overlaps. A placeholder counts as overlapping if it started before the processed end
            // and ended no earlier than 10 minutes before the processed start.
            cmd.CommandText = """
DELETE FROM riot_league_game_data pending
USING riot_league_game_data processed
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
            deleted += cmd.ExecuteNonQuery();
        }

        return deleted;
    }

    /// <summary>
    /// The switch maps the argument onto one of four literal column names, so only those can reach
    /// the interpolated SQL; any other value throws before a command is built. Rows are ranked per
    /// store, column value and match. The survivor is the one with match data, then processed
    /// status, then the latest end, then the latest update, then the highest key.
    /// </summary>
    private static int PruneDuplicateRiotLeagueGameDataByColumn(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string identityColumn)
    {
        var column = identityColumn switch
        {
            "participant_id" => "participant_id",
            "summoner_puuid" => "summoner_puuid",
            "user_name" => "user_name",
            "pc_number" => "pc_number",
            _ => throw new ArgumentOutOfRangeException(nameof(identityColumn), identityColumn, "Unsupported Riot League duplicate identity column.")
        };

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"""
WITH ranked AS (
    SELECT row_key,
           ROW_NUMBER() OVER (
               PARTITION BY store_id, {column}, riot_match_id
               ORDER BY has_match_data DESC,
                        (processing_status = 'processed') DESC,
                        ended_at_utc DESC,
                        updated_at_utc DESC,
                        row_key DESC) AS row_number
    FROM riot_league_game_data
    WHERE {column} <> ''
      AND riot_match_id <> ''
)
DELETE FROM riot_league_game_data
USING ranked
WHERE riot_league_game_data.row_key = ranked.row_key
  AND ranked.row_number > 1;
""";
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Decides whether a snapshot is shown to participants. Rejected and failed rows are hidden,
    /// and rows with match data are shown. A row without match data is shown only if it is not
    /// processed, completed normally, has a puuid and local game data, and ended within
    /// RiotGameDataParticipantPendingVisibilityDays of nowUtc. A missing end time hides it.
    /// </summary>
    private static bool IsRiotLeagueGameDataVisibleForParticipants(RiotLeagueGameDataSnapshot snapshot, DateTime nowUtc)
    {
        if (!RiotLeagueGameClassifier.IsAllowedLeagueGameData(snapshot))
        {
            return false;
        }

        var status = CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus);
        if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (HasRiotLeagueMatchData(snapshot))
        {
            return true;
        }

        if (string.Equals(status, "processed", StringComparison.OrdinalIgnoreCase)
            || !snapshot.CompletedNormally
            || string.IsNullOrWhiteSpace(snapshot.SummonerPuuid)
            || string.IsNullOrWhiteSpace(snapshot.LocalGameDataJson))
        {
            return false;
        }

        var endedAtUtc = ParseTimestampUtc(snapshot.EndedAtUtc);
        return endedAtUtc != DateTime.MinValue && nowUtc - endedAtUtc <= TimeSpan.FromDays(RiotGameDataParticipantPendingVisibilityDays);
    }

    /// <summary>
    /// Requires both a status that normalizes to "processed" and real match data; either one alone
    /// is not enough.
    /// </summary>
    private static bool IsRiotLeagueGameDataProcessedWithMatchData(RiotLeagueGameDataSnapshot snapshot)
    {
        return string.Equals(
                   CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus),
                   "processed",
                   StringComparison.OrdinalIgnoreCase)
               && HasRiotLeagueMatchData(snapshot);
    }

    /// <summary>
    /// A match id is mandatory, plus either a summary flag reporting provider match data or
    /// non-blank raw match JSON. A null summary makes the flag comparison false rather than
    /// throwing.
    /// </summary>
    private static bool HasRiotLeagueMatchData(RiotLeagueGameDataSnapshot snapshot)
    {
        return !string.IsNullOrWhiteSpace(snapshot.RiotMatchId)
               && ((snapshot.CurrentDetailSummary?.HasProviderMatchData) == true
                   || !string.IsNullOrWhiteSpace(snapshot.RiotMatchDataJson));
    }

    /// <summary>
    /// True when any one of the six replay fields is set: a positive size or any non-blank path,
    /// file name, metadata, storage path or hash.
    /// </summary>
    private static bool HasRiotLeagueReplayMetadata(RiotLeagueGameDataSnapshot snapshot)
    {
        return snapshot.ReplaySizeBytes > 0
               || !string.IsNullOrWhiteSpace(snapshot.ReplayPath)
               || !string.IsNullOrWhiteSpace(snapshot.ReplayFileName)
               || !string.IsNullOrWhiteSpace(snapshot.ReplayMetadataJson)
               || !string.IsNullOrWhiteSpace(snapshot.ReplayStoragePath)
               || !string.IsNullOrWhiteSpace(snapshot.ReplayContentHash);
    }

    /// <summary>
    /// Replay metadata counts as expired only when a stored-at time is known and falls at or before
    /// the cutoff. A MinValue result, meaning no time, is never treated as expired.
    /// </summary>
    private static bool IsRiotLeagueReplayMetadataExpired(RiotLeagueGameDataSnapshot snapshot, DateTime cutoffUtc)
    {
        var storedAtUtc = ResolveRiotLeagueReplayStoredAtUtc(snapshot);
        return storedAtUtc != DateTime.MinValue && storedAtUtc <= cutoffUtc;
    }
}

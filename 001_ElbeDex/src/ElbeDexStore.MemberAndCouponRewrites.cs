/*
 * Prunes and rewrites the store's tables inside a caller-supplied Npgsql transaction. Game-data
 * rows are pruned by status, age and row count. Members, mileage grants and rate plans are
 * rewritten from snapshot lists, and time coupons are either force-written or written as a minimal
 * diff against stored rows. Payloads are serialized to JSON and encrypted with the supplied key
 * before storage, and decrypted with the same key on read. A one-time backfill fills the
 * time-coupon lookup columns from decrypted payloads and records its version in a meta value.
 */
using Npgsql;
using NpgsqlTypes;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Deletes failed or pending game-data rows last updated at or before the cutoff and returns
    /// the number removed. The protection fragment is appended to the WHERE clause ahead of the
    /// semicolon, so it can only narrow which rows match.
    /// </summary>
    private static int PruneStalePubgGameData(NpgsqlConnection connection, NpgsqlTransaction transaction, DateTime staleCutoffUtc)
    {
        var command = @"DELETE FROM pubg_game_data
WHERE processing_status IN ('failed', 'pending')
  AND updated_at_utc <= @staleCutoffUtc" + ElbeDexStore.GameMissionPendingProtectionSql("pubg-battlegrounds", "pubg_game_data") + ";";
        using var deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        deleteCommand.CommandText = command;
        deleteCommand.Parameters.AddWithValue("staleCutoffUtc", staleCutoffUtc);
        return deleteCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Works in two phases. Every row is read and its payload decoded with the key, and the
    /// accumulator decides which row keys to drop. Only after the reader is disposed are those keys
    /// deleted one at a time, because a single Npgsql connection cannot run a second command while
    /// a reader is open. Returns the total affected count.
    /// </summary>
    private static int RemoveInvalidPubgGameData(NpgsqlConnection connection, NpgsqlTransaction transaction, string key)
    {
        var accumulator = new PubgGameDataCleanupAccumulator();
        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;
            selectCommand.CommandText = @"SELECT row_key, payload
FROM pubg_game_data;";
            // SequentialAccess requires columns to be read in ascending order, which GetString(0)
            // followed by GetString(1) keeps.
            using var reader = selectCommand.ExecuteReader(CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                var rowKey = reader.GetString(0);
                var snapshot = ReadPubgGameDataCleanupPayload(reader.GetString(1), key);
                accumulator.Add(rowKey, snapshot);
            }
        }

        // With nothing to drop, no delete command is created.
        if (accumulator.RowKeysToDelete.Count == 0)
        {
            return 0;
        }

        var deletedRows = 0;
        using var deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        deleteCommand.CommandText = @"DELETE FROM pubg_game_data
WHERE row_key = @rowKey;";
        // The parameter is created once with a placeholder value and reassigned for each key, so
        // one command serves every delete.
        var rowKeyParameter = deleteCommand.Parameters.AddWithValue("rowKey", string.Empty);
        foreach (var rowKey in accumulator.RowKeysToDelete)
        {
            rowKeyParameter.Value = rowKey;
            deletedRows += deleteCommand.ExecuteNonQuery();
        }

        return deletedRows;
    }

    private static bool ShouldRemoveInvalidPubgGameData(PubgGameDataSnapshot snapshot)
    {
        return !PubgSubmissionRules.IsConfirmedLocalReplayGameData(snapshot);
    }

    /// <summary>
    /// Picks the first non-blank of account id, player name and PC number and prefixes it with its
    /// kind, so equal text from different sources never matches. For example, a blank AccountId
    /// with PlayerName "Ann" yields "player:Ann". All three blank yields an empty string. Values
    /// are only tested for whitespace, not trimmed.
    /// </summary>
    private static string ResolvePubgParticipantCleanupIdentity(PubgGameDataSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.AccountId))
        {
            return $"account:{snapshot.AccountId}";
        }

        if (!string.IsNullOrWhiteSpace(snapshot.PlayerName))
        {
            return $"player:{snapshot.PlayerName}";
        }

        return string.IsNullOrWhiteSpace(snapshot.PcNumber)
            ? string.Empty
            : $"pc:{snapshot.PcNumber}";
    }

    /// <summary>
    /// Runs three deletes in order and returns their combined count. The first removes stale failed
    /// or pending rows using the marketing stale-sync cutoff. The second removes rows that ended
    /// before now minus PubgGameDataRetentionDays. The last caps the table at
    /// MaxRetainedPubgGameDataRows, ranking only the rows that survived the first two.
    /// </summary>
    private static int PrunePubgGameData(NpgsqlConnection connection, NpgsqlTransaction transaction, DateTime utcNow)
    {
        var now = NormalizeTimestampUtc(utcNow);
        var applicationRetentionCutoff = now.AddDays(-PubgGameDataRetentionDays);
        var marketingParticipantStaleSyncCutoff = GetMarketingParticipantStaleSyncCutoffUtc(now);
        var deletedRows = PruneStalePubgGameData(connection, transaction, marketingParticipantStaleSyncCutoff);

        const string ageCommand = @"DELETE FROM pubg_game_data
WHERE ended_at_utc < @cutoffUtc;";
        using (var ageDeleteCommand = connection.CreateCommand())
        {
            ageDeleteCommand.Transaction = transaction;
            ageDeleteCommand.CommandText = ageCommand;
            ageDeleteCommand.Parameters.AddWithValue("cutoffUtc", applicationRetentionCutoff);
            deletedRows += ageDeleteCommand.ExecuteNonQuery();
        }

        // Ranks rows newest-first by end time, with row_key DESC breaking ties so the kept set is
        // deterministic. For example, with maxRows 3 and five rows, the rows ranked 4 and 5 are
        // deleted.
        const string command = @"WITH ranked AS (
    SELECT row_key,
           ROW_NUMBER() OVER (ORDER BY ended_at_utc DESC, row_key DESC) AS row_number
    FROM pubg_game_data
)
DELETE FROM pubg_game_data
USING ranked
WHERE pubg_game_data.row_key = ranked.row_key
  AND ranked.row_number > @maxRows;";

        using (var deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = command;
            deleteCommand.Parameters.AddWithValue("maxRows", MaxRetainedPubgGameDataRows);
            return deletedRows + deleteCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Makes the members table match the list. Each member is normalized, optionally merged with
    /// stored product mileage, and upserted. Rows not in the list are then deleted, and dependent
    /// mileage, link and identity-check rows are pruned. The reward-marketing lock is taken before
    /// any read or write. A repeated trimmed id throws partway through, leaving the caller's
    /// transaction to roll back.
    /// </summary>
    private static void RewriteMembers(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<MemberProfileSnapshot> members,
        string key,
        bool preserveProductMileage = true,
        IReadOnlySet<string>? resetProductMileageMemberIds = null)
    {
        AcquireRewardMarketingTransactionLock(connection, transaction);

        if (preserveProductMileage)
        {
            // Ids are trimmed and compared ignoring case; a null id becomes an empty string.
            var retainedOwners = members.Select(member => (member.MemberId ?? "").Trim())
                                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var resetOwners = (resetProductMileageMemberIds ?? new HashSet<string>())
                              .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Selects the members of stored mileage exchanges whose owner is leaving the list or
            // having mileage reset. For example, exchanges for "a1" and "b2" with list ["A1"] and
            // no resets lock only "b2".
            var exchangeLockMemberIds = RewardMarketingRules.Array(ReadRewardMarketing(connection, transaction, key, null), "mileageExchanges")
                .Select(row => RewardMarketingRules.Text(row, "memberId", ""))
                .Where(id => !retainedOwners.Contains(id) || resetOwners.Contains(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            AcquireRewardMileageExchangeRetirementLocks(connection, transaction, key, exchangeLockMemberIds);
        }

        using var upsertCommand = connection.CreateCommand();
        upsertCommand.Transaction = transaction;
        upsertCommand.CommandText = @"INSERT INTO members (row_key, sort_order, payload, updated_at_utc)
VALUES (@rowKey, @sortOrder, @payload, @updatedAtUtc)
ON CONFLICT (row_key) DO UPDATE SET
    sort_order = EXCLUDED.sort_order,
    payload = EXCLUDED.payload,
    updated_at_utc = EXCLUDED.updated_at_utc;";

        // One timestamp is shared by every row written in this rewrite.
        var updatedAtUtc = DateTime.UtcNow;
        // The duplicate check is ordinal, so ids differing only in case are both accepted as
        // separate rows.
        var rowKeys = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < members.Count; index++)
        {
            var member = NormalizeMemberForStorage(members[index]);
            // The reset flag is true only when the optional set contains the untrimmed id under
            // that set's own comparer. A null set means no member is reset.
            var writableMember = preserveProductMileage
                ? PreserveStoredProductMileage(
                    connection,
                    transaction,
                    key,
                    member,
                    resetProductMileageMemberIds?.Contains(member.MemberId) == true)
                : member;
            // The row key is the trimmed id, and it also replaces MemberId in the stored payload,
            // so key and payload stay equal.
            var rowKey = (writableMember.MemberId ?? string.Empty).Trim();
            if (!rowKeys.Add(rowKey))
            {
                throw new InvalidOperationException($"Duplicate member id '{rowKey}' cannot be saved.");
            }

            UpsertMember(upsertCommand, writableMember with { MemberId = rowKey }, key, rowKey, index, updatedAtUtc);
        }

        using var deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        // An empty list removes every member row.
        if (rowKeys.Count == 0)
        {
            deleteCommand.CommandText = "DELETE FROM members;";
        }
        else
        {
            // Row keys absent from the list are deleted, compared with SQL equality, which is
            // case-sensitive.
            deleteCommand.CommandText = "DELETE FROM members WHERE NOT (row_key = ANY(@rowKeys));";
            deleteCommand.Parameters.AddWithValue("rowKeys", rowKeys.ToArray());
        }

        deleteCommand.ExecuteNonQuery();
        // Runs after the delete so the prune helpers see the final key set.
        if (preserveProductMileage)
        {
            PruneDeletedProductMileageMembers(connection, transaction, key, rowKeys);
            PruneRewardMarketingLinkMembers(connection, transaction, key, rowKeys);
        }

        using var pruneVerificationHistory = connection.CreateCommand();
        pruneVerificationHistory.Transaction = transaction;
        if (rowKeys.Count == 0)
        {
            pruneVerificationHistory.CommandText = "DELETE FROM member_identity_check_history;";
        }
        else
        {
            // Both sides are lowercased, so keys ["Ab1"] keep history rows whose member_id is
            // "AB1" or "ab1".
            pruneVerificationHistory.CommandText = "DELETE FROM member_identity_check_history WHERE NOT (lower(member_id) = ANY(@memberIds));";
            pruneVerificationHistory.Parameters.AddWithValue(
                "memberIds",
                rowKeys.Select(rowKey => rowKey.ToLowerInvariant()).ToArray());
        }

        pruneVerificationHistory.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds its own upsert command for a single member, then delegates to the overload that takes
    /// a command.
    /// </summary>
    private static void UpsertMember(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        MemberProfileSnapshot member,
        string key,
        string rowKey,
        int sortOrder,
        DateTime updatedAtUtc)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO members (row_key, sort_order, payload, updated_at_utc)
VALUES (@rowKey, @sortOrder, @payload, @updatedAtUtc)
ON CONFLICT (row_key) DO UPDATE SET
    sort_order = EXCLUDED.sort_order,
    payload = EXCLUDED.payload,
    updated_at_utc = EXCLUDED.updated_at_utc;";

        UpsertMember(command, member, key, rowKey, sortOrder, updatedAtUtc);
    }

    /// <summary>
    /// Parameters are cleared and re-added on each call so one command can be reused across a loop.
    /// The whole snapshot is stored as encrypted JSON, and NoteMemberRowWritten receives both the
    /// row key and the payload's MemberId.
    /// </summary>
    private static void UpsertMember(
        NpgsqlCommand command,
        MemberProfileSnapshot member,
        string key,
        string rowKey,
        int sortOrder,
        DateTime updatedAtUtc)
    {
        var json = JsonSerializer.Serialize(member, SerializerOptions);
        command.Parameters.Clear();
        command.Parameters.AddWithValue("rowKey", rowKey);
        command.Parameters.AddWithValue("sortOrder", sortOrder);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(json, key));
        command.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
        command.ExecuteNonQuery();
        NoteMemberRowWritten(command.Connection!, rowKey, member.MemberId);
    }

    /// <summary>
    /// Sales and usage history are blanked before storage. Verification history is trimmed and
    /// capped at MaxStoredMemberVerificationHistoryLength.
    /// </summary>
    private static MemberProfileSnapshot NormalizeMemberForStorage(MemberProfileSnapshot member)
    {
        return member with
        {
            SalesHistory = string.Empty,
            UsageHistory = string.Empty,
            VerificationHistory = TrimStoredMemberText(
                member.VerificationHistory,
                MaxStoredMemberVerificationHistoryLength),
        };
    }

    private static string TrimStoredMemberText(string? value, int maxLength)
    {
        var normalized = (value ?? string.Empty).Trim();
        // With maxLength 5, "  abcdefg " trims to "abcdefg" (7 characters) and is cut to "abcde".
        // Null becomes an empty string.
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    /// <summary>
    /// Deletes every grant, then inserts the list. Grants with a blank grant id, a blank member id,
    /// or an amount of zero or less after normalization are skipped without error.
    /// </summary>
    private static void RewriteMemberMileageGrants(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<MemberMileageGrantSnapshot> grants,
        string key)
    {
        using (var deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = "DELETE FROM member_mileage_grants;";
            deleteCommand.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO member_mileage_grants (row_key, member_id, expires_at_utc, payload, updated_at_utc)
VALUES (@rowKey, @memberId, @expiresAtUtc, @payload, @updatedAtUtc);";
        var updatedAtUtc = DateTime.UtcNow;
        foreach (var grant in grants)
        {
            var normalized = NormalizeMemberMileageGrant(grant);
            if (string.IsNullOrWhiteSpace(normalized.GrantId)
                || string.IsNullOrWhiteSpace(normalized.MemberId)
                || normalized.OriginalAmount <= 0)
            {
                continue;
            }

            // An unparseable expiry is stored as SQL NULL in the column, while the payload keeps
            // the grant's own text.
            object expiresAtUtc = TryParseTimestampUtc(normalized.ExpiresAtUtc, out var expiration)
                ? expiration
                : DBNull.Value;
            var json = JsonSerializer.Serialize(normalized, SerializerOptions);
            command.Parameters.Clear();
            command.Parameters.AddWithValue("rowKey", normalized.GrantId);
            command.Parameters.AddWithValue("memberId", normalized.MemberId);
            command.Parameters.AddWithValue("expiresAtUtc", expiresAtUtc);
            command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(json, key));
            command.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes every rate plan, then inserts the list in order, with the list index as sort_order
    /// and PlanId used unchanged as the row key.
    /// </summary>
    private static void RewriteRatePlans(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyList<RatePlanSnapshot> ratePlans,
        string key)
    {
        using (var deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = "DELETE FROM rate_plans;";
            deleteCommand.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO rate_plans (row_key, sort_order, payload, updated_at_utc)
VALUES (@rowKey, @sortOrder, @payload, @updatedAtUtc);";

        // The timestamp is formatted round-trip and parsed back with RoundtripKind, so every row
        // gets the same DateTime of Kind Utc.
        var updatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        for (var index = 0; index < ratePlans.Count; index++)
        {
            var json = JsonSerializer.Serialize(ratePlans[index], SerializerOptions);
            command.Parameters.Clear();
            command.Parameters.AddWithValue("rowKey", ratePlans[index].PlanId);
            command.Parameters.AddWithValue("sortOrder", index);
            command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(json, key));
            command.Parameters.AddWithValue("updatedAtUtc", DateTime.Parse(updatedAtUtc, null, DateTimeStyles.RoundtripKind));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Has two modes, and neither deletes coupons missing from the list. Force mode upserts every
    /// coupon at its list index without comparing against stored rows. When previousKey is given,
    /// each stored row is locked and decrypted with that key, and a row carrying a counter-refund
    /// marker is re-encrypted with the new key as stored, discarding the incoming version.
    /// Otherwise, stored rows are loaded, checked against the list, and only changed rows are
    /// written.
    /// </summary>
    private static void RewriteTimeCoupons(NpgsqlConnection connection, NpgsqlTransaction transaction, IReadOnlyList<TimeCouponSnapshot> timeCoupons, string key, bool forceRewrite = false, string? previousKey = null)
    {
        var updatedAtUtc = DateTime.UtcNow;

        if (forceRewrite)
        {
            // Ids are compared ignoring case, so "C1" and "c1" in one list throw.
            var rowKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < timeCoupons.Count; index++)
            {
                var current = timeCoupons[index];
                if (string.IsNullOrWhiteSpace(current.CouponId))
                {
                    throw new InvalidOperationException("Time coupon id cannot be empty.");
                }

                if (!rowKeys.Add(current.CouponId))
                {
                    throw new InvalidOperationException($"Duplicate time coupon id: {current.CouponId}");
                }

                if (!string.IsNullOrWhiteSpace(previousKey))
                {
                    // The lookup matches the exact key and holds a row lock until the transaction
                    // ends.
                    var previous = LoadTimeCouponForUpdate(connection, transaction, previousKey, current.CouponId);
                    if (CounterRefundCouponMarker(previous?.Note).Length > 0)
                    {
                        current = previous!;
                    }
                }

                UpsertTimeCoupon(connection, transaction, current, key, index, updatedAtUtc);
            }

            return;
        }

        // The stored rows are keyed ordinally, so the exact-match lookup below respects case.
        var existing = LoadTimeCouponStorageRows(connection, transaction, key);
        // Runs before any write in this mode.
        EnsureTimeCouponRewriteSnapshotIsCurrent(existing, timeCoupons);
        // When several stored keys differ only in case, Last() keeps whichever one the dictionary
        // enumerates last.
        var existingIgnoringCase = existing.Values
            .GroupBy(row => row.RowKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        var desiredRowKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < timeCoupons.Count; index++)
        {
            var current = timeCoupons[index];
            if (string.IsNullOrWhiteSpace(current.CouponId))
            {
                throw new InvalidOperationException("Time coupon id cannot be empty.");
            }

            if (!desiredRowKeys.Add(current.CouponId))
            {
                throw new InvalidOperationException($"Duplicate time coupon id: {current.CouponId}");
            }

            // An exact row key wins; otherwise a stored key that differs only in case is the same
            // coupon, and it keeps its stored key so no second row is added beside it.
            if (existing.TryGetValue(current.CouponId, out var stored)
                || existingIgnoringCase.TryGetValue(current.CouponId, out stored))
            {
                current = current with { CouponId = stored.RowKey };
            }

            // A protected stored coupon must pass EnsureCounterRefundCouponProtection against the
            // incoming version before anything is written.
            if (stored is not null && CounterRefundCouponMarker(stored.Coupon.Note).Length > 0)
            {
                EnsureCounterRefundCouponProtection(stored.Coupon, current);
            }

            // Writes only when the row is missing, its position moved, or its content differs.
            // This keeps unchanged rows and their updated_at_utc untouched.
            if (stored is null
                || stored.SortOrder != index
                || !stored.Coupon.Equals(current))
            {
                UpsertTimeCoupon(connection, transaction, current, key, index, updatedAtUtc);
            }
        }
    }

    /// <summary>
    /// Runs once per backfill version. It selects coupon rows with a blank owner type, blank owner
    /// id or null purchase time, decodes their payloads, and updates the lookup columns. Updates
    /// are buffered until the reader closes, because one connection cannot run the update while the
    /// reader is open. The meta value is written in the same transaction, so the updates and the
    /// version commit or roll back together. The method opens its own transaction on the
    /// connection.
    /// </summary>
    private static void BackfillTimeCouponLookupColumns(NpgsqlConnection connection, string key)
    {
        if (IsMetaValue(connection, TimeCouponLookupColumnsBackfilledMetaKey, CurrentTimeCouponLookupColumnsBackfillVersion))
        {
            return;
        }

        var updates = new List<(string RowKey, string OwnerType, string OwnerId, DateTime? PurchasedAtLocal)>();
        using (var transaction = connection.BeginTransaction())
        {
            using (var selectCommand = connection.CreateCommand())
            {
                selectCommand.Transaction = transaction;
                selectCommand.CommandText = @"SELECT row_key, payload
FROM time_coupons
WHERE owner_type = ''
   OR owner_id = ''
   OR purchased_at_local IS NULL;";
                using var reader = selectCommand.ExecuteReader();
                while (reader.Read())
                {
                    var rowKey = reader.GetString(0);
                    var encrypted = reader.GetString(1);
                    try
                    {
                        var snapshot = JsonSerializer.Deserialize<TimeCouponSnapshot>(EncryptionServices.Decrypt(encrypted, key), SerializerOptions);
                        // A null payload is skipped. Skipped and unreadable rows are not revisited
                        // under the same version, because the meta value is written regardless.
                        if (snapshot is null)
                        {
                            continue;
                        }

                        var ownerType = NormalizeTimeCouponLookupOwnerType(snapshot.OwnerType);
                        var ownerId = NormalizeTimeCouponLookupOwnerId(ownerType, snapshot.OwnerId);
                        updates.Add((
                            rowKey,
                            ownerType,
                            ownerId,
                            TryParseTimeCouponPurchasedAtLocal(snapshot.PurchasedAtLocal, out var purchasedAtLocal)
                                ? purchasedAtLocal
                                : null));
                    }
                    catch
                    {
                        // One unreadable legacy row must not prevent lazy migration of every other row.
                    }
                }
            }

            using (var updateCommand = connection.CreateCommand())
            {
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = @"UPDATE time_coupons
SET owner_type = @ownerType,
    owner_id = @ownerId,
    purchased_at_local = @purchasedAtLocal
WHERE row_key = @rowKey;";
                foreach (var update in updates)
                {
                    updateCommand.Parameters.Clear();
                    updateCommand.Parameters.AddWithValue("ownerType", update.OwnerType);
                    updateCommand.Parameters.AddWithValue("ownerId", update.OwnerId);
                    // The parameter is typed as Timestamp explicitly, so a DBNull value still
                    // carries a column type. Non-null values have Kind Unspecified.
                    updateCommand.Parameters.Add("purchasedAtLocal", NpgsqlDbType.Timestamp).Value =
                        update.PurchasedAtLocal.HasValue ? update.PurchasedAtLocal.Value : DBNull.Value;
                    updateCommand.Parameters.AddWithValue("rowKey", update.RowKey);
                    updateCommand.ExecuteNonQuery();
                }
            }

            // Recording the version makes later calls return at the first check.
            UpsertMeta(connection,
                       transaction,
                       TimeCouponLookupColumnsBackfilledMetaKey,
                       CurrentTimeCouponLookupColumnsBackfillVersion);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Anything other than "Guest" in any case, including null, becomes "Member".
    /// </summary>
    private static string NormalizeTimeCouponLookupOwnerType(string? ownerType)
    {
        return string.Equals(ownerType, "Guest", StringComparison.OrdinalIgnoreCase)
            ? "Guest"
            : "Member";
    }

    private static string NormalizeTimeCouponLookupOwnerId(string ownerType, string? ownerId)
    {
        return TimeBillingCalculator.NormalizeOwnerId(
            NormalizeTimeCouponLookupOwnerType(ownerType),
            ownerId);
    }

    /// <summary>
    /// Parses with the invariant culture and allows surrounding whitespace. On success the Kind
    /// becomes Unspecified to match the timestamp-without-time-zone column. A null or unparseable
    /// value returns false with a default date.
    /// </summary>
    private static bool TryParseTimeCouponPurchasedAtLocal(string? value, out DateTime purchasedAtLocal)
    {
        if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var parsed))
        {
            purchasedAtLocal = NormalizeTimeCouponPurchasedAtLocal(parsed);
            return true;
        }

        purchasedAtLocal = default;
        return false;
    }

    private static DateTime NormalizeTimeCouponPurchasedAtLocal(DateTime value)
    {
        return DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Looks up a coupon ignoring case, on its own connection and outside any transaction. When
    /// several keys differ only in case, the lowest sort_order and then row_key wins. A blank id
    /// returns null without opening a connection, and a missing row or blank payload also returns
    /// null.
    /// </summary>
    public TimeCouponSnapshot? LoadTimeCouponById(string couponId)
    {
        if (string.IsNullOrWhiteSpace(couponId))
        {
            return null;
        }

        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT payload FROM time_coupons WHERE lower(row_key) = lower(@rowKey) ORDER BY sort_order ASC, row_key ASC LIMIT 1;";
        command.Parameters.AddWithValue("rowKey", couponId);
        if (command.ExecuteScalar() is not string encrypted || string.IsNullOrWhiteSpace(encrypted))
        {
            return null;
        }

        var json = EncryptionServices.Decrypt(encrypted, key);
        return JsonSerializer.Deserialize<TimeCouponSnapshot>(json, SerializerOptions);
    }

    /// <summary>
    /// Matches the exact key and locks the row until the transaction ends. A missing row or blank
    /// payload returns null, and a payload that deserializes to null throws.
    /// </summary>
    private static TimeCouponSnapshot? LoadTimeCouponForUpdate(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string couponId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT payload FROM time_coupons WHERE row_key = @rowKey LIMIT 1 FOR UPDATE;";
        command.Parameters.AddWithValue("rowKey", couponId);

        if (command.ExecuteScalar() is not string encryptedPayload || string.IsNullOrWhiteSpace(encryptedPayload))
        {
            return null;
        }

        var json = EncryptionServices.Decrypt(encryptedPayload, key);
        return JsonSerializer.Deserialize<TimeCouponSnapshot>(json, SerializerOptions)
               ?? throw new InvalidOperationException($"Time coupon payload is invalid: {couponId}");
    }

    /// <summary>
    /// Locks every coupon row, taking the locks in row_key order. The returned set compares ids
    /// ignoring case.
    /// </summary>
    private static HashSet<string> LoadTimeCouponIdsForUpdate(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT row_key
FROM time_coupons
ORDER BY row_key
FOR UPDATE;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }

        return ids;
    }

    /// <summary>
    /// Rows are keyed ordinally, so keys differing only in case stay separate entries. Payloads
    /// that deserialize to null are left out of the result.
    /// </summary>
    private static Dictionary<string, TimeCouponStorageRow> LoadTimeCouponStorageRows(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key)
    {
        var rows = new Dictionary<string, TimeCouponStorageRow>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT row_key, sort_order, payload FROM time_coupons;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var rowKey = reader.GetString(0);
            var sortOrder = reader.GetInt32(1);
            var encrypted = reader.GetString(2);
            var snapshot = JsonSerializer.Deserialize<TimeCouponSnapshot>(
                EncryptionServices.Decrypt(encrypted, key),
                SerializerOptions);
            if (snapshot is not null)
            {
                rows[rowKey] = new TimeCouponStorageRow(rowKey, sortOrder, snapshot);
            }
        }

        return rows;
    }
}

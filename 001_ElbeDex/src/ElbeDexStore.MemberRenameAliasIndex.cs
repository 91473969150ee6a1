/*
 * Maintains member-identity data in PostgreSQL and supports member renames. It records and removes
 * identity-check history, rewrites changed mileage grants, and serves exact-name member lookups
 * from an in-memory summary snapshot. It also keeps a per-database, process-wide alias index from
 * normalized member ids to the raw `members.row_key` values of rows whose key does not plainly
 * match their payload id. `RenameMember` ties these together in one transaction. It locks,
 * rewrites and de-duplicates the member row, renames dependent records, and records the written
 * row in the alias index. Every writer here runs on a caller-supplied connection and transaction.
 */
using Npgsql;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private static void ApplyMemberIdentityCheckChangeUnsafe(NpgsqlConnection connection, NpgsqlTransaction transaction, MemberIdentityCheckChange change)
    {
        // The id and the session key are both lower-cased before use, so the upsert key and the
        // later delete compare on lower-case text.
        var memberId = InputSecurity.NormalizeMemberIdentifier(change.MemberId, 100, "").ToLowerInvariant();
        var sessionKey = TruncateMemberIdentityText(change.SessionKey, MaxMemberIdentityCheckSessionKeyLength).ToLowerInvariant();
        // A blank id or session key makes the call a silent no-op rather than an error.
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(sessionKey))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        if (change.Checked)
        {
            // ON CONFLICT needs a unique constraint or index on (member_id, session_key). A
            // repeated check for the same member and session overwrites the time, staff name and
            // PC number instead of adding a row.
            command.CommandText = "INSERT INTO member_identity_check_history (member_id, session_key, checked_at_utc, staff_name, pc_number)\r\n" +
                "VALUES (@memberId, @sessionKey, @checkedAtUtc, @staffName, @pcNumber)\r\n" +
                "ON CONFLICT (member_id, session_key) DO UPDATE SET\r\n" +
                "    checked_at_utc = EXCLUDED.checked_at_utc,\r\n" +
                "    staff_name = EXCLUDED.staff_name,\r\n" +
                "    pc_number = EXCLUDED.pc_number;";
            command.Parameters.AddWithValue("memberId", memberId);
            command.Parameters.AddWithValue("sessionKey", sessionKey);
            command.Parameters.AddWithValue("checkedAtUtc", change.CheckedAtUtc);
            command.Parameters.AddWithValue("staffName", TruncateMemberIdentityText(change.StaffName, 40));
            command.Parameters.AddWithValue("pcNumber", TruncateMemberIdentityText(change.PcNumber, 40));
        }
        else
        {
            // member_id is lowered on both sides. session_key is lowered only on the column side,
            // because the parameter was already lower-cased above.
            command.CommandText = "DELETE FROM member_identity_check_history\r\n" +
                "WHERE lower(member_id) = lower(@memberId) AND lower(session_key) = @sessionKey;";
            command.Parameters.AddWithValue("memberId", memberId);
            command.Parameters.AddWithValue("sessionKey", sessionKey);
        }

        command.ExecuteNonQuery();
    }

    private static int RenameMemberIdentityCheckHistory(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string currentMemberId,
        string newMemberId)
    {
        // A rename that differs only in letter case returns 0 here and leaves the history rows
        // untouched. Every query in this file compares member_id through lower(), so those rows
        // are still found.
        if (string.Equals(currentMemberId, newMemberId, System.StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // Removes the target id's rows whose session key also exists under the current id, so the
        // UPDATE below cannot produce two rows with the same (member_id, session_key). On such a
        // collision the current id's row survives and the target's row is discarded.
        using (var conflict = connection.CreateCommand())
        {
            conflict.Transaction = transaction;
            conflict.CommandText = "DELETE FROM member_identity_check_history AS target\r\n" +
                "WHERE lower(target.member_id) = lower(@newMemberId)\r\n" +
                "  AND EXISTS (\r\n" +
                "      SELECT 1\r\n" +
                "      FROM member_identity_check_history AS source\r\n" +
                "      WHERE lower(source.member_id) = lower(@currentMemberId)\r\n" +
                "        AND lower(source.session_key) = lower(target.session_key));";
            conflict.Parameters.AddWithValue("newMemberId", newMemberId);
            conflict.Parameters.AddWithValue("currentMemberId", currentMemberId);
            conflict.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE member_identity_check_history\r\n" +
            "SET member_id = @newMemberId\r\n" +
            "WHERE lower(member_id) = lower(@currentMemberId);";
        // The new id is stored lower-cased, matching how ApplyMemberIdentityCheckChangeUnsafe
        // writes member_id.
        command.Parameters.AddWithValue("newMemberId", (newMemberId ?? string.Empty).ToLowerInvariant());
        command.Parameters.AddWithValue("currentMemberId", currentMemberId);
        // Returns the number of history rows moved to the new id. Rows deleted by the conflict
        // step are not counted.
        return command.ExecuteNonQuery();
    }

    private static void DeleteMemberIdentityCheckHistory(NpgsqlConnection connection, NpgsqlTransaction transaction, string memberId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Matches case-insensitively, so rows stored under any casing of the id are removed.
        command.CommandText = "DELETE FROM member_identity_check_history WHERE lower(member_id) = lower(@memberId);";
        command.Parameters.AddWithValue("memberId", memberId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A null value becomes empty. The text is trimmed before it is cut, so surrounding spaces do
    /// not use up the limit. For example, "  abcdef " with maxLength 3 gives "abc".
    /// </summary>
    private static string TruncateMemberIdentityText(string value, int maxLength)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed.Substring(0, maxLength);
    }

    private static void WriteChangedMemberMileageGrants(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        System.Collections.Generic.IReadOnlyList<MemberMileageGrantSnapshot> currentGrants,
        System.Collections.Generic.IReadOnlyList<MemberMileageGrantSnapshot> updatedGrants,
        string key)
    {
        // Grants without an id or member, or with an amount of zero or less, are dropped after
        // normalization. They are neither written nor kept by the delete below.
        var normalized = updatedGrants
            .Select(NormalizeMemberMileageGrant)
            .Where(grant => !string.IsNullOrWhiteSpace(grant.GrantId)
                && !string.IsNullOrWhiteSpace(grant.MemberId)
                && grant.OriginalAmount > 0)
            .ToList();
        var grantIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var grant in normalized)
        {
            // A repeated grant id (compared ordinally after normalization) abandons the
            // incremental path. The whole list is then rewritten from the unnormalized
            // updatedGrants.
            if (!grantIds.Add(grant.GrantId))
            {
                RewriteMemberMileageGrants(connection, transaction, updatedGrants, key);
                return;
            }
        }

        // TryAdd keeps the first current grant for each id, so later duplicates in currentGrants
        // are ignored when detecting changes.
        var currentById = new System.Collections.Generic.Dictionary<string, MemberMileageGrantSnapshot>(System.StringComparer.Ordinal);
        foreach (var grant in currentGrants)
        {
            var normalizedCurrent = NormalizeMemberMileageGrant(grant);
            if (!string.IsNullOrWhiteSpace(normalizedCurrent.GrantId))
            {
                currentById.TryAdd(normalizedCurrent.GrantId, normalizedCurrent);
            }
        }

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            // Deletes every grant row whose row_key is not among the kept ids, across the whole
            // table. With no kept ids, `= ANY` of an empty array is false, so every row is
            // deleted.
            delete.CommandText = "DELETE FROM member_mileage_grants WHERE NOT (row_key = ANY(@keptGrantIds));";
            delete.Parameters.AddWithValue("keptGrantIds", grantIds.ToArray());
            delete.ExecuteNonQuery();
        }

        // A grant is written only if it is new or compares unequal (via !=) to its normalized
        // current version. Unchanged grants stay as they are in the table.
        var changedGrants = normalized
            .Where(grant => !currentById.TryGetValue(grant.GrantId, out var current) || current != grant)
            .ToList();
        if (changedGrants.Count > 0)
        {
            SaveRewardMarketingMileageGrantRows(connection, transaction, key, changedGrants);
        }
    }

    private MemberProfileQueryResult QueryExactMemberName(
        string keyword,
        bool activeOnly,
        System.Collections.Generic.ISet<string> excludedMemberIds,
        System.DateTime nowUtc,
        int pageNumber,
        int pageSize)
    {
        // This dictionary is always returned empty from this method; exact-name lookups never
        // report assigned tickets.
        var assignedTickets = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        var boundedPageSize = System.Math.Clamp(pageSize, 1, MaxExactMemberNameResults);
        var normalizedKeyword = InputSecurity.NormalizeMemberNameForExactLookup(keyword);
        // Keywords shorter than the minimum after normalization return an empty page with a total
        // of zero, without scanning members.
        if (normalizedKeyword.Length < MinimumExactMemberNameLength)
        {
            return new MemberProfileQueryResult(new System.Collections.Generic.List<MemberProfileSnapshot>(), 0, pageNumber, boundedPageSize, assignedTickets, false, false);
        }

        // Page numbers below 1 are treated as 1, and the long arithmetic is capped at
        // int.MaxValue. For example, page 3 with a page size of 20 gives offset 40, so matches 41
        // to 60 fill the page.
        var offset = (int)System.Math.Min(int.MaxValue, ((long)System.Math.Max(1, pageNumber) - 1L) * boundedPageSize);
        var pageItems = new System.Collections.Generic.List<MemberProfileSnapshot>();
        var totalCount = 0;
        // Scans the whole summary snapshot. totalCount counts every match, while only the slice
        // after the offset is projected into pageItems.
        foreach (var member in LoadMemberSummariesSnapshot())
        {
            // Members whose purge is due are always skipped. Members with a pending deletion
            // request are skipped only when activeOnly is set. Excluded ids are compared in
            // normalized form.
            if (MemberDeletionPolicy.IsPurgeDue(member, nowUtc)
                || (activeOnly && MemberDeletionPolicy.IsDeletionRequested(member))
                || excludedMemberIds.Contains(InputSecurity.NormalizeMemberIdentifier(member.MemberId, 100, ""))
                || !string.Equals(InputSecurity.NormalizeMemberNameForExactLookup(member.MemberName), normalizedKeyword, System.StringComparison.Ordinal))
            {
                continue;
            }

            totalCount++;
            if (totalCount > offset && pageItems.Count < boundedPageSize)
            {
                pageItems.Add(CreateMemberNameLookupProjection(StripMemberHistoryFields(member)));
            }
        }

        return new MemberProfileQueryResult(pageItems, totalCount, pageNumber, boundedPageSize, assignedTickets, false, false);
    }

    /// <summary>
    /// Keeps only the id, name, grade, deletion timestamps and login-block flag. Every other text
    /// field is blanked and the remaining flags and numbers are reset, so name-lookup results carry
    /// no contact or profile details.
    /// </summary>
    private static MemberProfileSnapshot CreateMemberNameLookupProjection(MemberProfileSnapshot member) =>
        new(
            member.MemberId,
            string.Empty,
            member.MemberName,
            string.Empty,
            member.MembershipGrade,
            string.Empty,
            string.Empty,
            string.Empty,
            false,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            member.DeletionRequestedAtUtc,
            member.DeleteScheduledAtUtc,
            string.Empty,
            string.Empty,
            member.IsLoginBlocked,
            false,
            null,
            0);

    public (int AliasRowCount, int ScannedRowCount, System.DateTime BuiltAtUtc)? GetMemberPayloadAliasIndexStatus()
    {
        // Reports the first built snapshot found across all per-database indexes, or null when
        // none has been built or all were invalidated.
        foreach (var index in MemberPayloadAliasIndexes.Values)
        {
            var snapshot = index.Current;
            if (snapshot is not null)
            {
                return (snapshot.AliasRowCount, snapshot.ScannedRowCount, snapshot.BuiltAtUtc);
            }
        }

        return null;
    }

    internal static void InvalidateMemberPayloadAliasIndexes()
    {
        // Invalidate locally and let the next lookup rebuild from committed rows.
        foreach (var index in MemberPayloadAliasIndexes.Values)
        {
            index.Current = null;
            index.Written.Clear();
        }
    }

    private static void EnsureLookupExpressionIndexes(NpgsqlConnection connection)
    {
        // Each entry pairs an index name, checked in pg_indexes for the current schema, with its
        // CREATE statement. The statement runs only when the name is absent.
        foreach (var index in new[]
        {
            ("idx_members_row_key_lower", "CREATE INDEX IF NOT EXISTS idx_members_row_key_lower ON members (lower(row_key));"),
            ("idx_time_coupons_row_key_lower", "CREATE INDEX IF NOT EXISTS idx_time_coupons_row_key_lower ON time_coupons (lower(row_key));"),
            ("idx_time_coupons_payment_cancel_stamp", "CREATE INDEX IF NOT EXISTS idx_time_coupons_payment_cancel_stamp ON time_coupons (row_key) WHERE has_payment_cancel_stamp;"),
        })
        {
            try
            {
                using (var existsCommand = connection.CreateCommand())
                {
                    existsCommand.CommandText = "SELECT 1 FROM pg_indexes WHERE schemaname = current_schema() AND indexname = @name;";
                    existsCommand.Parameters.AddWithValue("name", index.Item1);
                    if (existsCommand.ExecuteScalar() is not null)
                    {
                        continue;
                    }
                }

                using var command = connection.CreateCommand();
                command.CommandText = index.Item2;
                command.ExecuteNonQuery();
            }
            catch (PostgresException)
            {
                // A concurrent first use may race another session to create the same index;
                // this is a query optimization, not a startup prerequisite.
            }
        }
    }

    /// <summary>
    /// Keys the alias index by host, port and database, so different databases never share cached
    /// row keys.
    /// </summary>
    private static string GetMemberPayloadAliasIndexKey(NpgsqlConnection connection) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{connection.Host}|{connection.Port}|{connection.Database}");

    /// <summary>
    /// Upper-casing the normalized id makes alias lookups case-insensitive. An id that normalizes
    /// to empty gives an empty key, which callers skip.
    /// </summary>
    private static string CreateMemberPayloadAliasLookupKey(string memberId) =>
        InputSecurity.NormalizeMemberIdentifier(memberId, 100, "").ToUpperInvariant();

    /// <summary>
    /// A row counts as an alias row when its raw key is not ordinally identical to the normalized
    /// payload id, or when the key holds a non-ASCII character that has distinct upper and lower
    /// forms. Such rows cannot be found by an exact or ASCII-only case-insensitive match on row_key
    /// alone.
    /// </summary>
    private static bool IsMemberPayloadAliasRow(string rawRowKey, string? payloadMemberId)
    {
        var normalizedPayloadId = InputSecurity.NormalizeMemberIdentifier(payloadMemberId, 100, "");
        if (!string.Equals(rawRowKey, normalizedPayloadId, System.StringComparison.Ordinal))
        {
            return true;
        }

        // Reached only when the key already equals the normalized payload id, so only non-ASCII
        // cased letters still make it an alias. For example, a key of plain ASCII letters and
        // digits returns false here.
        foreach (var character in rawRowKey)
        {
            if (character > 127
                && char.ToUpperInvariant(character) != char.ToLowerInvariant(character))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields zero, one or two keys: the payload id's key first, then the row key's key when it is
    /// non-empty and different.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> GetMemberPayloadAliasLookupKeys(string rawRowKey, string? payloadMemberId)
    {
        var payloadKey = CreateMemberPayloadAliasLookupKey(payloadMemberId!);
        if (payloadKey.Length > 0)
        {
            yield return payloadKey;
        }

        var rowKey = CreateMemberPayloadAliasLookupKey(rawRowKey);
        if (rowKey.Length > 0 && !string.Equals(rowKey, payloadKey, System.StringComparison.Ordinal))
        {
            yield return rowKey;
        }
    }

    private static void NoteMemberRowWritten(NpgsqlConnection connection, string rawRowKey, string? payloadMemberId)
    {
        // Only alias rows are recorded. Rows whose key already matches their payload id need no
        // entry.
        if (connection is null || string.IsNullOrEmpty(rawRowKey) || !IsMemberPayloadAliasRow(rawRowKey, payloadMemberId))
        {
            return;
        }

        var index = MemberPayloadAliasIndexes.GetOrAdd(GetMemberPayloadAliasIndexKey(connection), _ => new MemberPayloadAliasIndex());
        // When the written-entry map reaches its limit, it is emptied together with the snapshot,
        // so the next lookup rebuilds from the database instead of growing without bound.
        if (index.Written.Count >= MemberPayloadAliasWrittenEntryLimit)
        {
            index.Written.Clear();
            index.Current = null;
        }

        foreach (var lookupKey in GetMemberPayloadAliasLookupKeys(rawRowKey, payloadMemberId))
        {
            // The inner ConcurrentDictionary is used as a set of raw row keys; the byte value is
            // ignored.
            var byRow = index.Written.GetOrAdd(lookupKey, _ => new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(System.StringComparer.Ordinal));
            byRow[rawRowKey] = 0;
        }
    }

    /// <summary>
    /// Returns the raw row keys recorded under any of the given ids. Entries come from the snapshot
    /// and then from rows noted as written since the snapshot was built. The result is null when
    /// the snapshot cannot be built, and empty when no id gives a usable key.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string>? TryFindMemberPayloadAliasRowKeys(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        System.Collections.Generic.IEnumerable<string> memberIds)
    {
        var lookupKeys = memberIds
            .Select(CreateMemberPayloadAliasLookupKey)
            .Where(lookupKey => lookupKey.Length > 0)
            .Distinct(System.StringComparer.Ordinal)
            .ToList();
        if (lookupKeys.Count == 0)
        {
            return System.Array.Empty<string>();
        }

        var index = MemberPayloadAliasIndexes.GetOrAdd(GetMemberPayloadAliasIndexKey(connection), _ => new MemberPayloadAliasIndex());
        var snapshot = index.Current;
        // A snapshot is rebuilt when missing, older than the lifetime, or stamped later than now
        // (for example after the clock moved backwards). The check is repeated inside the lock so
        // that concurrent callers build it only once.
        if (snapshot is null || System.DateTime.UtcNow - snapshot.BuiltAtUtc > MemberPayloadAliasIndexLifetime || System.DateTime.UtcNow < snapshot.BuiltAtUtc)
        {
            lock (index.BuildSync)
            {
                snapshot = index.Current;
                if (snapshot is null || System.DateTime.UtcNow - snapshot.BuiltAtUtc > MemberPayloadAliasIndexLifetime || System.DateTime.UtcNow < snapshot.BuiltAtUtc)
                {
                    try
                    {
                        snapshot = BuildMemberPayloadAliasSnapshot(connection, transaction, key);
                        index.Current = snapshot;
                    }
                    catch (System.Exception exception) when (exception is NpgsqlException or System.InvalidOperationException or System.TimeoutException || IsUnreadableStoredPayloadException(exception))
                    {
                        // A failed build leaves the previous Current in place and returns null,
                        // which is distinct from the empty result meaning no alias rows.
                        return null;
                    }
                }
            }
        }

        var rowKeys = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        // seen removes duplicates across lookup keys and across the two sources. Order follows the
        // lookup keys, with snapshot entries before written entries for each key.
        foreach (var lookupKey in lookupKeys)
        {
            if (snapshot!.RowKeysByLookupKey.TryGetValue(lookupKey, out var keys))
            {
                foreach (var rowKey in keys)
                {
                    if (seen.Add(rowKey))
                    {
                        rowKeys.Add(rowKey);
                    }
                }
            }

            if (index.Written.TryGetValue(lookupKey, out var writtenByRow))
            {
                foreach (var rowKey in writtenByRow.Keys)
                {
                    if (seen.Add(rowKey))
                    {
                        rowKeys.Add(rowKey);
                    }
                }
            }
        }

        return rowKeys;
    }

    private static MemberPayloadAliasSnapshot BuildMemberPayloadAliasSnapshot(NpgsqlConnection connection, NpgsqlTransaction transaction, string key)
    {
        var rowKeysByLookupKey = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.Ordinal);
        var aliasRowCount = 0;
        var scannedRowCount = 0;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Reads every member row in the same order used elsewhere, so within each lookup key
            // the row keys follow sort_order and then row_key.
            command.CommandText = "SELECT row_key, payload FROM members ORDER BY sort_order ASC, row_key ASC;";
            using var reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
            using var decryptedReader = new EncryptionServices.JsonDecryptReader(key);
            while (reader.Read())
            {
                scannedRowCount++;
                var rowKey = reader.GetString(0);
                var json = reader.GetString(1);
                string? payloadMemberId;
                try
                {
                    // The payload is decrypted and deserialized without history fields, since only
                    // its member id is needed.
                    payloadMemberId = DeserializeMemberProfileWithReader(decryptedReader, json, includeHistoryFields: false)?.MemberId;
                }
                catch (System.Exception exception) when (IsUnreadableStoredPayloadException(exception))
                {
                    // An unreadable payload is treated as having no id, so the row is judged by
                    // its raw key alone rather than failing the whole build.
                    payloadMemberId = null;
                }
                if (!IsMemberPayloadAliasRow(rowKey, payloadMemberId))
                {
                    continue;
                }

                aliasRowCount++;
                foreach (var lookupKey in GetMemberPayloadAliasLookupKeys(rowKey, payloadMemberId))
                {
                    if (!rowKeysByLookupKey.TryGetValue(lookupKey, out var rowKeys))
                    {
                        rowKeys = new System.Collections.Generic.List<string>();
                        rowKeysByLookupKey[lookupKey] = rowKeys;
                    }

                    rowKeys.Add(rowKey);
                }
            }

            // The per-key lists are frozen into arrays for the immutable snapshot. aliasRowCount
            // counts rows, not keys, so a row listed under two keys is counted once.
            var compactRows = rowKeysByLookupKey.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.ToArray(),
                System.StringComparer.Ordinal);
            return new MemberPayloadAliasSnapshot(compactRows, System.DateTime.UtcNow, aliasRowCount, scannedRowCount);
        }
    }

    public MemberRenameResult RenameMember(string currentMemberId, string newMemberId)
    {
        EnsureCreated();

        var normalizedCurrentMemberId = InputSecurity.NormalizeMemberIdentifier(currentMemberId, 100, "");
        var normalizedNewMemberId = InputSecurity.NormalizeMemberIdentifier(newMemberId, 100, "");
        if (string.IsNullOrWhiteSpace(normalizedCurrentMemberId))
        {
            throw new System.ArgumentException("Member id is required.", nameof(currentMemberId));
        }

        if (string.IsNullOrWhiteSpace(normalizedNewMemberId))
        {
            throw new System.ArgumentException("New member id is required.", nameof(newMemberId));
        }

        // An ordinally identical new id needs no change. The current member is returned with all
        // counts at zero, or an error is thrown if the member does not exist.
        if (string.Equals(normalizedCurrentMemberId, normalizedNewMemberId, System.StringComparison.Ordinal))
        {
            return new MemberRenameResult(
                LoadMember(normalizedCurrentMemberId)
                    ?? throw new System.InvalidOperationException($"Member '{normalizedCurrentMemberId}' was not found."),
                normalizedCurrentMemberId,
                0,
                0,
                0,
                0,
                0,
                0);
        }

        // When only letter case differs, the member's own row matches both ids. The
        // target-conflict and target-in-use checks below are therefore skipped for this case.
        var caseOnlyChange = string.Equals(normalizedCurrentMemberId, normalizedNewMemberId, System.StringComparison.OrdinalIgnoreCase);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Both locks are taken before any member row is read, so the scan and the rewrites below
        // run while they are held.
        AcquireBankTransferRefundTransactionLock(connection, transaction);
        AcquireRewardMarketingTransactionLock(connection, transaction);

        var key = GetCurrentEncryptionKey();
        var currentMatches = new System.Collections.Generic.List<MemberRenameRow>();
        var existingTargetMatches = new System.Collections.Generic.List<MemberRenameRow>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT row_key, sort_order, payload FROM members ORDER BY sort_order ASC, row_key ASC;";
            using var reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                var rowKey = reader.GetString(0);
                var sortOrder = reader.GetInt32(1);
                var json = EncryptionServices.Decrypt(reader.GetString(2), key);
                var profile = DeserializeMemberProfileSummary(json);
                var normalizedRowKey = InputSecurity.NormalizeMemberIdentifier(rowKey, 100, "");
                var normalizedPayloadMemberId = InputSecurity.NormalizeMemberIdentifier(profile?.MemberId, 100, "");
                // Rows are matched on either the normalized row key or the normalized payload id,
                // case-insensitively. A row stored under an old key but carrying the current id is
                // therefore found too.
                var rowMatches = string.Equals(normalizedRowKey, normalizedCurrentMemberId, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(normalizedPayloadMemberId, normalizedCurrentMemberId, System.StringComparison.OrdinalIgnoreCase);
                var rowConflictsTarget = string.Equals(normalizedRowKey, normalizedNewMemberId, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(normalizedPayloadMemberId, normalizedNewMemberId, System.StringComparison.OrdinalIgnoreCase);
                if (rowMatches)
                {
                    currentMatches.Add(new MemberRenameRow(rowKey, sortOrder, json));
                    // More than five matching rows aborts the rename; the transaction is left
                    // uncommitted.
                    if (currentMatches.Count > 5)
                    {
                        throw new System.InvalidOperationException($"Member rename matched too many rows for member id '{normalizedCurrentMemberId}'.");
                    }
                }
                else if (rowConflictsTarget)
                {
                    existingTargetMatches.Add(new MemberRenameRow(rowKey, sortOrder, json));
                }
            }
        }

        if (currentMatches.Count == 0)
        {
            transaction.Rollback();
            throw new System.InvalidOperationException($"Member '{normalizedCurrentMemberId}' was not found.");
        }

        if (!caseOnlyChange && existingTargetMatches.Count > 0)
        {
            transaction.Rollback();
            throw new MemberAlreadyExistsException(normalizedNewMemberId);
        }

        if (!caseOnlyChange)
        {
            // A non-null description means other records already exist under the new id, and the
            // rename is refused.
            var newIdReferences = DescribeMemberRecordsUnderId(connection, transaction, key, normalizedNewMemberId);
            if (newIdReferences is not null)
            {
                transaction.Rollback();
                throw new MemberRenameTargetInUseException(normalizedNewMemberId, newIdReferences);
            }
        }

        // The first match, lowest by sort_order and then row_key, becomes the surviving row. Its
        // full payload, including history fields, is rewritten under the new id.
        var row = currentMatches[0];
        var profileToUpdate = DeserializeMemberProfile(row.Json, includeHistoryFields: true)
            ?? throw new System.InvalidOperationException($"Member '{normalizedCurrentMemberId}' payload could not be read.");
        var updatedProfile = NormalizeMemberForStorage(profileToUpdate with { MemberId = normalizedNewMemberId });
        var timestamp = System.DateTime.UtcNow;
        var rowKeysToUpdate = currentMatches
            .Select(row => row.RowKey)
            .ToArray();

        // The rows were read without locks, so they are locked with FOR UPDATE now. If fewer come
        // back, a row was removed in between. The rename then fails and asks for a retry.
        using (var lockRows = connection.CreateCommand())
        {
            lockRows.Transaction = transaction;
            lockRows.CommandText = "SELECT row_key FROM members WHERE row_key = ANY(@rowKeys) FOR UPDATE;";
            lockRows.Parameters.AddWithValue("rowKeys", rowKeysToUpdate);
            using var locked = lockRows.ExecuteReader();
            var locks = 0;
            while (locked.Read())
            {
                locks++;
            }

            if (locks != rowKeysToUpdate.Length)
            {
                throw new System.InvalidOperationException($"Member '{normalizedCurrentMemberId}' changed while renaming. Retry.");
            }
        }

        // Any extra matching rows are deleted, leaving one member row for the renamed id.
        if (currentMatches.Count > 1)
        {
            using var deleteDuplicates = connection.CreateCommand();
            deleteDuplicates.Transaction = transaction;
            deleteDuplicates.CommandText = "DELETE FROM members WHERE row_key = ANY(@rowKeys);";
            deleteDuplicates.Parameters.AddWithValue("rowKeys", currentMatches.Skip(1).Select(row => row.RowKey).ToArray());
            deleteDuplicates.ExecuteNonQuery();
        }

        using (var renameCommand = connection.CreateCommand())
        {
            renameCommand.Transaction = transaction;
            renameCommand.CommandText = "UPDATE members\r\n"
                + "SET row_key = @newRowKey,\r\n"
                + "    payload = @payload,\r\n"
                + "    updated_at_utc = @updatedAtUtc\r\n"
                + "WHERE row_key = @currentRowKey;";
            renameCommand.Parameters.AddWithValue("newRowKey", normalizedNewMemberId);
            renameCommand.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(System.Text.Json.JsonSerializer.Serialize(updatedProfile, SerializerOptions), key));
            renameCommand.Parameters.AddWithValue("updatedAtUtc", timestamp);
            renameCommand.Parameters.AddWithValue("currentRowKey", row.RowKey);
            // Exactly one row must change. Otherwise the transaction is abandoned before any
            // dependent table is renamed.
            var rowsAffected = renameCommand.ExecuteNonQuery();
            if (rowsAffected != 1)
            {
                throw new System.InvalidOperationException($"Member '{normalizedCurrentMemberId}' row could not be renamed.");
            }

            // Records the new row key in the alias index, if it qualifies as an alias row, so
            // lookups find it before the next rebuild.
            NoteMemberRowWritten(connection, normalizedNewMemberId, updatedProfile.MemberId);
        }

        // Dependent tables are renamed within the same transaction. Only the counts captured here
        // are reported in the result.
        var updatedTickets = RenameTimeCouponOwner(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId, timestamp);
        var updatedMileageGrants = RenameMileageGrantMember(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId, timestamp);
        var updatedMileageLedgerEntries = RenameMileageOperationLogMember(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId);
        var updatedProductOrders = RenameProductOrderMember(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId, timestamp);
        RenameRewardMarketingMember(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId);
        RenameProductMileageMember(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId);
        RenameGameMissionMember(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId);
        var updatedSeatSettlementDetails = RenameSeatSettlementDetailMember(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId);
        var updatedBankTransferRefundRequests = RenameBankTransferRefundRequestMember(connection, transaction, key, normalizedCurrentMemberId, normalizedNewMemberId, timestamp);
        RenameMemberIdentityCheckHistory(connection, transaction, normalizedCurrentMemberId, normalizedNewMemberId);
        UpsertMemberIdAlias(connection, transaction, normalizedCurrentMemberId, normalizedNewMemberId, timestamp);

        // Stamps the members save time and the sanitized-payload version before the commit.
        UpsertMeta(connection, transaction, LastMembersSavedKey, timestamp.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        UpsertMeta(connection, transaction, MemberPayloadSanitizedVersionMetaKey, CurrentMemberPayloadSanitizedVersion);
        transaction.Commit();
        return new MemberRenameResult(
            updatedProfile,
            normalizedCurrentMemberId,
            updatedTickets,
            updatedMileageGrants,
            updatedMileageLedgerEntries,
            updatedProductOrders,
            updatedSeatSettlementDetails,
            updatedBankTransferRefundRequests);
    }

}

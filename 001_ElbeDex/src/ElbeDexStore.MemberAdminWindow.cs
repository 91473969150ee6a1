/*
 * Reads, saves, deletes and pages through member profile rows in the members table, where each row
 * pairs a row_key with an encrypted JSON payload that carries its own MemberId. Lookups first
 * match the row key ignoring case, then fall back to the MemberId inside decrypted payloads. That
 * fallback is narrowed to alias row keys when TryFindMemberPayloadAliasRowKeys returns a list, and
 * scans the whole table in sort_order, row_key order when it returns null. Saves and deletes run
 * in one transaction that takes the reward marketing lock before reading the current encryption
 * key, and they change member rows, dependent data and metadata together before committing.
 * QueryMembers filters an in-memory summary snapshot, then sorts, pages and decorates the result.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex
{
    public sealed partial class ElbeDexStore
    {
        /// <summary>
        /// Resolves a batch of ids to summaries on one connection, first by row key and then by
        /// payload MemberId for ids still unresolved. The list holds first-stage rows in table
        /// order followed by fallback rows in table order. The dictionary is keyed, ignoring case,
        /// by whichever identifier matched. Each requested id is satisfied at most once, because a
        /// match removes it from remainingIds.
        /// </summary>
        private (IReadOnlyList<MemberProfileSnapshot> Members, IReadOnlyDictionary<string, MemberProfileSnapshot> ByMemberId) LoadMemberSummariesByIdsCore(IEnumerable<string> memberIds)
        {
            EnsureCreated();
            // Null input counts as empty. Ids are normalized, blanks are dropped and
            // case-insensitive duplicates are collapsed, so "AB1" and "ab1" produce a single
            // lookup.
            var requestedIds = (memberIds ?? Array.Empty<string>())
                .Select(memberId => InputSecurity.NormalizeMemberIdentifier(memberId, 100))
                .Where(memberId => !string.IsNullOrWhiteSpace(memberId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var byMemberId = new Dictionary<string, MemberProfileSnapshot>(StringComparer.OrdinalIgnoreCase);
            // With nothing valid to look up, the method returns before reading the key or opening
            // a connection.
            if (requestedIds.Count <= 0)
            {
                return (Array.Empty<MemberProfileSnapshot>(), byMemberId);
            }

            var key = GetCurrentEncryptionKey();
            var members = new List<MemberProfileSnapshot>();
            // Holds the ids not yet matched. Each match removes its id, which stops a second row
            // from claiming it and tells the later fallback what is left.
            var remainingIds = requestedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            using (var connection = OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // Both sides are lowercased, the parameter values on the line below, so the
                    // row-key match ignores case like the OrdinalIgnoreCase comparers used in
                    // memory.
                    command.CommandText = @"SELECT row_key, payload
FROM members
WHERE lower(row_key) = ANY(@rowKeys)
ORDER BY sort_order ASC, row_key ASC;";
                    command.Parameters.AddWithValue("rowKeys", requestedIds.Select(memberId => memberId.ToLowerInvariant()).ToArray());
                    // Rows are buffered because the two matching passes below each walk every row,
                    // which a forward-only SequentialAccess reader cannot do.
                    var summarized = new List<(string RowKey, string MemberId, MemberProfileSnapshot Member)>();
                    using (var reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            var rowKey = InputSecurity.NormalizeMemberIdentifier(reader.GetString(0), 100);
                            var json = EncryptionServices.Decrypt(reader.GetString(1), key);
                            var member = DeserializeMemberProfileSummary(json);
                            // A row whose payload yields no summary is skipped and cannot satisfy
                            // any id.
                            if (member != null)
                            {
                                summarized.Add((rowKey, InputSecurity.NormalizeMemberIdentifier(member.MemberId, 100), member));
                            }
                        }
                    }

                    // Marks the rows that satisfied at least one id, so a row that matched in both
                    // passes is added to members only once.
                    var accepted = new bool[summarized.Count];
                    // Row-key matches take priority because this pass covers all rows before any
                    // payload MemberId is considered. Example: row A has key x and payload
                    // MemberId y, and row B has key y. Requesting x and y maps x to A and y to B,
                    // so A never claims y.
                    for (var index = 0; index < summarized.Count; index++)
                    {
                        var (rowKey, _, member) = summarized[index];
                        if (remainingIds.Remove(rowKey))
                        {
                            byMemberId.TryAdd(rowKey, member);
                            accepted[index] = true;
                        }
                    }

                    // Resolves ids that appear only as the MemberId inside a payload among the
                    // rows already fetched, such as a row stored under key x whose payload names
                    // y.
                    for (var index = 0; index < summarized.Count; index++)
                    {
                        var (_, memberId, member) = summarized[index];
                        if (remainingIds.Remove(memberId))
                        {
                            byMemberId.TryAdd(memberId, member);
                            accepted[index] = true;
                        }
                    }

                    // Building members from the flags afterwards keeps the database order of the
                    // rows rather than the order of the passes.
                    for (var index = 0; index < summarized.Count; index++)
                    {
                        if (accepted[index])
                        {
                            members.Add(summarized[index].Member);
                        }
                    }
                }

                // Every id was resolved by key, so the alias lookup and any payload scan are
                // skipped.
                if (remainingIds.Count <= 0)
                {
                    return (members, byMemberId);
                }

                // A null result means there is no narrowed set and the whole table is scanned. An
                // empty list means no row can carry the remaining ids, so the method returns what
                // it already has.
                var aliasRowKeys = TryFindMemberPayloadAliasRowKeys(connection, null, key, remainingIds);
                if (aliasRowKeys != null && aliasRowKeys.Count == 0)
                {
                    return (members, byMemberId);
                }

                using (var command = connection.CreateCommand())
                {
                    if (aliasRowKeys == null)
                    {
                        // Full scan: payloads are decrypted one by one until the remaining ids run
                        // out.
                        command.CommandText = "SELECT payload FROM members ORDER BY sort_order ASC, row_key ASC;";
                    }
                    else
                    {
                        command.CommandText = "SELECT payload FROM members WHERE row_key = ANY(@rowKeys) ORDER BY sort_order ASC, row_key ASC;";
                        command.Parameters.AddWithValue("rowKeys", aliasRowKeys.ToArray());
                    }

                    using var reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                    // The loop stops as soon as remainingIds is empty, so a full scan ends early
                    // once every id is found.
                    while (remainingIds.Count > 0 && reader.Read())
                    {
                        var json = EncryptionServices.Decrypt(reader.GetString(0), key);
                        var member = DeserializeMemberProfileSummary(json);
                        if (member != null)
                        {
                            var memberId = InputSecurity.NormalizeMemberIdentifier(member.MemberId, 100);
                            // Only the first row in sort_order, row_key order that carries an id
                            // is used. Later rows with the same payload MemberId are ignored.
                            if (remainingIds.Remove(memberId))
                            {
                                byMemberId.TryAdd(memberId, member);
                                members.Add(member);
                            }
                        }
                    }
                }

                return (members, byMemberId);
            }
        }

        /// <summary>
        /// Loads one member and reports through lookupSource which route found it. It reports
        /// "invalid" for a blank normalized id and "row-key" for a direct key match. Otherwise it
        /// passes on the value LoadMemberByPayloadMemberId sets, "payload-member-id" or
        /// "not-found".
        /// </summary>
        private MemberProfileSnapshot LoadMemberCore(string memberId, bool includeHistoryFields, out string lookupSource)
        {
            EnsureCreated();
            // Assigned before the early return because an out parameter must be set on every path.
            lookupSource = "invalid";
            var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, 100);
            if (string.IsNullOrWhiteSpace(normalizedMemberId))
            {
                return null;
            }

            var key = GetCurrentEncryptionKey();

            using (var connection = OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // The key match ignores case. When a key exists in several casings, LIMIT 1
                    // picks the one with the lowest sort_order, then the lowest row_key.
                    command.CommandText = "SELECT payload FROM members WHERE lower(row_key) = lower(@rowKey) ORDER BY sort_order ASC, row_key ASC LIMIT 1;";
                    command.Parameters.AddWithValue("rowKey", normalizedMemberId);
                    // A null, non-string or blank payload falls through to the payload MemberId
                    // search instead of returning null.
                    if (command.ExecuteScalar() is string payload && !string.IsNullOrWhiteSpace(payload))
                    {
                        var json = EncryptionServices.Decrypt(payload, key);
                        lookupSource = "row-key";
                        return DeserializeMemberProfile(json, includeHistoryFields);
                    }
                }

                // The open connection is passed on, so the fallback reuses it.
                return LoadMemberByPayloadMemberId(connection, key, normalizedMemberId, includeHistoryFields, out lookupSource);
            }
        }

        /// <summary>
        /// Returns the first row, in sort_order then row_key order, whose decrypted payload
        /// MemberId normalizes to the requested id, ignoring case. It returns null when no such row
        /// exists.
        /// </summary>
        private static MemberProfileSnapshot LoadMemberByPayloadMemberId(
            NpgsqlConnection connection,
            string key,
            string normalizedMemberId,
            bool includeHistoryFields,
            out string lookupSource)
        {
            lookupSource = "not-found";
            var aliasRowKeys = TryFindMemberPayloadAliasRowKeys(connection, null, key, new[] { normalizedMemberId });
            // An empty alias list proves no row matches, so no scan runs. A null list forces the
            // full-table scan below.
            if (aliasRowKeys != null && aliasRowKeys.Count == 0)
            {
                return null;
            }

            using (var command = connection.CreateCommand())
            {
                if (aliasRowKeys == null)
                {
                    command.CommandText = "SELECT payload FROM members ORDER BY sort_order ASC, row_key ASC;";
                }
                else
                {
                    command.CommandText = "SELECT payload FROM members WHERE row_key = ANY(@rowKeys) ORDER BY sort_order ASC, row_key ASC;";
                    command.Parameters.AddWithValue("rowKeys", aliasRowKeys.ToArray());
                }

                using var reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                while (reader.Read())
                {
                    var json = EncryptionServices.Decrypt(reader.GetString(0), key);
                    var member = DeserializeMemberProfileSummary(json);
                    if (member != null
                        && string.Equals(InputSecurity.NormalizeMemberIdentifier(member.MemberId, 100), normalizedMemberId, StringComparison.OrdinalIgnoreCase))
                    {
                        lookupSource = "payload-member-id";
                        // When history fields are not wanted, the summary already parsed is
                        // returned. Otherwise the same JSON is parsed again in full form.
                        return includeHistoryFields ? DeserializeMemberProfile(json, includeHistoryFields: true) : member;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The default save keeps existing identity-check history.
        /// </summary>
        public MemberProfileSnapshot SaveMember(MemberProfileSnapshot member)
        {
            return SaveMember(member, resetIdentityCheckHistory: false);
        }

        /// <summary>
        /// Saves a member in one transaction. It reuses the stored row's sort position when a row
        /// matches by key or by payload MemberId, and appends the member after the last row
        /// otherwise.
        /// </summary>
        public MemberProfileSnapshot SaveMember(MemberProfileSnapshot member, bool resetIdentityCheckHistory)
        {
            EnsureCreated();
            // Normalization runs before the id check, so the id that is tested is the one that
            // will be stored.
            member = NormalizeMemberForStorage(member);
            var memberId = (member.MemberId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(memberId))
            {
                // Throws rather than writing a row with no key.
                throw new InvalidOperationException("Member id is required.");
            }

            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                AcquireRewardMarketingTransactionLock(connection, transaction);
                // The key is read under the lock, so a save that waited out a key rotation uses
                // the key the rotation committed.
                var key = GetCurrentEncryptionKey();
                if (resetIdentityCheckHistory)
                {
                    // When history is reset, the member's retirement locks are taken in this
                    // transaction before stored mileage is read and history rows are deleted.
                    AcquireRewardMileageExchangeRetirementLocks(connection, transaction, key, new[] { memberId });
                }

                // The result replaces member, so the member written below is the one
                // PreserveStoredProductMileage returns.
                member = PreserveStoredProductMileage(connection, transaction, key, member, resetIdentityCheckHistory);
                // rowKey starts as the incoming id and is replaced by the stored spelling when a
                // row matches ignoring case. Saving "ab1" over an existing "AB1" therefore updates
                // AB1 instead of adding a row. A currentSortOrder of -1 means no row has been
                // found yet.
                var rowKey = memberId;
                var currentSortOrder = -1;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "SELECT row_key, sort_order FROM members WHERE lower(row_key) = lower(@rowKey) ORDER BY sort_order ASC, row_key ASC LIMIT 1;";
                    command.Parameters.AddWithValue("rowKey", memberId);
                    using var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                    if (reader.Read())
                    {
                        rowKey = reader.GetString(0);
                        currentSortOrder = reader.GetInt32(1);
                    }
                }

                // Set when the member is found only through a payload MemberId under another row
                // key. That row is deleted so the member ends up stored once, under its own id.
                var duplicateRowKeyToReplace = string.Empty;
                // The payload search runs only when no row key matched.
                if (currentSortOrder < 0
                    && TryFindMemberStorageRowByPayloadMemberId(connection, transaction, key, memberId, out var matchedRowKey, out var matchedSortOrder))
                {
                    currentSortOrder = matchedSortOrder;
                    // The old row's sort_order is kept, but the row is rewritten under memberId.
                    // Example: a payload with MemberId M7 stored under key old-3 at sort_order 4
                    // is deleted and written again as key M7 at sort_order 4.
                    if (!string.Equals(matchedRowKey, memberId, StringComparison.Ordinal))
                    {
                        duplicateRowKeyToReplace = matchedRowKey;
                    }
                }

                // A new member goes after the current last row. COALESCE makes an empty table
                // start at 0, from -1 + 1.
                if (currentSortOrder < 0)
                {
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = "SELECT COALESCE(MAX(sort_order), -1) + 1 FROM members;";
                    currentSortOrder = Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                }

                // The stored MemberId is set to the row key, including the key's stored casing, so
                // the payload and the key agree.
                var storedMember = member with { MemberId = rowKey };
                if (!string.IsNullOrWhiteSpace(duplicateRowKeyToReplace))
                {
                    // The old row is deleted in the same transaction before the upsert writes the
                    // replacement.
                    using var deleteCommand = connection.CreateCommand();
                    deleteCommand.Transaction = transaction;
                    deleteCommand.CommandText = "DELETE FROM members WHERE row_key = @rowKey;";
                    deleteCommand.Parameters.AddWithValue("rowKey", duplicateRowKeyToReplace);
                    deleteCommand.ExecuteNonQuery();
                }

                UpsertMember(connection, transaction, storedMember, key, rowKey, currentSortOrder, DateTime.UtcNow);
                if (resetIdentityCheckHistory)
                {
                    // History is cleared under the stored key and also under the incoming id when
                    // the two differ ignoring case, which covers both spellings.
                    DeleteMemberIdentityCheckHistory(connection, transaction, rowKey);
                    if (!string.Equals(rowKey, memberId, StringComparison.OrdinalIgnoreCase))
                    {
                        DeleteMemberIdentityCheckHistory(connection, transaction, memberId);
                    }
                }
                // The metadata is written in the same transaction, so the save timestamp and
                // payload version change only if the member write commits.
                UpsertMeta(connection, transaction, LastMembersSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                UpsertMeta(connection, transaction, MemberPayloadSanitizedVersionMetaKey, CurrentMemberPayloadSanitizedVersion);
                transaction.Commit();
                // Returns the version actually stored, whose MemberId is the row key and may
                // differ from the caller's object.
                return storedMember;
            }
        }

        /// <summary>
        /// Deletes every row whose key or payload MemberId matches the id, along with the member's
        /// identity-check history, product mileage and marketing link. It returns the first matched
        /// profile with history fields, or null when nothing matches.
        /// </summary>
        public MemberProfileSnapshot DeleteMember(string memberId)
        {
            EnsureCreated();
            var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, 100);
            if (string.IsNullOrWhiteSpace(normalizedMemberId))
            {
                return null;
            }

            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // Takes the marketing lock before reading the key, as SaveMember does, and then
                // takes the retirement locks for this id.
                AcquireRewardMarketingTransactionLock(connection, transaction);
                var key = GetCurrentEncryptionKey();
                AcquireRewardMileageExchangeRetirementLocks(connection, transaction, key, new[] { normalizedMemberId });
                var matchingRowKeys = new List<string>();
                MemberProfileSnapshot deletedMember = null;
                // Unlike the lookups, an empty alias list does not end the search here, because a
                // row can still match by key. The SQL then selects key matches plus alias rows,
                // while null scans every row.
                var aliasRowKeys = TryFindMemberPayloadAliasRowKeys(connection, transaction, key, new[] { normalizedMemberId });
                using (var select = connection.CreateCommand())
                {
                    select.Transaction = transaction;
                    if (aliasRowKeys == null)
                    {
                        select.CommandText = "SELECT row_key, payload FROM members ORDER BY sort_order ASC, row_key ASC;";
                    }
                    else
                    {
                        select.CommandText = @"SELECT row_key, payload
FROM members
WHERE lower(row_key) = lower(@memberId) OR row_key = ANY(@aliasRowKeys)
ORDER BY sort_order ASC, row_key ASC;";
                        select.Parameters.AddWithValue("memberId", normalizedMemberId);
                        select.Parameters.AddWithValue("aliasRowKeys", aliasRowKeys.ToArray());
                    }

                    using var reader = select.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                    while (reader.Read())
                    {
                        var rowKey = reader.GetString(0);
                        var json = EncryptionServices.Decrypt(reader.GetString(1), key);
                        var member = DeserializeMemberProfileSummary(json);
                        var normalizedStoredMemberId = InputSecurity.NormalizeMemberIdentifier(member?.MemberId, 100);
                        var normalizedRowKey = InputSecurity.NormalizeMemberIdentifier(rowKey, 100);
                        var rowKeyMatches = string.Equals(normalizedRowKey, normalizedMemberId, StringComparison.OrdinalIgnoreCase);
                        var payloadMemberIdMatches = string.Equals(normalizedStoredMemberId, normalizedMemberId, StringComparison.OrdinalIgnoreCase);
                        // The SQL can return rows that do not match, such as every row during a
                        // full scan, so both conditions are checked again here. A row whose
                        // payload yields no summary can still match through its row key.
                        if (!rowKeyMatches && !payloadMemberIdMatches)
                        {
                            continue;
                        }

                        matchingRowKeys.Add(rowKey);
                        // Only the first matching row in table order supplies the returned
                        // profile.
                        deletedMember ??= DeserializeMemberProfile(json, includeHistoryFields: true);
                        // Throwing inside the transaction leaves it uncommitted, so nothing is
                        // deleted when more than MaxMemberRowsDeletedBySingleMemberDelete rows
                        // match.
                        if (matchingRowKeys.Count > MaxMemberRowsDeletedBySingleMemberDelete)
                        {
                            throw new InvalidOperationException("Member delete matched too many rows for member id '" + normalizedMemberId + "'.");
                        }
                    }
                }

                // With no match, the transaction is rolled back and null is returned before any
                // dependent data is touched.
                if (matchingRowKeys.Count == 0)
                {
                    transaction.Rollback();
                    return null;
                }

                using var delete = connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM members WHERE row_key = ANY(@rowKeys);";
                delete.Parameters.AddWithValue("rowKeys", matchingRowKeys.ToArray());
                delete.ExecuteNonQuery();
                // The dependent cleanups use the normalized requested id, not the individual
                // matched row keys.
                DeleteMemberIdentityCheckHistory(connection, transaction, normalizedMemberId);
                DeleteProductMileageMember(connection, transaction, key, normalizedMemberId);
                RemoveRewardMarketingLinkMember(connection, transaction, key, normalizedMemberId);
                UpsertMeta(connection, transaction, LastMembersSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                transaction.Commit();
                return deletedMember;
            }
        }

        /// <summary>
        /// Transactional form of the payload search that also returns the matched row's key and
        /// sort_order. The first match in sort_order, row_key order wins, and the outputs are empty
        /// and -1 when nothing matches or the alias list is empty.
        /// </summary>
        private static bool TryFindMemberStorageRowByPayloadMemberId(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string memberId, out string rowKey, out int sortOrder)
        {
            var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, 100);
            var aliasRowKeys = TryFindMemberPayloadAliasRowKeys(connection, transaction, key, new[] { normalizedMemberId });
            if (aliasRowKeys != null && aliasRowKeys.Count == 0)
            {
                rowKey = string.Empty;
                sortOrder = -1;
                return false;
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                if (aliasRowKeys == null)
                {
                    command.CommandText = "SELECT row_key, sort_order, payload FROM members ORDER BY sort_order ASC, row_key ASC;";
                }
                else
                {
                    command.CommandText = "SELECT row_key, sort_order, payload FROM members WHERE row_key = ANY(@rowKeys) ORDER BY sort_order ASC, row_key ASC;";
                    command.Parameters.AddWithValue("rowKeys", aliasRowKeys.ToArray());
                }

                using var reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                while (reader.Read())
                {
                    var candidateRowKey = reader.GetString(0);
                    var candidateSortOrder = reader.GetInt32(1);
                    var json = EncryptionServices.Decrypt(reader.GetString(2), key);
                    var member = DeserializeMemberProfileSummary(json);
                    if (string.Equals(InputSecurity.NormalizeMemberIdentifier(member?.MemberId, 100), normalizedMemberId, StringComparison.OrdinalIgnoreCase))
                    {
                        rowKey = candidateRowKey;
                        sortOrder = candidateSortOrder;
                        return true;
                    }
                }
            }

            rowKey = string.Empty;
            sortOrder = -1;
            return false;
        }

        /// <summary>
        /// Returns one page of member summaries. Exact-id, exact-name and first-page requests are
        /// sent to their own routes. All other requests filter the in-memory summary snapshot,
        /// counting the total hits and grade counts in the same pass that collects the page.
        /// </summary>
        public MemberProfileQueryResult QueryMembers(MemberProfileQueryRequest request)
        {
            EnsureCreated();
            var key = GetCurrentEncryptionKey();
            var searchText = (request.SearchText ?? string.Empty).Trim();
            var exactMemberId = InputSecurity.NormalizeMemberIdentifier(searchText, 100);
            // Page size is clamped to 1..200 and the page number to at least 1. The offset is
            // computed as a long and capped at int.MaxValue, so page 3 with size 50 gives an
            // offset of 100.
            var pageSize = Math.Clamp(request.PageSize, 1, 200);
            var requestedPageNumber = Math.Max(1, request.PageNumber);
            var offset = (int)Math.Min(int.MaxValue, ((long)requestedPageNumber - 1L) * pageSize);
            var sortMember = NormalizeMemberSortMember(request.SortMember);
            // With no explicit sort and search text that stays non-blank after normalization,
            // results are ordered by relevance instead of snapshot order.
            var searchRelevanceSort = string.IsNullOrWhiteSpace(sortMember)
                && !string.IsNullOrWhiteSpace(NormalizeMemberSearchText(searchText));
            var evaluatedAtUtc = DateTime.UtcNow;
            // Exclusions are normalized like ids elsewhere, so the comparisons ignore case.
            var excludedMemberIds = (request.ExcludedMemberIds ?? new List<string>())
                .Select(memberId => InputSecurity.NormalizeMemberIdentifier(memberId, 100))
                .Where(memberId => !string.IsNullOrWhiteSpace(memberId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var quickFilter = MemberQuickFilters.Normalize(request.QuickFilter);

            // Null means there is no include-only restriction. A non-null but empty list becomes
            // an empty set, which is passed to the quick filter as it is.
            HashSet<string> includeOnlyMemberIds = null;
            if (request.IncludeOnlyMemberIds is not null)
            {
                includeOnlyMemberIds = request.IncludeOnlyMemberIds
                    .Select(memberId => InputSecurity.NormalizeMemberIdentifier(memberId, 100))
                    .Where(memberId => !string.IsNullOrWhiteSpace(memberId))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            // Exact-id and exact-name requests take separate routes and return before the snapshot
            // scan.
            if (request.ExactMemberIdOnly)
            {
                return QueryExactMember(
                    exactMemberId,
                    request.ActiveOnly,
                    request.IncludeGradeCounts,
                    request.IncludeLastVisitDates,
                    request.LoginBlockedOnly,
                    excludedMemberIds,
                    evaluatedAtUtc,
                    requestedPageNumber,
                    pageSize,
                    offset,
                    quickFilter,
                    includeOnlyMemberIds);
            }

            if (request.ExactMemberNameOnly)
            {
                return QueryExactMemberName(searchText, request.ActiveOnly, excludedMemberIds, evaluatedAtUtc, requestedPageNumber, pageSize);
            }

            // The first-page fast path is used only when CanUseFirstMemberDirectoryPageFastPath
            // accepts the request's search text, sort, exclusions and page number.
            if (CanUseFirstMemberDirectoryPageFastPath(searchText, sortMember, request, excludedMemberIds, requestedPageNumber))
            {
                return QueryFirstMemberDirectoryPage(
                    key,
                    request.ActiveOnly,
                    evaluatedAtUtc,
                    requestedPageNumber,
                    pageSize,
                    excludedMemberIds,
                    request.IncludeLastVisitDates);
            }

            var matched = new List<MemberProfileSnapshot>();
            var allMatched = string.IsNullOrWhiteSpace(sortMember) && !searchRelevanceSort
                ? new List<MemberProfileSnapshot>()
                : new List<MemberProfileSnapshot>();
            // For the "rest" quick filter, remaining minutes are computed up front so each
            // summary's RemainingTime can be refreshed before the filter tests it.
            var memberRemainingMinutesForSort = string.Equals(quickFilter, "rest", StringComparison.Ordinal)
                ? BuildMemberRemainingMinutesForSort()
                : null;
            var gradeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var totalMatchedCount = 0;

            // The scan works on a snapshot loaded once. The connection below is used only to
            // attach last-visit dates.
            var summaries = LoadMemberSummariesSnapshot();

            using (var connection = OpenConnection())
            {
            foreach (var entry in summaries)
            {
                var summary = entry;
                if (summary is null)
                {
                    continue;
                }

                // Members past their purge time are hidden from every scan. Members with a
                // deletion request are hidden only when ActiveOnly is set.
                if (MemberDeletionPolicy.IsPurgeDue(summary, evaluatedAtUtc))
                {
                    continue;
                }

                if (request.ActiveOnly
                    && MemberDeletionPolicy.IsDeletionRequested(summary))
                {
                    continue;
                }

                if (request.LoginBlockedOnly && !summary.IsLoginBlocked)
                {
                    continue;
                }

                if (memberRemainingMinutesForSort is not null
                    && memberRemainingMinutesForSort.TryGetValue(
                        TimeBillingCalculator.NormalizeOwnerId("Member", summary.MemberId),
                        out var sortedRemainingMinutes))
                {
                    summary = summary with
                    {
                        RemainingTime = TimeBillingCalculator.FormatRemainingTimeText(sortedRemainingMinutes)
                    };
                }

                if (!MatchesMemberQuickFilter(summary, quickFilter, includeOnlyMemberIds))
                {
                    continue;
                }

                // Grade counts are tallied after the quick filter but before the search match and
                // exclusions, so they describe the filtered directory rather than the search hits.
                // Blank grades are not counted, and grades that differ only in case are counted
                // together.
                if (request.IncludeGradeCounts)
                {
                    var grade = (summary.MembershipGrade ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(grade))
                    {
                        gradeCounts[grade] = gradeCounts.TryGetValue(grade, out var current) ? current + 1 : 1;
                    }
                }

                var matches = request.ExactMemberIdOnly
                    ? !string.IsNullOrWhiteSpace(exactMemberId)
                      && string.Equals(InputSecurity.NormalizeMemberIdentifier(summary.MemberId, 100), exactMemberId, StringComparison.OrdinalIgnoreCase)
                    : request.IdentitySearchOnly
                        ? MatchesOwnerMemberIdentitySearch(summary, searchText)
                        : MatchesMemberSearch(summary, searchText);
                // Excluded members are skipped before the hit counter, so they never add to
                // totalMatchedCount.
                if (excludedMemberIds.Contains(InputSecurity.NormalizeMemberIdentifier(summary.MemberId, 100)))
                {
                    continue;
                }

                if (!matches)
                {
                    continue;
                }

                // Counts every hit, not only those on the requested page.
                totalMatchedCount++;
                // Relevance mode keeps at most offset + pageSize candidates through
                // AddBoundedMemberSearchCandidate. An explicit sort keeps every hit for sorting.
                // Otherwise hits are taken directly in snapshot order, so offset 100 with pageSize
                // 50 keeps the 101st to 150th hits.
                if (searchRelevanceSort)
                {
                    AddBoundedMemberSearchCandidate(allMatched, summary, searchText, (int)Math.Min(int.MaxValue, (long)offset + pageSize));
                }
                else if (!string.IsNullOrWhiteSpace(sortMember))
                {
                    allMatched.Add(summary);
                }
                else if (totalMatchedCount > offset && matched.Count < pageSize)
                {
                    matched.Add(summary);
                }
            }

            var usedColumnLastVisitDates = false;
            if (!string.IsNullOrWhiteSpace(sortMember))
            {
                // Sorting by last visit needs a date on every hit, so dates are attached to the
                // whole set before sorting. On any failure each hit gets "-", and the page-level
                // attach below is skipped either way.
                if (request.IncludeLastVisitDates && string.Equals(sortMember, "LastVisitDate", StringComparison.Ordinal))
                {
                    try
                    {
                        allMatched = AttachMemberLastVisitDates(connection, allMatched);
                        usedColumnLastVisitDates = true;
                    }
                    catch
                    {
                        allMatched = allMatched
                            .Select(member => member with { LastVisitDate = "-" })
                            .ToList();
                        usedColumnLastVisitDates = true;
                    }
                }

                Dictionary<string, int>? remainingMinutesByMemberId = null;
                // If building the remaining-minutes map throws, the map stays null and sorting
                // goes ahead without it.
                if (string.Equals(sortMember, "RemainingTime", StringComparison.Ordinal))
                {
                    try
                    {
                        remainingMinutesByMemberId = BuildMemberRemainingMinutesForSort();
                    }
                    catch
                    {
                    }
                }
                // The full hit set is sorted first and the requested page is cut from it
                // afterwards.
                matched = SortMemberProfiles(allMatched, sortMember, request.SortDescending, remainingMinutesByMemberId)
                    .Skip(offset)
                    .Take(pageSize)
                    .ToList();
                // Only members on the page have their RemainingTime text rebuilt from the map.
                // Members missing from the map keep their existing text.
                if (remainingMinutesByMemberId is not null)
                {
                    matched = matched
                        .Select(member =>
                        {
                            return remainingMinutesByMemberId.TryGetValue(
                                TimeBillingCalculator.NormalizeOwnerId("Member", member.MemberId),
                                out var remainingMinutes)
                                ? member with { RemainingTime = TimeBillingCalculator.FormatRemainingTimeText(remainingMinutes) }
                                : member;
                        })
                        .ToList();
                }
            }
            else if (searchRelevanceSort)
            {
                // The bounded candidates are ordered by relevance, and the page is then cut from
                // them with the same offset.
                matched = SortMemberProfilesBySearchRelevance(allMatched, searchText)
                    .Skip(offset)
                    .Take(pageSize)
                    .ToList();
            }

            // Otherwise dates are attached only to the final page, and any failure sets "-" on
            // each member.
            if (request.IncludeLastVisitDates && !usedColumnLastVisitDates)
            {
                try
                {
                    matched = AttachMemberLastVisitDates(connection, matched);
                }
                catch
                {
                    matched = matched
                        .Select(member => member with { LastVisitDate = "-" })
                        .ToList();
                }
            }

            // History fields are removed from every returned member.
            matched = matched
                .Select(StripMemberHistoryFields)
                .ToList();

            // The total reflects all hits, and the page number and page size are the clamped
            // values, not the raw request.
            return new MemberProfileQueryResult(matched, totalMatchedCount, requestedPageNumber, pageSize, gradeCounts);
            }
        }
    }
}

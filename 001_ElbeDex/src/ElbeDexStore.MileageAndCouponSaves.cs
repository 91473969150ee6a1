/*
 * Applies member mileage changes, time coupon saves and several settings saves to PostgreSQL, each
 * inside one transaction that is committed only at its last step, with payloads encrypted under
 * the current key. A mileage commit locks the member row and looks up the operation log by its id
 * first. A matching log means the request was already applied, so the stored state is returned.
 * Otherwise the expected balance and, when given, the full grant list are checked before the
 * member, log, grants, cash vault entry and meta timestamps are written. Coupon saves lock owners,
 * compare mutation versions and write coupons with their cash vault entries. Settings saves
 * normalize the snapshot, rewrite it and stamp a meta key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// The operation log id is the idempotency key. A retry with a known, matching log id returns
    /// the stored result without applying anything again. The balance works as an optimistic check:
    /// the caller states the balance it read (expectedBalance), and the update is refused if the
    /// stored balance differs. Grant lists are all-or-nothing: pass both or neither.
    /// </summary>
    public MemberMileageTransactionResult CommitMemberMileageTransaction(
        MemberProfileSnapshot updatedMember,
        int expectedBalance,
        OperationLogSnapshot log,
        IReadOnlyList<MemberMileageGrantSnapshot>? expectedMileageGrants = null,
        IReadOnlyList<MemberMileageGrantSnapshot>? updatedMileageGrants = null,
        bool includeCounterMileageCashWithdrawal = false)
    {
        EnsureCreated();
        // The same key encrypts and decrypts every payload touched in this transaction.
        var key = GetCurrentEncryptionKey();
        // The identifier is normalized with a 100-character limit and an empty fallback, so a
        // blank or rejected id fails the check below.
        var requestedMemberId = InputSecurity.NormalizeMemberIdentifier(updatedMember.MemberId, 100, string.Empty);
        var normalizedLog = NormalizeLog(log);
        if (string.IsNullOrWhiteSpace(requestedMemberId))
        {
            throw new MemberMileageTransactionConflictException("Member id is required.");
        }

        // The log must carry an id, be of kind "mileage" and name the same member
        // (case-insensitive). Otherwise a log could be replayed against the wrong member.
        if (string.IsNullOrWhiteSpace(normalizedLog.LogId) ||
            !string.Equals(normalizedLog.LogKind, "mileage", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(normalizedLog.MemberId, requestedMemberId, StringComparison.OrdinalIgnoreCase))
        {
            throw new MemberMileageTransactionConflictException("Mileage transaction identity is invalid.");
        }

        // Passing either grant list switches on grant checking. The next check then requires both
        // lists, so a lone list is never treated as "no change".
        var atomicMileageGrants = expectedMileageGrants != null || updatedMileageGrants != null;
        if (atomicMileageGrants && (expectedMileageGrants == null || updatedMileageGrants == null))
        {
            throw new MemberMileageTransactionConflictException("Both expected and updated mileage grants are required.");
        }

        // Normalizing also drops invalid grants and sorts by GrantId, so the later comparison and
        // diff do not depend on input order. A null list becomes empty.
        var normalizedExpectedMileageGrants = NormalizeMemberMileageGrantList(expectedMileageGrants);
        var normalizedUpdatedMileageGrants = NormalizeMemberMileageGrantList(updatedMileageGrants);

        // If anything throws before Commit, the transaction is disposed uncommitted and none of
        // the writes below persist.
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // Locks the member row FOR UPDATE. When the member was found under an alias row, the old
        // row key comes back for deletion, and storageMemberId is the key the member will be saved
        // under.
        if (!TryLoadMemberForMileageTransactionUpdate(
                connection,
                transaction,
                key,
                requestedMemberId,
                out var storedMember,
                out var storageMemberId,
                out var sortOrder,
                out var legacyRowKeyToDelete))
        {
            throw new MemberMileageTransactionConflictException($"Member '{requestedMemberId}' no longer exists.");
        }

        // The log row is read FOR UPDATE. An existing row with this id means the transaction
        // already committed once, so this branch replays instead of re-applying the balance
        // change.
        var existingOperationLog = LoadOperationLogForUpdate(connection, transaction, key, normalizedLog.LogId);
        if (existingOperationLog != null)
        {
            if (!IsMatchingMileageTransaction(existingOperationLog, normalizedLog))
            {
                throw new MemberMileageTransactionConflictException(
                    $"Mileage transaction id '{normalizedLog.LogId}' is already used by another transaction.");
            }

            // On replay, any cash vault entry is built from the stored log rather than the
            // request, so the recorded withdrawal reflects what was actually committed.
            var cashVaultEntry = includeCounterMileageCashWithdrawal
                ? CashVaultAuthoritativeEntryBuilder.BuildForMileageWithdrawal(existingOperationLog, requireWithdrawalMarker: true)
                : null;
            if (cashVaultEntry != null)
                InsertAuthoritativeCashVaultEntries(connection, transaction, key, new[] { cashVaultEntry });
            transaction.Commit();
            // The balance check is skipped on replay because the stored balance already includes
            // this transaction's change.
            var replayMember = storedMember with { MemberId = storageMemberId };
            return new MemberMileageTransactionResult(
                replayMember,
                existingOperationLog,
                Math.Max(0, replayMember.MileageBalance));
        }

        // Both sides are clamped at zero before comparing. For example, expected 120 against
        // stored 120 proceeds, stored 100 throws, and stored -5 against expected 0 proceeds.
        var normalizedExpectedBalance = Math.Max(0, expectedBalance);
        if (Math.Max(0, storedMember.MileageBalance) != normalizedExpectedBalance)
        {
            throw new MemberMileageTransactionConflictException(
                "Member mileage balance changed while the transaction was being prepared.");
        }

        // The new balance is rejected rather than clamped, unlike the comparison above.
        if (updatedMember.MileageBalance < 0)
        {
            throw new MemberMileageTransactionConflictException("Member mileage balance cannot be negative.");
        }

        var storedMileageGrants = Array.Empty<MemberMileageGrantSnapshot>() as IReadOnlyList<MemberMileageGrantSnapshot>;
        if (atomicMileageGrants)
        {
            // SHARE ROW EXCLUSIVE conflicts with itself and with row writes on the table, so
            // concurrent grant transactions run one at a time. Taking the lock before loading
            // keeps the comparison and the diff on the same state.
            AcquireMemberMileageGrantTransactionLock(connection, transaction);
            // Loads grants for every member, not only this one, so expectedMileageGrants must be
            // the whole table's list or the comparison fails.
            var currentMileageGrants = LoadMemberMileageGrants(connection, transaction, key);
            if (!AreSameMemberMileageGrants(currentMileageGrants, normalizedExpectedMileageGrants))
            {
                throw new MemberMileageTransactionConflictException(
                    "Member mileage grants changed while the transaction was being prepared.");
            }

            storedMileageGrants = currentMileageGrants;
        }

        var savedAtUtc = DateTime.UtcNow;
        // The member was found under an old row key. That row is deleted so the upsert below
        // leaves the member under the normalized id only.
        if (!string.IsNullOrWhiteSpace(legacyRowKeyToDelete))
        {
            using var deleteLegacyMember = connection.CreateCommand();
            deleteLegacyMember.Transaction = transaction;
            deleteLegacyMember.CommandText = "DELETE FROM members WHERE row_key = @rowKey;";
            deleteLegacyMember.Parameters.AddWithValue("rowKey", legacyRowKeyToDelete);
            deleteLegacyMember.ExecuteNonQuery();
        }

        // Only MileageBalance comes from updatedMember. Every other field is taken from the locked
        // stored row, so stale profile fields in the request cannot overwrite newer data.
        var updatedStoredMember = NormalizeMemberForStorage(
            storedMember with
            {
                MemberId = storageMemberId,
                MileageBalance = updatedMember.MileageBalance
            });
        UpsertMember(connection, transaction, updatedStoredMember, key, storageMemberId, sortOrder, savedAtUtc);
        InsertOperationLog(connection, transaction, key, normalizedLog);
        if (atomicMileageGrants && storedMileageGrants != null)
        {
            // The stored list is the baseline that the updated list is compared against when the
            // changed grants are written.
            WriteChangedMemberMileageGrants(
                connection,
                transaction,
                storedMileageGrants,
                normalizedUpdatedMileageGrants,
                key);
            UpsertMeta(
                connection,
                transaction,
                LastMemberMileageGrantsSavedKey,
                savedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        }

        // Built from the new log. If the builder returns null, no vault row is written.
        var counterWithdrawalEntry = includeCounterMileageCashWithdrawal
            ? CashVaultAuthoritativeEntryBuilder.BuildForMileageWithdrawal(
                normalizedLog,
                requireWithdrawalMarker: true)
            : null;
        if (counterWithdrawalEntry != null)
        {
            InsertAuthoritativeCashVaultEntries(connection, transaction, key, new[] { counterWithdrawalEntry });
        }
        // Both meta stamps use the same savedAtUtc as the member row, so one commit carries one
        // timestamp.
        UpsertMeta(
            connection,
            transaction,
            LastMembersSavedKey,
            savedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        UpsertMeta(
            connection,
            transaction,
            MemberPayloadSanitizedVersionMetaKey,
            CurrentMemberPayloadSanitizedVersion);
        transaction.Commit();

        // Returns the stored form under the storage key, with the balance clamped at zero like the
        // replay path.
        return new MemberMileageTransactionResult(
            updatedStoredMember,
            normalizedLog,
            Math.Max(0, updatedStoredMember.MileageBalance));
    }

    /// <summary>
    /// Normalizes each grant, then keeps only grants with a GrantId, a MemberId and an
    /// OriginalAmount above zero, sorted by GrantId ignoring case. For example, [B(5), a(0), A(3)]
    /// becomes [A(3), B(5)].
    /// </summary>
    private static List<MemberMileageGrantSnapshot> NormalizeMemberMileageGrantList(
        IEnumerable<MemberMileageGrantSnapshot>? grants)
    {
        return (grants ?? Array.Empty<MemberMileageGrantSnapshot>())
            .Select(NormalizeMemberMileageGrant)
            .Where(grant =>
                !string.IsNullOrWhiteSpace(grant.GrantId) &&
                !string.IsNullOrWhiteSpace(grant.MemberId) &&
                grant.OriginalAmount > 0)
            .OrderBy(grant => grant.GrantId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Both sides go through the same normalization, so lists differing only in order or in
    /// filtered-out entries compare equal. SequenceEqual uses the element type's default equality.
    /// </summary>
    private static bool AreSameMemberMileageGrants(
        IEnumerable<MemberMileageGrantSnapshot>? first,
        IEnumerable<MemberMileageGrantSnapshot>? second)
    {
        var left = NormalizeMemberMileageGrantList(first);
        var right = NormalizeMemberMileageGrantList(second);
        return left.SequenceEqual(right);
    }

    /// <summary>
    /// The table lock is held until the transaction commits or rolls back. PostgreSQL has no
    /// explicit unlock for it.
    /// </summary>
    private static void AcquireMemberMileageGrantTransactionLock(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "LOCK TABLE member_mileage_grants IN SHARE ROW EXCLUSIVE MODE;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the whole grant table in expiry order (no expiry last), decrypting each payload with
    /// the given key. Rows that deserialize to null are skipped. A decrypt or JSON failure throws
    /// and aborts the caller's transaction.
    /// </summary>
    private static IReadOnlyList<MemberMileageGrantSnapshot> LoadMemberMileageGrants(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key)
    {
        var result = new List<MemberMileageGrantSnapshot>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT payload
FROM member_mileage_grants
ORDER BY expires_at_utc ASC NULLS LAST, updated_at_utc ASC, row_key ASC;
""";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var decrypted = EncryptionServices.Decrypt(reader.GetString(0), key);
            var grant = JsonSerializer.Deserialize<MemberMileageGrantSnapshot>(decrypted, SerializerOptions);
            if (grant != null)
            {
                result.Add(NormalizeMemberMileageGrant(grant));
            }
        }

        return result;
    }

    /// <summary>
    /// Uses two steps. First it tries a case-insensitive row key match, taking the lowest
    /// sort_order. If that finds nothing or the payload does not deserialize, it searches payload
    /// aliases and matches on the member id stored inside the payload.
    /// </summary>
    private static bool TryLoadMemberForMileageTransactionUpdate(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        string requestedMemberId,
        out MemberProfileSnapshot member,
        out string rowKey,
        out int sortOrder,
        out string legacyRowKeyToDelete)
    {
        using (var exactCommand = connection.CreateCommand())
        {
            exactCommand.Transaction = transaction;
            exactCommand.CommandText = """
SELECT row_key, sort_order, payload
FROM members
WHERE lower(row_key) = lower(@rowKey)
ORDER BY sort_order ASC, row_key ASC
LIMIT 1
FOR UPDATE;
""";
            exactCommand.Parameters.AddWithValue("rowKey", requestedMemberId);
            using var exactReader = exactCommand.ExecuteReader();
            if (exactReader.Read())
            {
                var exactRowKey = exactReader.GetString(0);
                var exactSortOrder = exactReader.GetInt32(1);
                var decryptedExact = EncryptionServices.Decrypt(exactReader.GetString(2), key);
                var exactMember = DeserializeMemberProfile(
                    decryptedExact,
                    includeHistoryFields: true);
                if (exactMember != null)
                {
                    member = exactMember;
                    rowKey = exactRowKey;
                    sortOrder = exactSortOrder;
                    legacyRowKeyToDelete = string.Empty;
                    return true;
                }
            }
        }

        // Find any historical alias for the exact member id, then lock only
        // the resolved rows.
        var candidateRowKeys = TryFindMemberPayloadAliasRowKeys(connection, transaction, key, new[] { requestedMemberId });
        // An empty list means the alias lookup found no row for this member. A null list means the
        // lookup could not narrow the rows, which leads to the full scan below.
        if (candidateRowKeys != null && candidateRowKeys.Count == 0)
        {
            member = null!;
            rowKey = string.Empty;
            sortOrder = -1;
            legacyRowKeyToDelete = string.Empty;
            return false;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        if (candidateRowKeys == null)
        {
            // This fallback locks every member row until the transaction ends, blocking other
            // member writers meanwhile.
            command.CommandText = """
SELECT row_key, sort_order, payload
FROM members
ORDER BY sort_order ASC, row_key ASC
FOR UPDATE;
""";
        }
        else
        {
            command.CommandText = """
SELECT row_key, sort_order, payload
FROM members
WHERE row_key = ANY(@rowKeys)
ORDER BY sort_order ASC, row_key ASC
FOR UPDATE;
""";
            command.Parameters.AddWithValue("rowKeys", candidateRowKeys.ToArray());
        }
        // SequentialAccess requires the columns to be read in order, which the reads below do (0,
        // then 1, then 2).
        using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
        while (reader.Read())
        {
            var currentRowKey = reader.GetString(0);
            var currentSortOrder = reader.GetInt32(1);
            var decrypted = EncryptionServices.Decrypt(reader.GetString(2), key);
            var loadedMember = DeserializeMemberProfile(
                decrypted,
                includeHistoryFields: true);
            // Matches on the normalized member id inside the payload, because alias rows have a
            // row key that differs from the member id.
            var loadedMemberId = InputSecurity.NormalizeMemberIdentifier(loadedMember?.MemberId, 100, string.Empty);
            if (loadedMember == null ||
                !string.Equals(loadedMemberId, requestedMemberId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            member = loadedMember;
            // The returned key is the requested id, not the row's own key. For example, a row
            // keyed "legacy-17" whose payload says "ABC" returns rowKey "ABC" and
            // legacyRowKeyToDelete "legacy-17".
            rowKey = requestedMemberId;
            sortOrder = currentSortOrder;
            legacyRowKeyToDelete = string.Equals(currentRowKey, requestedMemberId, StringComparison.Ordinal)
                ? string.Empty
                : currentRowKey;
            return true;
        }

        member = null!;
        rowKey = string.Empty;
        sortOrder = -1;
        legacyRowKeyToDelete = string.Empty;
        return false;
    }

    /// <summary>
    /// Matches row_key exactly (case-sensitive), unlike the member lookup. A blank payload is
    /// treated as no log.
    /// </summary>
    private static OperationLogSnapshot? LoadOperationLogForUpdate(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        string logId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT payload
FROM operation_logs
WHERE row_key = @rowKey
LIMIT 1
FOR UPDATE;
""";
        command.Parameters.AddWithValue("rowKey", logId);
        var payload = command.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(payload)
            ? null
            : ReadOperationLogPayload(payload, key);
    }

    /// <summary>
    /// A replay must agree on kind, member, amount and resolved transaction kind. If the requested
    /// kind cannot be resolved, this never matches and the caller reports an id conflict.
    /// </summary>
    private static bool IsMatchingMileageTransaction(OperationLogSnapshot existing, OperationLogSnapshot requested)
    {
        var requestedKind = MemberMileageTransactionKinds.ResolveOperationLogKind(requested);
        return string.Equals(existing.LogKind, "mileage", StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.MemberId, requested.MemberId, StringComparison.OrdinalIgnoreCase)
            && existing.Amount == requested.Amount
            && !string.IsNullOrWhiteSpace(requestedKind)
            && MemberMileageTransactionKinds.MatchesOperationLog(existing, requestedKind);
    }

    /// <summary>
    /// Kind, source, PC number and creation time are stored in plain columns next to the encrypted
    /// full JSON. The creation time comes from parsing the log's CreatedAtUtc string.
    /// </summary>
    private static void InsertOperationLog(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        OperationLogSnapshot log)
    {
        var json = JsonSerializer.Serialize(log, SerializerOptions);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO operation_logs (row_key, log_kind, source, pc_number, payload, created_at_utc)
VALUES (@rowKey, @logKind, @source, @pcNumber, @payload, @createdAtUtc);
""";
        command.Parameters.AddWithValue("rowKey", log.LogId);
        command.Parameters.AddWithValue("logKind", log.LogKind);
        command.Parameters.AddWithValue("source", log.Source);
        command.Parameters.AddWithValue("pcNumber", log.PcNumber);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(json, key));
        command.Parameters.AddWithValue("createdAtUtc", ParseTimestampUtc(log.CreatedAtUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The input is materialized before the connection opens, so errors from enumerating it occur
    /// before any transaction exists.
    /// </summary>
    public void SaveRatePlans(IEnumerable<RatePlanSnapshot> ratePlans)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var plans = ratePlans.ToList();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteRatePlans(connection, transaction, plans, key);
        UpsertMeta(connection, transaction, LastRatePlansSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Existing coupon ids are read after the owner locks and before the rewrite. After the rewrite
    /// every coupon row exists, so a later read could not tell which coupons are new.
    /// </summary>
    public void SaveTimeCoupons(IEnumerable<TimeCouponSnapshot> timeCoupons)
    {
        EnsureCreated();
        var coupons = timeCoupons.ToList();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // One timestamp is shared by the cash vault entries and the meta stamp for this save.
        var persistedAtUtc = DateTime.UtcNow;
        AcquireTimeCouponOwnerLocks(connection, transaction, coupons);
        var key = GetCurrentEncryptionKey();
        var existingCouponIds = LoadTimeCouponIdsForUpdate(connection, transaction);

        RewriteTimeCoupons(connection, transaction, coupons, key, false, null);
        InsertAuthoritativeCashVaultEntries(
            connection,
            transaction,
            key,
            coupons.SelectMany(coupon => CashVaultAuthoritativeEntryBuilder.BuildForTimeCoupon(
                coupon,
                persistedAtUtc,
                !existingCouponIds.Contains(coupon.CouponId))));
        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, persistedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    public TimeCouponSnapshot UpsertTimeCoupon(TimeCouponSnapshot coupon)
    {
        return UpsertTimeCoupon(coupon, createGuestWaitingTicket: false);
    }

    /// <summary>
    /// A blank CouponId is replaced with a new GUID in 32-digit "N" form, and the returned snapshot
    /// carries that id.
    /// </summary>
    public TimeCouponSnapshot UpsertTimeCoupon(TimeCouponSnapshot coupon, bool createGuestWaitingTicket)
    {
        EnsureCreated();
        var normalized = string.IsNullOrWhiteSpace(coupon.CouponId)
            ? coupon with { CouponId = Guid.NewGuid().ToString("N") }
            : coupon;
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var persistedAtUtc = DateTime.UtcNow;
        // PC charging uses this single-coupon path. Lock existing coupon rows
        // and their owners before reading the current coupon.
        AcquireTimeCouponOwnerLocks(connection, transaction, new[] { normalized });
        var key = GetCurrentEncryptionKey();

        // The existing row is read under lock, and its owner is compared with the incoming
        // snapshot before any write.
        var existingCoupon = LoadTimeCouponForUpdate(connection, transaction, key, normalized.CouponId);
        EnsureTimeCouponOwnerIsImmutable(existingCoupon, normalized);
        // Equal versions overwrite. Only a strictly lower version returns early: existing 7 with
        // incoming 6 returns the stored row, while incoming 7 writes. The early return skips
        // Commit, so nothing is written.
        if (existingCoupon != null && normalized.MutationVersion < existingCoupon.MutationVersion)
        {
            // An older PC or administration snapshot reached the database
            // after a newer coupon. Preserve the authoritative row.
            return existingCoupon;
        }

        UpsertTimeCoupon(connection, transaction, normalized, key);
        // A persisted purchase time is allowed only when the coupon did not exist before this
        // call.
        InsertAuthoritativeCashVaultEntries(
            connection,
            transaction,
            key,
            CashVaultAuthoritativeEntryBuilder.BuildForTimeCoupon(
                normalized,
                persistedAtUtc,
                allowPersistedPurchaseTime: existingCoupon == null));
        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, persistedAtUtc.ToString("O", CultureInfo.InvariantCulture));

        // A ticket is created only on first insert, so re-saving a coupon never adds another.
        // Create receives local time and may return null.
        if (createGuestWaitingTicket && existingCoupon == null)
        {
            var waitingTicket = GuestTimeChargeWaitingTicket.Create(normalized, DateTime.Now);
            if (waitingTicket != null)
            {
                // Creating the coupon and its waiting ticket must be atomic.
                // Otherwise a network/database interruption between the two
                // writes can leave an uncollected charge that is invisible on
                // every kiosk.
                // Waiting-ticket rewrites from this path run one at a time; the list is read only
                // after the transaction-scoped lock is held, so it includes tickets committed by an
                // earlier holder.
                AcquireKioskGuestWaitingTicketsLock(connection, transaction);
                var waitingTickets = LoadKioskGuestWaitingTickets().ToList();
                // Any earlier ticket for this coupon id (case-insensitive) is dropped first,
                // keeping at most one ticket per coupon.
                waitingTickets.RemoveAll(ticket =>
                    string.Equals(ticket.CouponId, normalized.CouponId, StringComparison.OrdinalIgnoreCase));
                waitingTickets.Add(waitingTicket);
                RewriteKioskGuestWaitingTickets(connection, transaction, waitingTickets, key);
            }
        }
        transaction.Commit();
        return normalized;
    }

    /// <summary>
    /// Ids are checked for case-insensitive duplicates before any database work. All coupons are
    /// then loaded and checked before any write, so a stale coupon anywhere in the batch throws and
    /// nothing is committed. For example, new A plus stored B v3 with incoming B v2 throws, and A
    /// is not saved.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> UpsertTimeCoupons(IEnumerable<TimeCouponSnapshot> coupons)
    {
        EnsureCreated();
        var normalized = coupons
            .Select(coupon => string.IsNullOrWhiteSpace(coupon.CouponId)
                ? coupon with { CouponId = Guid.NewGuid().ToString("N") }
                : coupon)
            .ToList();

        var duplicateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var coupon in normalized)
        {
            if (!duplicateIds.Add(coupon.CouponId))
            {
                throw new InvalidOperationException($"Duplicate time coupon id: {coupon.CouponId}");
            }
        }

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        var persistedAtUtc = DateTime.UtcNow;
        AcquireTimeCouponOwnerLocks(connection, transaction, normalized);
        var key = GetCurrentEncryptionKey();

        var persisted = new List<TimeCouponSnapshot>(normalized.Count);
        var newlyInsertedCouponIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var coupon in normalized)
        {
            var existingCoupon = LoadTimeCouponForUpdate(connection, transaction, key, coupon.CouponId);
            EnsureTimeCouponOwnerIsImmutable(existingCoupon, coupon);
            if (existingCoupon != null && coupon.MutationVersion < existingCoupon.MutationVersion)
            {
                throw new TimeCouponConcurrencyException(
                    $"Time coupon changed while the batch update was being prepared: {coupon.CouponId}");
            }

            // New ids are recorded before any write, because after the upserts every coupon row
            // exists.
            if (existingCoupon == null)
                newlyInsertedCouponIds.Add(coupon.CouponId);
            persisted.Add(coupon);
        }

        foreach (var coupon in persisted)
        {
            UpsertTimeCoupon(connection, transaction, coupon, key, false);
        }
        InsertAuthoritativeCashVaultEntries(
            connection,
            transaction,
            key,
            persisted.SelectMany(coupon => CashVaultAuthoritativeEntryBuilder.BuildForTimeCoupon(
                coupon,
                persistedAtUtc,
                newlyInsertedCouponIds.Contains(coupon.CouponId))));
        UpsertMeta(
            connection,
            transaction,
            LastTimeCouponsSavedKey,
            persistedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
        return persisted;
    }

    /// <summary>
    /// The whole policy is rewritten and the meta timestamp stamped in one transaction.
    /// </summary>
    public void SaveTimeBillingPolicy(TimeBillingPolicySnapshot policy)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteTimeBillingPolicy(connection, transaction, policy, key);
        UpsertMeta(connection, transaction, LastTimeBillingPolicySavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// IsConfigured is forced to true, and the save time is stamped on the snapshot itself rather
    /// than in a meta key. The normalized snapshot is returned so the caller sees that timestamp.
    /// </summary>
    public CounterBoardLayoutSnapshot SaveCounterBoardLayout(CounterBoardLayoutSnapshot snapshot)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var normalized = NormalizeCounterBoardLayout(snapshot, true) with
        {
            IsConfigured = true,
            UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteCounterBoardLayout(connection, transaction, normalized, key);
        transaction.Commit();
        return normalized;
    }

    /// <summary>
    /// Defaults normalization runs before the connection opens, so the stored row and meta stamp
    /// reflect the normalized values, not the raw input.
    /// </summary>
    public void SaveClientOperationSettings(ClientOperationSettingsSnapshot settings)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var normalized = ClientOperationSettingsDefaults.Normalize(settings);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteClientOperationSettings(connection, transaction, normalized, key);
        UpsertMeta(
            connection,
            transaction,
            LastClientOperationSettingsSavedKey,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Follows the same normalize, rewrite and stamp order as the client operation settings save.
    /// </summary>
    public void SaveCounterAnnouncementSettings(CounterAnnouncementSettingsSnapshot settings)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var normalized = CounterAnnouncementSettingsDefaults.Normalize(settings);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteCounterAnnouncementSettings(connection, transaction, normalized, key);
        UpsertMeta(
            connection,
            transaction,
            LastCounterAnnouncementSettingsSavedKey,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Company settings are normalized by their own defaults before being rewritten and stamped.
    /// </summary>
    public void SaveCompanyInfoSettings(CompanyInfoSettingsSnapshot settings)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var normalized = CompanyInfoSettingsDefaults.Normalize(settings);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteCompanyInfoSettings(connection, transaction, normalized, key);
        UpsertMeta(
            connection,
            transaction,
            LastCompanyInfoSettingsSavedKey,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// The save-specific normalizer runs before the rewrite. The same meta key is used by the
    /// auto-recommendation save below.
    /// </summary>
    public void SavePaidGameSettings(PaidGameSettingsSnapshot settings)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var normalized = NormalizePaidGameSettingsForSave(settings);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewritePaidGameSettings(connection, transaction, normalized, key);
        UpsertMeta(
            connection,
            transaction,
            LastPaidGameSettingsSavedKey,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Only AutoRecommendationSettings is replaced. The other paid game settings come from a load
    /// that runs before this method opens its connection, and the merged result is normalized again
    /// as a whole before it is written.
    /// </summary>
    public void SavePaidGameAutoRecommendationSettings(PaidGameAutoRecommendationSettingsSnapshot settings)
    {
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        var current = LoadPaidGameSettings();
        var normalized = PaidGameSettingsDefaults.Normalize(current with
        {
            AutoRecommendationSettings = PaidGameSettingsDefaults.NormalizeAutoRecommendationSettings(settings)
        });

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewritePaidGameSettings(connection, transaction, normalized, key);
        UpsertMeta(
            connection,
            transaction,
            LastPaidGameSettingsSavedKey,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }
}

/*
 * Keeps an incremental in-memory copy of member profiles and mileage grants read from PostgreSQL,
 * and carries out the mileage and time-coupon side of member retirement. The two cached loaders
 * compare each row's updated_at_utc against the cached version and decrypt only new or changed
 * rows. Every owner whose row appeared, changed or disappeared is added to
 * _rewardMileageChangedOwners. Other helpers load members or grants directly, write back changed
 * grants, zero out grants and exchange coupons of retired members under settlement locks, and test
 * whether a proposed observation array matches the stored reward history row by row.
 */
using System.Data.Common;
using System.Globalization;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Refreshes the member cache and returns every cached snapshot, not only the reloaded ones.
    /// The result is in dictionary enumeration order, not sort_order; `key` decrypts each payload.
    /// </summary>
    private IReadOnlyList<MemberProfileSnapshot> LoadRewardMileagePolicyMembers(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key)
    {
        var versions = ReadRewardMileageInputRows(
            connection,
            transaction,
            "members");
        // A row is reloaded when it is not cached or its timestamp differs; for example, a cached
        // version of 10:00 against a row now stamped 10:05 is reloaded.
        var loadedIds = versions
            .Where(row =>
                !_rewardMileageMemberInputs.TryGetValue(
                    row.Key,
                    out var cached) || cached.Version != row.Value)
            .Select(row => row.Key)
            .ToArray();
        // The keys are copied with ToArray before Remove, because removing entries while
        // enumerating the live Keys collection would throw.
        foreach (var staleId in _rewardMileageMemberInputs.Keys
                     .Where(id => !versions.ContainsKey(id))
                     .ToArray())
        {
            _rewardMileageChangedOwners.Add(
                _rewardMileageMemberInputs[staleId].Snapshot.MemberId);
            _rewardMileageMemberInputs.Remove(staleId);
        }
        if (loadedIds.Length > 0)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"
SELECT row_key, payload
FROM members
WHERE row_key = ANY(@ids);";
            command.Parameters.AddWithValue("ids", loadedIds);
            // A row whose payload deserializes to null is counted but not cached, so its version
            // is never stored and it is read again on the next call.
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                var snapshot = DeserializeMemberProfile(
                    EncryptionServices.Decrypt(reader.GetString(1), key));
                // Counts every fetched row, including ones that yield no snapshot.
                _rewardMileagePolicyMemberRowsRead++;
                if (snapshot is not null)
                {
                    _rewardMileageChangedOwners.Add(snapshot.MemberId);
                    _rewardMileageMemberInputs[id] =
                        (versions[id], snapshot);
                }
            }
        }
        return _rewardMileageMemberInputs.Values.Select(row => row.Snapshot)
            .ToArray();
    }

    /// <summary>
    /// Same incremental scheme as the member loader. A cache entry holds the version, the owning
    /// MemberId and the snapshot only while RemainingAmount is above zero, so used-up grants stay
    /// tracked for version checks but are left out of the result.
    /// </summary>
    private IReadOnlyList<MemberMileageGrantSnapshot>
        LoadRewardMileagePolicyGrants(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key)
    {
        var versions = ReadRewardMileageInputRows(
            connection,
            transaction,
            "member_mileage_grants");
        var loadedIds = versions
            .Where(row =>
                !_rewardMileageGrantInputs.TryGetValue(
                    row.Key,
                    out var cached) || cached.Version != row.Value)
            .Select(row => row.Key)
            .ToArray();
        foreach (var staleId in _rewardMileageGrantInputs.Keys
                     .Where(id => !versions.ContainsKey(id))
                     .ToArray())
        {
            _rewardMileageChangedOwners
                .Add(_rewardMileageGrantInputs[staleId].MemberId);
            _rewardMileageGrantInputs.Remove(staleId);
        }
        if (loadedIds.Length > 0)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"
SELECT row_key, payload
FROM member_mileage_grants
WHERE row_key = ANY(@ids);";
            command.Parameters.AddWithValue("ids", loadedIds);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                var snapshot = JsonSerializer
                    .Deserialize<MemberMileageGrantSnapshot>(
                        EncryptionServices.Decrypt(
                            reader.GetString(1), key),
                        SerializerOptions);
                _rewardMileagePolicyGrantRowsRead++;
                if (snapshot is not null)
                {
                    // A grant reassigned to another member changes both owners, so the previous
                    // owner is marked as well as the new one.
                    if (_rewardMileageGrantInputs.TryGetValue(
                            id,
                            out var previous))
                    {
                        _rewardMileageChangedOwners
                            .Add(previous.MemberId);
                    }
                    _rewardMileageChangedOwners
                        .Add(snapshot.MemberId);
                    // A snapshot with RemainingAmount 0 is stored with Active null; its row is not
                    // re-read until its timestamp changes, and it is filtered out below.
                    _rewardMileageGrantInputs[id] =
                        (
                            versions[id],
                            snapshot.MemberId,
                            snapshot.RemainingAmount > 0
                                ? snapshot
                                : null);
                }
            }
        }
        return _rewardMileageGrantInputs.Values
            .Where(row => row.Active is not null)
            .Select(row => row.Active!)
            .ToArray();
    }

    /// <summary>
    /// Returns row_key mapped to updated_at_utc for a whole table. Any table name other than
    /// "members" reads member_mileage_grants. A repeated row_key keeps the last value read.
    /// </summary>
    private static Dictionary<string, DateTime>
        ReadRewardMileageInputRows(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string table)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = table == "members"
            ? """SELECT row_key, updated_at_utc FROM members;"""
            : """
SELECT row_key, updated_at_utc
FROM member_mileage_grants;
""";
        var result = new Dictionary<string, DateTime>(
            StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result[reader.GetString(0)] = reader.GetDateTime(1);
        return result;
    }

    /// <summary>
    /// Updates only grants present in both lists whose snapshots differ by value; grants only in
    /// `after` are not inserted. ToDictionary throws if `before` repeats a GrantId.
    /// </summary>
    private static void SaveRewardMileageChangedGrants(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        IReadOnlyList<MemberMileageGrantSnapshot> before,
        IReadOnlyList<MemberMileageGrantSnapshot> after)
    {
        var original = before.ToDictionary(
            g => g.GrantId,
            StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"
UPDATE member_mileage_grants
SET payload=@payload,
    updated_at_utc=@at
WHERE row_key=@id;";
        // Setting updated_at_utc to now changes the version the cached grant loader compares, so
        // the next refresh re-reads these rows.
        foreach (var grant in after.Where(g =>
                     original.TryGetValue(g.GrantId, out var prior) &&
                     prior != g))
        {
            // One command is reused for every grant, so the previous iteration's parameters must
            // be cleared first.
            command.Parameters.Clear();
            command.Parameters.AddWithValue(
                "payload",
                EncryptionServices.Encrypt(
                    JsonSerializer.Serialize(
                        grant,
                        SerializerOptions),
                    key));
            command.Parameters.AddWithValue(
                "at",
                DateTime.UtcNow);
            command.Parameters.AddWithValue(
                "id",
                grant.GrantId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads every member in sort_order, then row_key order, skipping payloads that deserialize to
    /// null.
    /// </summary>
    private static IReadOnlyList<MemberProfileSnapshot>
        LoadRewardMileageMemberSnapshot(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key)
    {
        var result = new List<MemberProfileSnapshot>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT payload FROM members
ORDER BY sort_order ASC, row_key ASC;
""";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var snapshot = DeserializeMemberProfile(
                EncryptionServices.Decrypt(
                    reader.GetString(0),
                    key));
            if (snapshot is not null)
                result.Add(snapshot);
        }
        return result;
    }

    /// <summary>
    /// Loads only the given row keys in the same order as the full load. An empty list returns
    /// without querying. No transaction is attached to this command.
    /// </summary>
    private static IReadOnlyList<MemberProfileSnapshot>
        LoadRewardMileageMembersByRowKeys(
            NpgsqlConnection connection,
            string key,
            IReadOnlyList<string> rowKeys)
    {
        var result = new List<MemberProfileSnapshot>();
        if (rowKeys.Count == 0)
            return result;

        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload FROM members
WHERE row_key = ANY(@rowKeys)
ORDER BY sort_order ASC, row_key ASC;
""";
        command.Parameters.AddWithValue("rowKeys", rowKeys.ToArray());
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var snapshot = DeserializeMemberProfile(
                EncryptionServices.Decrypt(
                    reader.GetString(0),
                    key));
            if (snapshot is not null)
                result.Add(snapshot);
        }
        return result;
    }

    /// <summary>
    /// Matches owners case-insensitively by lower-casing both the column and the supplied ids. The
    /// transaction is optional, and an empty owner array matches no rows.
    /// </summary>
    private static IReadOnlyList<MemberMileageGrantSnapshot>
        LoadRewardMileageOwnerGrants(
            NpgsqlConnection connection,
            string key,
            string[] owners,
            NpgsqlTransaction transaction = null)
    {
        var result = new List<MemberMileageGrantSnapshot>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT payload FROM member_mileage_grants
WHERE lower(member_id) = ANY(@owners);
""";
        command.Parameters.AddWithValue(
            "owners",
            owners.Select(id => id.ToLowerInvariant())
                .ToArray());
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var grant = JsonSerializer.Deserialize<
                MemberMileageGrantSnapshot>(
                EncryptionServices.Decrypt(
                    reader.GetString(0),
                    key),
                SerializerOptions);
            if (grant is not null)
                result.Add(grant);
        }
        return result;
    }

    /// <summary>
    /// The retiredMemberCutoffs map is keyed by the upper-cased member id. A grant counts as
    /// current when no cutoff is found (MinValue) or when it was created strictly after the cutoff;
    /// a grant created at exactly the cutoff instant is excluded.
    /// </summary>
    private static bool RewardMileageGrantBelongsToCurrentMember(
        JsonObject state,
        MemberMileageGrantSnapshot grant)
    {
        var cutoff = RewardMarketingRules.Utc(
            state["retiredMemberCutoffs"]?[
                    grant.MemberId.ToUpperInvariant()]?
                .ToString());
        return cutoff == DateTime.MinValue ||
               RewardMarketingRules.Utc(grant.CreatedAtUtc) > cutoff;
    }

    /// <summary>
    /// Sets RemainingAmount to 0 on every grant of the retired ids and rewrites the whole grant
    /// set. Duplicate ids collapse in the case-insensitive set.
    /// </summary>
    private static void RetireRewardMileageMemberGrants(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        IEnumerable<string> retiredIds)
    {
        var ids = retiredIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0)
            return;
        // The lock is taken before the load, so the read, the check and the rewrite all happen
        // while it is held.
        AcquireMemberMileageGrantTransactionLock(connection, transaction);

        var grants = LoadMemberMileageGrants(connection, transaction, key)
            .ToList();
        // Nothing is written and the saved-at meta is left alone when no retired member has a
        // grant with a balance.
        if (!grants.Any(g => ids.Contains(g.MemberId) && g.RemainingAmount > 0))
            return;
        var retired = grants
            .Select(g => ids.Contains(g.MemberId)
                ? g with { RemainingAmount = 0 }
                : g)
            .ToList();
        RewriteMemberMileageGrants(connection, transaction, retired, key);
        UpsertMeta(
            connection,
            transaction,
            LastMemberMileageGrantsSavedKey,
            DateTime.UtcNow.ToString(
                "O",
                CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Parses expiry text to UTC, returning MinValue when it cannot be parsed. Text ending in Z or
    /// containing '+' uses its own offset. Any other text is read as UTC+9 wall-clock time, so
    /// "12:00" becomes 03:00 UTC.
    /// </summary>
    private static DateTime RewardMileageLocalExpiry(string value)
    {
        if (!DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var parsed))
            return DateTime.MinValue;
        return value.EndsWith('Z') || value.Contains('+')
            ? parsed.ToUniversalTime()
            : DateTime.SpecifyKind(
                parsed.AddHours(-9),
                DateTimeKind.Utc);
    }

    /// <summary>
    /// Takes the same Member owner locks that RetireRewardMileageExchangeCoupons takes, for retired
    /// members whose exchanges carry a non-empty couponId. This lets a caller hold them before
    /// further work in the transaction.
    /// </summary>
    private static void AcquireRewardMileageExchangeRetirementLocks(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        IEnumerable<string> retiredIds)
    {
        var retired = retiredIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (retired.Count == 0)
            return;
        var state = ReadRewardMarketing(connection, transaction, key);
        AcquireFinalSettlementCommitLocks(
            connection,
            transaction,
            RewardMarketingRules.Array(state, "mileageExchanges")
                .OfType<JsonObject>()
                .Where(exchange =>
                    retired.Contains(RewardMarketingRules.Text(
                        exchange,
                        "memberId")) &&
                    RewardMarketingRules.Text(
                        exchange,
                        "couponId").Length > 0)
                .Select(exchange => CreateFinalSettlementOwnerLockKey(
                    "Member",
                    RewardMarketingRules.Text(exchange, "memberId"))));
    }

    /// <summary>
    /// Voids the time coupons issued by mileage exchanges of retired members and marks those
    /// exchange entries in the in-memory `state`. Coupons are handled per couponId group, and the
    /// saved-at meta is updated only if at least one coupon was rewritten.
    /// </summary>
    private static void RetireRewardMileageExchangeCoupons(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        JsonObject state,
        IEnumerable<string> retiredIds)
    {
        var retired = retiredIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var exchanges = RewardMarketingRules.Array(state, "mileageExchanges")
            .OfType<JsonObject>()
            .Where(exchange =>
                retired.Contains(RewardMarketingRules.Text(exchange, "memberId")) &&
                RewardMarketingRules.Text(exchange, "couponId").Length > 0)
            .ToList();
        if (exchanges.Count == 0)
            return;
        AcquireFinalSettlementCommitLocks(
            connection,
            transaction,
            exchanges.Select(exchange =>
                CreateFinalSettlementOwnerLockKey(
                    "Member",
                    RewardMarketingRules.Text(
                        exchange,
                        "memberId"))));

        var retirementUtc = RewardMarketingMemberRetirementUtc(
            connection,
            transaction);
        var retiredAt = retirementUtc.ToString(
            "O",
            CultureInfo.InvariantCulture);
        var changedCoupons = false;
        // Grouping and sorting by couponId case-insensitively means each coupon is loaded for
        // update once, and in the same order on every call.
        foreach (var group in exchanges.GroupBy(
            exchange => RewardMarketingRules.Text(exchange, "couponId"),
            StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            var memberId = RewardMarketingRules.Text(group.First(), "memberId");
            // Every exchange in a group must name one member; mixed owners throw a conflict before
            // the coupon is touched.
            if (group.Any(exchange =>
                    !string.Equals(
                        RewardMarketingRules.Text(exchange, "memberId"),
                        memberId,
                        StringComparison.OrdinalIgnoreCase)))
                throw new RewardMarketingConflictException(
                    "자동 시간교환 원장의 쿠폰 소유자가 일치하지 않습니다.");
            var coupon = LoadTimeCouponForUpdate(
                connection,
                transaction,
                key,
                group.Key);
            // A missing coupon is skipped, but its exchanges are still marked below.
            if (coupon is not null)
            {
                // The stored coupon must be a Member coupon owned by the same member the ledger
                // names, or the retirement throws.
                if (!string.Equals(coupon.OwnerType, "Member", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(coupon.OwnerId, memberId, StringComparison.OrdinalIgnoreCase))
                    throw new RewardMarketingConflictException(
                        "자동 시간교환 쿠폰의 회원이 원장과 일치하지 않습니다.");
                // A coupon that is already canceled with nothing left is not rewritten, so
                // repeated retirement does not bump its version or log again.
                if (!coupon.IsPaymentCanceled ||
                    coupon.RemainingMinutes > 0 ||
                    coupon.RemainingSecondsRemainder > 0)
                {
                    // Leftover seconds round up to a whole minute: 12 minutes and 30 seconds log
                    // as 13. A negative remaining value counts as 0, and the sum is clamped to int
                    // range.
                    var retiredMinutes = (int)Math.Clamp(
                        Math.Max(0, (long)coupon.RemainingMinutes) +
                        (coupon.RemainingSecondsRemainder > 0 ? 1L : 0L),
                        0L,
                        int.MaxValue);
                    // VoidedMinutes never shrinks: granted 60, used 20 and already voided 0 gives
                    // 40. MutationVersion is incremented with checked arithmetic, so an overflow
                    // throws.
                    var retiredCoupon =
                        coupon with
                        {
                            RemainingMinutes = 0,
                            RemainingSecondsRemainder = 0,
                            VoidedMinutes = Math.Max(
                                coupon.VoidedMinutes,
                                Math.Max(
                                    0,
                                    coupon.GrantedMinutes - coupon.UsedMinutes)),
                            IsPaymentCanceled = true,
                            PaymentCanceledAtUtc = retiredAt,
                            MutationVersion =
                                checked(coupon.MutationVersion + 1L)
                        };
                    UpsertTimeCoupon(
                        connection,
                        transaction,
                        retiredCoupon,
                        key,
                        allowCounterRefundRestore: false);
                    // The log id is derived from the coupon id, giving one retirement entry per
                    // coupon; retiredMinutes is recorded both in the text and as the amount.
                    InsertOperationLog(
                        connection,
                        transaction,
                        key,
                        new OperationLogSnapshot(
                            "mxr" +
                            RewardMarketingRules.Id(retiredCoupon.CouponId),
                            "marketing-reward",
                            "server",
                            "-",
                            memberId,
                            "",
                            "삭제 회원의 자동교환 이용시간 폐기",
                            $"쿠폰 {retiredCoupon.CouponId} / " +
                            $"미사용 {retiredMinutes:N0}분 / 회원 계정 삭제·교체",
                            retiredMinutes,
                            retiredAt));
                    changedCoupons = true;
                }
            }

            // The exchange ledger is the durable marker that minute redemption
            // has been disallowed, even when the coupon had already expired.
            // Preserve the original account owner for historical reporting.
            foreach (var exchange in group)
            {
                exchange["memberDeleted"] = true;
                // ??= keeps the first retirement time when an exchange is retired again.
                exchange["couponRetiredAtUtc"] ??= retiredAt;
            }
        }
        if (changedCoupons)
            UpsertMeta(
                connection,
                transaction,
                LastTimeCouponsSavedKey,
                retiredAt);
    }

    /// <summary>
    /// Builds a fingerprint of the observation rows: the count, then an md5 over id, payload hash,
    /// sort order and xmin in record_id order. With no rows it returns "0:". Because xmin is
    /// included, any update to a row changes the digest even when its payload hash is the same.
    /// </summary>
    private static string ReadRewardObservationJournalDigest(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT count(*)::text || ':' ||
       coalesce(md5(string_agg(
           record_id || ':' ||
           payload_hash || ':' ||
           sort_order::text || ':' ||
           xmin::text,
           '|' ORDER BY record_id)), '')
FROM pccafe_reward_history_v2
WHERE area='reward' AND section='observations';
""";
        return (string)command.ExecuteScalar()!;
    }

    /// <summary>
    /// Returns true only when the stored observation rows and `replacement` have the same ids in
    /// the same positions with equal content. Rows whose hash matched are reported in
    /// validatedUnchangedHashes whatever their position, and storedRows receives every stored row.
    /// Swapping rows a and b, for example, returns false while both hashes still validate.
    /// </summary>
    private static bool RewardMarketingObservationsEqualStoredHashes(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        JsonArray replacement,
        out Dictionary<string, string> validatedUnchangedHashes,
        out Dictionary<string, (string Hash, long Order)> storedRows)
    {
        validatedUnchangedHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        storedRows = new Dictionary<string, (string Hash, long Order)>(
            replacement.Count,
            StringComparer.Ordinal);
        // The envelope's observation count is the expected row total, and a missing envelope
        // throws.
        var envelope = ReadRewardHistoryEnvelope(connection, transaction, key,
                                                 RewardMarketingMetaKey)
            ?? throw new InvalidDataException("리워드 이력 설정이 누락되었습니다.");
        var storedCount = envelope["counts"]?["observations"]?.GetValue<int>() ?? 0;
        var proposedIndexes = new Dictionary<string, int>(
            replacement.Count,
            StringComparer.Ordinal);
        // Entries that are not objects are ignored, and a repeated id keeps its first index.
        for (var i = 0; i < replacement.Count; i++)
            if (replacement[i] is JsonObject item)
                proposedIndexes.TryAdd(HistoryText(item, "id"), i);

        using var hasher = new RewardHistoryRowHasher();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT record_id, payload_hash, sort_order
FROM pccafe_reward_history_v2
WHERE area='reward' AND section='observations'
ORDER BY sort_order, record_id;
""";
        var unchanged = true;
        var storedIndex = 0;
        var changedRows = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var id = reader.GetString(0);
                var hash = reader.GetString(1);
                // Add throws if the query yields a record_id twice.
                storedRows.Add(id, (hash, reader.GetInt64(2)));
                var match = false;
                if (proposedIndexes.TryGetValue(id, out var proposedIndex) &&
                    replacement[proposedIndex] is JsonObject candidate &&
                    HistoryText(candidate, "id") == id)
                {
                    // A hash match validates the row, but it counts as unchanged only in its
                    // stored position. A hash mismatch in the same position is kept for a
                    // decrypted payload comparison.
                    if (hasher.Matches(candidate, hash))
                    {
                        validatedUnchangedHashes[id] = hash;
                        match = proposedIndex == storedIndex;
                    }
                    else if (proposedIndex == storedIndex)
                    {
                        changedRows[id] = candidate;
                        match = true;
                    }
                }
                // A stored row absent from the replacement leaves match false, so the result is
                // false.
                unchanged &= match;
                storedIndex++;
            }
        }
        // Fewer or more stored rows than the envelope records means the history is incomplete, so
        // the call throws instead of comparing.
        if (storedIndex != storedCount)
            throw new InvalidDataException(
                "리워드 이력이 누락되었습니다. 일치하는 전체 백업을 복구해 주세요.");
        // Payloads are decrypted only when every position already lines up and some hashes
        // differed. A row whose hash differs but whose decrypted JSON is equal still counts as
        // unchanged.
        if (unchanged && storedIndex == replacement.Count && changedRows.Count > 0)
        {
            using var existing = connection.CreateCommand();
            existing.Transaction = transaction;
            existing.CommandText = """
SELECT record_id,payload
FROM pccafe_reward_history_v2
WHERE area='reward' AND section='observations'
  AND record_id=ANY(@ids);
""";
            existing.Parameters.AddWithValue("ids", changedRows.Keys.ToArray());
            using var reader = new EncryptionServices.JsonDecryptReader(key);
            using var result = existing.ExecuteReader();
            while (result.Read())
                unchanged &= reader.JsonEquals(result.GetString(1),
                    changedRows[result.GetString(0)]);
        }
        // The count check also fails when the replacement has extra items after all stored rows
        // matched.
        return unchanged && storedIndex == replacement.Count;
    }
}

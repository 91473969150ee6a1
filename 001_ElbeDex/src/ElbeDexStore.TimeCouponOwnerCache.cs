/*
 * Stores team-room payments, room logs, time coupons and reward history metadata in PostgreSQL
 * through Npgsql. Payment transitions and log writes take the dranedor lock inside one
 * transaction. A payment transition reads the protected payload, checks the state and writes state
 * and payload together. Coupon loads for a set of owners go through a shared in-memory snapshot
 * guarded by _timeCouponOwnerSnapshotSync: a metadata query finds rows whose version differs from
 * the cached one, and only those payloads are decrypted, in the same repeatable-read transaction.
 * Versioned meta reads cache parsed values by meta key, digest of the stored text and encryption
 * key, and the reward history writer refreshes that cache after each upsert.
 */
using System.Buffers;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Npgsql;
using NpgsqlTypes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    // 팀룸 결제 전이. expectedState 가 일치해야만 전이하고, 표에 없는 특례는 거절합니다.
    // state·payload 는 같은 잠금과 트랜잭션 안에서 함께 갱신합니다.
    public DranedorTeamPayment TransitionDranedorTeamPayment(string intentId, string expectedState, string nextState, DateTime now, bool administratorExtensionRefund = false)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Taking the dranedor lock before the read makes callers that also take it run their check
        // and update one at a time. Two such callers holding the same expectedState therefore
        // cannot both pass the check below.
        LockDranedor(connection, transaction);
        var payment = ReadDranedorTeamPayment(connection, transaction, intentId)
            ?? throw InvalidDranedor("team-payment-missing", "팀룸 결제를 찾을 수 없습니다.", 404);
        // The administrator refund exception applies only to deposit payments whose reason is
        // absent or call-expired. For any other payment this flag is false.
        var administratorRefund = payment.Kind == "deposit"
            && payment.Reason is "absent" or "call-expired";
        // Both conditions must hold: the stored state must equal the state the caller last saw,
        // and the transition table must allow the move given the two exception flags. The
        // extension refund flag counts only for payments of kind extend. If another caller already
        // moved the payment, the stored state no longer matches and this caller gets a 409 instead
        // of overwriting.
        if (payment.State != expectedState || !TeamRoomPayStates.CanTransition(
                payment.State,
                nextState,
                administratorRefund,
                administratorExtensionRefund && payment.Kind == "extend"))
            throw InvalidDranedor("team-payment-conflict", "결제 처리 상태가 변경되었습니다. 다시 확인해 주세요.", 409);
        // This updated copy is what is protected into payload and returned, so the state column,
        // the payload and the result all carry the same state and time.
        payment = payment with
        {
            State = nextState,
            UpdatedAtUtc = now
        };
        using var command = DranedorCommand(connection, transaction,
            "UPDATE dranedor_team_payments SET state=@state,updated_at=@now,payload=@payload WHERE intent_id=@id;",
            ("state", nextState), ("now", now), ("payload", ProtectDranedor(payment)), ("id", intentId));
        command.ExecuteNonQuery();
        transaction.Commit();
        return payment;
    }

    private DranedorTeamPayment? ReadDranedorTeamPayment(NpgsqlConnection connection, NpgsqlTransaction transaction, string intentId)
    {
        // Runs inside the caller's transaction, so it sees the row while the lock is held. A
        // missing row or a payload that is not a string gives null, which
        // TransitionDranedorTeamPayment turns into a 404.
        using var command = DranedorCommand(connection, transaction, "SELECT payload FROM dranedor_team_payments WHERE intent_id=@id;", ("id", intentId));
        return command.ExecuteScalar() is string payload ? UnprotectDranedor<DranedorTeamPayment>(payload) : null;
    }

    public void AddDranedorTeamRoomLog(string roomId, string actor, string text, DateTime now)
    {
        // The values are normalized before the schema check and the connection are made, and the
        // normalized forms are what the insert stores.
        roomId = DranedorPolicy.Identifier(roomId, 80);
        actor = InputSecurity.NormalizePlainText(actor, 100, true);
        text = InputSecurity.NormalizePlainText(text, 400, true);
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        // All three statements run in one transaction under the dranedor lock. The insert comes
        // first so the new row is counted in the cap. The first delete drops rows older than 7
        // days for every room, not just this one. The second keeps only the 200 newest rows of
        // this room, with log_id breaking ties between equal timestamps. For example, a room
        // holding 200 rows within the week drops its oldest row on each insert.
        using var command = DranedorCommand(connection, transaction,
            "INSERT INTO dranedor_team_room_log(room_id,created_at,actor,text) VALUES(@room,@now,@actor,@text);\n" +
            "DELETE FROM dranedor_team_room_log WHERE created_at<@cutoff;\n" +
            "DELETE FROM dranedor_team_room_log WHERE room_id=@room AND log_id NOT IN\n" +
            "    (SELECT log_id FROM dranedor_team_room_log WHERE room_id=@room ORDER BY created_at DESC,log_id DESC LIMIT 200);",
            ("room", roomId), ("now", now), ("actor", actor), ("text", text), ("cutoff", now.AddDays(-7)));
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    public IReadOnlyList<DranedorTeamRoomLog> LoadDranedorTeamRoomLog(string roomId, DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        // Runs without a transaction or the dranedor lock. The seven-day cutoff is applied here as
        // well, because old rows are deleted only when a new log is added, so a quiet room can
        // still hold older entries. At most 50 entries come back, newest first.
        using var command = DranedorCommand(connection, null,
            "SELECT created_at,text,actor FROM dranedor_team_room_log WHERE room_id=@room AND created_at>=@cutoff\n" +
            "ORDER BY created_at DESC,log_id DESC LIMIT 50;",
            ("room", roomId), ("cutoff", now.AddDays(-7)));
        using var reader = command.ExecuteReader();
        var result = new List<DranedorTeamRoomLog>();
        while (reader.Read())
            result.Add(new DranedorTeamRoomLog(reader.GetDateTime(0), reader.GetString(1), reader.GetString(2)));
        return result;
    }

    /// <summary>
    /// A null, empty or whitespace-only value counts as no stamp.
    /// </summary>
    private static bool HasTimeCouponPaymentCancelStamp(TimeCouponSnapshot coupon) =>
        !string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc);

    // 표식이 없는 행의 payload 를 읽어 결제 취소 스탬프가 있거나 읽을 수 없는 행에 표식을 채웁니다.
    private static void BackfillTimeCouponPaymentCancelStamps(NpgsqlConnection connection, string key)
    {
        // The backfill runs once per version. When the meta key already holds the current version,
        // the method returns without opening a transaction.
        if (IsMetaValue(
                connection,
                TimeCouponPaymentCancelStampsBackfilledMetaKey,
                CurrentTimeCouponPaymentCancelStampsBackfillVersion))
        {
            return;
        }

        using var transaction = connection.BeginTransaction();
        // Collects the rows whose flag must be set. Rows that decode to null or carry no stamp
        // keep the flag false.
        var missingRowKeys = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT row_key, payload FROM time_coupons WHERE NOT has_payment_cancel_stamp;";
            using var reader = command.ExecuteReader();
            // Rows without the metadata column may carry the stamp only in payload JSON.
            using var decryptReader = new EncryptionServices.JsonDecryptReader(key);
            while (reader.Read())
            {
                var rowKey = reader.GetString(0);
                try
                {
                    var coupon = decryptReader.Deserialize<TimeCouponSnapshot>(reader.GetString(1), SerializerOptions);
                    if (coupon is not null && HasTimeCouponPaymentCancelStamp(coupon))
                        missingRowKeys.Add(rowKey);
                }
                catch (Exception ex) when (IsUnreadableStoredPayloadException(ex))
                {
                    // Rows whose payload cannot be read are flagged as well.
                    missingRowKeys.Add(rowKey);
                }
            }
        }

        // The update is skipped when nothing needs flagging, but the version marker is still
        // written, so the scan is not repeated.
        if (missingRowKeys.Count > 0)
        {
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE time_coupons SET has_payment_cancel_stamp = TRUE WHERE row_key = ANY(@rowKeys);";
            update.Parameters.AddWithValue("rowKeys", missingRowKeys.ToArray());
            update.ExecuteNonQuery();
        }

        // The marker and the flag updates commit together. If any step throws before the commit,
        // neither is kept and the next call scans again.
        UpsertMeta(connection, transaction, TimeCouponPaymentCancelStampsBackfilledMetaKey, CurrentTimeCouponPaymentCancelStampsBackfillVersion);
        transaction.Commit();
    }

    private void InvalidateTimeCouponOwnerSnapshot()
    {
        // The dictionary is replaced and the key cleared under the same lock. For any non-null
        // key, the next incremental load then sees a key mismatch and also restarts the full
        // reload timer.
        lock (_timeCouponOwnerSnapshotSync)
        {
            _timeCouponOwnerSnapshotRows = new Dictionary<string, TimeCouponOwnerSnapshotRow>(StringComparer.Ordinal);
            _timeCouponOwnerSnapshotKey = null;
        }
    }

    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsForOwnersIncremental(
        IReadOnlyList<(string OwnerType, string OwnerId)> owners,
        bool includeCompleted = false)
    {
        EnsureCreated();
        // Owners are normalized and deduplicated by type and id joined without a separator,
        // keeping first-seen order, which later fixes the order of the output. Entries with a
        // blank id are dropped. A null list is treated as empty and returns an empty result
        // without touching the database.
        var normalizedOwners = new List<(string OwnerType, string OwnerId)>();
        var seenOwners = new HashSet<string>(StringComparer.Ordinal);
        foreach (var owner in owners ?? Array.Empty<(string OwnerType, string OwnerId)>())
        {
            var ownerType = NormalizeTimeCouponLookupOwnerType(owner.OwnerType);
            var ownerId = NormalizeTimeCouponLookupOwnerId(ownerType, owner.OwnerId);
            if (string.IsNullOrWhiteSpace(ownerId) || !seenOwners.Add(ownerType + ownerId))
                continue;
            normalizedOwners.Add((ownerType, ownerId));
        }
        if (normalizedOwners.Count == 0)
            return Array.Empty<TimeCouponSnapshot>();
        var encryptionKey = GetCurrentEncryptionKey();
        // Local time goes only to the usability check. UTC drives all snapshot timing: the reset
        // timer, LastSeenUtc and idle eviction.
        var usableNow = DateTime.Now;
        var stableNow = DateTime.UtcNow;
        // The whole load, database round trips included, runs under the snapshot lock. Calls are
        // therefore serialized, and neither this method nor InvalidateTimeCouponOwnerSnapshot
        // touches the shared dictionary while another holds the lock.
        lock (_timeCouponOwnerSnapshotSync)
        {
            // Start a fresh shared snapshot when the encryption key changes, the clock moves
            // backwards, or the full reload interval has elapsed.
            if (!string.Equals(_timeCouponOwnerSnapshotKey, encryptionKey, StringComparison.Ordinal) ||
                stableNow - _timeCouponOwnerSnapshotResetUtc > TimeCouponOwnerSnapshotFullReloadInterval ||
                stableNow < _timeCouponOwnerSnapshotResetUtc)
            {
                _timeCouponOwnerSnapshotRows = new Dictionary<string, TimeCouponOwnerSnapshotRow>(StringComparer.Ordinal);
                _timeCouponOwnerSnapshotKey = encryptionKey;
                _timeCouponOwnerSnapshotResetUtc = stableNow;
            }
            var snapshot = _timeCouponOwnerSnapshotRows;

            var requestedRows = new List<(string RowKey, string OwnerKey)>();
            var changedRowKeys = new List<string>();
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction(IsolationLevel.RepeatableRead))
            {
                // The first query fetches no payloads. For each matching row it compares the
                // updated time, the stored payload size (-1 when the payload is NULL) and the xmin
                // row version with the cached entry. A missing entry or any difference marks the
                // row for reload; for example, a row rewritten with the same timestamp and size
                // still gets a new xmin and is reloaded.
                using (var metadata = connection.CreateCommand())
                {
                    metadata.Transaction = transaction;
                    metadata.CommandText =
                        "SELECT row_key, owner_type, owner_id, updated_at_utc, pg_column_size(payload), xmin::text\n" +
                        "FROM time_coupons\n" +
                        "WHERE (owner_type, owner_id) IN (\n" +
                        "    SELECT * FROM unnest(@ownerTypes::text[], @ownerIds::text[])\n" +
                        ")\n" +
                        "ORDER BY sort_order ASC, row_key ASC;";
                    // The two parallel arrays are unnested into pairs, so the same index in each
                    // array forms one owner.
                    metadata.Parameters.AddWithValue("ownerTypes", normalizedOwners.Select(owner => owner.OwnerType).ToArray());
                    metadata.Parameters.AddWithValue("ownerIds", normalizedOwners.Select(owner => owner.OwnerId).ToArray());
                    using var reader = metadata.ExecuteReader();
                    while (reader.Read())
                    {
                        var rowKey = reader.GetString(0);
                        var ownerKey = reader.GetString(1) + reader.GetString(2);
                        var updatedAtUtc = reader.GetFieldValue<DateTime>(3);
                        var storedSize = reader.IsDBNull(4) ? -1 : reader.GetInt32(4);
                        var xmin = reader.GetString(5);
                        requestedRows.Add((rowKey, ownerKey));
                        if (!snapshot.TryGetValue(rowKey, out var cached) ||
                            cached.UpdatedAtUtc != updatedAtUtc ||
                            cached.StoredSize != storedSize ||
                            !string.Equals(cached.RowVersion, xmin, StringComparison.Ordinal))
                            changedRowKeys.Add(rowKey);
                    }
                }
                // Under RepeatableRead this second query sees the same snapshot as the metadata
                // query. The version stored with each payload therefore matches what was just
                // compared, and no row can vanish between the two reads.
                if (changedRowKeys.Count > 0)
                {
                    using var sameSnapshot = connection.CreateCommand();
                    sameSnapshot.Transaction = transaction;
                    sameSnapshot.CommandText =
                        "SELECT row_key, updated_at_utc, pg_column_size(payload), xmin::text, payload FROM time_coupons WHERE row_key = ANY(@rowKeys);";
                    sameSnapshot.Parameters.AddWithValue("rowKeys", changedRowKeys.ToArray());
                    // SequentialAccess requires the columns to be read in index order, which is
                    // why the payload comes last.
                    using var reader = sameSnapshot.ExecuteReader(CommandBehavior.SequentialAccess);
                    using var decryptReader = new EncryptionServices.JsonDecryptReader(encryptionKey);
                    while (reader.Read())
                    {
                        var rowKey = reader.GetString(0);
                        var updatedAtUtc = reader.GetFieldValue<DateTime>(1);
                        var storedSize = reader.IsDBNull(2) ? -1 : reader.GetInt32(2);
                        var xmin = reader.GetString(3);
                        // A payload that decodes to null is still cached with a null coupon. It is
                        // not decrypted again until its version changes, and it is skipped when
                        // results are built.
                        var snapshotEntry = decryptReader.Deserialize<TimeCouponSnapshot>(reader.GetString(4), SerializerOptions);
                        snapshot[rowKey] = new TimeCouponOwnerSnapshotRow(updatedAtUtc, storedSize, xmin, snapshotEntry, stableNow);
                    }
                }
                // The commit ends the database work; everything after it uses only the in-memory
                // snapshot.
                transaction.Commit();
                // Groups coupons by the owner key read from the row, matching keys without regard
                // to case.
                var result = new Dictionary<string, List<TimeCouponSnapshot>>(StringComparer.OrdinalIgnoreCase);
                foreach (var (rowKey, ownerKey) in requestedRows)
                {
                    if (!snapshot.TryGetValue(rowKey, out var cached))
                        continue;
                    // Every requested row is marked as seen, even one filtered out below, so rows
                    // a caller still asks for are not evicted.
                    cached.LastSeenUtc = stableNow;
                    if (cached.Coupon is not { } coupon)
                        continue;
                    // Completed or unusable coupons are returned only when includeCompleted is
                    // set.
                    if (includeCompleted || TimeBillingCalculator.IsCouponUsable(coupon, usableNow))
                    {
                        if (!result.TryGetValue(ownerKey, out var coupons))
                        {
                            coupons = new List<TimeCouponSnapshot>();
                            result[ownerKey] = coupons;
                        }
                        coupons.Add(coupon);
                    }
                }
                // Remove only rows that have been idle for long. A short-lived requester must not
                // flush the shared snapshot for every other counter.
                foreach (var staleKey in snapshot
                             .Where(pair => stableNow - pair.Value.LastSeenUtc > TimeCouponOwnerSnapshotRowIdleLifetime)
                             .Select(pair => pair.Key)
                             .ToList())
                    snapshot.Remove(staleKey);
                var snapshots = new List<TimeCouponSnapshot>();
                // Results are emitted per owner in normalized order, and within each owner in the
                // sort_order, row_key order of the metadata query.
                foreach (var owner in normalizedOwners)
                {
                    if (result.TryGetValue(owner.OwnerType + owner.OwnerId, out var ownerCoupons))
                        snapshots.AddRange(ownerCoupons);
                }
                return snapshots;
            }
        }
    }

    public UnusedGuestExpirationResult ExpireUnusedGuests(IReadOnlyList<UnusedGuestExpirationTarget> targets, DateTime now)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Each target becomes a placeholder snapshot that carries only the Guest owner type and
        // the guest number, which is enough for the owner-lock helper to lock every target guest
        // before any coupon is read.
        var locks = targets.Select(target =>
            new TimeCouponSnapshot("lock", "Guest", target.GuestNumber, "", "Guest", "", 0, 0, 0, "", "", "", "", 0, 0, 0, 0, "")).ToList();
        AcquireTimeCouponOwnerLocks(connection, transaction, locks);
        var key = GetCurrentEncryptionKey();
        var coupons = new List<TimeCouponSnapshot>();
        // Every non-member coupon is read in sort order and handed to the policy, not only the
        // coupons of the targets. Payloads that decode to null are dropped.
        using (var command = new NpgsqlCommand("SELECT payload FROM time_coupons WHERE owner_type <> @member ORDER BY sort_order, row_key;", connection, transaction))
        {
            command.Parameters.AddWithValue("member", "Member");
            using var reader = command.ExecuteReader();
            using var decryptReader = new EncryptionServices.JsonDecryptReader(key);
            while (reader.Read())
            {
                var coupon = decryptReader.Deserialize<TimeCouponSnapshot>(reader.GetString(0), SerializerOptions);
                if (coupon is not null)
                    coupons.Add(coupon);
            }
        }
        // ToDictionary throws if the policy returns two guests whose numbers differ only by case;
        // the transaction is then not committed.
        var current = UnusedGuestPolicy.Build(coupons, now).ToDictionary(guest => guest.Ticket.GuestNumber, StringComparer.OrdinalIgnoreCase);
        var expired = new List<string>();
        var skipped = new List<string>();
        // Duplicate targets are collapsed by guest number ignoring case, and the first one wins. A
        // target is skipped when its guest is no longer listed as unused or its coupon ids no
        // longer match what the caller saw, ignoring case. For example, a caller that saw {A, B}
        // while the guest now holds {A, B, C} is skipped, and nothing changes for that guest.
        foreach (var target in targets.DistinctBy(t => t.GuestNumber, StringComparer.OrdinalIgnoreCase))
        {
            if (!current.TryGetValue(target.GuestNumber, out var guest) ||
                !guest.CouponIds.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(target.CouponIds))
            {
                skipped.Add(target.GuestNumber);
                continue;
            }
            foreach (var coupon in coupons.Where(c => guest.CouponIds.Contains(c.CouponId, StringComparer.OrdinalIgnoreCase)))
            {
                // Each coupon is invalidated on its own, and its MutationVersion is raised by one
                // with overflow checking. An overflow throws before the commit, so no change made
                // in this call is kept.
                var updated = TimeBillingCalculator.InvalidateCoupons(new[] { coupon }, "Guest", target.GuestNumber, "카운터 미사용 비회원 사용만료", now)
                    .Single() with { MutationVersion = checked(coupon.MutationVersion + 1) };
                UpsertTimeCoupon(connection, transaction, updated, key);
            }
            expired.Add(target.GuestNumber);
        }
        // The saved-time marker uses the current UTC clock rather than the now argument, and it is
        // written only when at least one guest expired.
        if (expired.Count > 0)
            UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
        return new UnusedGuestExpirationResult(expired, skipped);
    }

    private static bool HasRewardHistoryMeta(NpgsqlConnection connection, NpgsqlTransaction? transaction, string metaKey)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM meta WHERE meta_key=@name AND meta_value IS NOT NULL);";
        command.Parameters.AddWithValue("name", metaKey);
        // Returns true only when a row exists with a non-null value; the boxed bool from EXISTS is
        // matched by the pattern.
        return command.ExecuteScalar() is true;
    }

    // PostgreSQL owns the equality comparison. The digest is only an in-process cache guard
    // and MD5 is not used for integrity or cryptographic authentication.
    private static string? ReadMetaDigest(NpgsqlConnection connection, NpgsqlTransaction? transaction, string metaKey)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT md5(meta_value) FROM meta WHERE meta_key=@name;";
        command.Parameters.AddWithValue("name", metaKey);
        // Returns null when the key has no row or its value is NULL, since md5 of NULL is NULL.
        return command.ExecuteScalar() as string;
    }

    private static T? ReadVersionedMeta<T>(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string metaKey,
        string key,
        string? knownDigest,
        Func<string, T> parse) where T : class
    {
        // A digest supplied by the caller skips the digest query. The cached value is reused only
        // when the digest, the encryption key and the value's type all match, so a different key
        // forces a fresh parse.
        var digest = knownDigest ?? ReadMetaDigest(connection, transaction, metaKey);
        if (digest is null)
            return null;
        if (VersionedMetaValues.TryGetValue(metaKey, out var cached) &&
            cached.Digest == digest &&
            string.Equals(cached.Key, key, StringComparison.Ordinal) &&
            cached.Value is T value)
            return value;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Digest and value are read in one statement, and this digest replaces the earlier one.
        // The cache entry is thus tied to the exact text that was parsed, even if the row changed
        // between the two queries. If parse throws, the cache is left as it was.
        command.CommandText = "SELECT md5(meta_value),meta_value FROM meta WHERE meta_key=@name;";
        command.Parameters.AddWithValue("name", metaKey);
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(1))
            return null;
        digest = reader.GetString(0);
        var storedValue = reader.GetString(1);
        var parsed = parse(storedValue);
        VersionedMetaValues[metaKey] = new VersionedMetaEntry(digest, key, parsed);
        return parsed;
    }

    /// <summary>
    /// Fills the cache after a write without reading the row back. It stores the lower-case hex MD5
    /// of the UTF-8 text, the same form md5(meta_value) returns, so a later ReadVersionedMeta with
    /// the same key can hit. The rented array can be longer than needed, so only the written span
    /// is hashed, and the array is returned in finally even if hashing throws.
    /// </summary>
    private static void RememberVersionedMeta(string metaKey, string key, string storedValue, object parsed)
    {
        // This UTF-8 copy is cache bookkeeping only, not a cryptographic primitive.
        var byteCount = Encoding.UTF8.GetByteCount(storedValue);
        var bytes = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            var written = Encoding.UTF8.GetBytes(storedValue.AsSpan(), bytes);
            var digest = Convert.ToHexStringLower(MD5.HashData(bytes.AsSpan(0, written)));
            VersionedMetaValues[metaKey] = new VersionedMetaEntry(digest, key, parsed);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bytes);
        }
    }

    private static JsonObject? ReadRewardHistoryEnvelope(NpgsqlConnection connection, NpgsqlTransaction? transaction, string key, string metaKey, string? knownDigest = null)
    {
        // The envelope is stored under the meta key plus the .rows.v2 suffix. Its parse step
        // decrypts with the given key and keeps the JSON as an element.
        var parsed = ReadVersionedMeta(
            connection,
            transaction,
            metaKey + ".rows.v2",
            key,
            knownDigest,
            value =>
            {
                var decrypted = EncryptionServices.Decrypt(value, key);
                return new RewardHistoryEnvelopeSource(JsonSerializer.Deserialize<JsonElement>(decrypted));
            });
        if (parsed is null)
            return null;
        // A stored root that is not a JSON object is treated as damaged. The returned JsonObject
        // is a new node built from the cached read-only element, so callers can edit it without
        // changing the cached value.
        if (parsed.Root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("리워드 이력 설정이 손상되었습니다.");
        return JsonObject.Create(parsed.Root);
    }

    private static void VerifyRewardHistorySectionCounts(NpgsqlConnection connection, NpgsqlTransaction? transaction, string key, string metaKey, string area, IReadOnlyCollection<string> sections)
    {
        // With no envelope there is nothing to compare against, so the check passes silently.
        var envelope = ReadRewardHistoryEnvelope(connection, transaction, key, metaKey);
        if (envelope is null)
            return;
        if (envelope["counts"] is not JsonObject counts)
            throw new InvalidDataException("리워드 이력 개수가 누락되었습니다.");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT section,count(*)::int FROM pccafe_reward_history_v2 WHERE area=@area AND section=ANY(@sections) GROUP BY section;";
        command.Parameters.AddWithValue("area", area);
        command.Parameters.AddWithValue("sections", sections.ToArray());
        var actual = new Dictionary<string, int>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            actual[reader.GetString(0)] = reader.GetInt32(1);
        foreach (var section in sections)
        {
            // A section missing from counts is expected to have zero rows, and a section with no
            // stored rows counts as zero. For example, counts {"a": 3} with two stored rows for a
            // throws, and so does one stored row for a listed section that counts lacks.
            if (actual.GetValueOrDefault(section) != (counts[section]?.GetValue<int>() ?? 0))
                throw new InvalidDataException("리워드 이력이 누락되었습니다. 일치하는 전체 백업을 복구해 주세요.");
        }
    }

    private static void WriteRewardHistoryEnvelope(NpgsqlConnection connection, NpgsqlTransaction? transaction, string key, string metaKey, JsonObject envelope)
    {
        var json = envelope.ToJsonString();
        var encrypted = EncryptionServices.Encrypt(json, key);
        UpsertMeta(connection, transaction, metaKey + ".rows.v2", encrypted);
        // The digest is taken from the encrypted text, which is what meta_value holds, while the
        // cached value is parsed from the plaintext JSON. A later read with the same key is
        // therefore served from the cache without decrypting.
        RememberVersionedMeta(
            metaKey + ".rows.v2",
            key,
            encrypted,
            new RewardHistoryEnvelopeSource(JsonSerializer.Deserialize<JsonElement>(json)));
    }
}

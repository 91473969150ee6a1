/*
 * Keeps the encrypted Dranedor payment data in PostgreSQL and supports key rotation, payment
 * lookups, coupon-cancellation seat guards and team-payment bookkeeping. Public methods open their
 * own connection, and most first call EnsureDranedorSchema (one calls EnsureCreated). Private
 * helpers run on the caller's connection and optional transaction, so they can share that caller's
 * locks. Payloads are decrypted through UnprotectDranedor or EncryptionServices.Decrypt before any
 * field is read. Seat guards and cancellation checks agree through
 * CreateFinalSettlementOwnerLockKey, and team reconciliation and rebinding take LockDranedor
 * before reading or changing the shared state.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Re-encrypts every stored payload from currentKey to newKey on the caller's transaction. It
    /// walks each listed table, then the grouped-payment meta rows, in pages of 500 ordered by key.
    /// Each page is locked with FOR UPDATE and each row is written back with an UPDATE that must
    /// touch exactly one row, or the method throws and the rotation stops.
    /// </summary>
    private static void RewriteDranedorPayloadsForKeyRotation(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string currentKey,
        string newKey)
    {
        // Each entry is (table, key column, whether the key is a bigint). dranedor_audit is paged by
        // a numeric id, and the other tables by a text id.
        foreach (var table in new[]
        {
            ("dranedor_tablets", "tablet_id", false),
            ("dranedor_intents", "intent_id", false),
            ("dranedor_audit", "audit_id", true),
            ("dranedor_staff_requests", "request_id", false),
            ("dranedor_team_payments", "intent_id", false),
            ("dranedor_team_reservation_drafts", "intent_id", false)
        })
        {
            // to_regclass yields NULL for a table that does not exist, so such a table is skipped
            // instead of failing the SELECT. A NULL scalar also fails the "is not true" test.
            using (var exists = connection.CreateCommand())
            {
                exists.Transaction = transaction;
                exists.CommandText = "SELECT to_regclass(@table) IS NOT NULL;";
                exists.Parameters.AddWithValue("table", table.Item1);
                if (exists.ExecuteScalar() is not true) continue;
            }
            // The paging cursor starts below the first id: 0 for the bigint key and the empty
            // string for text keys. After each page it moves to that page's last id.
            var lastId = table.Item3 ? (object)0L : string.Empty;
            while (true)
            {
                // The page is buffered in a list because the reader has to be closed before the
                // UPDATE command can run on the same connection.
                var rows = new List<(object Id, string Payload)>();
                using (var select = connection.CreateCommand())
                {
                    select.Transaction = transaction;
                    // Table and column names come only from the fixed array above, and the cursor
                    // is the only parameter. Filtering on "> @last" with ORDER BY gives keyset
                    // paging, so rewritten rows are not read again.
                    select.CommandText =
                        $"SELECT {table.Item2}, payload FROM {table.Item1} WHERE {table.Item2}>@last ORDER BY {table.Item2} LIMIT 500 FOR UPDATE;";
                    select.Parameters.AddWithValue("last", lastId);
                    using var reader = select.ExecuteReader();
                    while (reader.Read())
                    {
                        var id = table.Item3 ? (object)reader.GetInt64(0) : reader.GetString(0);
                        rows.Add((id, reader.GetString(1)));
                    }
                }
                // An empty page means the table is exhausted, and the loop moves on to the next
                // table.
                if (rows.Count == 0) break;
                using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText =
                    $"UPDATE {table.Item1} SET payload=@payload WHERE {table.Item2}=@id;";
                foreach (var row in rows)
                {
                    var id = row.Id;
                    var payload = ReencryptDranedorPayloadForKeyRotation(row.Payload, currentKey, newKey);
                    // One UPDATE command is reused for the whole page, so its parameters are
                    // cleared before each row.
                    update.Parameters.Clear();
                    update.Parameters.AddWithValue("id", id);
                    update.Parameters.AddWithValue("payload", payload);
                    if (update.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("보조결제 암호화키 변경 중 저장 행을 확인할 수 없습니다.");
                }
                // Rows are sorted by key, so the last row holds the highest id, and the next page
                // starts after it.
                lastId = rows[rows.Count - 1].Id;
            }
        }
        // The second pass uses the same paging on meta_key and covers only meta rows whose key
        // starts with WirelessGroupedPaymentMetaPrefix.
        var lastMetaKey = string.Empty;
        while (true)
        {
            var rows = new List<(string Key, string Payload)>();
            using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                select.CommandText =
                    "SELECT meta_key, meta_value FROM meta WHERE meta_key>@last AND meta_key LIKE @prefix ORDER BY meta_key LIMIT 500 FOR UPDATE;";
                select.Parameters.AddWithValue("last", lastMetaKey);
                select.Parameters.AddWithValue("prefix", WirelessGroupedPaymentMetaPrefix + "%");
                using var reader = select.ExecuteReader();
                while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1)));
            }
            if (rows.Count == 0) break;
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE meta SET meta_value=@payload WHERE meta_key=@key;";
            foreach (var row in rows)
            {
                var key = row.Key;
                var payload = ReencryptDranedorPayloadForKeyRotation(row.Payload, currentKey, newKey);
                update.Parameters.Clear();
                update.Parameters.AddWithValue("key", key);
                update.Parameters.AddWithValue("payload", payload);
                if (update.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("보조결제 암호화키 변경 중 원승인 취소 기록을 확인할 수 없습니다.");
            }
            lastMetaKey = rows[rows.Count - 1].Key;
        }
    }
    /// <summary>
    /// Decrypts with currentKey and encrypts the plaintext with newKey. If that raises
    /// CryptographicException, the payload is accepted unchanged only when it already decrypts
    /// under newKey. Otherwise that second Decrypt throws, and the exception propagates to the
    /// rotation.
    /// </summary>
    private static string ReencryptDranedorPayloadForKeyRotation(
        string payload,
        string currentKey,
        string newKey)
    {
        try
        {
            return EncryptionServices.Encrypt(
                EncryptionServices.Decrypt(payload, currentKey),
                newKey);
        }
        catch (CryptographicException)
        {
            // 중단 후 반복할 때만 현재 행을 그대로 인정한다.
            EncryptionServices.Decrypt(payload, newKey);
            return payload;
        }
    }
    /// <summary>
    /// Normalizes the transaction id to at most 120 characters and joins the intent to its
    /// "authorize" VAN row. Only the first matching row is read. When no row exists or the
    /// decrypted snapshot reports failure, it returns a not-found lookup with empty ids and amount
    /// 0.
    /// </summary>
    public DranedorPaymentLookup FindDranedorPaymentByTransaction(string transactionId)
    {
        transactionId = DranedorPolicy.Identifier(transactionId, 120);
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var command = DranedorCommand(connection, null,
            """
            SELECT i.intent_id,i.state,v.payload FROM dranedor_intents i
            JOIN van_payment_transaction_rows v ON v.order_id=i.intent_id
            WHERE v.transaction_id=@id AND v.action=@action;
            """,
            ("id", transactionId),
            ("action", "authorize"));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return new DranedorPaymentLookup(false, string.Empty, string.Empty, 0);
        // The success flag and the amount come from the encrypted VAN snapshot, not from the
        // intent row.
        var snapshot = UnprotectDranedor<VanPaymentTransactionSnapshot>(reader.GetString(2));
        return snapshot.Success
            ? new DranedorPaymentLookup(true, reader.GetString(0), reader.GetString(1), snapshot.Amount)
            : new DranedorPaymentLookup(false, string.Empty, string.Empty, 0);
    }
    /// <summary>
    /// Finds the newest completed or canceled intent for a source. Product ids are looked up as
    /// "order:&lt;id&gt;", and both time kinds as "coupon:&lt;id&gt;". For example, kind
    /// "guest-time" with sourceId "T9-coupon" queries the source key "coupon:T9-coupon".
    /// </summary>
    public DranedorPaymentLookup FindDranedorPaymentBySource(string sourceId, string kind)
    {
        sourceId = DranedorPolicy.Identifier(sourceId, 120);
        // Any kind other than the three listed values is rejected with a 400 before the database
        // is touched.
        if (kind is not ("product" or "member-time" or "guest-time"))
            throw new DranedorException("invalid-kind", "결제내역 종류를 확인해 주세요.", 400);
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var command = DranedorCommand(connection, null,
            """
            SELECT i.intent_id,i.state,i.payload,v.payload FROM dranedor_payment_sources s
            JOIN dranedor_intents i ON i.intent_id=s.intent_id
            JOIN van_payment_transaction_rows v ON v.order_id=i.intent_id AND v.action=@action
            WHERE s.source_key=@source AND i.state IN ('completed','canceled')
            ORDER BY i.created_at DESC LIMIT 1;
            """,
            ("source", (kind == "product" ? "order:" : "coupon:") + sourceId),
            ("action", "authorize"));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return new DranedorPaymentLookup(false, string.Empty, string.Empty, 0);
        var intent = UnprotectDranedor<DranedorIntentRecord>(reader.GetString(2));
        // For time kinds, the intent itself must also hold a topup source whose SourceId plus
        // "-coupon" equals sourceId and whose owner type fits the kind. In the example above, the
        // intent needs a topup source with SourceId "T9" and OwnerType "Guest".
        if (kind != "product" &&
            !intent.Sources.Any(source => source.Kind == "topup" &&
                source.SourceId + "-coupon" == sourceId &&
                source.OwnerType == (kind == "guest-time" ? "Guest" : "Member")))
            return new DranedorPaymentLookup(false, string.Empty, string.Empty, 0);
        var snapshot = UnprotectDranedor<VanPaymentTransactionSnapshot>(reader.GetString(3));
        return snapshot.Success
            ? new DranedorPaymentLookup(true, reader.GetString(0), reader.GetString(1), snapshot.Amount)
            : new DranedorPaymentLookup(false, string.Empty, string.Empty, 0);
    }
    /// <summary>
    /// Opens its own connection and runs the check without a transaction, so it takes no locks.
    /// </summary>
    public bool HasDranedorCouponCancellationForOwner(string ownerType, string ownerId)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        return HasDranedorCouponCancellationForOwner(connection, null, ownerType, ownerId);
    }

    /// <summary>
    /// Normalizes the owner type and id and returns false for a blank id without querying. It then
    /// reports whether any coupon cancel lock points at a coupon of that owner. The owner id is
    /// compared case-insensitively through lower().
    /// </summary>
    private static bool HasDranedorCouponCancellationForOwner(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string ownerType,
        string ownerId)
    {
        var owner = NormalizeTimeCouponLookupOwnerType(ownerType);
        var id = NormalizeTimeCouponLookupOwnerId(owner, ownerId);
        if (string.IsNullOrWhiteSpace(id)) return false;
        return DranedorScalar(
            connection,
            transaction,
            """
            SELECT 1 FROM dranedor_coupon_cancel_locks l
            JOIN time_coupons c ON c.row_key=l.coupon_id
            WHERE c.owner_type=@type AND lower(c.owner_id)=lower(@owner) LIMIT 1;
            """,
            ("type", owner),
            ("owner", id)) is not null;
    }

    /// <summary>
    /// Derives a coupon owner from the seat's assigned member id. A trimmed id starting with
    /// "GUEST-" (in any case) is a Guest, and any other non-empty id is a Member. Returns null when
    /// no member is assigned or the normalized id is empty. For example, " guest-42 " becomes a
    /// Guest owner.
    /// </summary>
    private static (string OwnerType, string OwnerId)? DranedorSeatCouponOwner(
        SeatLayoutSnapshot seat)
    {
        var memberId = seat.AssignedMember?.MemberId?.Trim() ?? string.Empty;
        if (memberId.Length == 0) return null;
        var ownerType = memberId.StartsWith("GUEST-", StringComparison.OrdinalIgnoreCase)
            ? "Guest"
            : "Member";
        var ownerId = NormalizeTimeCouponLookupOwnerId(ownerType, memberId);
        return ownerId.Length == 0 ? null : (ownerType, ownerId);
    }

    private static void AcquireDranedorSeatOwnerLocks(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        IEnumerable<SeatLayoutSnapshot> seats)
    {
        // Duplicate owners are dropped and the keys sorted ordinally, so concurrent callers take
        // the same locks in the same order and cannot wait on each other in reverse. The query is
        // lazy and only runs in the foreach.
        var lockKeys = seats
            .Select(DranedorSeatCouponOwner)
            .Where(owner => owner is not null)
            .Select(owner => CreateFinalSettlementOwnerLockKey(
                owner!.Value.OwnerType,
                owner.Value.OwnerId))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal);
        foreach (var lockKey in lockKeys)
            AcquireFinalSettlementCommitLock(connection, transaction, lockKey);
    }

    /// <summary>
    /// Takes the seat owner's settlement lock first, so the cancellation check and the seat read
    /// below see a stable state. While a coupon cancellation exists for that owner, a save is
    /// allowed only if the stored seat already has the same member and the same entry time.
    /// Anything else, including a missing seat row, throws TimeCouponConcurrencyException.
    /// </summary>
    private static void GuardDranedorSeatSession(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        SeatLayoutSnapshot incoming,
        string existingEncryptionKey)
    {
        var owner = DranedorSeatCouponOwner(incoming);
        if (owner is null) return;
        AcquireFinalSettlementCommitLock(
            connection,
            transaction,
            CreateFinalSettlementOwnerLockKey(owner.Value.OwnerType, owner.Value.OwnerId));
        if (!HasDranedorCouponCancellationForOwner(
            connection,
            transaction,
            owner.Value.OwnerType,
            owner.Value.OwnerId))
            return;

        // 승인 취소와 저장 기록이 확인되기 전에는 만료를 연장하는 시작·재시작을 막아 둔다.
        SeatLayoutSnapshot? current;
        using (var command = DranedorCommand(
            connection,
            transaction,
            "SELECT payload FROM seat_layouts WHERE row_key=@pc;",
            ("pc", incoming.PcNumber)))
        {
            var payload = command.ExecuteScalar() as string;
            // The stored payload is decrypted with existingEncryptionKey, so this compares against
            // the seat as it was before the incoming save.
            current = payload is null
                ? null
                : JsonSerializer.Deserialize<SeatLayoutSnapshot>(
                    EncryptionServices.Decrypt(payload, existingEncryptionKey),
                    SerializerOptions);
        }
        // Member ids are compared trimmed and case-insensitively, and entry times trimmed and
        // ordinally. The null-forgiving operator holds because a null AssignedMember would have
        // made owner null above.
        var sameAssignment = current?.AssignedMember is not null &&
            string.Equals(
                current.AssignedMember.MemberId?.Trim(),
                incoming.AssignedMember!.MemberId?.Trim(),
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                current.EntryTime?.Trim(),
                incoming.EntryTime?.Trim(),
                StringComparison.Ordinal);
        if (!sameAssignment) throw new TimeCouponConcurrencyException("보조결제 승인 취소 확인 중에는 새 로그인을 시작할 수 없습니다. 카운터에서 결제 상태를 확인해 주세요.");
    }

    /// <summary>
    /// Scans every seat layout row and returns true on the first seat whose owner yields the same
    /// lock key as the given owner. Comparing lock keys makes equality follow
    /// CreateFinalSettlementOwnerLockKey's form. A row that deserializes to null throws instead of
    /// being skipped.
    /// </summary>
    private static bool HasAssignedDranedorCouponOwnerSeat(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string encryptionKey,
        string ownerType,
        string ownerId)
    {
        var expected = CreateFinalSettlementOwnerLockKey(ownerType, ownerId);
        using var command = DranedorCommand(connection, transaction,
            "SELECT payload FROM seat_layouts;");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var seat = JsonSerializer.Deserialize<SeatLayoutSnapshot>(
                EncryptionServices.Decrypt(reader.GetString(0), encryptionKey),
                SerializerOptions) ?? throw new InvalidOperationException("좌석 이용 상태를 확인하지 못해 승인 취소를 시작할 수 없습니다.");
            var owner = DranedorSeatCouponOwner(seat);
            if (owner is not null &&
                CreateFinalSettlementOwnerLockKey(owner.Value.OwnerType, owner.Value.OwnerId) == expected)
                return true;
        }
        return false;
    }
    public IReadOnlySet<string> LoadDranedorTeamGrantedOwners(string intentId)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        return ReadDranedorTeamGrantedOwners(connection, null, DranedorPolicy.Identifier(intentId, 80));
    }
    /// <summary>
    /// Builds the set of owners already granted time for an intent. Guest ids get the "GUEST-"
    /// prefix, so that ("Guest", "42") becomes "GUEST-42", which matches the member-id form used
    /// for seat assignments. The set ignores case.
    /// </summary>
    private static HashSet<string> ReadDranedorTeamGrantedOwners(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string intentId)
    {
        using var command = DranedorCommand(connection, transaction,
            "SELECT owner_type,owner_id FROM dranedor_team_grants WHERE intent_id=@id;",
            ("id", intentId));
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            result.Add(reader.GetString(0) == "Guest"
                ? "GUEST-" + reader.GetString(1)
                : reader.GetString(1));
        return result;
    }
    /// <summary>
    /// Replaces the seat numbers of a team payment's pending grants while it holds the Dranedor
    /// lock. Targets are matched to existing grants by position. Owners and minutes must stay the
    /// same and every seat must be non-blank, and an owner who has already received time cannot
    /// move seats. The rewritten payment is marked GrantRecoveryConfirmed and committed.
    /// </summary>
    public DranedorTeamPayment RebindPendingDranedorTeamGrantSeats(
        string intentId,
        IReadOnlyList<DranedorTeamGrantTarget> targets,
        DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction, null);
        var current = ReadDranedorTeamPayment(connection, transaction, intentId) ??
            throw InvalidDranedor("team-payment-missing", "시간 지급 내역을 찾을 수 없습니다.", 404);
        var expected = current.Grants ?? Array.Empty<DranedorTeamGrantTarget>();
        // The equal-count check also keeps the index loop below in range for both lists. More than
        // 50 targets is treated as a changed grant.
        if (current.State != "granting" || expected.Count != targets.Count || targets.Count > 50)
            throw InvalidDranedor("team-grant-changed", "시간 지급 상태가 바뀌었습니다. 다시 확인해 주세요.", 409);
        var delivered = ReadDranedorTeamGrantedOwners(connection, transaction, intentId);
        for (var index = 0; index < expected.Count; index++)
        {
            var original = expected[index];
            var next = targets[index];
            if (!original.ExpectedOwner.Equals(next.ExpectedOwner, StringComparison.Ordinal) ||
                original.Minutes != next.Minutes ||
                string.IsNullOrWhiteSpace(next.SeatNumber) ||
                (delivered.Contains(original.ExpectedOwner) &&
                    original.SeatNumber != next.SeatNumber))
                throw InvalidDranedor("team-grant-changed", "원래 소유자와 지급 시간을 변경할 수 없습니다.", 409);
        }
        current = current with
        {
            Grants = targets,
            UpdatedAtUtc = now,
            GrantRecoveryConfirmed = true
        };
        WriteDranedorTeamPayment(connection, transaction, current);
        transaction.Commit();
        return current;
    }
    /// <summary>
    /// Collects the team payments that need reconciliation: every payment not in a final state,
    /// plus final-state payments named in queueIntentIds. It then adds each payment's intent and
    /// masked card.
    /// </summary>
    public IReadOnlyList<DranedorTeamReconciliationItem> LoadDranedorTeamReconciliation(
        IEnumerable<string> queueIntentIds,
        DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        var records = new List<DranedorTeamPayment>();
        using (var command = DranedorCommand(
            connection,
            transaction,
            """
            SELECT payload FROM dranedor_team_payments
            WHERE state NOT IN ('refunded','kept','used','manual') OR intent_id=ANY(@queueIds)
            ORDER BY CASE WHEN state IN ('refunded','kept','used','manual') THEN 1 ELSE 0 END,
                CASE WHEN state IN ('refunded','kept','used','manual') THEN array_position(@queueIds,intent_id) END,
                created_at,intent_id;
            """,
            ("queueIds", queueIntentIds.Distinct(StringComparer.Ordinal).ToArray())))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                records.Add(UnprotectDranedor<DranedorTeamPayment>(reader.GetString(0)));
        }
        // When nothing matches, the method commits and returns without taking the Dranedor lock or
        // releasing stale intents.
        if (records.Count == 0)
        {
            transaction.Commit();
            return Array.Empty<DranedorTeamReconciliationItem>();
        }
        // The lock is taken only after the first read. Stale intents are released before the
        // details query, so the intents it joins reflect that release.
        LockDranedor(connection, transaction, null);
        ReleaseStaleDranedorIntents(connection, transaction, now);
        var details = new Dictionary<string, (DranedorIntentRecord Intent, string CardMask)>(StringComparer.Ordinal);
        using (var command = DranedorCommand(
            connection,
            transaction,
            """
            SELECT p.intent_id,i.payload,m.meta_value FROM dranedor_team_payments p
            LEFT JOIN dranedor_intents i ON i.intent_id=p.intent_id AND i.tablet_id=p.tablet_id
            LEFT JOIN meta m ON m.meta_key=@prefix || p.intent_id
            WHERE p.intent_id=ANY(@ids);
            """,
            ("prefix", WirelessGroupedPaymentMetaPrefix),
            ("ids", records.Select(record => record.IntentId).ToArray())))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                if (reader.IsDBNull(1))
                    throw InvalidDranedor("intent-missing", "이 태블릿의 결제 요청을 찾을 수 없습니다.", 404);
                var intent = UnprotectDranedor<DranedorIntentRecord>(reader.GetString(1));
                var mask = reader.IsDBNull(2)
                    ? ""
                    : UnprotectDranedor<WirelessGroupedPaymentSnapshot>(reader.GetString(2)).CardMaskedNumber;
                details.Add(reader.GetString(0), (intent, MaskDranedorTeamCard(mask)));
            }
        }
        transaction.Commit();
        return records
            .Select(record => new DranedorTeamReconciliationItem(
                record,
                details[record.IntentId].Intent,
                details[record.IntentId].CardMask))
            .ToArray();
    }
    /// <summary>
    /// Keeps only the last four characters, and only when all four are ASCII digits. For example,
    /// "1234-****-****-5678" becomes "****5678", while "12" or "****-abcd" becomes "".
    /// </summary>
    private static string MaskDranedorTeamCard(string mask) => mask.Length < 4 ||
        !mask[^4..].All(char.IsAsciiDigit) ? "" : "****" + mask[^4..];
    /// <summary>
    /// An intent counts as a team intent only when it has exactly one source and that source has
    /// one of the three team kinds.
    /// </summary>
    public static bool IsDranedorTeamIntent(DranedorIntentRecord intent) =>
        intent.Sources.Count == 1 && intent.Sources[0].Kind is
            "team-deposit" or "team-fee" or "team-extend";
    /// <summary>
    /// Looks up an intent by tablet and client request id, and returns null when no row matches.
    /// </summary>
    public DranedorIntentRecord? FindDranedorIntentByRequest(string tabletId, string clientRequestId)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var command = DranedorCommand(connection, null,
            "SELECT payload FROM dranedor_intents WHERE tablet_id=@tablet AND client_request_id=@request;",
            ("tablet", tabletId), ("request", clientRequestId));
        var payload = command.ExecuteScalar() as string;
        return payload is null ? null : UnprotectDranedor<DranedorIntentRecord>(payload);
    }
    /// <summary>
    /// Returns the decrypted reservation draft for an intent, or null when none is stored.
    /// </summary>
    public TeamRoomQueueEntrySnapshot? LoadDranedorTeamDraft(string intentId)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var command = DranedorCommand(connection, null,
            "SELECT payload FROM dranedor_team_reservation_drafts WHERE intent_id=@id;",
            ("id", intentId));
        var payload = command.ExecuteScalar() as string;
        return payload is null ? null : UnprotectDranedor<TeamRoomQueueEntrySnapshot>(payload);
    }
    /// <summary>
    /// Reads the grouped-payment snapshot stored under the prefix plus the normalized intent id.
    /// Returns "" when the snapshot is absent or its card number fails the masking check.
    /// </summary>
    public string LoadDranedorTeamCardMask(string intentId)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        var payload = DranedorScalar(connection, null,
            "SELECT meta_value FROM meta WHERE meta_key=@key;",
            ("key", WirelessGroupedPaymentMetaPrefix + DranedorPolicy.Identifier(intentId, 80))) as string;
        return MaskDranedorTeamCard(payload is null
            ? ""
            : UnprotectDranedor<WirelessGroupedPaymentSnapshot>(payload).CardMaskedNumber);
    }
    /// <summary>
    /// Deletes a draft when its payment has a ticket number or has left pending/paid. It also
    /// deletes a draft older than 24 hours whose intent was abandoned. AND binds tighter than OR,
    /// so the age test applies only to the abandoned case. For example, now 10:00 gives a cutoff of
    /// 10:00 the previous day.
    /// </summary>
    public void PruneDranedorTeamDrafts(DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var command = DranedorCommand(connection, null,
            """
            DELETE FROM dranedor_team_reservation_drafts d USING dranedor_team_payments p
            WHERE d.intent_id=p.intent_id AND (p.ticket_no<>'' OR p.state NOT IN ('pending','paid')
                OR d.created_at<@cutoff AND EXISTS(SELECT 1 FROM dranedor_intents i WHERE i.intent_id=d.intent_id AND i.state='abandoned'));
            """,
            ("cutoff", now.AddHours(-24)));
        command.ExecuteNonQuery();
    }
}

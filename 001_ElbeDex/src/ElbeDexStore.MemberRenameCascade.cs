/*
 * Supports renaming a member identifier in the database. It keeps alias rows that map a previous
 * id to its current id, and it lists which kinds of records still reference an id. Per-table
 * rename steps lock the matching rows with FOR UPDATE, decrypt each payload, rewrite the member
 * fields, re-encrypt the payload and update the row. The check and rename helpers all run on a
 * connection and transaction passed in by the caller, so their writes share one transaction, while
 * the two public alias methods call EnsureCreated and open their own connection. Member ids are
 * compared case-insensitively: lower() in SQL, OrdinalIgnoreCase in C#, usually after
 * NormalizeMemberIdentifier.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Npgsql;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Resolves a previous member id to the id it was renamed to. The input is normalized with a
    /// 100-character limit, and a blank result returns null before any query runs. Both sides go
    /// through lower(), so "Kim01" finds an alias stored under "kim01". At most one row is read.
    /// </summary>
    public string LoadMemberIdAliasTarget(string previousMemberId)
    {
        EnsureCreated();
        var normalizedPreviousMemberId = InputSecurity.NormalizeMemberIdentifier(previousMemberId, 100, string.Empty);
        if (string.IsNullOrWhiteSpace(normalizedPreviousMemberId))
        {
            return null;
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT member_id
FROM member_id_aliases
WHERE lower(previous_member_id) = lower(@previousMemberId)
LIMIT 1;
""";
        command.Parameters.AddWithValue("previousMemberId", normalizedPreviousMemberId);

        // ExecuteScalar gives null when no row matches, and DBNull for a NULL column. The type
        // pattern turns both, and any whitespace-only id, into a null result.
        return command.ExecuteScalar() is string memberId && !string.IsNullOrWhiteSpace(memberId)
            ? memberId
            : null;
    }

    /// <summary>
    /// Removes the alias keyed by the given id, so that id no longer redirects to another member.
    /// Input that normalizes to blank is ignored without opening a connection.
    /// </summary>
    public void DeleteMemberIdAlias(string memberId)
    {
        EnsureCreated();
        var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, 100, string.Empty);
        if (string.IsNullOrWhiteSpace(normalizedMemberId))
        {
            return;
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM member_id_aliases WHERE lower(previous_member_id) = lower(@memberId);";
        command.Parameters.AddWithValue("memberId", normalizedMemberId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Records that previousMemberId now points to newMemberId, in three ordered steps on the
    /// caller's transaction. First it drops any alias keyed by the new id, so the new id stops
    /// redirecting elsewhere. Then it repoints aliases that targeted the previous id, which
    /// collapses chains: A→B followed by a rename B→C leaves A→C. Finally it inserts or overwrites
    /// the alias for the previous id itself.
    /// </summary>
    private static void UpsertMemberIdAlias(NpgsqlConnection connection, NpgsqlTransaction transaction, string previousMemberId, string newMemberId, DateTime renamedAtUtc)
    {
        using (var deleteReplacementTargetAlias = connection.CreateCommand())
        {
            deleteReplacementTargetAlias.Transaction = transaction;
            deleteReplacementTargetAlias.CommandText = "DELETE FROM member_id_aliases WHERE lower(previous_member_id) = lower(@memberId);";
            deleteReplacementTargetAlias.Parameters.AddWithValue("memberId", newMemberId);
            deleteReplacementTargetAlias.ExecuteNonQuery();
        }

        using (var updateExistingAliases = connection.CreateCommand())
        {
            updateExistingAliases.Transaction = transaction;
            updateExistingAliases.CommandText = """
UPDATE member_id_aliases
SET member_id = @newMemberId, renamed_at_utc = @renamedAtUtc
WHERE lower(member_id) = lower(@previousMemberId);
""";
            updateExistingAliases.Parameters.AddWithValue("newMemberId", newMemberId);
            updateExistingAliases.Parameters.AddWithValue("renamedAtUtc", renamedAtUtc);
            updateExistingAliases.Parameters.AddWithValue("previousMemberId", previousMemberId);
            updateExistingAliases.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // ON CONFLICT (previous_member_id) needs a unique index or constraint on that column in
        // PostgreSQL. Its conflict test is an exact match, unlike the lower() comparisons in the
        // two statements above.
        command.CommandText = """
INSERT INTO member_id_aliases (previous_member_id, member_id, renamed_at_utc)
VALUES (@previousMemberId, @newMemberId, @renamedAtUtc)
ON CONFLICT (previous_member_id) DO UPDATE SET
    member_id = EXCLUDED.member_id,
    renamed_at_utc = EXCLUDED.renamed_at_utc;
""";
        command.Parameters.AddWithValue("previousMemberId", previousMemberId);
        command.Parameters.AddWithValue("newMemberId", newMemberId);
        command.Parameters.AddWithValue("renamedAtUtc", renamedAtUtc);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the labels of record kinds that already reference memberId, joined with "·", or null
    /// when none do. Table counts go through the local Check helper. Product mileage, the
    /// reward-marketing JSON arrays and payer references use their own lookups. All of them read
    /// inside the caller's transaction.
    /// </summary>
    private static string DescribeMemberRecordsUnderId(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string memberId)
    {
        var occupied = new List<string>();
        // The coupon owner type and owner id are normalized with the same helpers
        // RenameTimeCouponOwner uses, so this count matches the rows that a rename would move.
        var bereavedOwnerType = NormalizeTimeCouponLookupOwnerType("Member");

        // Runs a COUNT(*) query bound to a single memberId parameter and adds the label when the
        // count is positive. The cast to long matches the bigint that PostgreSQL returns for
        // COUNT.
        void Check(string label, string countSql, string scopeId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = countSql;
            command.Parameters.AddWithValue("memberId", scopeId);
            if ((long)command.ExecuteScalar() > 0)
            {
                occupied.Add(label);
            }
        }

        Check(
            "시간쿠폰",
            $"SELECT COUNT(*) FROM time_coupons WHERE owner_type = '{bereavedOwnerType}' AND lower(owner_id) = lower(@memberId);",
            NormalizeTimeCouponLookupOwnerId(bereavedOwnerType, memberId));
        Check(
            "마일리지",
            "SELECT COUNT(*) FROM member_mileage_grants WHERE lower(member_id) = lower(@memberId);",
            memberId);
        if (HasProductMileageRecords(connection, transaction, key, memberId))
        {
            occupied.Add("상품마일리지");
        }

        // The reward-marketing document is read once and scanned twice, first for trusted links
        // and then for logs. Each entry's memberId is normalized with the record-id length limit
        // before a case-insensitive compare. An entry without memberId normalizes to empty and
        // cannot match a non-empty id.
        var rewardMarketing = ReadRewardMarketing(connection, transaction, key, null);
        if (RewardMarketingRules.Array(rewardMarketing, "trustedLinks")
            .Any(node => string.Equals(
                InputSecurity.NormalizeMemberIdentifier(node?["memberId"]?.GetValue<string>() ?? string.Empty, ServiceDefaults.MemberRecordIdMaxLength, string.Empty),
                memberId,
                StringComparison.OrdinalIgnoreCase)))
        {
            occupied.Add("앱 연동·추천 보상");
        }
        if (RewardMarketingRules.Array(rewardMarketing, "logs")
            .Any(node => string.Equals(
                InputSecurity.NormalizeMemberIdentifier(node?["memberId"]?.GetValue<string>() ?? string.Empty, ServiceDefaults.MemberRecordIdMaxLength, string.Empty),
                memberId,
                StringComparison.OrdinalIgnoreCase)))
        {
            occupied.Add("승인 대기 리워드 보상");
        }

        // The ordering-member column holds ids in storage-normalized form, so the parameter passes
        // through the same normalization before the compare.
        Check(
            "상품주문",
            "SELECT COUNT(*) FROM product_order_history_rows WHERE lower(ordered_by_member_id) = lower(@memberId);",
            NormalizeProductOrderMemberIdForStorage(memberId));
        Check(
            "정산 이력",
            "SELECT COUNT(*) FROM seat_settlement_details WHERE lower(member_id) = lower(@memberId);",
            memberId);
        Check(
            "환불 신청",
            "SELECT COUNT(*) FROM bank_transfer_refund_requests WHERE lower(owner_member_id) = lower(@memberId);",
            memberId);

        // A positive count here means other members' orders were paid with this member's time or
        // mileage. These are found by decrypting payloads, because the SQL filter there only
        // narrows the candidates.
        if (FindOrderIdsWithPayerMemberId(connection, transaction, key, memberId).Count > 0)
        {
            occupied.Add("상품주문(결제자)");
        }

        return occupied.Count == 0 ? null : string.Join("·", occupied);
    }

    /// <summary>
    /// Returns the ids of orders whose ordering member is not memberId but whose payload names
    /// memberId as a payer. The SQL keeps only time payments, orders that used mileage and
    /// time-charge orders. Each candidate payload is then decrypted and checked with
    /// IsPayerMemberId. Orders placed by memberId are excluded because RenameProductOrderMember
    /// already selects them by the ordering column, so no order is collected twice.
    /// </summary>
    private static List<string> FindOrderIdsWithPayerMemberId(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string memberId)
    {
        var results = new List<string>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT order_id, payload
FROM product_order_history_rows
WHERE lower(ordered_by_member_id) <> lower(@memberId)
  AND (payment_method = @timePaymentMethod OR mileage_used_amount > 0 OR order_kind = @timeChargeKind);
""";
        command.Parameters.AddWithValue("memberId", NormalizeProductOrderMemberIdForStorage(memberId));
        command.Parameters.AddWithValue("timePaymentMethod", ProductTimePaymentMethodForStorage);
        command.Parameters.AddWithValue("timeChargeKind", "time-charge");
        // SequentialAccess streams the columns in order, which suits reading order_id before the
        // payload.
        using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
        while (reader.Read())
        {
            var orderId = reader.GetString(0);
            var order = ReadProductOrderRowPayload(reader.GetString(1), key);
            // Payloads that ReadProductOrderRowPayload returns as null are skipped and never
            // reported as payer orders.
            if (order is not null && IsPayerMemberId(order, memberId))
            {
                results.Add(orderId);
            }
        }

        return results;
    }

    /// <summary>
    /// A member counts as the payer when it owns a non-guest time payment or time charge, or is the
    /// mileage payment member. Guest owner ids are ignored, so a guest id equal to the member id is
    /// not taken as that member. Example: TimePaymentOwnerType "Guest" with owner id "kim01" does
    /// not match "kim01", but MileagePaymentMemberId "KIM01" does.
    /// </summary>
    private static bool IsPayerMemberId(ProductOrderRecordSnapshot order, string memberId)
    {
        // This local helper hides object.Equals inside the method. Null values become empty before
        // normalization, so a missing field never matches a non-empty id.
        static bool Equals(string value, string memberId)
            => string.Equals(
                InputSecurity.NormalizeMemberIdentifier(value ?? string.Empty, ServiceDefaults.MemberRecordIdMaxLength),
                memberId,
                StringComparison.OrdinalIgnoreCase);
        if ((!IsGuestOwnerType(order.TimePaymentOwnerType) && Equals(order.TimePaymentOwnerId, memberId))
            || (!IsGuestOwnerType(order.TimeChargeOwnerType) && Equals(order.TimeChargeOwnerId, memberId)))
        {
            return true;
        }

        return Equals(order.MileagePaymentMemberId, memberId);
    }

    /// <summary>
    /// Runs a caller-supplied locking SELECT and collects its first two columns as key and
    /// encrypted payload. Taking the row locks before any payload is rewritten stops concurrent
    /// writers from changing those rows until the transaction ends. Each caller orders its query by
    /// key, so two transactions lock the same rows in the same sequence.
    /// </summary>
    private static List<EncryptedRow> LockRowsForRename(NpgsqlConnection connection, NpgsqlTransaction transaction, string selectSql, params (string Name, string Value)[] parameters)
    {
        var rows = new List<EncryptedRow>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = selectSql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new EncryptedRow(reader.GetString(0), reader.GetString(1)));
        }

        return rows;
    }

    /// <summary>
    /// Moves a member's time coupons to the new id and returns the number of rows updated. The
    /// coupons are locked first. If any of them has a row in dranedor_coupon_cancel_locks, the
    /// rename stops with TimeCouponConcurrencyException. Otherwise each payload is decrypted, given
    /// the new owner and a higher MutationVersion, re-encrypted and written back.
    /// </summary>
    private static int RenameTimeCouponOwner(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string currentMemberId, string newMemberId, DateTime updatedAtUtc)
    {
        var ownerType = NormalizeTimeCouponLookupOwnerType("Member");
        var normalizedTargetOwnerId = NormalizeTimeCouponLookupOwnerId(ownerType, newMemberId);
        var rows = LockRowsForRename(
            connection,
            transaction,
            """
SELECT row_key, payload
FROM time_coupons
WHERE owner_type = @ownerType AND lower(owner_id) = lower(@ownerId)
ORDER BY sort_order ASC, row_key ASC
FOR UPDATE;
""",
            ("ownerType", ownerType),
            ("ownerId", NormalizeTimeCouponLookupOwnerId(ownerType, currentMemberId)));
        // The guard runs after the FOR UPDATE select, so the coupons are already locked when the
        // cancel-lock table is checked. When the member has no coupons, the id array is empty and
        // ANY matches nothing, so the guard passes.
        using (var guard = connection.CreateCommand())
        {
            guard.Transaction = transaction;
            guard.CommandText = "SELECT 1 FROM dranedor_coupon_cancel_locks WHERE coupon_id = ANY(@ids) LIMIT 1;";
            guard.Parameters.AddWithValue("ids", rows.Select(row => row.RowKey).ToArray());
            if (guard.ExecuteScalar() is not null)
            {
                throw new TimeCouponConcurrencyException("보조결제 승인 취소 중에는 회원 아이디를 변경할 수 없습니다.");
            }
        }
        var updated = 0;
        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        updateCommand.CommandText = """
UPDATE time_coupons
SET owner_id = @ownerId,
    payload = @payload,
    updated_at_utc = @updatedAtUtc
WHERE row_key = @rowKey;
""";
        foreach (var row in rows)
        {
            // A payload that deserializes to null leaves its row unchanged and is not counted.
            var coupon = JsonSerializer.Deserialize<TimeCouponSnapshot>(EncryptionServices.Decrypt(row.EncryptedPayload, key), SerializerOptions);
            if (coupon is null)
            {
                continue;
            }

            // The owner_id column gets the normalized id, while the payload keeps newMemberId as
            // given. MutationVersion is clamped at zero before the increment, so a stored -3
            // becomes 1 and a stored 4 becomes 5.
            var migrated = coupon with
            {
                OwnerType = "Member",
                OwnerId = newMemberId,
                MutationVersion = Math.Max(0L, coupon.MutationVersion) + 1L
            };
            var payload = EncryptionServices.Encrypt(JsonSerializer.Serialize(migrated, SerializerOptions), key);
            // Parameters are cleared on each pass so that one command object serves every row.
            updateCommand.Parameters.Clear();
            updateCommand.Parameters.AddWithValue("ownerId", normalizedTargetOwnerId);
            updateCommand.Parameters.AddWithValue("payload", payload);
            updateCommand.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
            updateCommand.Parameters.AddWithValue("rowKey", row.RowKey);
            updated += updateCommand.ExecuteNonQuery();
        }

        return updated;
    }

    /// <summary>
    /// Uses the same lock, decrypt, rewrite and re-encrypt sequence for mileage grants. newMemberId
    /// goes into both the member_id column and the payload, and the method returns the number of
    /// rows updated.
    /// </summary>
    private static int RenameMileageGrantMember(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string currentMemberId, string newMemberId, DateTime updatedAtUtc)
    {
        var rows = LockRowsForRename(
            connection,
            transaction,
            """
SELECT row_key, payload
FROM member_mileage_grants
WHERE lower(member_id) = lower(@memberId)
ORDER BY row_key ASC
FOR UPDATE;
""",
            ("memberId", currentMemberId));
        var updated = 0;
        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        updateCommand.CommandText = """
UPDATE member_mileage_grants
SET member_id = @memberId,
    payload = @payload,
    updated_at_utc = @updatedAtUtc
WHERE row_key = @rowKey;
""";
        foreach (var row in rows)
        {
            var grant = JsonSerializer.Deserialize<MemberMileageGrantSnapshot>(EncryptionServices.Decrypt(row.EncryptedPayload, key), SerializerOptions);
            if (grant is null)
            {
                continue;
            }

            var migrated = grant with { MemberId = newMemberId };
            var payload = EncryptionServices.Encrypt(JsonSerializer.Serialize(migrated, SerializerOptions), key);
            updateCommand.Parameters.Clear();
            updateCommand.Parameters.AddWithValue("memberId", newMemberId);
            updateCommand.Parameters.AddWithValue("payload", payload);
            updateCommand.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
            updateCommand.Parameters.AddWithValue("rowKey", row.RowKey);
            updated += updateCommand.ExecuteNonQuery();
        }

        return updated;
    }

    /// <summary>
    /// The select filters operation logs only by kind, so every "mileage" or "product-mileage" log
    /// is decrypted and its member id compared in memory. Matching rows are collected first, then
    /// locked by key, then rewritten. The method returns the number of rows updated, or 0 when
    /// nothing matches.
    /// </summary>
    private static int RenameMileageOperationLogMember(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string currentMemberId, string newMemberId)
    {
        var updates = new List<(string RowKey, OperationLogSnapshot Log)>();
        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;
            selectCommand.CommandText = "SELECT row_key, payload FROM operation_logs WHERE log_kind = @logKind OR log_kind = @productLogKind;";
            selectCommand.Parameters.AddWithValue("logKind", "mileage");
            selectCommand.Parameters.AddWithValue("productLogKind", "product-mileage");
            using var reader = selectCommand.ExecuteReader(CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                var rowKey = reader.GetString(0);
                OperationLogSnapshot log;
                // A payload that fails to decode is skipped, so one unreadable log does not abort
                // the whole rename.
                try
                {
                    log = ReadOperationLogPayload(reader.GetString(1), key);
                }
                catch
                {
                    continue;
                }

                if (log is not null && string.Equals(InputSecurity.NormalizeMemberIdentifier(log.MemberId, 100, string.Empty), currentMemberId, StringComparison.OrdinalIgnoreCase))
                {
                    updates.Add((rowKey, log));
                }
            }
        }

        if (updates.Count == 0)
        {
            return 0;
        }

        // The locking query's rows are drained only so that it completes before the updates run.
        // The returned keys themselves are not used.
        using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            lockCommand.CommandText = "SELECT row_key FROM operation_logs WHERE row_key = ANY(@rowKeys) FOR UPDATE;";
            lockCommand.Parameters.AddWithValue("rowKeys", updates.Select(match => match.RowKey).ToArray());
            using var reader = lockCommand.ExecuteReader();
            while (reader.Read())
            {
            }
        }

        var updated = 0;
        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        // Only the payload changes for operation logs. No member or timestamp column is set, so
        // this method takes no updatedAtUtc.
        updateCommand.CommandText = "UPDATE operation_logs SET payload = @payload WHERE row_key = @rowKey;";
        foreach (var (rowKey, log) in updates)
        {
            var migrated = log with { MemberId = newMemberId };
            var payload = EncryptionServices.Encrypt(JsonSerializer.Serialize(migrated, SerializerOptions), key);
            updateCommand.Parameters.Clear();
            updateCommand.Parameters.AddWithValue("payload", payload);
            updateCommand.Parameters.AddWithValue("rowKey", rowKey);
            updated += updateCommand.ExecuteNonQuery();
        }

        return updated;
    }

    /// <summary>
    /// Renames member references in product orders and returns the number of rows updated. Two sets
    /// of rows are locked: orders whose ordering column matches the current id, and orders placed
    /// by others that name the current id as a payer. Each order has its matching member fields
    /// swapped, is normalized, re-encrypted and stored with a recomputed payload hash.
    /// </summary>
    private static int RenameProductOrderMember(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string currentMemberId, string newMemberId, DateTime updatedAtUtc)
    {
        var rows = LockRowsForRename(
            connection,
            transaction,
            """
SELECT order_id, payload
FROM product_order_history_rows
WHERE lower(ordered_by_member_id) = lower(@memberId)
ORDER BY order_id ASC
FOR UPDATE;
""",
            ("memberId", NormalizeProductOrderMemberIdForStorage(currentMemberId)));
        // FindOrderIdsWithPayerMemberId reads without locking, so the ids it returns are selected
        // again with FOR UPDATE, and those payloads are appended to rows.
        var payerRowKeys = FindOrderIdsWithPayerMemberId(connection, transaction, key, currentMemberId);
        if (payerRowKeys.Count > 0)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT order_id, payload
FROM product_order_history_rows
WHERE order_id = ANY(@orderIds)
ORDER BY order_id ASC
FOR UPDATE;
""";
            command.Parameters.AddWithValue("orderIds", payerRowKeys.ToArray());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(new EncryptedRow(reader.GetString(0), reader.GetString(1)));
            }
        }
        var updated = 0;
        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        updateCommand.CommandText = """
UPDATE product_order_history_rows
SET ordered_by_member_id = @orderedByMemberId,
    payload = @payload,
    payload_hash = @payloadHash,
    updated_at_utc = @updatedAtUtc
WHERE order_id = @orderId;
""";
        foreach (var row in rows)
        {
            var order = ReadProductOrderRowPayload(row.EncryptedPayload, key);
            if (order is null)
            {
                continue;
            }

            // ReplaceMemberId swaps only values equal to the current id. On payer-only orders the
            // ordering member stays as it was, and only the payer fields change. Guest-owned time
            // fields are kept verbatim.
            var newPayerId = ReplaceMemberId(order.OrderedByMemberId, currentMemberId, newMemberId);
            var migratedOrder = ProductOrderDefaults.NormalizeRecord(order with
            {
                OrderedByMemberId = newPayerId,
                TimePaymentOwnerId = IsGuestOwnerType(order.TimePaymentOwnerType) ? order.TimePaymentOwnerId : ReplaceMemberId(order.TimePaymentOwnerId, currentMemberId, newMemberId),
                TimeChargeOwnerId = IsGuestOwnerType(order.TimeChargeOwnerType) ? order.TimeChargeOwnerId : ReplaceMemberId(order.TimeChargeOwnerId, currentMemberId, newMemberId),
                MileagePaymentMemberId = ReplaceMemberId(order.MileagePaymentMemberId, currentMemberId, newMemberId)
            });
            var payloadJson = JsonSerializer.Serialize(migratedOrder, SerializerOptions);
            updateCommand.Parameters.Clear();
            // The ordering column uses the same storage normalization that the lookups in this
            // file apply to their parameters, so later lookups by the new id find the row.
            updateCommand.Parameters.AddWithValue("orderedByMemberId", NormalizeProductOrderMemberIdForStorage(migratedOrder.OrderedByMemberId));
            updateCommand.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payloadJson, key));
            // The hash is computed from the plain JSON before encryption, so it reflects the
            // rewritten content.
            updateCommand.Parameters.AddWithValue("payloadHash", ComputeProductOrderPayloadHash(payloadJson));
            updateCommand.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
            updateCommand.Parameters.AddWithValue("orderId", row.RowKey);
            updated += updateCommand.ExecuteNonQuery();
        }

        return updated;
    }

    /// <summary>
    /// Each seat settlement detail gets the ReplaceMemberId result in both its member_id column and
    /// its payload. No timestamp column is touched, so this method takes no updatedAtUtc.
    /// </summary>
    private static int RenameSeatSettlementDetailMember(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string currentMemberId, string newMemberId)
    {
        var rows = LockRowsForRename(
            connection,
            transaction,
            """
SELECT row_key, payload
FROM seat_settlement_details
WHERE lower(member_id) = lower(@memberId)
ORDER BY row_key ASC
FOR UPDATE;
""",
            ("memberId", currentMemberId));
        var updated = 0;
        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        updateCommand.CommandText = """
UPDATE seat_settlement_details
SET member_id = @memberId,
    payload = @payload
WHERE row_key = @rowKey;
""";
        foreach (var row in rows)
        {
            var detail = JsonSerializer.Deserialize<SeatSettlementDetailSnapshot>(EncryptionServices.Decrypt(row.EncryptedPayload, key), SerializerOptions);
            if (detail is null)
            {
                continue;
            }

            var migrated = detail with { MemberId = ReplaceMemberId(detail.MemberId, currentMemberId, newMemberId) };
            var payload = EncryptionServices.Encrypt(JsonSerializer.Serialize(migrated, SerializerOptions), key);
            updateCommand.Parameters.Clear();
            updateCommand.Parameters.AddWithValue("memberId", migrated.MemberId);
            updateCommand.Parameters.AddWithValue("payload", payload);
            updateCommand.Parameters.AddWithValue("rowKey", row.RowKey);
            updated += updateCommand.ExecuteNonQuery();
        }

        return updated;
    }

    /// <summary>
    /// Refund requests are keyed by request_id. TryReadBankTransferRefundRequestPayload returns
    /// null for unreadable payloads, and those rows are skipped and not counted.
    /// </summary>
    private static int RenameBankTransferRefundRequestMember(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, string currentMemberId, string newMemberId, DateTime updatedAtUtc)
    {
        var rows = LockRowsForRename(
            connection,
            transaction,
            """
SELECT request_id, payload
FROM bank_transfer_refund_requests
WHERE lower(owner_member_id) = lower(@memberId)
ORDER BY request_id ASC
FOR UPDATE;
""",
            ("memberId", currentMemberId));
        var updated = 0;
        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        updateCommand.CommandText = """
UPDATE bank_transfer_refund_requests
SET owner_member_id = @ownerMemberId,
    payload = @payload,
    updated_at_utc = @updatedAtUtc
WHERE request_id = @requestId;
""";
        foreach (var row in rows)
        {
            var request = TryReadBankTransferRefundRequestPayload(row.EncryptedPayload, key);
            if (request is null)
            {
                continue;
            }

            var migrated = request with { OwnerMemberId = ReplaceMemberId(request.OwnerMemberId, currentMemberId, newMemberId) };
            var payload = EncryptionServices.Encrypt(JsonSerializer.Serialize(migrated, SerializerOptions), key);
            updateCommand.Parameters.Clear();
            updateCommand.Parameters.AddWithValue("ownerMemberId", migrated.OwnerMemberId);
            updateCommand.Parameters.AddWithValue("payload", payload);
            updateCommand.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
            updateCommand.Parameters.AddWithValue("requestId", row.RowKey);
            updated += updateCommand.ExecuteNonQuery();
        }

        return updated;
    }

    /// <summary>
    /// The value is trimmed and compared ignoring case, so " guest " counts as a guest. Null is
    /// treated as empty and is not a guest.
    /// </summary>
    private static bool IsGuestOwnerType(string ownerType)
        => string.Equals((ownerType ?? string.Empty).Trim(), "Guest", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns newMemberId when the value, normalized with a 100-character limit, equals the
    /// current id ignoring case. Otherwise it returns the value unchanged, with null turned into
    /// empty. Example: for current "kim01" and new "lee02", the value "KIM01" gives "lee02" and
    /// "park" stays "park".
    /// </summary>
    private static string ReplaceMemberId(string value, string currentMemberId, string newMemberId)
        => string.Equals(InputSecurity.NormalizeMemberIdentifier(value, 100, string.Empty), currentMemberId, StringComparison.OrdinalIgnoreCase)
            ? newMemberId
            : value ?? string.Empty;

    /// <summary>
    /// Clears the cached member summary rows and their key together under
    /// _memberSummarySnapshotSync. Other code that locks the same object therefore sees both
    /// cleared or neither.
    /// </summary>
    private void InvalidateMemberSummarySnapshot()
    {
        lock (_memberSummarySnapshotSync)
        {
            _memberSummarySnapshotRows = null;
            _memberSummarySnapshotKey = null;
        }
    }
}

/*
 * Reads and writes the store's PostgreSQL tables, where each row keeps its record as encrypted
 * JSON in a payload column next to a few plain columns used for filtering. Order queries start
 * from a filter normalized by NormalizeProductOrderHistoryRowQuery, build parameterized SQL with
 * AppendProductOrderInCondition, then pass the command to ReadProductOrderRows, which decrypts,
 * deserializes and normalizes each payload and drops rows that cannot be read. Payment candidates
 * can be found in SQL over several event timestamps, or filtered in memory by order time. The
 * Rewrite methods each take a connection and an open transaction and serialize, encrypt and upsert
 * normalized snapshots; several delete the whole table first, so they are meant to run inside one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Microsoft.Win32;
using Npgsql;

namespace ElbeDex
{
    /// <summary>
    /// PC방 데이터 저장소
    /// 좌석 배치, 회원, 주문을 암호화하여 PostgreSQL에 저장하고 불러옴
    /// </summary>
    public sealed partial class ElbeDexStore
    {
        /// <summary>
        /// Filters an in-memory history down to payment rows: each record is normalized, then kept
        /// only with a positive total, a payment kind and an order time inside the window. Results
        /// are sorted newest first, with ties broken by order id in descending case-insensitive
        /// order. A null Orders list yields an empty result.
        /// </summary>
        private static ProductOrderHistorySnapshot FilterProductOrderPaymentCandidateRows(
            ProductOrderHistorySnapshot history,
            DateTime startUtc,
            DateTime endUtc)
        {
            // Zero or negative totals are dropped, so free and reversed orders never become
            // payment candidates.
            IEnumerable<ProductOrderRecordSnapshot> source = (history.Orders ?? Array.Empty<ProductOrderRecordSnapshot>())
                .Select(ProductOrderDefaults.NormalizeRecord)
                .Where(order => Math.Max(0, order.TotalAmount) > 0)
                .Where(order => IsProductOrderPaymentKindForStorage(order.OrderKind))
                .Where(order =>
                {
                    DateTime affectedAt = GetProductOrderPurchasedAtUtcForStorage(order);
                    // Both bounds are inclusive here, whereas
                    // QueryProductOrderPaymentCandidateRows excludes endUtc. An order whose
                    // timestamp cannot be parsed gets DateTime.MinValue and is dropped unless
                    // startUtc is MinValue.
                    return affectedAt >= startUtc && affectedAt <= endUtc;
                });

            return new ProductOrderHistorySnapshot(
                source
                    .OrderByDescending(GetProductOrderPurchasedAtUtcForStorage)
                    .ThenByDescending(order => order.OrderId, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                null);
        }

        /// <summary>
        /// The kind is normalized first, and unknown kinds normalize to "product", so they count as
        /// payments too. Of the values the normalizer can return, only "staff-meal" is excluded.
        /// </summary>
        private static bool IsProductOrderPaymentKindForStorage(string? orderKind)
        {
            string kind = NormalizeProductOrderKindForStorage(orderKind);
            return string.Equals(kind, "product", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "team-room", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "parking-registration", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "parking-fee", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "equipment-rental", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "time-charge", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "paid-printer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Purchase time and order time are the same value: both come from OrderedAtUtc.
        /// </summary>
        private static DateTime GetProductOrderPurchasedAtUtcForStorage(ProductOrderRecordSnapshot order)
        {
            return GetProductOrderOrderedAtUtcForStorage(order);
        }

        private static DateTime GetProductOrderOrderedAtUtcForStorage(ProductOrderRecordSnapshot order)
        {
            // A missing or unparseable timestamp becomes DateTime.MinValue, so such orders sort
            // last in newest-first order and fall before any real window.
            return TryParseTimestampUtc(order.OrderedAtUtc, out DateTime orderedAt)
                ? orderedAt
                : DateTime.MinValue;
        }

        /// <summary>
        /// Builds a SELECT with one AND clause per supplied filter and returns the decrypted
        /// history. The command is not given a transaction.
        /// </summary>
        private static ProductOrderHistorySnapshot QueryProductOrderRows(
            NpgsqlConnection connection,
            string key,
            ProductOrderHistoryRowQuery query,
            bool newestFirst)
        {
            // When the caller requires a member filter but the member id is blank, returning empty
            // stops the query from running with no member condition, which would return every
            // member's orders.
            if (query.RequireOrderedByMemberId && string.IsNullOrWhiteSpace(query.OrderedByMemberId))
            {
                return ProductOrderDefaults.CreateEmptyHistory();
            }

            using NpgsqlCommand command = connection.CreateCommand();
            var sql = new StringBuilder();
            sql.AppendLine("SELECT payload");
            sql.AppendLine("FROM product_order_history_rows");
            // "WHERE 1 = 1" lets every optional condition below begin with AND, whichever of them
            // are present.
            sql.AppendLine("WHERE 1 = 1");

            if (!string.IsNullOrWhiteSpace(query.PcNumber))
            {
                sql.AppendLine("  AND pc_number = @pcNumber");
                command.Parameters.AddWithValue("pcNumber", query.PcNumber);
            }

            if (query.RequireOrderedByMemberId)
            {
                sql.AppendLine("  AND ordered_by_member_id = @orderedByMemberId");
                command.Parameters.AddWithValue("orderedByMemberId", query.OrderedByMemberId);
            }

            // Empty sets add no clause, so an empty status, kind or id filter means no restriction
            // rather than matching nothing. The distinct prefixes keep parameter names unique
            // within the command.
            AppendProductOrderInCondition(sql, command, "status", query.Statuses, "status");
            AppendProductOrderInCondition(sql, command, "order_kind", query.OrderKinds, "orderKind");
            AppendProductOrderInCondition(sql, command, "order_id", query.OrderIds, "orderId");

            if (query.OrderedSinceUtc.HasValue)
            {
                // The time range is inclusive at both ends, matching the swapped and normalized
                // bounds from NormalizeProductOrderHistoryRowQuery.
                sql.AppendLine("  AND ordered_at_utc >= @orderedSinceUtc");
                command.Parameters.AddWithValue("orderedSinceUtc", query.OrderedSinceUtc.Value);
            }

            if (query.OrderedUntilUtc.HasValue)
            {
                sql.AppendLine("  AND ordered_at_utc <= @orderedUntilUtc");
                command.Parameters.AddWithValue("orderedUntilUtc", query.OrderedUntilUtc.Value);
            }

            // order_id is the second sort key, so rows with equal timestamps come back in a fixed
            // order.
            sql.AppendLine(newestFirst
                ? "ORDER BY ordered_at_utc DESC, order_id DESC"
                : "ORDER BY ordered_at_utc ASC, order_id ASC");
            // A limit of 0 means unlimited. The normalizer clamps limits to 0..5000, so for
            // example -5 becomes 0 and adds no LIMIT clause.
            if (query.Limit > 0)
            {
                sql.AppendLine("LIMIT @limit");
                command.Parameters.AddWithValue("limit", query.Limit);
            }

            command.CommandText = sql.ToString();
            return ReadProductOrderRows(command, key);
        }

        /// <summary>
        /// Selects orders with a positive total where any of six event timestamps (ordered, bank
        /// transfer processed, completed, canceled, time refund, mileage refund) falls in the
        /// half-open window [startUtc, endUtc). A row is therefore returned once even if several of
        /// its events fall inside the window.
        /// </summary>
        private static ProductOrderHistorySnapshot QueryProductOrderPaymentCandidateRows(
            NpgsqlConnection connection,
            string key,
            DateTime startUtc,
            DateTime endUtc)
        {
            using NpgsqlCommand command = connection.CreateCommand();
            var sql = new StringBuilder(@"SELECT payload
FROM product_order_history_rows
WHERE total_amount > 0
  AND (
        (ordered_at_utc >= @startUtc AND ordered_at_utc < @endUtc)
     OR (bank_transfer_processed_at_utc >= @startUtc AND bank_transfer_processed_at_utc < @endUtc)
     OR (completed_at_utc >= @startUtc AND completed_at_utc < @endUtc)
     OR (canceled_at_utc >= @startUtc AND canceled_at_utc < @endUtc)
     OR (time_payment_refunded_at_utc >= @startUtc AND time_payment_refunded_at_utc < @endUtc)
     OR (mileage_payment_refunded_at_utc >= @startUtc AND mileage_payment_refunded_at_utc < @endUtc)
  )");
            command.Parameters.AddWithValue("startUtc", startUtc);
            command.Parameters.AddWithValue("endUtc", endUtc);
            // The initial SQL text has no trailing newline. The leading spaces in the appended "
            // AND order_kind IN (...)" keep it apart from the closing parenthesis, and the seven
            // kinds are bound as @paymentKind0 through @paymentKind6.
            AppendProductOrderInCondition(
                sql,
                command,
                "order_kind",
                new[] { "product", "time-charge", "team-room", "parking-registration", "parking-fee", "equipment-rental", "paid-printer" },
                "paymentKind");
            sql.AppendLine("ORDER BY ordered_at_utc DESC, order_id DESC");

            command.CommandText = sql.ToString();
            return ReadProductOrderRows(command, key);
        }

        /// <summary>
        /// Reads column 0 of each row as the encrypted payload. Rows that fail to decrypt or
        /// deserialize are skipped, and the whole list is then normalized as one history.
        /// </summary>
        private static ProductOrderHistorySnapshot ReadProductOrderRows(NpgsqlCommand command, string key)
        {
            var orders = new List<ProductOrderRecordSnapshot>();
            using NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                ProductOrderRecordSnapshot? order = ReadProductOrderRowPayload(reader.GetString(0), key);
                if (order is not null)
                {
                    orders.Add(order);
                }
            }

            return ProductOrderDefaults.NormalizeHistory(new ProductOrderHistorySnapshot(orders, null));
        }

        /// <summary>
        /// Any exception from decryption or JSON parsing is swallowed and turns into null, so one
        /// damaged row drops out instead of failing the whole read.
        /// </summary>
        private static ProductOrderRecordSnapshot? ReadProductOrderRowPayload(string encryptedPayload, string key)
        {
            try
            {
                ProductOrderRecordSnapshot? order = JsonSerializer.Deserialize<ProductOrderRecordSnapshot>(
                    EncryptionServices.Decrypt(encryptedPayload, key),
                    SerializerOptions);
                return order is null ? null : ProductOrderDefaults.NormalizeRecord(order);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// FOR UPDATE locks the matched row until the given transaction ends, so a caller can read,
        /// change and rewrite the order with no concurrent writer in between. It needs an open
        /// transaction on the same connection.
        /// </summary>
        private static ProductOrderRecordSnapshot? LoadProductOrderForUpdate(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            string orderId)
        {
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT payload
FROM product_order_history_rows
WHERE order_id = @orderId
LIMIT 1
FOR UPDATE;";
            command.Parameters.AddWithValue("orderId", orderId);

            // The "as string" cast turns a missing row or a NULL payload into null, and both lead
            // to a null result.
            string? encryptedPayload = command.ExecuteScalar() as string;
            return encryptedPayload is null ? null : ReadProductOrderRowPayload(encryptedPayload, key);
        }

        /// <summary>
        /// True only when an earlier non-prepaid version of the order exists, the current version
        /// is an equipment-rental order in "selling", and the earlier status was not "selling". For
        /// example, previous "ordered" to current "selling" gives true, while a brand-new order
        /// (previous null) or a repeated "selling" gives false. The previous order's kind is not
        /// checked.
        /// </summary>
        private static bool IsProvenEquipmentSellingTransition(
            ProductOrderRecordSnapshot? previous,
            ProductOrderRecordSnapshot current)
        {
            return previous is not null
                   && !previous.IsPrepaid
                   && string.Equals(current.OrderKind, "equipment-rental", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(current.Status, "selling", StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(previous.Status, "selling", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for equipment-rental orders that are completed, have their deposit refunded, or
        /// carry a return timestamp. Any one of the three is enough.
        /// </summary>
        private static bool ShouldSuppressEquipmentRentalSaleWithoutOriginalLedger(ProductOrderRecordSnapshot order)
        {
            return string.Equals(order.OrderKind, "equipment-rental", StringComparison.OrdinalIgnoreCase)
                   && (string.Equals(order.Status, "completed", StringComparison.OrdinalIgnoreCase)
                       || order.EquipmentRentalDepositRefunded
                       || !string.IsNullOrWhiteSpace(order.EquipmentRentalReturnedAtUtc));
        }

        /// <summary>
        /// Builds a ledger source id from the trimmed order id. For example, " A12 " gives
        /// "product-order:A12:equipment-rental-payment", and a null id gives
        /// "product-order::equipment-rental-payment".
        /// </summary>
        private static string BuildEquipmentRentalPaymentSourceEventId(string orderId)
        {
            return "product-order:" + (orderId ?? string.Empty).Trim() + ":equipment-rental-payment";
        }

        /// <summary>
        /// Reports whether any cash vault entry already uses the source event id. The check runs
        /// inside the caller's transaction.
        /// </summary>
        private static bool CashVaultSourceEventExists(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string sourceEventId)
        {
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT EXISTS (
    SELECT 1
    FROM cash_vault_entries
    WHERE source_event_id = @sourceEventId
);";
            command.Parameters.AddWithValue("sourceEventId", sourceEventId);
            object? result = command.ExecuteScalar();
            // The pattern match on a boxed true gives false for null or DBNull as well as for a
            // false result.
            return result is true;
        }

        /// <summary>
        /// Collects every cash vault source id shaped like BuildEquipmentRentalPaymentSourceEventId
        /// output into a case-insensitive set, so many orders can be checked without one query
        /// each.
        /// </summary>
        private static HashSet<string> LoadEquipmentRentalPaymentSourceEventIds(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction)
        {
            var sourceEventIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT source_event_id
FROM cash_vault_entries
WHERE source_event_id LIKE @sourcePattern;";
            // "%" matches any order id between the fixed prefix and suffix. PostgreSQL LIKE is
            // case-sensitive, so the prefix and suffix must match this exact casing.
            command.Parameters.AddWithValue("sourcePattern", "product-order:%:equipment-rental-payment");
            using NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                sourceEventIds.Add(reader.GetString(0));
            }

            return sourceEventIds;
        }

        /// <summary>
        /// Turns raw filter inputs into a ProductOrderHistoryRowQuery: timestamps normalized,
        /// strings parsed into sets, identifiers bounded in length, and the limit clamped.
        /// </summary>
        private static ProductOrderHistoryRowQuery NormalizeProductOrderHistoryRowQuery(
            string pcNumber,
            string statusFilter,
            string orderKindFilter,
            string orderIdFilter,
            DateTime? orderedSinceUtc,
            DateTime? orderedUntilUtc,
            int limit,
            string orderedByMemberId,
            bool requireOrderedByMemberId)
        {
            DateTime? normalizedSince = orderedSinceUtc.HasValue
                ? NormalizeTimestampUtc(orderedSinceUtc.Value)
                : null;
            DateTime? normalizedUntil = orderedUntilUtc.HasValue
                ? NormalizeTimestampUtc(orderedUntilUtc.Value)
                : null;
            // Reversed bounds are swapped instead of rejected. For example, since 10:00 and until
            // 08:00 become since 08:00 and until 10:00.
            if (normalizedSince.HasValue && normalizedUntil.HasValue && normalizedSince.Value > normalizedUntil.Value)
            {
                (normalizedSince, normalizedUntil) = (normalizedUntil, normalizedSince);
            }

            return new ProductOrderHistoryRowQuery(
                InputSecurity.NormalizeIdentifier(pcNumber, 80),
                ParseProductOrderStatusFilterForStorage(statusFilter),
                ParseProductOrderKindFilterForStorage(orderKindFilter),
                ParseDelimitedProductOrderIdentifierSet(orderIdFilter, 120),
                normalizedSince,
                normalizedUntil,
                Math.Clamp(limit, 0, 5000),
                NormalizeProductOrderMemberIdForStorage(orderedByMemberId),
                requireOrderedByMemberId);
        }

        /// <summary>
        /// Parses a delimited status list into lowercase statuses, expanding the aliases for
        /// "ordered and selling" into both. For example, "active,completed" gives {ordered,
        /// selling, completed}.
        /// </summary>
        private static HashSet<string> ParseProductOrderStatusFilterForStorage(string? value)
        {
            var statuses = new HashSet<string>();
            foreach (string status in ParseDelimitedProductOrderIdentifierSet(value, maxLength: 40))
            {
                string normalizedStatus = status.Trim().ToLowerInvariant();
                if (normalizedStatus is "ordered_selling" or "selling_ordered" or "ordered-selling" or "selling-ordered" or "active" or "pending")
                {
                    statuses.Add("ordered");
                    statuses.Add("selling");
                    continue;
                }

                statuses.Add(normalizedStatus);
            }

            return statuses;
        }

        /// <summary>
        /// Each kind goes through NormalizeProductOrderKindForStorage, so an unknown kind in the
        /// filter becomes "product" and matches product orders.
        /// </summary>
        private static HashSet<string> ParseProductOrderKindFilterForStorage(string? value)
        {
            return ParseDelimitedProductOrderIdentifierSet(value, maxLength: 40)
                .Select(NormalizeProductOrderKindForStorage)
                .Where(kind => !string.IsNullOrWhiteSpace(kind))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on comma, semicolon, pipe or space, trims each piece, normalizes it to at most
        /// maxLength, drops blanks and removes case-insensitive duplicates. When "B" and then "b"
        /// both survive normalization, the set keeps "B". A null input gives an empty set.
        /// </summary>
        private static HashSet<string> ParseDelimitedProductOrderIdentifierSet(string? value, int maxLength)
        {
            return (value ?? string.Empty)
                .Split([',', ';', '|', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(item => InputSecurity.NormalizeIdentifier(item, maxLength))
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lowercases the normalized identifier and maps it onto the eight known kinds. Anything
        /// else, including an empty value, becomes "product".
        /// </summary>
        private static string NormalizeProductOrderKindForStorage(string? orderKind)
        {
            string normalized = InputSecurity.NormalizeIdentifier(orderKind, 40).ToLowerInvariant();
            return normalized switch
            {
                "team-room" => "team-room",
                "time-charge" => "time-charge",
                "parking-registration" => "parking-registration",
                "parking-fee" => "parking-fee",
                "equipment-rental" => "equipment-rental",
                "paid-printer" => "paid-printer",
                "staff-meal" => "staff-meal",
                _ => "product"
            };
        }

        private static string NormalizeProductOrderMemberIdForStorage(string? memberId)
            => InputSecurity.NormalizeMemberIdentifier(memberId, 100);

        private static void AppendProductOrderInCondition(
            StringBuilder sql,
            NpgsqlCommand command,
            string columnName,
            IReadOnlyCollection<string> values,
            string parameterPrefix)
        {
            // No clause is written for an empty set, because "IN ()" is not valid SQL and an empty
            // filter means unrestricted.
            if (values.Count == 0)
            {
                return;
            }

            var names = new List<string>();
            int index = 0;
            foreach (string value in values)
            {
                string parameterName = parameterPrefix + index.ToString(CultureInfo.InvariantCulture);
                names.Add("@" + parameterName);
                command.Parameters.AddWithValue(parameterName, value);
                index++;
            }

            sql.Append("  AND ");
            sql.Append(columnName);
            sql.Append(" IN (");
            sql.Append(string.Join(", ", names));
            sql.AppendLine(")");
        }

        /// <summary>
        /// Stores the normalized kiosk board as one encrypted JSON value under its meta key,
        /// replacing the previous value.
        /// </summary>
        private static void RewriteKioskBoard(NpgsqlConnection connection, NpgsqlTransaction transaction, KioskBoardSnapshot board, string key)
        {
            string payload = JsonSerializer.Serialize(KioskBoardDefaults.Normalize(board), SerializerOptions);
            string encryptedPayload = EncryptionServices.Encrypt(payload, key);
            UpsertMeta(connection, transaction, KioskBoardMetaKey, encryptedPayload);
        }

        /// <summary>
        /// The waiting tickets are normalized and stored as one encrypted list under a single meta
        /// key, not as one row per ticket.
        /// </summary>
        private static void RewriteKioskGuestWaitingTickets(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            IReadOnlyList<KioskGuestWaitingTicketSnapshot> tickets,
            string key)
        {
            string payload = JsonSerializer.Serialize(NormalizeKioskGuestWaitingTickets(tickets), SerializerOptions);
            string encryptedPayload = EncryptionServices.Encrypt(payload, key);
            UpsertMeta(connection, transaction, KioskGuestWaitingTicketsMetaKey, encryptedPayload);
        }

        /// <summary>
        /// Upserts each normalized settlement by its SettlementId. No delete runs first, so rows
        /// missing from the list stay in the table. The single command is reused, and its
        /// parameters are cleared before each row.
        /// </summary>
        private static void RewriteSeatSettlementDetails(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            IReadOnlyList<SeatSettlementDetailSnapshot> details,
            string key)
        {
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO seat_settlement_details (row_key, pc_number, member_id, payload, settled_at_utc)
VALUES (@rowKey, @pcNumber, @memberId, @payload, @settledAtUtc)
ON CONFLICT (row_key) DO UPDATE SET
    pc_number = EXCLUDED.pc_number,
    member_id = EXCLUDED.member_id,
    payload = EXCLUDED.payload,
    settled_at_utc = EXCLUDED.settled_at_utc;";

            foreach (SeatSettlementDetailSnapshot item in details.Select(SeatSettlementDetailDefaults.Normalize))
            {
                string payload = JsonSerializer.Serialize(item, SerializerOptions);
                command.Parameters.Clear();
                command.Parameters.AddWithValue("rowKey", item.SettlementId);
                command.Parameters.AddWithValue("pcNumber", item.SeatNumber);
                command.Parameters.AddWithValue("memberId", item.MemberId);
                command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
                command.Parameters.AddWithValue("settledAtUtc", ParseTimestampUtc(item.SettledAtUtc));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces the whole cash vault ledger: all rows are deleted, then each normalized entry
        /// is inserted within the same transaction.
        /// </summary>
        private static void RewriteCashVaultEntries(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            IReadOnlyList<CashVaultEntrySnapshot> entries,
            string key)
        {
            using (NpgsqlCommand delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM cash_vault_entries;";
                delete.ExecuteNonQuery();
            }

            using NpgsqlCommand insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // The conflict target is source_event_id. After the delete, a conflict can only come
            // from two listed entries sharing a source id; the later one then overwrites the
            // amount, kind and payload, while the first entry's row_key stays.
            insert.CommandText = @"INSERT INTO cash_vault_entries (row_key, source_event_id, source_kind, entry_kind, amount, payload, created_at_utc)
VALUES (@rowKey, @sourceEventId, @sourceKind, @entryKind, @amount, @payload, @createdAtUtc)
ON CONFLICT (source_event_id) DO UPDATE SET
    source_kind = EXCLUDED.source_kind,
    entry_kind = EXCLUDED.entry_kind,
    amount = EXCLUDED.amount,
    payload = EXCLUDED.payload,
    created_at_utc = EXCLUDED.created_at_utc;";
            foreach (CashVaultEntrySnapshot entry in CashVaultDefaults.NormalizeEntries(entries))
            {
                string payload = JsonSerializer.Serialize(entry, SerializerOptions);
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("rowKey", entry.EntryId);
                insert.Parameters.AddWithValue("sourceEventId", entry.SourceEventId);
                insert.Parameters.AddWithValue("sourceKind", entry.SourceKind);
                insert.Parameters.AddWithValue("entryKind", entry.EntryKind);
                insert.Parameters.AddWithValue("amount", entry.Amount);
                insert.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
                insert.Parameters.AddWithValue("createdAtUtc", ParseTimestampUtc(entry.CreatedAtUtc));
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces every shift snapshot with the normalized list, inside the caller's transaction.
        /// </summary>
        private static void RewriteCashVaultShiftSnapshots(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            IReadOnlyList<CashVaultShiftSnapshot> shifts,
            string key)
        {
            using (NpgsqlCommand delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM cash_vault_shift_snapshots;";
                delete.ExecuteNonQuery();
            }

            using NpgsqlCommand insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = @"INSERT INTO cash_vault_shift_snapshots (row_key, staff_name, is_open, payload, started_at_utc, ended_at_utc)
VALUES (@rowKey, @staffName, @isOpen, @payload, @startedAtUtc, @endedAtUtc)
ON CONFLICT (row_key) DO UPDATE SET
    staff_name = EXCLUDED.staff_name,
    is_open = EXCLUDED.is_open,
    payload = EXCLUDED.payload,
    started_at_utc = EXCLUDED.started_at_utc,
    ended_at_utc = EXCLUDED.ended_at_utc;";
            foreach (CashVaultShiftSnapshot shift in CashVaultDefaults.NormalizeShifts(shifts))
            {
                bool open = CashVaultDefaults.IsShiftOpen(shift);
                string payload = JsonSerializer.Serialize(shift, SerializerOptions);
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("rowKey", shift.ShiftId);
                insert.Parameters.AddWithValue("staffName", shift.StaffName);
                insert.Parameters.AddWithValue("isOpen", open);
                insert.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
                insert.Parameters.AddWithValue("startedAtUtc", ParseTimestampUtc(shift.StartedAtUtc));
                // Open shifts store NULL for ended_at_utc, and only closed shifts have their end
                // time parsed.
                insert.Parameters.AddWithValue("endedAtUtc", open ? DBNull.Value : ParseTimestampUtc(shift.EndedAtUtc));
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clears the League data table, upserts each normalized item that has a session id, then
        /// prunes against the current UTC time. Items with a blank session id are dropped.
        /// </summary>
        private static void RewriteRiotLeagueGameData(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            IReadOnlyList<RiotLeagueGameDataSnapshot> items,
            string key)
        {
            using NpgsqlCommand delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM riot_league_game_data;";
            delete.ExecuteNonQuery();

            foreach (RiotLeagueGameDataSnapshot item in items.Select(NormalizeRiotLeagueGameDataForStorage))
            {
                if (string.IsNullOrWhiteSpace(item.SessionId))
                {
                    continue;
                }

                UpsertRiotLeagueGameData(connection, transaction, item, key);
            }

            PruneRiotLeagueGameData(connection, transaction, DateTime.UtcNow);
        }

        /// <summary>
        /// Works the same way as the League rewrite, but on the Valorant table and its own upsert
        /// and prune helpers.
        /// </summary>
        private static void RewriteRiotValorantGameData(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            IReadOnlyList<RiotValorantGameDataSnapshot> items,
            string key)
        {
            using NpgsqlCommand delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM riot_valorant_game_data;";
            delete.ExecuteNonQuery();

            foreach (RiotValorantGameDataSnapshot item in items.Select(NormalizeRiotValorantGameDataForStorage))
            {
                if (string.IsNullOrWhiteSpace(item.SessionId))
                {
                    continue;
                }

                UpsertRiotValorantGameData(connection, transaction, item, key);
            }

            PruneRiotValorantGameData(connection, transaction, DateTime.UtcNow);
        }

        /// <summary>
        /// Accepts only "seat_layouts" or "members". Any other name throws ArgumentException before
        /// a command is built, and the SQL text comes only from literals. The query runs without a
        /// transaction.
        /// </summary>
        private static int ReadCount(NpgsqlConnection connection, string tableName)
        {
            string safeTableName = tableName switch
            {
                "seat_layouts" => "seat_layouts",
                "members" => "members",
                _ => throw new ArgumentException("Unsupported table name.", nameof(tableName))
            };

            using NpgsqlCommand command = connection.CreateCommand();
            command.CommandText = safeTableName switch
            {
                "seat_layouts" => "SELECT COUNT(*) FROM seat_layouts;",
                "members" => "SELECT COUNT(*) FROM members;",
                _ => throw new ArgumentException("Unsupported table name.", nameof(tableName))
            };

            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the sort order of the seat whose row_key equals pcNumber, or null when there is
        /// no such row or the column is NULL.
        /// </summary>
        private static int? ReadSeatSortOrder(NpgsqlConnection connection, NpgsqlTransaction transaction, string pcNumber)
        {
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT sort_order FROM seat_layouts WHERE row_key = @rowKey LIMIT 1;";
            command.Parameters.AddWithValue("rowKey", pcNumber);
            object? value = command.ExecuteScalar();
            return value is null or DBNull ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Next sort order is the current maximum plus one. COALESCE with -1 makes an empty table
        /// start at 0, and a maximum of 7 gives 8.
        /// </summary>
        private static int ReadNextSeatSortOrder(NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT COALESCE(MAX(sort_order), -1) + 1 FROM seat_layouts;";
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }
}

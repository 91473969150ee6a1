/*
 * Keeps product order history in two forms that are kept in step: one encrypted JSON blob under a
 * meta key, and one encrypted row per order in product_order_history_rows with searchable columns.
 * The rewrite path writes the blob first and then upserts rows, skipping rows whose payload hash
 * is unchanged unless a full or targeted rewrite is asked for. A meta marker holding the current
 * backfill version records that the rows are complete. The one-time backfill either builds every
 * row from the blob or fills missing timestamp columns from existing row payloads. When an
 * unfiltered row read comes back empty, it can fall back to the blob, filter it in memory and
 * rebuild the rows. VAN payment transaction rows are read here too, with each payload decrypted
 * and bad ones dropped.
 */
using Npgsql;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Builds one SELECT from the optional filters, adding a named parameter for each filter used,
    /// and reads the rows in completion order. A row whose payload fails to decrypt or parse, or
    /// parses to null, is dropped without an error, so the result can hold fewer than limit entries
    /// even when more matching rows exist.
    /// </summary>
    private static VanPaymentTransactionHistorySnapshot QueryVanTransactionRows(
        NpgsqlConnection connection,
        string key,
        IReadOnlyCollection<string> orderIds,
        IReadOnlyCollection<string> actions,
        DateTime? completedSinceUtc,
        DateTime? completedUntilUtc,
        int limit,
        bool newestFirst)
    {
        using var command = connection.CreateCommand();
        var builder = new StringBuilder();
        builder.AppendLine("SELECT payload");
        builder.AppendLine("FROM van_payment_transaction_rows");
        // The always-true condition lets each optional filter below begin with AND, whichever of
        // them are present.
        builder.AppendLine("WHERE 1 = 1");
        // The two calls use different parameter prefixes, so their generated parameter names do
        // not clash in the same command.
        AppendProductOrderInCondition(builder, command, "order_id", orderIds, "vanOrderId");
        AppendProductOrderInCondition(builder, command, "action", actions, "vanAction");
        // Both time bounds are inclusive, and either can be given alone.
        if (completedSinceUtc.HasValue)
        {
            builder.AppendLine("  AND completed_at_utc >= @completedSinceUtc");
            command.Parameters.AddWithValue("completedSinceUtc", completedSinceUtc.Value);
        }

        if (completedUntilUtc.HasValue)
        {
            builder.AppendLine("  AND completed_at_utc <= @completedUntilUtc");
            command.Parameters.AddWithValue("completedUntilUtc", completedUntilUtc.Value);
        }

        // transaction_id breaks ties between equal completion times, so the order is stable and
        // LIMIT cuts at the same row on every call.
        builder.AppendLine(newestFirst
            ? "ORDER BY completed_at_utc DESC, transaction_id DESC"
            : "ORDER BY completed_at_utc ASC, transaction_id ASC");
        // A limit of zero or less adds no LIMIT clause, so every matching row is returned.
        if (limit > 0)
        {
            builder.AppendLine("LIMIT @limit");
            command.Parameters.AddWithValue("limit", limit);
        }

        command.CommandText = builder.ToString();
        var transactions = new List<VanPaymentTransactionSnapshot>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The catch covers both decryption and deserialization, so one damaged row cannot fail
            // the whole query.
            try
            {
                var json = EncryptionServices.Decrypt(reader.GetString(0), key);
                var row = JsonSerializer.Deserialize<VanPaymentTransactionSnapshot>(json, SerializerOptions);
                if (row is not null)
                {
                    transactions.Add(VanPaymentDefaults.NormalizeTransaction(row));
                }
            }
            catch
            {
                // Skip corrupted transaction row.
            }
        }

        return new VanPaymentTransactionHistorySnapshot(transactions);
    }

    /// <summary>
    /// A missing or unparseable timestamp becomes DateTime.MinValue, so in any comparison that
    /// transaction counts as older than every parsed one.
    /// </summary>
    private static DateTime GetVanTransactionCompletedAtUtc(VanPaymentTransactionSnapshot transaction)
    {
        return TryParseTimestampUtc(transaction.CompletedAtUtc, out var parsed)
            ? parsed
            : DateTime.MinValue;
    }

    /// <summary>
    /// The history is normalized before it is serialized and encrypted, and it is written inside
    /// the caller's transaction so it commits or rolls back with the caller's other writes.
    /// </summary>
    private static void RewriteAppPaymentCancelRequestHistory(NpgsqlConnection connection, NpgsqlTransaction transaction, AppPaymentCancelRequestHistorySnapshot history, string key)
    {
        var json = EncryptionServices.Encrypt(JsonSerializer.Serialize(VanPaymentDefaults.NormalizeCancelRequestHistory(history), SerializerOptions), key);
        UpsertMeta(connection, transaction, AppPaymentCancelRequestsMetaKey, json);
    }

    /// <summary>
    /// Unlike the cancel-request history, the catalog is serialized as given, with no normalization
    /// step.
    /// </summary>
    private static void RewriteProductCatalog(NpgsqlConnection connection, NpgsqlTransaction transaction, ProductCatalogSnapshot catalog, string key)
    {
        var json = EncryptionServices.Encrypt(JsonSerializer.Serialize(catalog, SerializerOptions), key);
        UpsertMeta(connection, transaction, ProductCatalogMetaKey, json);
    }

    /// <summary>
    /// Writes the blob, then the rows, all in the caller's transaction. The marker is set when
    /// every order was considered (forced rewrite or no id list) or when the rows were already
    /// marked complete. A targeted rewrite on a store that is not yet marked leaves the marker
    /// unset, because only some rows were written.
    /// </summary>
    private static void RewriteProductOrderHistory(NpgsqlConnection connection, NpgsqlTransaction transaction, ProductOrderHistorySnapshot history, string key, bool forceRowRewrite = false, IEnumerable<string> rowRewriteOrderIds = null)
    {
        var json = EncryptionServices.Encrypt(JsonSerializer.Serialize(history, SerializerOptions), key);
        UpsertMeta(connection, transaction, ProductOrdersMetaKey, json);
        // The marker is read before the rows change, and on the connection rather than the
        // transaction, so it reflects the state before this rewrite.
        var couldBackfillRows = AreProductOrderRowsBackfilled(connection);
        UpsertProductOrderRows(connection, transaction, history, key, forceRowRewrite, rowRewriteOrderIds);
        if (forceRowRewrite || rowRewriteOrderIds is null || couldBackfillRows)
        {
            UpsertMeta(connection, transaction, ProductOrderRowsBackfilledMetaKey, CurrentProductOrderRowsBackfillVersion);
        }
    }

    private ProductOrderHistorySnapshot LoadProductOrderHistoryFromMeta(NpgsqlConnection connection, string key)
    {
        return NormalizeAndMigrateProductOrderHistory(ReadProductOrderHistorySnapshotFromMeta(connection, key));
    }

    /// <summary>
    /// Returns null when the meta value is absent or blank. It first tries to decrypt the value
    /// and, on any failure, parses the raw value as plain JSON. If that parse also fails, the
    /// exception reaches the caller.
    /// </summary>
    private static ProductOrderHistorySnapshot ReadProductOrderHistorySnapshotFromMeta(NpgsqlConnection connection, string key)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", ProductOrdersMetaKey);
        if (command.ExecuteScalar() is not string json || string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ProductOrderHistorySnapshot>(EncryptionServices.Decrypt(json, key), SerializerOptions);
        }
        catch
        {
            return JsonSerializer.Deserialize<ProductOrderHistorySnapshot>(json, SerializerOptions);
        }
    }

    /// <summary>
    /// Runs at most once per backfill version, because the marker is checked first. With no rows
    /// yet, every order from the blob is written with a forced rewrite, and the marker is set in
    /// the same transaction, so an interruption leaves neither. With rows present, only missing
    /// timestamp columns are filled before the marker is set.
    /// </summary>
    private static void BackfillProductOrderHistoryRows(NpgsqlConnection connection, string key)
    {
        if (IsMetaValue(connection, ProductOrderRowsBackfilledMetaKey, CurrentProductOrderRowsBackfillVersion))
        {
            return;
        }

        if (!HasProductOrderHistoryRows(connection))
        {
            var history = ProductOrderDefaults.NormalizeHistory(ReadProductOrderHistorySnapshotFromMeta(connection, key));
            using var transaction = connection.BeginTransaction();
            UpsertProductOrderRows(connection, transaction, history, key, forceRewrite: true, rowRewriteOrderIds: null);
            UpsertMeta(connection, transaction, ProductOrderRowsBackfilledMetaKey, CurrentProductOrderRowsBackfillVersion);
            transaction.Commit();
            return;
        }

        // The timestamp fill commits batch by batch, so the marker is written only after it
        // finishes. If it is interrupted, the next run repeats it, and the COALESCE update makes
        // the repeat harmless.
        BackfillProductOrderEventTimestampsFromRowPayload(connection, key);
        using var markerTransaction = connection.BeginTransaction();
        UpsertMeta(connection, markerTransaction, ProductOrderRowsBackfilledMetaKey, CurrentProductOrderRowsBackfillVersion);
        markerTransaction.Commit();
    }

    private static bool HasProductOrderHistoryRows(NpgsqlConnection connection)
    {
        using var command = connection.CreateCommand();
        // EXISTS yields a boolean, so any other scalar result is treated as no rows.
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM product_order_history_rows LIMIT 1);";
        return command.ExecuteScalar() is bool exists && exists;
    }

    /// <summary>
    /// Pages through rows by ascending order_id, with each query starting after the last id read.
    /// For example, 1,200 rows are read in batches of 500, 500 and 200, and the third batch ends
    /// the loop because 200 is less than 500. With exactly 1,000 rows, a third query returns
    /// nothing and ends it.
    /// </summary>
    private static void BackfillProductOrderEventTimestampsFromRowPayload(NpgsqlConnection connection, string key)
    {
        const int batchSize = 500;
        string lastOrderId = string.Empty;
        while (true)
        {
            var updates = new List<(string OrderId, DateTime? CompletedAtUtc, DateTime? CanceledAtUtc, DateTime? TimePaymentRefundedAtUtc, DateTime? MileagePaymentRefundedAtUtc)>();
            var processedCount = 0;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT order_id, payload
FROM product_order_history_rows
WHERE order_id > @lastOrderId
ORDER BY order_id
LIMIT @batchSize;";
                command.Parameters.AddWithValue("lastOrderId", lastOrderId);
                command.Parameters.AddWithValue("batchSize", batchSize);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Every row read counts, including rows whose payload cannot be read, so such
                    // rows still advance the cursor and do not end the loop early.
                    processedCount++;
                    lastOrderId = reader.GetString(0);
                    var order = ReadProductOrderRowPayload(reader.GetString(1), key);
                    if (order is not null)
                    {
                        updates.Add((
                            lastOrderId,
                            TryParseTimestampUtc(order.CompletedAtUtc, out var completedAt) ? completedAt : null,
                            TryParseTimestampUtc(order.CanceledAtUtc, out var canceledAt) ? canceledAt : null,
                            TryParseTimestampUtc(order.TimePaymentRefundedAtUtc, out var timeRefundedAt) ? timeRefundedAt : null,
                            TryParseTimestampUtc(order.MileagePaymentRefundedAtUtc, out var mileageRefundedAt) ? mileageRefundedAt : null));
                    }
                }
            }

            // The updates run only after the reader is disposed, because Npgsql allows one open
            // reader per connection and another command cannot run while it is open. Each batch
            // commits in its own transaction.
            if (updates.Count > 0)
            {
                using var transaction = connection.BeginTransaction();
                using var update = connection.CreateCommand();
                update.Transaction = transaction;
                // COALESCE keeps any value already in a column and fills only NULLs, so a rerun
                // never overwrites a timestamp written by the normal upsert path.
                update.CommandText = @"UPDATE product_order_history_rows
SET completed_at_utc = COALESCE(completed_at_utc, @completedAtUtc),
    canceled_at_utc = COALESCE(canceled_at_utc, @canceledAtUtc),
    time_payment_refunded_at_utc = COALESCE(time_payment_refunded_at_utc, @timePaymentRefundedAtUtc),
    mileage_payment_refunded_at_utc = COALESCE(mileage_payment_refunded_at_utc, @mileagePaymentRefundedAtUtc)
WHERE order_id = @orderId;";
                foreach (var item in updates)
                {
                    // Parameters are rebuilt for each order. The explicit TimestampTz type lets a
                    // DBNull value still carry a column type.
                    update.Parameters.Clear();
                    update.Parameters.AddWithValue("orderId", item.OrderId);
                    update.Parameters.Add("completedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                        item.CompletedAtUtc.HasValue ? item.CompletedAtUtc.Value : DBNull.Value;
                    update.Parameters.Add("canceledAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                        item.CanceledAtUtc.HasValue ? item.CanceledAtUtc.Value : DBNull.Value;
                    update.Parameters.Add("timePaymentRefundedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                        item.TimePaymentRefundedAtUtc.HasValue ? item.TimePaymentRefundedAtUtc.Value : DBNull.Value;
                    update.Parameters.Add("mileagePaymentRefundedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                        item.MileagePaymentRefundedAtUtc.HasValue ? item.MileagePaymentRefundedAtUtc.Value : DBNull.Value;
                    update.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            // A short batch means no rows remain after the cursor.
            if (processedCount < batchSize)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Has three modes: forced (write every order), targeted (write only the listed ids) and
    /// incremental (write only orders whose payload hash differs from the stored one). Target ids
    /// are normalized, blank ones are dropped, and matching ignores case. A null id list means all
    /// orders.
    /// </summary>
    private static void UpsertProductOrderRows(NpgsqlConnection connection, NpgsqlTransaction transaction, ProductOrderHistorySnapshot history, string key, bool forceRewrite, IEnumerable<string> rowRewriteOrderIds)
    {
        var normalized = ProductOrderDefaults.NormalizeHistory(history);
        var targetedOrderIds = rowRewriteOrderIds?
            .Select(orderId => InputSecurity.NormalizeIdentifier(orderId, maxLength: 120))
            .Where(orderId => !string.IsNullOrWhiteSpace(orderId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A list that is given but empty, or blank after normalization, writes nothing. This is
        // unlike a null list, which selects every order.
        if (targetedOrderIds is not null && targetedOrderIds.Count == 0)
        {
            return;
        }
        var targeted = targetedOrderIds is not null;
        // Stored hashes are loaded only in incremental mode. Forced and targeted modes write every
        // selected order, so an empty dictionary is enough there.
        var existingHashes = forceRewrite || targeted
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : LoadProductOrderRowPayloadHashes(connection, transaction, key);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // On an existing order_id, every column is replaced, including payload and payload_hash,
        // so a row always matches the latest write.
        command.CommandText = @"INSERT INTO product_order_history_rows (
    order_id,
    pc_number,
    ordered_by_member_id,
    status,
    order_kind,
    payment_method,
    total_amount,
    mileage_used_amount,
    is_prepaid,
    bank_transfer_processed_at_utc,
    completed_at_utc,
    canceled_at_utc,
    time_payment_refunded_at_utc,
    mileage_payment_refunded_at_utc,
    ordered_at_utc,
    payload,
    payload_hash,
    updated_at_utc)
VALUES (
    @orderId,
    @pcNumber,
    @orderedByMemberId,
    @status,
    @orderKind,
    @paymentMethod,
    @totalAmount,
    @mileageUsedAmount,
    @isPrepaid,
    @bankTransferProcessedAtUtc,
    @completedAtUtc,
    @canceledAtUtc,
    @timePaymentRefundedAtUtc,
    @mileagePaymentRefundedAtUtc,
    @orderedAtUtc,
    @payload,
    @payloadHash,
    @updatedAtUtc)
ON CONFLICT (order_id) DO UPDATE SET
    pc_number = EXCLUDED.pc_number,
    ordered_by_member_id = EXCLUDED.ordered_by_member_id,
    status = EXCLUDED.status,
    order_kind = EXCLUDED.order_kind,
    payment_method = EXCLUDED.payment_method,
    total_amount = EXCLUDED.total_amount,
    mileage_used_amount = EXCLUDED.mileage_used_amount,
    is_prepaid = EXCLUDED.is_prepaid,
    bank_transfer_processed_at_utc = EXCLUDED.bank_transfer_processed_at_utc,
    completed_at_utc = EXCLUDED.completed_at_utc,
    canceled_at_utc = EXCLUDED.canceled_at_utc,
    time_payment_refunded_at_utc = EXCLUDED.time_payment_refunded_at_utc,
    mileage_payment_refunded_at_utc = EXCLUDED.mileage_payment_refunded_at_utc,
    ordered_at_utc = EXCLUDED.ordered_at_utc,
    payload = EXCLUDED.payload,
    payload_hash = EXCLUDED.payload_hash,
    updated_at_utc = EXCLUDED.updated_at_utc;";

        // All rows written in one call share a single updated_at_utc value.
        var updatedAtUtc = DateTime.UtcNow;
        foreach (var order in normalized.Orders ?? Array.Empty<ProductOrderRecordSnapshot>())
        {
            var normalizedOrder = ProductOrderDefaults.NormalizeRecord(order);
            // An order with no id cannot key a row, so it is skipped rather than stored.
            if (string.IsNullOrWhiteSpace(normalizedOrder.OrderId))
            {
                continue;
            }
            if (targetedOrderIds is not null && !targetedOrderIds.Contains(normalizedOrder.OrderId))
            {
                continue;
            }

            var payloadJson = JsonSerializer.Serialize(normalizedOrder, SerializerOptions);
            var payloadHash = ComputeProductOrderPayloadHash(payloadJson);
            // The hash is taken over the plain JSON before encryption, so the comparison does not
            // depend on the stored ciphertext. An order is skipped only when both hashes match
            // exactly, case included.
            if (!forceRewrite
                && !targeted
                && existingHashes.TryGetValue(normalizedOrder.OrderId, out var existingHash)
                && string.Equals(existingHash, payloadHash, StringComparison.Ordinal))
            {
                continue;
            }

            // Runs for each order about to be written, inside the same transaction and before its
            // parameters are set. Orders skipped as unchanged never reach it.
            ValidateParkingOrderTerminalMutation(connection, transaction, normalizedOrder);
            command.Parameters.Clear();
            command.Parameters.AddWithValue("orderId", normalizedOrder.OrderId);
            command.Parameters.AddWithValue("pcNumber", normalizedOrder.SeatLabel ?? string.Empty);
            command.Parameters.AddWithValue("orderedByMemberId", NormalizeProductOrderMemberIdForStorage(normalizedOrder.OrderedByMemberId));
            command.Parameters.AddWithValue("status", (normalizedOrder.Status ?? string.Empty).Trim().ToLowerInvariant());
            command.Parameters.AddWithValue("orderKind", NormalizeProductOrderKindForStorage(normalizedOrder.OrderKind));
            command.Parameters.AddWithValue("paymentMethod", (normalizedOrder.PaymentMethod ?? string.Empty).Trim());
            // The amount columns are clamped while the payload keeps the record as it is. For
            // example, a total of 5000 with 7000 mileage stores 5000 mileage, and a total of -100
            // stores 0 for both.
            command.Parameters.AddWithValue("totalAmount", Math.Max(0, normalizedOrder.TotalAmount));
            command.Parameters.AddWithValue("mileageUsedAmount", Math.Clamp(normalizedOrder.MileageUsedAmount, 0, Math.Max(0, normalizedOrder.TotalAmount)));
            command.Parameters.AddWithValue("isPrepaid", normalizedOrder.IsPrepaid);
            // Timestamps that do not parse are stored as NULL. Only ordered_at_utc uses the
            // non-Try parse and so always gets a value.
            command.Parameters.Add("bankTransferProcessedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                TryParseTimestampUtc(normalizedOrder.BankTransferProcessedAtUtc, out var bankTransferProcessedAtUtc)
                    ? bankTransferProcessedAtUtc
                    : DBNull.Value;
            command.Parameters.Add("completedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                TryParseTimestampUtc(normalizedOrder.CompletedAtUtc, out var completedAtUtc)
                    ? completedAtUtc
                    : DBNull.Value;
            command.Parameters.Add("canceledAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                TryParseTimestampUtc(normalizedOrder.CanceledAtUtc, out var canceledAtUtc)
                    ? canceledAtUtc
                    : DBNull.Value;
            command.Parameters.Add("timePaymentRefundedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                TryParseTimestampUtc(normalizedOrder.TimePaymentRefundedAtUtc, out var timePaymentRefundedAtUtc)
                    ? timePaymentRefundedAtUtc
                    : DBNull.Value;
            command.Parameters.Add("mileagePaymentRefundedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value =
                TryParseTimestampUtc(normalizedOrder.MileagePaymentRefundedAtUtc, out var mileagePaymentRefundedAtUtc)
                    ? mileagePaymentRefundedAtUtc
                    : DBNull.Value;
            command.Parameters.AddWithValue("orderedAtUtc", ParseTimestampUtc(normalizedOrder.OrderedAtUtc));
            command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payloadJson, key));
            command.Parameters.AddWithValue("payloadHash", payloadHash);
            command.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Maps each order id, ignoring case, to its stored payload hash. When a row has no stored
    /// hash, the hash is recomputed by decrypting and re-serializing the payload. Rows whose
    /// payload cannot be read are left out, so an incremental upsert rewrites those orders.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoadProductOrderRowPayloadHashes(NpgsqlConnection connection, NpgsqlTransaction transaction, string key)
    {
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT order_id, payload_hash, payload
FROM product_order_history_rows;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var orderId = reader.GetString(0);
            if (string.IsNullOrWhiteSpace(orderId))
            {
                continue;
            }

            var payloadHash = reader.GetString(1);
            if (string.IsNullOrWhiteSpace(payloadHash))
            {
                var order = ReadProductOrderRowPayload(reader.GetString(2), key);
                if (order is null)
                {
                    continue;
                }

                payloadHash = ComputeProductOrderPayloadHash(JsonSerializer.Serialize(order, SerializerOptions));
            }

            hashes[orderId] = payloadHash;
        }

        return hashes;
    }
    /// <summary>
    /// Hashes the UTF-8 bytes of the JSON with SHA-256, giving 64 uppercase hex characters. Because
    /// hashes are compared ordinally, stored hashes must come from this same function.
    /// </summary>
    private static string ComputeProductOrderPayloadHash(string json)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(json ?? string.Empty));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// True only when the marker equals the current backfill version, so raising the version makes
    /// the backfill run again.
    /// </summary>
    private static bool AreProductOrderRowsBackfilled(NpgsqlConnection connection)
    {
        return IsMetaValue(connection, ProductOrderRowsBackfilledMetaKey, CurrentProductOrderRowsBackfillVersion);
    }

    /// <summary>
    /// The meta fallback is allowed only when the query sets no seat, member, status, kind or time
    /// filter and no positive limit.
    /// </summary>
    private static bool ShouldUseProductOrderMetaFallbackForEmptyRowQuery(ProductOrderHistoryRowQuery query)
    {
        return string.IsNullOrWhiteSpace(query.PcNumber)
            && !query.RequireOrderedByMemberId
            && query.Statuses.Count == 0
            && query.OrderKinds.Count == 0
            && !query.OrderedSinceUtc.HasValue
            && !query.OrderedUntilUtc.HasValue
            && query.Limit <= 0;
    }

    /// <summary>
    /// Returns the row result whenever it has orders. Otherwise it builds a result from the blob
    /// with the caller's function. Any error while reading or building it, or an empty result,
    /// returns the original row result. The row rewrite after that sits outside the try, so its
    /// failures reach the caller.
    /// </summary>
    private static ProductOrderHistorySnapshot UseProductOrderMetaFallbackIfRowQueryEmpty(
        NpgsqlConnection connection,
        string key,
        ProductOrderHistorySnapshot rowHistory,
        Func<ProductOrderHistorySnapshot, ProductOrderHistorySnapshot> createFallback)
    {
        if ((rowHistory.Orders?.Count ?? 0) > 0)
        {
            return rowHistory;
        }

        ProductOrderHistorySnapshot metaHistory;
        ProductOrderHistorySnapshot fallback;
        try
        {
            metaHistory = ProductOrderDefaults.NormalizeHistory(ReadProductOrderHistorySnapshotFromMeta(connection, key));
            fallback = ProductOrderDefaults.NormalizeHistory(createFallback(metaHistory));
        }
        catch
        {
            return rowHistory;
        }

        if ((fallback.Orders?.Count ?? 0) == 0)
        {
            return rowHistory;
        }

        // Rows are rebuilt from the whole blob, not just the filtered fallback, and the marker is
        // set, so later row queries find every order.
        RewriteProductOrderRowsFromMeta(connection, key, metaHistory);
        return fallback;
    }

    private static void RewriteProductOrderRowsFromMeta(NpgsqlConnection connection, string key, ProductOrderHistorySnapshot metaHistory)
    {
        using var transaction = connection.BeginTransaction();
        UpsertProductOrderRows(connection, transaction, metaHistory, key, forceRewrite: true, rowRewriteOrderIds: null);
        UpsertMeta(connection, transaction, ProductOrderRowsBackfilledMetaKey, CurrentProductOrderRowsBackfillVersion);
        transaction.Commit();
    }

    /// <summary>
    /// Applies the row query's filters in memory, joined by AND. Statuses and kinds are normalized
    /// the same way as when stored, and order ids are trimmed. Requiring a member id while none is
    /// given returns an empty history instead of matching orders with a blank member.
    /// </summary>
    private static ProductOrderHistorySnapshot FilterProductOrderHistoryRows(ProductOrderHistorySnapshot history, ProductOrderHistoryRowQuery query, bool newestFirst)
    {
        if (query.RequireOrderedByMemberId && string.IsNullOrWhiteSpace(query.OrderedByMemberId))
        {
            return ProductOrderDefaults.CreateEmptyHistory();
        }

        IEnumerable<ProductOrderRecordSnapshot> orders = history.Orders ?? Array.Empty<ProductOrderRecordSnapshot>();
        if (!string.IsNullOrWhiteSpace(query.PcNumber))
        {
            orders = orders.Where(order => string.Equals(order.SeatLabel, query.PcNumber, StringComparison.OrdinalIgnoreCase));
        }
        if (query.RequireOrderedByMemberId)
        {
            orders = orders.Where(order => string.Equals(
                NormalizeProductOrderMemberIdForStorage(order.OrderedByMemberId),
                query.OrderedByMemberId,
                StringComparison.OrdinalIgnoreCase));
        }
        if (query.Statuses.Count > 0)
        {
            orders = orders.Where(order => query.Statuses.Contains((order.Status ?? string.Empty).Trim().ToLowerInvariant()));
        }
        if (query.OrderKinds.Count > 0)
        {
            orders = orders.Where(order => query.OrderKinds.Contains(NormalizeProductOrderKindForStorage(order.OrderKind)));
        }
        if (query.OrderIds.Count > 0)
        {
            orders = orders.Where(order => query.OrderIds.Contains((order.OrderId ?? string.Empty).Trim()));
        }
        if (query.OrderedSinceUtc.HasValue)
        {
            orders = orders.Where(order => GetProductOrderOrderedAtUtcForStorage(order) >= query.OrderedSinceUtc.Value);
        }
        if (query.OrderedUntilUtc.HasValue)
        {
            orders = orders.Where(order => GetProductOrderOrderedAtUtcForStorage(order) <= query.OrderedUntilUtc.Value);
        }

        // Orders are sorted by ordered time, with order id breaking ties while ignoring case, the
        // same way the row query orders its results.
        orders = newestFirst
            ? orders
                .OrderByDescending(GetProductOrderOrderedAtUtcForStorage)
                .ThenByDescending(order => order.OrderId, StringComparer.OrdinalIgnoreCase)
            : orders
                .OrderBy(GetProductOrderOrderedAtUtcForStorage)
                .ThenBy(order => order.OrderId, StringComparer.OrdinalIgnoreCase);
        // The limit is applied after sorting, so it keeps the newest or the oldest N orders,
        // depending on newestFirst.
        if (query.Limit > 0)
        {
            orders = orders.Take(query.Limit);
        }

        return ProductOrderDefaults.NormalizeHistory(new ProductOrderHistorySnapshot(orders.ToList(), null));
    }

}

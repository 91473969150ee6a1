/*
 * Reads and writes orders, VAN payment transactions, app payment cancel requests, product catalog
 * and click counts, and bank transfer refund requests in PostgreSQL. Most public methods call
 * EnsureCreated, read the current encryption key and open their own connection, which is disposed
 * when the method returns. Snapshots kept as one blob in the meta table are decrypted with that
 * key; if that attempt throws, the raw text is parsed as plain JSON instead. VAN transaction and
 * order queries use the row tables once the matching backfill check reports true, and otherwise
 * filter the meta snapshot in memory. Refund request writes run in a transaction that calls
 * AcquireBankTransferRefundTransactionLock before writing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Filters the VAN transaction history by order id, action and an inclusive completion time
    /// window, then sorts it and applies a limit. An empty or null filter set means that filter is
    /// skipped. The row tables answer the query once AreVanTransactionRowsBackfilled is true.
    /// Otherwise the decrypted meta snapshot is filtered with LINQ in this method.
    /// </summary>
    public VanPaymentTransactionHistorySnapshot QueryVanTransactionHistory(
        IEnumerable<string>? orderIds = null,
        IEnumerable<string>? actions = null,
        DateTime? completedSinceUtc = null,
        DateTime? completedUntilUtc = null,
        int limit = 0,
        bool newestFirst = true)
    {
        EnsureCreated();
        string encryptionKey = GetCurrentEncryptionKey();

        // Ids are normalized to at most 120 characters and blanks are dropped. The
        // case-insensitive set collapses "A1" and "a1" into one entry, and its Contains also
        // ignores case in the meta path below.
        HashSet<string> normalizedOrderIds = (orderIds ?? [])
            .Select(orderId => InputSecurity.NormalizeIdentifier(orderId, 120, ""))
            .Where(orderId => !string.IsNullOrWhiteSpace(orderId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Actions are capped at 40 characters and lowercased before they go into the set, so both
        // paths compare against lowercase action names.
        HashSet<string> normalizedActions = (actions ?? [])
            .Select(action => InputSecurity.NormalizeIdentifier(action, 40, "").ToLowerInvariant())
            .Where(action => !string.IsNullOrWhiteSpace(action))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        DateTime? normalizedStartUtc = completedSinceUtc.HasValue ? NormalizeTimestampUtc(completedSinceUtc.Value) : null;
        DateTime? normalizedEndUtc = completedUntilUtc.HasValue ? NormalizeTimestampUtc(completedUntilUtc.Value) : null;
        // A reversed window is swapped rather than rejected. For example, since 10:00 and until
        // 08:00 becomes 08:00 to 10:00, so callers never get an empty result just from argument
        // order.
        if (normalizedStartUtc.HasValue && normalizedEndUtc.HasValue && normalizedStartUtc.Value > normalizedEndUtc.Value)
        {
            (normalizedStartUtc, normalizedEndUtc) = (normalizedEndUtc, normalizedStartUtc);
        }

        using NpgsqlConnection connection = OpenConnection();
        if (AreVanTransactionRowsBackfilled(connection))
        {
            // The limit is clamped to 0..100000 for the row query. 250000 becomes 100000 and -5
            // becomes 0.
            return QueryVanTransactionRows(
                connection,
                encryptionKey,
                normalizedOrderIds,
                normalizedActions,
                normalizedStartUtc,
                normalizedEndUtc,
                Math.Clamp(limit, 0, 100000),
                newestFirst);
        }

        // Fallback path: the whole history is loaded from meta and normalized before any filter
        // runs.
        VanPaymentTransactionHistorySnapshot meta = VanPaymentDefaults.NormalizeHistory(
            ReadVanTransactionHistorySnapshotFromMeta(connection, encryptionKey));
        IEnumerable<VanPaymentTransactionSnapshot> rows = meta.Transactions;
        if (normalizedOrderIds.Count > 0)
        {
            rows = rows.Where(transaction => normalizedOrderIds.Contains(transaction.OrderId));
        }
        if (normalizedActions.Count > 0)
        {
            rows = rows.Where(transaction => normalizedActions.Contains(transaction.Action));
        }
        if (normalizedStartUtc.HasValue)
        {
            // Once a lower or upper bound is given, a transaction whose CompletedAtUtc does not
            // parse is excluded. With no bounds it is kept. Both bounds are inclusive.
            rows = rows.Where(transaction => TryParseTimestampUtc(transaction.CompletedAtUtc, out DateTime completedAtUtc) && completedAtUtc >= normalizedStartUtc.Value);
        }
        if (normalizedEndUtc.HasValue)
        {
            rows = rows.Where(transaction => TryParseTimestampUtc(transaction.CompletedAtUtc, out DateTime completedAtUtc) && completedAtUtc <= normalizedEndUtc.Value);
        }

        // The LINQ chain is lazy, so the filters and the sort only run when ToList executes at the
        // end.
        rows = newestFirst
            ? rows.OrderByDescending(GetVanTransactionCompletedAtUtc)
            : rows.OrderBy(GetVanTransactionCompletedAtUtc);
        // Only a positive limit trims the result. Limit 5 keeps the first 5 after sorting, while 0
        // or a negative value keeps every matching row.
        if (limit > 0)
        {
            rows = rows.Take(Math.Clamp(limit, 1, 100000));
        }

        return new VanPaymentTransactionHistorySnapshot(rows.ToList());
    }

    /// <summary>
    /// Loads the cancel request history from its meta key. A missing row, an SQL NULL or a blank
    /// value all yield an empty history.
    /// </summary>
    public AppPaymentCancelRequestHistorySnapshot LoadAppPaymentCancelRequestHistory()
    {
        EnsureCreated();
        string encryptionKey = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", AppPaymentCancelRequestsMetaKey);
        // ExecuteScalar gives null when no row matches, and `as string` turns a DBNull value into
        // null too, so the check below covers both.
        string? raw = command.ExecuteScalar() as string;
        if (raw is null || string.IsNullOrWhiteSpace(raw))
        {
            return VanPaymentDefaults.CreateEmptyCancelRequestHistory();
        }

        // Any exception in decryption or deserialization falls through to parsing the raw text as
        // plain JSON. If that parse also fails, its exception propagates out of the catch to the
        // caller.
        try
        {
            return VanPaymentDefaults.NormalizeCancelRequestHistory(JsonSerializer.Deserialize<AppPaymentCancelRequestHistorySnapshot>(EncryptionServices.Decrypt(raw, encryptionKey), SerializerOptions));
        }
        catch
        {
            return VanPaymentDefaults.NormalizeCancelRequestHistory(JsonSerializer.Deserialize<AppPaymentCancelRequestHistorySnapshot>(raw, SerializerOptions));
        }
    }

    /// <summary>
    /// Counts one click per call. A null or blank id returns before the database is touched, and
    /// the id is only trimmed, not otherwise normalized.
    /// </summary>
    public void IncrementProductClick(string productId)
    {
        string normalizedProductId = (productId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedProductId))
        {
            return;
        }

        EnsureCreated();
        using NpgsqlConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The upsert runs as one statement. The first click inserts count 1, and later clicks add
        // 1 to the stored value without a separate read in C#.
        command.CommandText = @"INSERT INTO product_click_stats (product_id, click_count, updated_at_utc)
VALUES (@productId, 1, @updatedAtUtc)
ON CONFLICT (product_id) DO UPDATE SET
    click_count = product_click_stats.click_count + 1,
    updated_at_utc = EXCLUDED.updated_at_utc;";
        command.Parameters.AddWithValue("productId", normalizedProductId);
        command.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns all stored click counts keyed case-insensitively. Rows with blank ids are skipped.
    /// </summary>
    public IReadOnlyDictionary<string, long> LoadProductClickCounts()
    {
        EnsureCreated();
        var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        using NpgsqlConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT product_id, click_count FROM product_click_stats;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string productId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            if (string.IsNullOrWhiteSpace(productId))
            {
                continue;
            }

            // Rows whose ids differ only in case are summed under the first spelling seen, so
            // "P1"=3 and "p1"=2 give 5. A NULL or negative count contributes 0.
            counts[productId] = counts.GetValueOrDefault(productId) + (reader.IsDBNull(1) ? 0L : Math.Max(0L, reader.GetInt64(1)));
        }

        return counts;
    }

    /// <summary>
    /// Loads the product catalog from meta. A missing or blank value returns
    /// ProductCatalogDefaults.CreateDefaultCatalog, and otherwise every parsed snapshot goes
    /// through NormalizeAndMigrateProductCatalog.
    /// </summary>
    public ProductCatalogSnapshot LoadProductCatalog()
    {
        EnsureCreated();
        string encryptionKey = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", ProductCatalogMetaKey);
        string? raw = command.ExecuteScalar() as string;
        if (raw is null || string.IsNullOrWhiteSpace(raw))
        {
            return ProductCatalogDefaults.CreateDefaultCatalog();
        }

        try
        {
            // NormalizeAndMigrateProductCatalog sits inside the try. An exception it throws
            // therefore also sends control to the plain-JSON path, which calls it again on the raw
            // text.
            ProductCatalogSnapshot? snapshot = JsonSerializer.Deserialize<ProductCatalogSnapshot>(EncryptionServices.Decrypt(raw, encryptionKey), SerializerOptions);
            return NormalizeAndMigrateProductCatalog(snapshot);
        }
        catch
        {
            ProductCatalogSnapshot? snapshot = JsonSerializer.Deserialize<ProductCatalogSnapshot>(raw, SerializerOptions);
            return NormalizeAndMigrateProductCatalog(snapshot);
        }
    }

    /// <summary>
    /// Always reads the meta snapshot, whether or not the order rows are backfilled.
    /// </summary>
    public ProductOrderHistorySnapshot LoadProductOrderHistory()
    {
        EnsureCreated();
        string encryptionKey = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        return LoadProductOrderHistoryFromMeta(connection, encryptionKey);
    }

    /// <summary>
    /// Same load pattern as the catalog. A missing value yields CreateDefaultStatus, and decrypted
    /// or plain JSON is passed through ProductOrderPreparationStatusDefaults.Normalize.
    /// </summary>
    public ProductOrderPreparationStatusSnapshot LoadProductOrderPreparationStatus()
    {
        EnsureCreated();
        string encryptionKey = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", ProductOrderPreparationStatusMetaKey);
        string? raw = command.ExecuteScalar() as string;
        if (raw is null || string.IsNullOrWhiteSpace(raw))
        {
            return ProductOrderPreparationStatusDefaults.CreateDefaultStatus();
        }

        try
        {
            return ProductOrderPreparationStatusDefaults.Normalize(JsonSerializer.Deserialize<ProductOrderPreparationStatusSnapshot>(EncryptionServices.Decrypt(raw, encryptionKey), SerializerOptions));
        }
        catch
        {
            return ProductOrderPreparationStatusDefaults.Normalize(JsonSerializer.Deserialize<ProductOrderPreparationStatusSnapshot>(raw, SerializerOptions));
        }
    }

    /// <summary>
    /// Normalizes every filter into one ProductOrderHistoryRowQuery so the row query and the
    /// in-memory meta filter apply the same rules. Unlike the VAN query, newestFirst defaults to
    /// false here.
    /// </summary>
    public ProductOrderHistorySnapshot QueryProductOrderHistory(
        string? pcNumber = null,
        string? statusFilter = null,
        string? orderKindFilter = null,
        string? orderIdFilter = null,
        DateTime? orderedSinceUtc = null,
        DateTime? orderedUntilUtc = null,
        int limit = 0,
        bool newestFirst = false,
        string? orderedByMemberId = null,
        bool requireOrderedByMemberId = false)
    {
        EnsureCreated();
        string encryptionKey = GetCurrentEncryptionKey();
        ProductOrderHistoryRowQuery query = NormalizeProductOrderHistoryRowQuery(
            pcNumber,
            statusFilter,
            orderKindFilter,
            orderIdFilter,
            orderedSinceUtc,
            orderedUntilUtc,
            limit,
            orderedByMemberId,
            requireOrderedByMemberId);
        using NpgsqlConnection connection = OpenConnection();
        // Before backfill the row table cannot be relied on, so the meta history is filtered in
        // memory.
        if (!AreProductOrderRowsBackfilled(connection))
        {
            return FilterProductOrderHistoryRows(
                LoadProductOrderHistoryFromMeta(connection, encryptionKey),
                query,
                newestFirst);
        }

        ProductOrderHistorySnapshot history = QueryProductOrderRows(connection, encryptionKey, query, newestFirst);
        // For queries where ShouldUseProductOrderMetaFallbackForEmptyRowQuery returns true, the
        // row result is handed to UseProductOrderMetaFallbackIfRowQueryEmpty. That call can
        // substitute the filtered meta history when the row query came back empty. For other
        // queries the row result is returned as is.
        if (!ShouldUseProductOrderMetaFallbackForEmptyRowQuery(query))
        {
            return history;
        }

        return UseProductOrderMetaFallbackIfRowQueryEmpty(
            connection,
            encryptionKey,
            history,
            metaHistory => FilterProductOrderHistoryRows(metaHistory, query, newestFirst));
    }

    /// <summary>
    /// Returns orders whose row was updated at or after the given time, oldest change first. A null
    /// Orders list becomes an empty list.
    /// </summary>
    public IReadOnlyList<ProductOrderRecordSnapshot> QueryProductOrdersChangedSince(DateTime changedSinceUtc)
    {
        EnsureCreated();
        string encryptionKey = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        if (!AreProductOrderRowsBackfilled(connection))
        {
            // Before backfill, changedSinceUtc is not applied: the whole normalized meta history
            // is returned.
            ProductOrderHistorySnapshot metaHistory = LoadProductOrderHistoryFromMeta(connection, encryptionKey);
            return ProductOrderDefaults.NormalizeHistory(metaHistory).Orders ?? [];
        }

        using NpgsqlCommand command = connection.CreateCommand();
        // Ties on updated_at_utc are ordered by order_id, so repeated reads return equal-time rows
        // in the same order.
        command.CommandText = @"SELECT payload
FROM product_order_history_rows
WHERE updated_at_utc >= @changedSinceUtc
ORDER BY updated_at_utc ASC, order_id ASC;";
        command.Parameters.AddWithValue("changedSinceUtc", NormalizeTimestampUtc(changedSinceUtc));
        return ReadProductOrderRows(command, encryptionKey).Orders ?? [];
    }

    /// <summary>
    /// Loads orders in a payment window, swapping a reversed start and end the same way the VAN
    /// query does.
    /// </summary>
    public ProductOrderHistorySnapshot QueryProductOrderPaymentCandidates(DateTime startUtc, DateTime endUtc)
    {
        EnsureCreated();
        string encryptionKey = GetCurrentEncryptionKey();
        DateTime normalizedStartUtc = NormalizeTimestampUtc(startUtc);
        DateTime normalizedEndUtc = NormalizeTimestampUtc(endUtc);
        if (normalizedStartUtc > normalizedEndUtc)
        {
            (normalizedStartUtc, normalizedEndUtc) = (normalizedEndUtc, normalizedStartUtc);
        }

        using NpgsqlConnection connection = OpenConnection();
        // Before backfill this returns an empty history and does not read the meta snapshot.
        if (!AreProductOrderRowsBackfilled(connection))
        {
            return ProductOrderDefaults.CreateEmptyHistory();
        }

        return QueryProductOrderPaymentCandidateRows(connection, encryptionKey, normalizedStartUtc, normalizedEndUtc);
    }

    /// <summary>
    /// Normalizes the request, then upserts it by request_id inside a transaction. The full
    /// snapshot is stored encrypted in payload, with plain columns alongside for filtering and
    /// ordering. Returns the normalized snapshot, not the input.
    /// </summary>
    public BankTransferRefundRequestSnapshot SaveBankTransferRefundRequest(BankTransferRefundRequestSnapshot request)
    {
        EnsureCreated();
        BankTransferRefundRequestSnapshot normalized = BankTransferRefundDefaults.Normalize(request);
        string payload = JsonSerializer.Serialize(normalized, SerializerOptions);
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlTransaction transaction = connection.BeginTransaction();
        // Called inside the transaction before the write. TryUpdateBankTransferRefundRequestStatus
        // makes the same call in the same position.
        AcquireBankTransferRefundTransactionLock(connection, transaction);
        // The key is read after the lock call, so the value used for encryption is the one current
        // at write time.
        string key = GetCurrentEncryptionKey();
        using NpgsqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO bank_transfer_refund_requests
    (request_id, order_id, seat_label, owner_member_id, status,
     requested_amount, completed_amount, requested_at_utc, processed_at_utc, payload, updated_at_utc)
VALUES
    (@requestId, @orderId, @seatLabel, @ownerMemberId, @status,
     @requestedAmount, @completedAmount, @requestedAtUtc, @processedAtUtc, @payload, @updatedAtUtc)
ON CONFLICT (request_id) DO UPDATE SET
    order_id = EXCLUDED.order_id,
    seat_label = EXCLUDED.seat_label,
    owner_member_id = EXCLUDED.owner_member_id,
    status = EXCLUDED.status,
    requested_amount = EXCLUDED.requested_amount,
    completed_amount = EXCLUDED.completed_amount,
    requested_at_utc = EXCLUDED.requested_at_utc,
    processed_at_utc = EXCLUDED.processed_at_utc,
    payload = EXCLUDED.payload,
    updated_at_utc = EXCLUDED.updated_at_utc;";
        command.Parameters.AddWithValue("requestId", normalized.RequestId);
        command.Parameters.AddWithValue("orderId", normalized.OrderId);
        command.Parameters.AddWithValue("seatLabel", normalized.SeatLabel);
        command.Parameters.AddWithValue("ownerMemberId", normalized.OwnerMemberId);
        command.Parameters.AddWithValue("status", normalized.Status);
        command.Parameters.AddWithValue("requestedAmount", normalized.RequestedAmount);
        command.Parameters.AddWithValue("completedAmount", normalized.CompletedAmount);
        command.Parameters.AddWithValue("requestedAtUtc", ParseTimestampUtc(normalized.RequestedAtUtc));
        // The parameter type is set explicitly because a bare DBNull carries no type. The time
        // comes from ResolveRefundProcessedAtUtc, and a missing or unparseable value stores NULL.
        command.Parameters.Add("processedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = TryParseTimestampUtc(ResolveRefundProcessedAtUtc(normalized), out DateTime processedAtUtc) ? processedAtUtc : DBNull.Value;
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
        command.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
        command.ExecuteNonQuery();
        // If ExecuteNonQuery throws, for example on the unique violation tested by
        // IsActiveRefundRequestConflict, Commit is never reached. Disposing the uncommitted
        // transaction then rolls it back.
        transaction.Commit();
        return normalized;
    }

    /// <summary>
    /// Compare-and-set update. The row changes only if its stored status still equals
    /// expectedStatus, and the method returns false when the id is missing or the status has moved
    /// on. updated is the normalized snapshot even when nothing was written. Order, seat, owner and
    /// requested time columns are not touched.
    /// </summary>
    public bool TryUpdateBankTransferRefundRequestStatus(BankTransferRefundRequestSnapshot request, string expectedStatus, out BankTransferRefundRequestSnapshot updated)
    {
        EnsureCreated();
        BankTransferRefundRequestSnapshot normalized = BankTransferRefundDefaults.Normalize(request);
        updated = normalized;
        string payload = JsonSerializer.Serialize(normalized, SerializerOptions);
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlTransaction transaction = connection.BeginTransaction();
        AcquireBankTransferRefundTransactionLock(connection, transaction);
        string key = GetCurrentEncryptionKey();
        using NpgsqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"UPDATE bank_transfer_refund_requests
SET status = @status,
    requested_amount = @requestedAmount,
    completed_amount = @completedAmount,
    processed_at_utc = @processedAtUtc,
    payload = @payload,
    updated_at_utc = @updatedAtUtc
WHERE request_id = @requestId AND status = @expectedStatus;";
        command.Parameters.AddWithValue("requestId", normalized.RequestId);
        // expectedStatus is normalized before it is compared with the stored status column.
        command.Parameters.AddWithValue("expectedStatus", BankTransferRefundRequestStatuses.Normalize(expectedStatus));
        command.Parameters.AddWithValue("status", normalized.Status);
        command.Parameters.AddWithValue("requestedAmount", normalized.RequestedAmount);
        command.Parameters.AddWithValue("completedAmount", normalized.CompletedAmount);
        command.Parameters.Add("processedAtUtc", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = TryParseTimestampUtc(ResolveRefundProcessedAtUtc(normalized), out DateTime processedAtUtc) ? processedAtUtc : DBNull.Value;
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
        command.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
        // The return value reflects whether the WHERE clause matched at least one row. The
        // transaction is committed either way.
        bool updatedAny = command.ExecuteNonQuery() > 0;
        transaction.Commit();
        return updatedAny;
    }

    /// <summary>
    /// SQLSTATE 23505 is PostgreSQL's unique_violation code. It only counts here when the
    /// constraint name contains the active-order text, so other unique violations return false. A
    /// null constraint name is treated as empty, which also returns false.
    /// </summary>
    public static bool IsActiveRefundRequestConflict(Exception exception)
    {
        return exception is PostgresException postgresException
            && postgresException.SqlState == "23505"
            && (postgresException.ConstraintName ?? string.Empty).Contains("bank_transfer_refund_requests_active_order", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The id is normalized to at most 80 characters, and a blank result returns null without a
    /// query. A NULL or blank payload also gives null, and so can
    /// ReadBankTransferRefundRequestPayload.
    /// </summary>
    public BankTransferRefundRequestSnapshot? LoadBankTransferRefundRequest(string requestId)
    {
        EnsureCreated();
        string normalizedRequestId = InputSecurity.NormalizeIdentifier(requestId, 80, "");
        if (string.IsNullOrWhiteSpace(normalizedRequestId))
        {
            return null;
        }

        string key = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlCommand command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM bank_transfer_refund_requests WHERE request_id = @requestId LIMIT 1;";
        command.Parameters.AddWithValue("requestId", normalizedRequestId);
        string? payload = command.ExecuteScalar() as string;
        return payload is null || string.IsNullOrWhiteSpace(payload) ? null : ReadBankTransferRefundRequestPayload(payload, key);
    }

    /// <summary>
    /// Lists every request for one order, newest requested first, with ties ordered by request_id
    /// descending. A blank order id returns an empty list.
    /// </summary>
    public IReadOnlyList<BankTransferRefundRequestSnapshot> LoadBankTransferRefundRequestsForOrder(string orderId)
    {
        EnsureCreated();
        string normalizedOrderId = InputSecurity.NormalizeIdentifier(orderId, 80, "");
        if (string.IsNullOrWhiteSpace(normalizedOrderId))
        {
            return [];
        }

        string key = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlCommand command = connection.CreateCommand();
        command.CommandText = @"SELECT payload
FROM bank_transfer_refund_requests
WHERE order_id = @orderId
ORDER BY requested_at_utc DESC, request_id DESC;";
        command.Parameters.AddWithValue("orderId", normalizedOrderId);
        return ReadBankTransferRefundRequestRows(command, key);
    }

    /// <summary>
    /// Returns one page of refund requests plus the total count under the same filters.
    /// statusFilter is split by ParseDelimitedProductOrderIdentifierSet with a 40-character cap,
    /// and each part is normalized as a status.
    /// </summary>
    public BankTransferRefundRequestListSnapshot QueryBankTransferRefundRequests(
        string? statusFilter,
        DateTime? requestedSinceUtc,
        int skip,
        int take)
    {
        EnsureCreated();
        string key = GetCurrentEncryptionKey();
        HashSet<string> statuses = ((IEnumerable<string>)ParseDelimitedProductOrderIdentifierSet(statusFilter, 40))
            .Select((Func<string, string>)BankTransferRefundRequestStatuses.Normalize)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        using NpgsqlConnection connection = OpenConnection();
        // Starting with an always-true condition lets each filter append " AND ..."
        // unconditionally. The count and page commands reuse this suffix, so both apply the same
        // filters.
        StringBuilder sqlSuffix = new(" WHERE 1 = 1");
        using NpgsqlCommand countCommand = connection.CreateCommand();
        using NpgsqlCommand queryCommand = connection.CreateCommand();
        if (statuses.Count > 0)
        {
            sqlSuffix.Append(" AND status = ANY(@statuses)");
            // Each command has its own parameter collection, so every filter value is added to
            // both commands.
            countCommand.Parameters.AddWithValue("statuses", statuses.ToArray());
            queryCommand.Parameters.AddWithValue("statuses", statuses.ToArray());
        }

        if (requestedSinceUtc.HasValue)
        {
            sqlSuffix.Append(" AND requested_at_utc >= @requestedSinceUtc");
            countCommand.Parameters.AddWithValue("requestedSinceUtc", NormalizeTimestampUtc(requestedSinceUtc.Value));
            queryCommand.Parameters.AddWithValue("requestedSinceUtc", NormalizeTimestampUtc(requestedSinceUtc.Value));
        }

        countCommand.CommandText = "SELECT COUNT(*) FROM bank_transfer_refund_requests" + sqlSuffix + ";";
        // Convert.ToInt32 narrows the 64-bit COUNT result, and the invariant culture keeps the
        // conversion independent of locale.
        int totalRows = Convert.ToInt32(countCommand.ExecuteScalar() ?? 0, System.Globalization.CultureInfo.InvariantCulture);

        // Paging runs over a stable order. With skip 40 and take 20 this returns rows 41 to 60. A
        // negative skip becomes 0, and take is clamped to 1..500, so 0 becomes 1 and 1000 becomes
        // 500.
        queryCommand.CommandText = "SELECT payload FROM bank_transfer_refund_requests" + sqlSuffix + " ORDER BY requested_at_utc DESC, request_id DESC OFFSET @skip LIMIT @take;";
        queryCommand.Parameters.AddWithValue("skip", Math.Max(0, skip));
        queryCommand.Parameters.AddWithValue("take", Math.Clamp(take, 1, 500));
        return new BankTransferRefundRequestListSnapshot(ReadBankTransferRefundRequestRows(queryCommand, key), totalRows);
    }

    /// <summary>
    /// Lists requests with status "completed" whose processed time lies inclusively between start
    /// and end, oldest first. No swap is done here, so a start after the end matches nothing.
    /// </summary>
    public IReadOnlyList<BankTransferRefundRequestSnapshot> QueryCompletedBankTransferRefundRequests(DateTime startUtc, DateTime endUtc)
    {
        EnsureCreated();
        string key = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlCommand command = connection.CreateCommand();
        command.CommandText = @"SELECT payload
FROM bank_transfer_refund_requests
WHERE status = @status AND processed_at_utc >= @startUtc AND processed_at_utc <= @endUtc
ORDER BY processed_at_utc, request_id;";
        command.Parameters.AddWithValue("status", "completed");
        command.Parameters.AddWithValue("startUtc", NormalizeTimestampUtc(startUtc));
        command.Parameters.AddWithValue("endUtc", NormalizeTimestampUtc(endUtc));
        return ReadBankTransferRefundRequestRows(command, key);
    }

    public IReadOnlyList<BankTransferRefundRequestSnapshot> LoadBlockingBankTransferRefundRequests()
    {
        EnsureCreated();
        string key = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlCommand command = connection.CreateCommand();
        // Only requests with status requested, approved or completed are returned, newest first.
        // Any other status is excluded.
        command.CommandText = @"SELECT payload
FROM bank_transfer_refund_requests
WHERE status = ANY(@statuses)
ORDER BY requested_at_utc DESC, request_id DESC;";
        command.Parameters.AddWithValue("statuses", new[] { "requested", "approved", "completed" });
        return ReadBankTransferRefundRequestRows(command, key);
    }

    /// <summary>
    /// Picks the time written to processed_at_utc: completed first, then rejected, then approved. A
    /// request with a completed time and a rejected time uses the completed one. If all three are
    /// blank, ApprovedAtUtc is returned as it is.
    /// </summary>
    private static string? ResolveRefundProcessedAtUtc(BankTransferRefundRequestSnapshot request)
    {
        if (!string.IsNullOrWhiteSpace(request.CompletedAtUtc))
        {
            return request.CompletedAtUtc;
        }

        if (!string.IsNullOrWhiteSpace(request.RejectedAtUtc))
        {
            return request.RejectedAtUtc;
        }

        return request.ApprovedAtUtc;
    }

    /// <summary>
    /// Decrypts each row's first column in turn. Payloads for which
    /// ReadBankTransferRefundRequestPayload returns null are skipped, so the list can be shorter
    /// than the row count.
    /// </summary>
    private static IReadOnlyList<BankTransferRefundRequestSnapshot> ReadBankTransferRefundRequestRows(NpgsqlCommand command, string key)
    {
        var requests = new List<BankTransferRefundRequestSnapshot>();
        using NpgsqlDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            BankTransferRefundRequestSnapshot? request = ReadBankTransferRefundRequestPayload(reader.GetString(0), key);
            if (request is not null)
            {
                requests.Add(request);
            }
        }

        return requests;
    }
}

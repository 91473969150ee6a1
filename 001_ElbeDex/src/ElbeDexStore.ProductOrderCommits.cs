/*
 * Stores and reads product orders, bank-transfer refund requests, the kiosk board, seat layouts
 * and database clock values in PostgreSQL, with most payloads kept as JSON encrypted under the
 * current encryption key. Each order write follows the same path: it checks the backfill flag,
 * opens a transaction, takes locks, and loads the existing order row for update. It then runs
 * coupon and mileage accounting, which may return a changed order. Last, it upserts the order
 * rows, adds cash vault entries, stamps saved-at meta keys with one shared timestamp, and commits.
 * Reads decrypt each row with the current key. The strict query throws on a bad row, while the
 * tolerant query collects the ids of unreadable rows. Refund key rotation runs inside a
 * transaction supplied by the caller.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Must run inside the caller's transaction. It takes the advisory lock first and then locks
    /// every row with FOR UPDATE, so other refund writers block until that transaction ends.
    /// </summary>
    private static void RewriteBankTransferRefundRequestsForKeyRotation(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string previousKey,
        string newKey)
    {
        // Re-encrypt every refund request that is readable with either key
        // under the new key; unreadable requests are left untouched.
        AcquireBankTransferRefundTransactionLock(connection, transaction);
        // The rows are buffered in memory because the reader has to be disposed before the UPDATE
        // commands can run on the same Npgsql connection.
        var requests = new List<(string RequestId, BankTransferRefundRequestSnapshot Snapshot)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // ORDER BY request_id makes the row locks be taken in a stable order.
            command.CommandText = "SELECT request_id, payload FROM bank_transfer_refund_requests ORDER BY request_id FOR UPDATE;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var requestId = reader.GetString(0);
                var payload = reader.GetString(1);
                // The previous key is tried first, and a row that is already under the new key
                // falls through to the second attempt. Such a row is still rewritten, so each row
                // may be decrypted up to twice.
                var snapshot = TryReadBankTransferRefundRequestPayload(payload, previousKey)
                    ?? TryReadBankTransferRefundRequestPayload(payload, newKey);
                if (snapshot is not null)
                {
                    requests.Add((requestId, snapshot));
                }
            }
        }

        foreach (var request in requests)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE bank_transfer_refund_requests SET payload = @payload, updated_at_utc = @updatedAtUtc WHERE request_id = @requestId;";
            command.Parameters.AddWithValue("requestId", request.RequestId);
            command.Parameters.AddWithValue(
                "payload",
                EncryptionServices.Encrypt(JsonSerializer.Serialize(request.Snapshot, SerializerOptions), newKey));
            // Every readable row gets a fresh updated_at_utc, even if it was already encrypted
            // under the new key.
            command.Parameters.AddWithValue("updatedAtUtc", DateTime.UtcNow);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// This is a transaction-scoped advisory lock keyed by a hash of the table name. PostgreSQL
    /// releases it at commit or rollback, so there is no unlock call.
    /// </summary>
    private static void AcquireBankTransferRefundTransactionLock(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT pg_advisory_xact_lock(hashtext('bank_transfer_refund_requests'));";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Catches every exception, not only decryption errors. A null result can mean the payload
    /// would not decrypt, the JSON was invalid, or the JSON was the literal null.
    /// </summary>
    private static BankTransferRefundRequestSnapshot? TryReadBankTransferRefundRequestPayload(
        string payload,
        string key)
    {
        try
        {
            return ReadBankTransferRefundRequestPayload(payload, key);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decrypts with the given key and then deserializes. A JSON null yields null without
    /// normalizing, and any other value goes through the refund defaults normalizer.
    /// </summary>
    private static BankTransferRefundRequestSnapshot? ReadBankTransferRefundRequestPayload(
        string payload,
        string key)
    {
        var decoded = JsonSerializer.Deserialize<BankTransferRefundRequestSnapshot>(
            EncryptionServices.Decrypt(payload, key),
            SerializerOptions);
        return decoded is null ? null : BankTransferRefundDefaults.Normalize(decoded);
    }
    /// <summary>
    /// Strict variant: a row that fails to decrypt or deserializes to null throws, so one bad row
    /// aborts the whole result. The method at 123 skips such rows instead.
    /// </summary>
    public IReadOnlyList<ProductOrderRecordSnapshot> QueryBankTransferProcessedOrders(DateTime processedSinceUtc)
    {
        EnsureCreated();
        var currentKey = GetCurrentEncryptionKey();
        var normalizedProcessedSinceUtc = NormalizeTimestampUtc(processedSinceUtc);

        using var connection = OpenConnection();
        // Returns an empty list, rather than throwing, when the backfill check reports false.
        if (!AreProductOrderRowsBackfilled(connection))
        {
            return Array.Empty<ProductOrderRecordSnapshot>();
        }

        using var command = connection.CreateCommand();
        // Rows with a NULL processed time are excluded and the lower bound is inclusive. Rows come
        // newest first, with order_id as a descending tie-break so the order is stable.
        command.CommandText = """
            SELECT payload
            FROM product_order_history_rows
            WHERE bank_transfer_processed_at_utc IS NOT NULL
              AND bank_transfer_processed_at_utc >= @processedSinceUtc
            ORDER BY bank_transfer_processed_at_utc DESC, order_id DESC;
            """;
        command.Parameters.AddWithValue("processedSinceUtc", normalizedProcessedSinceUtc);

        var orders = new List<ProductOrderRecordSnapshot>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Decryption and JSON errors propagate as they are. Only a null deserialization result
            // is turned into InvalidOperationException.
            var order = JsonSerializer.Deserialize<ProductOrderRecordSnapshot>(
                EncryptionServices.Decrypt(reader.GetString(0), currentKey),
                SerializerOptions)
                ?? throw new InvalidOperationException("Bank transfer processed order payload could not be read.");
            orders.Add(ProductOrderDefaults.NormalizeRecord(order));
        }

        return orders;
    }

    /// <summary>
    /// Tolerant variant of the query above. It returns the readable orders in the same newest-first
    /// order and reports the skipped row ids through the out list.
    /// </summary>
    public IReadOnlyList<ProductOrderRecordSnapshot> QueryBankTransferProcessedOrdersSkippingUnreadable(
        DateTime processedSinceUtc,
        out IReadOnlyList<string> unreadableOrderIds)
    {
        EnsureCreated();
        var currentKey = GetCurrentEncryptionKey();
        var normalizedProcessedSinceUtc = NormalizeTimestampUtc(processedSinceUtc);
        var unreadableIds = new List<string>();
        // The out list is bound before the early return, so callers get a non-null, empty list
        // even when the backfill check fails.
        unreadableOrderIds = unreadableIds;

        using var connection = OpenConnection();
        if (!AreProductOrderRowsBackfilled(connection))
        {
            return Array.Empty<ProductOrderRecordSnapshot>();
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT order_id, payload
            FROM product_order_history_rows
            WHERE bank_transfer_processed_at_utc IS NOT NULL
              AND bank_transfer_processed_at_utc >= @processedSinceUtc
            ORDER BY bank_transfer_processed_at_utc DESC, order_id DESC;
            """;
        command.Parameters.AddWithValue("processedSinceUtc", normalizedProcessedSinceUtc);

        var orders = new List<ProductOrderRecordSnapshot>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var orderId = reader.GetString(0);
            ProductOrderRecordSnapshot? order;
            try
            {
                order = JsonSerializer.Deserialize<ProductOrderRecordSnapshot>(
                    EncryptionServices.Decrypt(reader.GetString(1), currentKey),
                    SerializerOptions);
            }
            catch (Exception exception) when (IsUnreadableStoredPayloadException(exception))
            {
                // A poisoned or old wrong-key row must not suppress every
                // settlement that precedes it in the newest-first scan.
                order = null;
            }

            // Both swallowed exceptions and a payload that deserializes to JSON null end up here.
            if (order is null)
            {
                // Keep only the public row discriminator for operator recovery;
                // the encrypted payload continues to stay in the database.
                unreadableIds.Add(InputSecurity.NormalizeIdentifier(orderId));
                continue;
            }

            orders.Add(ProductOrderDefaults.NormalizeRecord(order));
        }

        return orders;
    }

    /// <summary>
    /// Classifies an exception as a payload that cannot be read: a cryptographic, format, JSON or
    /// encrypted-payload-format error. Any other type returns false.
    /// </summary>
    public static bool IsUnreadableStoredPayloadException(Exception exception)
    {
        return exception is CryptographicException
            or FormatException
            or JsonException
            or EncryptedPayloadFormatException;
    }

    /// <summary>
    /// A deposit amount of 0 makes the core skip the excess-payment branch, so no member is
    /// credited and no coupon is saved.
    /// </summary>
    public bool TrySaveProductOrderRecord(ProductOrderRecordSnapshot order)
        => TrySaveProductOrderRecordCore(order, 0L, string.Empty, null, out _, false);

    /// <summary>
    /// The deposit must be strictly greater than the due amount. For example, with 10000 due, a
    /// deposit of 10000 throws, while 12000 passes and the core applies the excess using 12000.
    /// </summary>
    public bool TrySaveBankTransferOrderWithExcess(
        ProductOrderRecordSnapshot order,
        long depositedAmount,
        string excessDisposition,
        TimeCouponSnapshot? newTimeCoupon,
        out MemberProfileSnapshot? creditedMember,
        bool createGuestWaitingTicket = false)
    {
        if (depositedAmount <= ProductOrderDefaults.GetBankTransferDueAmount(order))
        {
            throw new MemberMileageTransactionConflictException("초과 입금 금액이 올바르지 않습니다.");
        }
        return TrySaveProductOrderRecordCore(
            order,
            depositedAmount,
            excessDisposition,
            newTimeCoupon,
            out creditedMember,
            createGuestWaitingTicket);
    }

    /// <summary>
    /// Returns false, without throwing, for a blank order id or when the backfill check fails.
    /// Otherwise all work happens in one transaction and the method returns true. creditedMember is
    /// cleared first so it is assigned on every return path.
    /// </summary>
    private bool TrySaveProductOrderRecordCore(
        ProductOrderRecordSnapshot order,
        long bankTransferDepositAmount,
        string excessDisposition,
        TimeCouponSnapshot? newTimeCoupon,
        out MemberProfileSnapshot? creditedMember,
        bool createGuestWaitingTicket)
    {
        creditedMember = null;
        EnsureCreated();
        if (string.IsNullOrWhiteSpace(order.OrderId))
        {
            return false;
        }
        var normalizedOrder = ProductOrderDefaults.NormalizeRecord(order);
        // The id is checked again after normalization, because normalizing can leave it blank.
        if (string.IsNullOrWhiteSpace(normalizedOrder.OrderId))
        {
            return false;
        }

        using var connection = OpenConnection();
        // Refuse to commit row-level updates while the product order rows
        // have not been backfilled.
        if (!AreProductOrderRowsBackfilled(connection))
        {
            return false;
        }
        using var transaction = connection.BeginTransaction();
        // Locks are taken as reward marketing lock, then time coupon owner lock, then the order
        // row. Keeping this order consistent across writers lowers the chance of a lock-order
        // deadlock.
        AcquireRewardMarketingTransactionLock(connection, transaction);
        var currentKey = GetCurrentEncryptionKey();
        if (newTimeCoupon is not null)
        {
            AcquireTimeCouponOwnerLocks(connection, transaction, [newTimeCoupon]);
        }
        // One timestamp is shared by the accounting steps, the cash vault entries and the meta
        // marker.
        var committedAtUtc = DateTime.UtcNow;
        // The stored order is read before accounting, so both accounting steps and the
        // selling-transition check compare against the state before this save.
        var existingOrderForSellingTransition = LoadProductOrderForUpdate(
            connection,
            transaction,
            currentKey,
            normalizedOrder.OrderId);
        ValidateStaffMealAllowanceOrder(
            normalizedOrder,
            existingOrderForSellingTransition,
            connection,
            transaction,
            currentKey);
        normalizedOrder = ApplyRewardDiscountCouponOrderAccounting(
            connection,
            transaction,
            currentKey,
            existingOrderForSellingTransition,
            normalizedOrder,
            committedAtUtc);
        // Mileage accounting runs on the order returned by coupon accounting, so the two calls
        // depend on this order.
        normalizedOrder = ApplyProductMileageOrderAccounting(
            connection,
            transaction,
            currentKey,
            existingOrderForSellingTransition,
            normalizedOrder,
            committedAtUtc);
        if (bankTransferDepositAmount > 0)
        {
            creditedMember = ApplyBankTransferExcessPayment(
                connection,
                transaction,
                currentKey,
                existingOrderForSellingTransition,
                normalizedOrder,
                bankTransferDepositAmount,
                excessDisposition,
                committedAtUtc);
            // A new time coupon is saved only inside the positive-deposit branch. When the deposit
            // is not positive, its owner is still locked but nothing is written for it.
            if (newTimeCoupon is not null)
            {
                SaveBankTransferExcessTimeCoupon(
                    connection,
                    transaction,
                    currentKey,
                    normalizedOrder,
                    newTimeCoupon,
                    committedAtUtc,
                    createGuestWaitingTicket);
            }
        }
        var isProvenSellingTransition = IsProvenEquipmentSellingTransition(
            existingOrderForSellingTransition,
            normalizedOrder);
        // Suppression applies only when the order qualifies and no cash vault source event exists
        // yet for its rental-payment id. That check runs inside this transaction.
        var suppressEquipmentRentalSaleWithoutOriginalLedger =
            ShouldSuppressEquipmentRentalSaleWithoutOriginalLedger(normalizedOrder)
            && !CashVaultSourceEventExists(
                connection,
                transaction,
                BuildEquipmentRentalPaymentSourceEventId(normalizedOrder.OrderId));
        UpsertProductOrderRows(
            connection,
            transaction,
            new ProductOrderHistorySnapshot([normalizedOrder]),
            currentKey,
            forceRewrite: false,
            rowRewriteOrderIds: null);
        InsertAuthoritativeCashVaultEntries(
            connection,
            transaction,
            currentKey,
            CashVaultAuthoritativeEntryBuilder.BuildForProductOrder(
                normalizedOrder,
                committedAtUtc,
                isProvenSellingTransition,
                suppressEquipmentRentalSaleWithoutOriginalLedger));
        // The round-trip "O" format with the invariant culture writes an ISO 8601 timestamp that
        // parses the same way everywhere.
        UpsertMeta(
            connection,
            transaction,
            LastProductOrdersSavedKey,
            committedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        // If any step before this throws, disposing the transaction rolls everything back.
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Saves a batch. It returns false for an empty or null list, a blank id, or a failed backfill
    /// check. It throws when two ids match after trimming, ignoring case; for example, "A1" and "
    /// a1 " count as duplicates.
    /// </summary>
    public bool TrySaveProductCatalogAndProductOrderRecords(
        ProductCatalogSnapshot catalog,
        IReadOnlyList<ProductOrderRecordSnapshot> orders)
    {
        EnsureCreated();
        var normalizedOrders = (orders ?? Array.Empty<ProductOrderRecordSnapshot>())
            .Where(static order => order is not null)
            .ToList();
        if (normalizedOrders.Count == 0
            || normalizedOrders.Any(static order => string.IsNullOrWhiteSpace(order.OrderId)))
        {
            return false;
        }

        var duplicateOrderIds = normalizedOrders
            .GroupBy(static order => order.OrderId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Count() > 1)
            .Select(static group => group.Key)
            .ToList();
        if (duplicateOrderIds.Count > 0)
        {
            // A duplicate order id in one request is ambiguous.
            // Reject the request rather than choosing a winner.
            throw new ArgumentException(
                "Duplicate product order ids are not allowed: "
                + string.Join(", ", duplicateOrderIds),
                nameof(orders));
        }
        // Orders are sorted by id, ignoring case, so concurrent batches load and lock rows in the
        // same order.
        var normalizedOrdersList = normalizedOrders
            .Select(ProductOrderDefaults.NormalizeRecord)
            .OrderBy(static order => order.OrderId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Image externalizing and thumbnail generation run before the connection opens, so they
        // are not part of the database transaction.
        var normalizedCatalog = ProductCatalogDefaults.NormalizeCatalog(
            ProductImageAssetStore.ExternalizeCatalogImages(
                catalog,
                out var storedCatalogImageFailure));
        ProductImageAssetStore.EnsureCatalogImageThumbnails(normalizedCatalog);
        using var connection = OpenConnection();
        if (!AreProductOrderRowsBackfilled(connection))
        {
            return false;
        }

        using var transaction = connection.BeginTransaction();
            AcquireRewardMarketingTransactionLock(connection, transaction);
            var currentKey = GetCurrentEncryptionKey();

            var persistedAtUtc = DateTime.UtcNow;

            RewriteProductCatalog(connection, transaction, normalizedCatalog, currentKey);
        // The dictionary is keyed by id, ignoring case, so the cash vault projection below finds
        // each order's flag.
        var provenEquipmentSellingTransitions = new Dictionary<string, bool>(
            StringComparer.OrdinalIgnoreCase);
        // Each order is loaded and accounted in sorted order, and the result replaces the list
        // entry. Later orders see the accounting writes of earlier ones within the same
        // transaction.
        for (var index = 0; index < normalizedOrdersList.Count; index++)
        {
            var order = normalizedOrdersList[index];
            var existingOrderForSellingTransition = LoadProductOrderForUpdate(
                connection,
                transaction,
                currentKey,
                order.OrderId);
            order = ApplyRewardDiscountCouponOrderAccounting(
                connection,
                transaction,
                currentKey,
                existingOrderForSellingTransition,
                order,
                persistedAtUtc);
            order = ApplyProductMileageOrderAccounting(
                connection,
                transaction,
                currentKey,
                existingOrderForSellingTransition,
                order,
                persistedAtUtc);
            normalizedOrdersList[index] = order;
            provenEquipmentSellingTransitions[order.OrderId] =
                IsProvenEquipmentSellingTransition(existingOrderForSellingTransition, order);
        }
        // The existing rental-payment source event ids are loaded once for the whole batch. The
        // single-order path queries them per order instead.
        var existingEquipmentRentalPaymentSourceEventIds =
            LoadEquipmentRentalPaymentSourceEventIds(connection, transaction);
        UpsertProductOrderRows(
            connection,
            transaction,
            new ProductOrderHistorySnapshot(normalizedOrdersList),
            currentKey,
            forceRewrite: false,
            rowRewriteOrderIds: null);
        InsertAuthoritativeCashVaultEntries(
            connection,
            transaction,
            currentKey,
            normalizedOrdersList.SelectMany(order =>
            {
                // An order missing from the map counts as having no proven selling transition.
                var hasSellingTransition = provenEquipmentSellingTransitions
                    .TryGetValue(order.OrderId, out var proven) && proven;
                var hasExistingRentalLedger = existingEquipmentRentalPaymentSourceEventIds.Contains(
                    BuildEquipmentRentalPaymentSourceEventId(order.OrderId));
                return CashVaultAuthoritativeEntryBuilder.BuildForProductOrder(
                    order,
                    persistedAtUtc,
                    hasSellingTransition,
                    ShouldSuppressEquipmentRentalSaleWithoutOriginalLedger(order) && !hasExistingRentalLedger);
            }));
        // Both meta keys get the same persisted time.
        var persistedAtText = persistedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        UpsertMeta(connection, transaction, LastProductCatalogSavedKey, persistedAtText);
        UpsertMeta(connection, transaction, LastProductOrdersSavedKey, persistedAtText);
        transaction.Commit();
        // Pruning runs after the commit and its errors are swallowed, so an image cleanup failure
        // cannot turn a committed save into a failure.
        try { ProductImageAssetStore.PruneUnreferencedLocalProductImages(normalizedCatalog); } catch { }
        return true;
    }

    /// <summary>
    /// Commits an order paid with time coupons. It is idempotent: if the stored order already shows
    /// deducted minutes or amount, it returns true with alreadyCommitted set and the current stored
    /// coupons, and writes nothing.
    /// </summary>
    public bool TryCommitProductTimePaymentOrder(
        ProductCatalogSnapshot catalog,
        ProductOrderRecordSnapshot order,
        IReadOnlyList<TimeCouponSnapshot> expectedOwnerCoupons,
        IReadOnlyList<TimeCouponSnapshot> updatedOwnerCoupons,
        string ownerType,
        string ownerId,
        out ProductOrderRecordSnapshot savedOrder,
        out IReadOnlyList<TimeCouponSnapshot> savedOwnerCoupons,
        out bool alreadyCommitted)
    {
        EnsureCreated();
        savedOrder = ProductOrderDefaults.NormalizeRecord(order);
        // This throws before the remaining out values are set, which is allowed because the method
        // exits by exception.
        if (savedOrder.ProductMileageUsedAmount > 0)
        {
            throw new ProductMileageConflictException("상품마일리지는 시간결제와 함께 사용할 수 없습니다.");
        }
        savedOwnerCoupons = Array.Empty<TimeCouponSnapshot>();
        alreadyCommitted = false;
        if (string.IsNullOrWhiteSpace(savedOrder.OrderId))
        {
            return false;
        }

        var normalizedOwnerType = NormalizeTimeCouponLookupOwnerType(ownerType);
        var normalizedOwnerId = NormalizeTimeCouponLookupOwnerId(normalizedOwnerType, ownerId);
        if (string.IsNullOrWhiteSpace(normalizedOwnerId))
        {
            throw new InvalidOperationException("Product time payment owner id is required.");
        }
        var expectedCoupons = (expectedOwnerCoupons ?? Array.Empty<TimeCouponSnapshot>())
            .Where(static coupon => coupon is not null)
            .ToList();
        var updatedCoupons = (updatedOwnerCoupons ?? Array.Empty<TimeCouponSnapshot>())
            .Where(static coupon => coupon is not null)
            .ToList();
        // Every updated coupon needs an id, the same owner, and an id unique ignoring case;
        // otherwise the method throws. For example, "C1" and "c1" make TryAdd fail.
        var updatedById = new Dictionary<string, TimeCouponSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var coupon in updatedCoupons)
        {
            if (string.IsNullOrWhiteSpace(coupon!.CouponId)
                || !IsSameTimeCouponOwner(coupon!, normalizedOwnerType, normalizedOwnerId)
                || !updatedById.TryAdd(coupon.CouponId, coupon!))
            {
                throw new InvalidOperationException("Product time payment contains an invalid or duplicate owner coupon.");
            }
        }

        var currentKey = GetCurrentEncryptionKey();
        var normalizedCatalog = ProductCatalogDefaults.NormalizeCatalog(
            ProductImageAssetStore.ExternalizeCatalogImages(
                catalog,
                out var storedCatalogImageFailure));
        ProductImageAssetStore.EnsureCatalogImageThumbnails(normalizedCatalog);
        using var connection = OpenConnection();
        if (!AreProductOrderRowsBackfilled(connection))
        {
            return false;
        }
        using var transaction = connection.BeginTransaction();
        // Two lock keys, one for the owner and one for the lowercased order id, make concurrent
        // commits for the same owner or the same order run one at a time.
        AcquireFinalSettlementCommitLocks(
            connection,
            transaction,
            [
                CreateFinalSettlementOwnerLockKey(normalizedOwnerType, normalizedOwnerId),
                "product-time-payment-order:" + savedOrder.OrderId.ToLowerInvariant()
            ]);
        var existingOrder = LoadProductOrderForUpdate(
            connection,
            transaction,
            currentKey,
            savedOrder.OrderId);
        if (existingOrder is not null)
        {
            var normalizedExistingOrder = ProductOrderDefaults.NormalizeRecord(existingOrder);
            // Math.Max clamps negative values to zero, so only positive deducted values mark the
            // order as already committed.
            if (Math.Max(0, normalizedExistingOrder.TimePaymentDeductedMinutes) > 0
                || Math.Max(0, normalizedExistingOrder.TimePaymentDeductedAmount) > 0)
            {
                alreadyCommitted = true;
                savedOrder = normalizedExistingOrder;
                savedOwnerCoupons = LoadTimeCouponsForOwnerForSettlementCommit(
                    connection,
                    transaction,
                    currentKey,
                    normalizedOwnerType,
                    normalizedOwnerId);
                // This transaction only read data. Committing it releases the locks.
                transaction.Commit();
                return true;
            }
            // A null status is treated as empty. Both spellings, "canceled" and "cancelled", are
            // matched ignoring case.
            var existingStatus = (normalizedExistingOrder.Status ?? string.Empty).Trim();
            if (string.Equals(existingStatus, "canceled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(existingStatus, "cancelled", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("취소된 주문에는 시간결제를 적용할 수 없습니다.");
            }
            if (normalizedExistingOrder.IsPrepaid)
            {
                throw new InvalidOperationException("이미 결제된 주문에는 시간결제를 적용할 수 없습니다.");
            }
        }

        var existingCoupons = LoadTimeCouponsForOwnerForSettlementCommit(
            connection,
            transaction,
            currentKey,
            normalizedOwnerType,
            normalizedOwnerId);
        EnsureFinalSettlementOwnerCouponsAreCurrent(
            existingCoupons,
            expectedCoupons,
            normalizedOwnerType,
            normalizedOwnerId);
        // The updated set must match the stored set exactly: the same count, every stored id
        // present, and no MutationVersion lower. For example, stored C1 v5 with updated C1 v4
        // throws, while v5 or v6 passes. Because updated ids are unique, equal counts rule out
        // extra ids.
        if (existingCoupons.Count != updatedById.Count
            || existingCoupons.Any(coupon => !updatedById.TryGetValue(coupon.CouponId, out var updated)
                || updated.MutationVersion < coupon.MutationVersion))
        {
            throw new TimeCouponConcurrencyException("Owner time coupons changed while the product order was being prepared. Please retry.");
        }

        var committedAtUtc = DateTime.UtcNow;
        // The catalog, coupons, order, cash vault entries and meta markers are all written in this
        // one transaction.
        RewriteProductCatalog(connection, transaction, normalizedCatalog, currentKey);
        foreach (var coupon in updatedCoupons)
        {
            UpsertTimeCoupon(connection, transaction, coupon!, currentKey, allowCounterRefundRestore: false);
        }
        UpsertProductOrderRows(
            connection,
            transaction,
            new ProductOrderHistorySnapshot([savedOrder]),
            currentKey,
            forceRewrite: false,
            rowRewriteOrderIds: null);
        // Unlike the other two save paths, the selling transition is always false here. The
        // suppression flag comes from the order alone, without checking for an existing
        // rental-payment source event.
        InsertAuthoritativeCashVaultEntries(
            connection,
            transaction,
            currentKey,
            CashVaultAuthoritativeEntryBuilder.BuildForProductOrder(
                savedOrder,
                committedAtUtc,
                false,
                ShouldSuppressEquipmentRentalSaleWithoutOriginalLedger(savedOrder)));
        var persistedAtText = committedAtUtc.ToString(
            "O",
            System.Globalization.CultureInfo.InvariantCulture);
        UpsertMeta(connection, transaction, LastProductCatalogSavedKey, persistedAtText);
        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, persistedAtText);
        UpsertMeta(connection, transaction, LastProductOrdersSavedKey, persistedAtText);
        transaction.Commit();
        // Returns the caller's filtered updated coupons rather than reloading them from the
        // database.
        savedOwnerCoupons = updatedCoupons;
        try { ProductImageAssetStore.PruneUnreferencedLocalProductImages(normalizedCatalog); } catch { }
        return true;
    }

    /// <summary>
    /// A missing or blank meta value returns the default board. Otherwise the value is decrypted
    /// with the current key. If that fails, the stored text is parsed as plain JSON, and if that
    /// also throws, the exception propagates.
    /// </summary>
    public KioskBoardSnapshot LoadKioskBoard()
    {
        EnsureCreated();
        var currentKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", KioskBoardMetaKey);

        // A value that is not a string, such as a database null, also yields the default board.
        if (command.ExecuteScalar() is not string serialized || string.IsNullOrWhiteSpace(serialized))
        {
            return KioskBoardDefaults.CreateDefault();
        }

        try
        {
            var decoded = EncryptionServices.Decrypt(serialized, currentKey);
            return KioskBoardDefaults.Normalize(
                JsonSerializer.Deserialize<KioskBoardSnapshot>(decoded, SerializerOptions));
        }
        catch
        {
            return KioskBoardDefaults.Normalize(
                JsonSerializer.Deserialize<KioskBoardSnapshot>(serialized, SerializerOptions));
        }
    }

    public IReadOnlyList<SeatLayoutSnapshot> SaveSeatLayouts(IEnumerable<SeatLayoutSnapshot> seats)
    {
        EnsureCreated();
        var currentKey = GetCurrentEncryptionKey();

        // The input is enumerated once into a list. A null sequence makes Select throw
        // ArgumentNullException.
        var normalized = seats.Select(NormalizeSeatLayoutForSave).ToList();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Delta upsert: the saved-at marker only moves when the delta
        // actually wrote something.
        if (UpsertSeatLayoutsDelta(connection, transaction, normalized, currentKey))
        {
            UpsertMeta(
                connection,
                transaction,
                LastSeatLayoutsSavedKey,
                DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }

        // The commit happens even when the delta wrote nothing, and the normalized list is
        // returned in either case.
        transaction.Commit();
        return normalized;
    }

    public DateTime GetDatabaseUtcNow()
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The database time is read as epoch milliseconds, so the bigint cast reduces it to whole
        // milliseconds.
        command.CommandText = """
            SELECT (EXTRACT(EPOCH FROM CURRENT_TIMESTAMP) * 1000)::bigint;
            """;
        // FromUnixTimeMilliseconds gives a UTC-based offset, and UtcDateTime returns it with
        // DateTimeKind.Utc.
        var databaseNowUtc = DateTimeOffset.FromUnixTimeMilliseconds(
            Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture));
        return databaseNowUtc.UtcDateTime;
    }

    public (DateTime DatabaseUtcNow, DateTime DatabaseLocalNow) GetDatabaseClockSnapshot()
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Read both clocks from the same PostgreSQL statement so we can
        // derive the active display offset without a second round trip.
        command.CommandText = """
            SELECT (EXTRACT(EPOCH FROM CURRENT_TIMESTAMP) * 1000)::bigint,
                   (EXTRACT(EPOCH FROM LOCALTIMESTAMP) * 1000)::bigint;
            """;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("Database clock is unavailable.");
        }

        var utcMilliseconds = reader.GetInt64(0);
        var localMilliseconds = reader.GetInt64(1);
        var databaseNowUtc = DateTimeOffset.FromUnixTimeMilliseconds(utcMilliseconds).UtcDateTime;
        // The kind is set to Unspecified because this value is wall-clock time in the session time
        // zone, not UTC.
        var databaseLocalNow = DateTime.SpecifyKind(
            DateTimeOffset.FromUnixTimeMilliseconds(localMilliseconds).UtcDateTime,
            DateTimeKind.Unspecified);
        return (databaseNowUtc, databaseLocalNow);
    }

}

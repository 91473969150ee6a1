/*
 * Reads, searches and writes the kiosk cash ledger, whose rows in kiosk_cash_events hold encrypted
 * JSON payloads, and rebuilds cash vault entries from other stored records. A query runs the SQL
 * filters, decrypts each row, adds cash-in and cash-out totals by payment id, then filters by
 * search terms in memory before it sums and pages the results. Adjustments and key rotation take
 * the ledger transaction lock before they read balances or rewrite rows. Vault recovery is
 * throttled twice: by an instance timestamp under a lock and by a checkpoint kept in meta storage.
 * It reloads source rows changed since that checkpoint and writes entries and meta values in one
 * transaction.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private static KioskCashEventQueryResult QueryKioskCashEventsWithSearch(
        NpgsqlConnection connection,
        string encryptionKey,
        KioskCashEventQueryRequest query,
        DateTime startAtUtc,
        DateTime endAtUtc,
        string lastRefillAtUtc,
        string lastCollectAtUtc)
    {
        // Search text is split on spaces with empty pieces dropped, and only the first 8 terms are
        // kept; null or blank text gives no terms, so every fetched event matches.
        string[] searchTerms = (query.SearchText ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(8)
            .ToArray();

        var matchedEvents = new List<KioskCashEventSnapshot>();
        using var command = connection.CreateCommand();
        // Only kiosk, time range and the optional device and event kinds are filtered in SQL; an
        // empty string parameter turns its kind filter off. Rows come newest first, and row_key
        // breaks ties between equal timestamps.
        command.CommandText =
@"SELECT payload
FROM kiosk_cash_events
WHERE kiosk_id = @kioskId
  AND created_at_utc >= @startAtUtc
  AND created_at_utc <= @endAtUtc
  AND (@deviceKind = '' OR device_kind = @deviceKind)
  AND (@eventKind = '' OR event_kind = @eventKind)
ORDER BY created_at_utc DESC, row_key DESC;";
        ApplyKioskCashEventQueryParameters(command, query, startAtUtc, endAtUtc);

        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Payloads that deserialize to null are skipped. Decryption or JSON errors are not
                // caught here and end the whole query.
                KioskCashEventSnapshot? snapshot = ReadKioskCashEventPayload(reader.GetString(0), encryptionKey);
                if (snapshot != null)
                {
                    matchedEvents.Add(snapshot);
                }
            }
        }

        // Enrichment runs before the search so that correlated cash amounts can be matched by
        // search terms too.
        matchedEvents = EnrichKioskCashPurchaseFlows(connection, matchedEvents, encryptionKey, query.KioskId, startAtUtc, endAtUtc);

        // The search runs over every fetched event, not just one page, so the count and the sums
        // below cover the whole filtered set.
        var searchedEvents = matchedEvents
            .Where(snapshot => MatchesKioskCashEventSearch(snapshot, searchTerms))
            .ToList();
        // Only positive amounts are added, and each total is clamped to 0..int.MaxValue before it
        // is narrowed to int.
        int cashInSum = (int)Math.Clamp(searchedEvents.Where(item => item.CashReceivedAmount > 0).Sum(item => item.CashReceivedAmount), 0L, int.MaxValue);
        int cashOutSum = (int)Math.Clamp(searchedEvents.Where(item => item.ExpectedChangeAmount > 0).Sum(item => item.ExpectedChangeAmount), 0L, int.MaxValue);
        int chargeTotal = (int)Math.Clamp(searchedEvents.Where(item => item.PurchaseAmount > 0).Sum(item => item.PurchaseAmount), 0L, int.MaxValue);
        // A negative offset is raised to 0 by Math.Max before skipping. The page is then cut from
        // the searched list, and TotalCount is the full searched count.
        int pageOffset = CalculateQueryPageOffset(query.Page, query.PageSize);
        return new KioskCashEventQueryResult(
            searchedEvents.Skip(Math.Max(0, pageOffset)).Take(query.PageSize).ToList(),
            searchedEvents.Count,
            query.Page,
            query.PageSize,
            cashInSum,
            cashOutSum)
        {
            PurchaseAmount = chargeTotal,
            LastRefillAtUtc = lastRefillAtUtc,
            LastCollectAtUtc = lastCollectAtUtc
        };
    }

    /// <summary>
    /// Terms combine with AND: each term must be an ordinal, case-insensitive substring of one
    /// combined text built from the event.
    /// </summary>
    private static bool MatchesKioskCashEventSearch(KioskCashEventSnapshot snapshot, string[] searchTerms)
    {
        if (searchTerms.Length == 0)
        {
            return true;
        }

        // Each amount is written twice, raw and with the N0 group format under the invariant
        // culture, so a bill of 10000 adds "10000 10,000" and either form matches. Display names
        // are included as well, so the shown label of a kind can be searched too.
        string haystack = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{snapshot.CreatedAtUtc} {snapshot.EventKind} {KioskCashEventKinds.GetDisplayName(snapshot.EventKind)} {snapshot.DeviceKind} {KioskCashDeviceKinds.GetDisplayName(snapshot.DeviceKind)} {snapshot.Note} {snapshot.OperatorName} {snapshot.BillAmount} {snapshot.BillAmount:N0} {snapshot.CountDelta} {snapshot.AmountDelta} {snapshot.AmountDelta:N0} {snapshot.PurchaseAmount} {snapshot.PurchaseAmount:N0} {snapshot.CashReceivedAmount} {snapshot.CashReceivedAmount:N0} {snapshot.ExpectedChangeAmount} {snapshot.ExpectedChangeAmount:N0} {snapshot.CorrelatedCashInAmount} {snapshot.CorrelatedCashInAmount:N0} {snapshot.CorrelatedCashOutAmount} {snapshot.CorrelatedCashOutAmount:N0} {snapshot.PaymentId}");

        return searchTerms.All(term =>
            haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gives each event the cash inserted and the change paid out for its payment, by matching
    /// payment ids of purchase events with cash-in and cash-out rows of the same kiosk.
    /// </summary>
    private static List<KioskCashEventSnapshot> EnrichKioskCashPurchaseFlows(
        NpgsqlConnection connection,
        IReadOnlyList<KioskCashEventSnapshot> pageEvents,
        string encryptionKey,
        string kioskId,
        DateTime startAtUtc,
        DateTime endAtUtc)
    {
        // Payment ids come only from purchase-kind events and are normalized the same way as the
        // ledger rows below. Blank ids are dropped, and the set ignores case.
        HashSet<string> flowIds = pageEvents
            .Where(item => KioskCashEventKinds.IsPurchaseKind(item.EventKind))
            .Select(item => InputSecurity.NormalizeIdentifier(item.PaymentId, MaxSeatShortTextLength, string.Empty))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (flowIds.Count == 0)
        {
            // With no purchase in the list there is nothing to correlate, and a copy of the input
            // is returned.
            return pageEvents.ToList();
        }

        Dictionary<string, (long CashReceived, long Change, bool HasCashIn, bool HasCashOut)> flowByPaymentId =
            new(StringComparer.OrdinalIgnoreCase);
        // The window is widened by one hour on each side so that cash moves recorded just before
        // or after the purchase still count. Near DateTime.MinValue or MaxValue it snaps to the
        // bound, because AddHours there would throw.
        DateTime flowStartAtUtc = startAtUtc <= DateTime.MinValue.AddHours(1)
            ? DateTime.MinValue
            : startAtUtc.AddHours(-1);
        DateTime flowEndAtUtc = endAtUtc >= DateTime.MaxValue.AddHours(-1)
            ? DateTime.MaxValue
            : endAtUtc.AddHours(1);
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
@"SELECT payload
FROM kiosk_cash_events
WHERE kiosk_id = @kioskId
  AND created_at_utc >= @flowStartAtUtc
  AND created_at_utc <= @flowEndAtUtc
  AND event_kind IN (@cashInKind, @cashOutKind);";
            // The kiosk id is bound as given, not normalized again. Only the two cash movement
            // kinds are read.
            command.Parameters.AddWithValue("kioskId", kioskId);
            command.Parameters.AddWithValue("flowStartAtUtc", flowStartAtUtc);
            command.Parameters.AddWithValue("flowEndAtUtc", flowEndAtUtc);
            command.Parameters.AddWithValue("cashInKind", "cash-in");
            command.Parameters.AddWithValue("cashOutKind", "cash-out");

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                KioskCashEventSnapshot? snapshot = ReadKioskCashEventPayload(reader.GetString(0), encryptionKey);
                // Rows that deserialize to null are skipped, but decryption or JSON errors are not
                // caught here.
                if (snapshot == null)
                {
                    continue;
                }

                string paymentId = InputSecurity.NormalizeIdentifier(snapshot.PaymentId, MaxSeatShortTextLength, string.Empty);
                if (string.IsNullOrWhiteSpace(paymentId) || !flowIds.Contains(paymentId))
                {
                    continue;
                }

                // On a miss TryGetValue leaves the default tuple (0, 0, false, false), so the
                // first row of a payment starts from zero.
                flowByPaymentId.TryGetValue(paymentId, out var flow);
                string kind = KioskCashEventKinds.Normalize(snapshot.EventKind);
                if (string.Equals(kind, "cash-in", StringComparison.OrdinalIgnoreCase))
                {
                    // Only positive cash-in deltas add to the received total. Cash-out adds the
                    // absolute delta, so change counts the same whether it was stored as negative
                    // or positive. Example: cash-in +10000 and +5000 with cash-out -3000 gives
                    // CashReceived 15000 and Change 3000.
                    flow.CashReceived += Math.Max(0L, snapshot.AmountDelta);
                    flow.HasCashIn = true;
                }
                else if (string.Equals(kind, "cash-out", StringComparison.OrdinalIgnoreCase))
                {
                    flow.Change += Math.Abs((long)snapshot.AmountDelta);
                    flow.HasCashOut = true;
                }

                // The tuple is a value type, so the changed copy must be stored back under its
                // key.
                flowByPaymentId[paymentId] = flow;
            }
        }

        return pageEvents.Select(item =>
        {
            // The lookup uses the event's PaymentId as stored, with case ignored by the
            // dictionary. An event without a collected flow is returned unchanged.
            if (!flowByPaymentId.TryGetValue(item.PaymentId, out var flow))
            {
                return item;
            }

            // A with-expression returns a copy carrying the totals, each clamped into the int
            // range, plus flags that tell whether any cash-in or cash-out row was found.
            return item with
            {
                CorrelatedCashInAmount = (int)Math.Clamp(flow.CashReceived, 0L, int.MaxValue),
                CorrelatedCashOutAmount = (int)Math.Clamp(flow.Change, 0L, int.MaxValue),
                HasCorrelatedCashIn = flow.HasCashIn,
                HasCorrelatedCashOut = flow.HasCashOut
            };
        }).ToList();
    }

    /// <summary>
    /// Binds the parameters shared by the search SQL. A null kind becomes an empty string, which
    /// the SQL reads as no filter.
    /// </summary>
    private static void ApplyKioskCashEventQueryParameters(
        NpgsqlCommand command,
        KioskCashEventQueryRequest query,
        DateTime startAtUtc,
        DateTime endAtUtc)
    {
        command.Parameters.AddWithValue("kioskId", query.KioskId);
        command.Parameters.AddWithValue("startAtUtc", startAtUtc);
        command.Parameters.AddWithValue("endAtUtc", endAtUtc);
        command.Parameters.AddWithValue("deviceKind", query.DeviceKind ?? string.Empty);
        command.Parameters.AddWithValue("eventKind", query.EventKind ?? string.Empty);
    }

    /// <summary>
    /// Records denomination count changes for one kiosk device and returns the events actually
    /// inserted. Refill adds counts, collect removes them, and adjust sets the count to the given
    /// target.
    /// </summary>
    public IReadOnlyList<KioskCashEventSnapshot> AppendKioskCashAdjustment(KioskCashAdjustmentRequest request)
    {
        EnsureCreated();

        // Inputs are normalized and length-limited before validation, so a kiosk id or operator
        // name made only of stripped content counts as missing.
        string kioskId = InputSecurity.NormalizeIdentifier(request.KioskId, 80, string.Empty);
        string deviceKind = KioskCashDeviceKinds.Normalize(request.DeviceKind);
        string adjustmentKind = KioskCashEventKinds.Normalize(request.AdjustmentKind);
        string operatorName = InputSecurity.NormalizePlainText(request.OperatorName, 120);
        string note = InputSecurity.NormalizePlainText(request.Note, 500);

        if (string.IsNullOrWhiteSpace(kioskId))
        {
            throw new InvalidOperationException("조정할 키오스크가 지정되지 않았습니다.");
        }

        if (!KioskCashEventKinds.IsAdjustmentKind(adjustmentKind))
        {
            throw new InvalidOperationException("지원하지 않는 현금 수량 조정 유형입니다.");
        }

        if (string.IsNullOrWhiteSpace(operatorName))
        {
            throw new InvalidOperationException("조정 작업자 이름이 필요합니다.");
        }

        // Maps bill amount to count. Lines that are null or out of range are skipped, a repeated
        // bill amount keeps its last count, and no more than 20 distinct denominations are taken.
        Dictionary<int, int> targetCounts = new();
        foreach (KioskCashAdjustmentLine line in request.Lines ?? Array.Empty<KioskCashAdjustmentLine>())
        {
            if (line == null || line.BillAmount <= 0 || line.BillAmount > 1_000_000 || line.Count < 0 || line.Count > 100_000)
            {
                continue;
            }

            targetCounts[line.BillAmount] = line.Count;
            if (targetCounts.Count >= 20)
            {
                break;
            }
        }

        if (targetCounts.Count == 0)
        {
            throw new InvalidOperationException("조정할 권종별 수량이 없습니다.");
        }

        // One timestamp is shared by every event of this adjustment, and it serves as both
        // occurrence and recorded time.
        string occurredAtUtc = DateTime.UtcNow.ToString("O");
        var inserted = new List<KioskCashEventSnapshot>();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // The lock is taken before balances are read, so no other ledger writer can change counts
        // between the read and the inserts.
        AcquireKioskCashLedgerTransactionLock(connection, transaction);
        string encryptionKey = GetCurrentEncryptionKey();
        var balanceByBill = new Dictionary<int, long>();
        // A denomination's current count is the sum of all count_delta values for this kiosk and
        // device over its whole history; a bill never recorded counts as 0.
        using (var balanceCommand = connection.CreateCommand())
        {
            balanceCommand.Transaction = transaction;
            balanceCommand.CommandText =
@"SELECT bill_amount, COALESCE(SUM(count_delta), 0)
FROM kiosk_cash_events
WHERE kiosk_id = @kioskId
  AND device_kind = @deviceKind
GROUP BY bill_amount;";
            balanceCommand.Parameters.AddWithValue("kioskId", kioskId);
            balanceCommand.Parameters.AddWithValue("deviceKind", deviceKind);
            using var reader = balanceCommand.ExecuteReader();
            while (reader.Read())
            {
                balanceByBill[reader.GetInt32(0)] = reader.GetInt64(1);
            }
        }

        // Denominations are handled from the largest bill amount down.
        foreach ((int billAmount, int targetCount) in targetCounts.OrderByDescending(pair => pair.Key))
        {
            long current = balanceByBill.TryGetValue(billAmount, out var balance) ? balance : 0L;
            // Example with current count 40 and target 25: refill gives +25 (result 65), collect
            // gives -25 (result 15), and adjust gives 25 - 40 = -15 (result 25). An adjust delta
            // is clamped to ±100000.
            int delta = adjustmentKind switch
            {
                "refill" => targetCount,
                "collect" => -targetCount,
                "adjust" => (int)Math.Clamp(targetCount - current, -100_000L, 100_000L),
                _ => 0
            };
            // A zero delta, such as adjust on a count already at target, writes no event. The
            // returned list can be empty even though lines were given.
            if (delta == 0)
            {
                continue;
            }

            // Each event gets a fresh GUID id, and its ResultingCount is the balance read earlier
            // plus this delta.
            KioskCashEventSnapshot snapshot = KioskCashDeviceDefaults.NormalizeEvent(new KioskCashEventSnapshot(
                Guid.NewGuid().ToString("N"),
                kioskId,
                deviceKind,
                adjustmentKind,
                billAmount,
                delta,
                occurredAtUtc)
            {
                Source = "counter",
                OperatorName = operatorName,
                Note = note,
                ResultingCount = (int)Math.Clamp(current + delta, int.MinValue, int.MaxValue),
                RecordedAtUtc = occurredAtUtc
            });
            // Only events that the insert reports as written are returned.
            if (InsertKioskCashEventIfMissing(connection, transaction, encryptionKey, snapshot))
            {
                inserted.Add(snapshot);
            }
        }

        // Nothing is stored until this commit. If an exception comes first, disposing the
        // transaction rolls back every insert.
        transaction.Commit();
        return inserted;
    }

    /// <summary>
    /// Lists the distinct kiosk ids in the ledger in ascending order, leaving out blank ids.
    /// </summary>
    public IReadOnlyList<string> LoadKioskCashKioskIds()
    {
        EnsureCreated();
        var result = new List<string>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT kiosk_id FROM kiosk_cash_events ORDER BY kiosk_id ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string kioskId = reader.GetString(0);
            if (!string.IsNullOrWhiteSpace(kioskId))
            {
                result.Add(kioskId);
            }
        }

        return result;
    }

    /// <summary>
    /// Decrypts, deserializes and normalizes one payload. A null result becomes null, and
    /// decryption or JSON exceptions reach the caller.
    /// </summary>
    private static KioskCashEventSnapshot? ReadKioskCashEventPayload(string encryptedPayload, string encryptionKey)
    {
        var snapshot = JsonSerializer.Deserialize<KioskCashEventSnapshot>(
            EncryptionServices.Decrypt(encryptedPayload, encryptionKey),
            SerializerOptions);
        return snapshot == null ? null : KioskCashDeviceDefaults.NormalizeEvent(snapshot);
    }

    /// <summary>
    /// Re-encrypts every ledger row under the new key inside the caller's transaction by reading
    /// all rows, deleting the table and inserting them again.
    /// </summary>
    private static void RewriteKioskCashEventsForKeyRotation(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string previousKey,
        string newKey)
    {
        AcquireKioskCashLedgerTransactionLock(connection, transaction);
        var snapshots = new List<KioskCashEventSnapshot>();
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT payload FROM kiosk_cash_events ORDER BY created_at_utc ASC, row_key ASC;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                string encryptedPayload = reader.GetString(0);
                // The previous key is tried first and the new key second, so a row already written
                // under the new key still reads. A row that neither key can read is not
                // reinserted.
                KioskCashEventSnapshot? snapshot =
                    TryReadKioskCashEventPayload(encryptedPayload, previousKey)
                    ?? TryReadKioskCashEventPayload(encryptedPayload, newKey);
                if (snapshot != null)
                {
                    snapshots.Add(snapshot);
                }
            }
        }

        // The table is emptied only after every payload has been read into memory. Reinsertion
        // then keeps the ascending time order and skips events that are not persistable.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM kiosk_cash_events;";
            delete.ExecuteNonQuery();
        }

        foreach (KioskCashEventSnapshot snapshot in snapshots)
        {
            if (!KioskCashDeviceDefaults.IsPersistableEvent(snapshot))
            {
                continue;
            }

            InsertKioskCashEventIfMissing(connection, transaction, newKey, snapshot);
        }
    }

    /// <summary>
    /// Any exception from reading is turned into null.
    /// </summary>
    private static KioskCashEventSnapshot? TryReadKioskCashEventPayload(string encryptedPayload, string encryptionKey)
    {
        try
        {
            return ReadKioskCashEventPayload(encryptedPayload, encryptionKey);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Passing force skips the instance throttle. The lock lets only one recovery run at a time in
    /// this store instance.
    /// </summary>
    private void RecoverAuthoritativeCashVaultEntriesIfNeeded(bool force = false)
    {
        DateTime nowUtc = DateTime.UtcNow;
        lock (_cashVaultAuthoritativeRecoverySync)
        {
            if (!force && nowUtc - _lastCashVaultAuthoritativeRecoveryAtUtc < CashVaultAuthoritativeRecoveryThrottle)
            {
                return;
            }

            string encryptionKey = GetCurrentEncryptionKey();
            using var connection = OpenConnection();
            RecoverAuthoritativeCashVaultEntries(connection, encryptionKey, force);
            // The throttle timestamp moves only after recovery returns, so a failed run is tried
            // again on the next call.
            _lastCashVaultAuthoritativeRecoveryAtUtc = nowUtc;
        }
    }

    private static void RecoverAuthoritativeCashVaultEntries(
        NpgsqlConnection connection,
        string encryptionKey,
        bool force)
    {
        // The saved checkpoint is used only when meta holds the current recovery version. Under
        // any other version, the scan starts again from tracking start.
        bool alreadyRecovered = IsMetaValue(
            connection,
            CashVaultAuthoritativeRecoveryMetaKey,
            CurrentCashVaultAuthoritativeRecoveryVersion);
        DateTime nowUtc = DateTime.UtcNow;
        DateTime trackingStartedAtUtc = ResolveAuthoritativeCashVaultTrackingStartedAtUtc(
            connection,
            null,
            nowUtc);
        DateTime? previousCheckpoint = alreadyRecovered
            ? ReadMetaDate(connection, CashVaultAuthoritativeRecoveryCheckpointMetaKey)
            : null;
        // Each run starts an overlap before the last checkpoint, so rows updated close to the
        // previous run are read again. It never starts earlier than tracking start.
        DateTime? changedAfterUtc = previousCheckpoint.HasValue
            ? NormalizeTimestampUtc(previousCheckpoint.Value).Subtract(CashVaultAuthoritativeRecoveryOverlap)
            : trackingStartedAtUtc;
        if (!changedAfterUtc.HasValue || changedAfterUtc.Value < trackingStartedAtUtc)
        {
            changedAfterUtc = trackingStartedAtUtc;
        }
        // This second throttle uses the stored checkpoint, so a run persisted recently ends here
        // even when the instance throttle allowed it.
        if (!force && previousCheckpoint.HasValue &&
            nowUtc - NormalizeTimestampUtc(previousCheckpoint.Value) < CashVaultAuthoritativeRecoveryThrottle)
        {
            return;
        }

        // The three loaders run outside the transaction, and each gets the same lower bound.
        var entries = new List<CashVaultEntrySnapshot>();
        entries.AddRange(LoadAuthoritativeProductCashVaultEntries(
            connection,
            encryptionKey,
            changedAfterUtc));
        entries.AddRange(LoadAuthoritativeTimeCouponCashVaultEntries(
            connection,
            encryptionKey,
            changedAfterUtc));
        entries.AddRange(LoadAuthoritativeMileageCashVaultEntries(
            connection,
            encryptionKey,
            changedAfterUtc));

        // Tracking start, entries, version and checkpoint commit together, so the checkpoint moves
        // only when the entries were inserted.
        using var transaction = connection.BeginTransaction();
        UpsertMeta(
            connection,
            transaction,
            CashVaultAuthoritativeTrackingStartedMetaKey,
            trackingStartedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        InsertAuthoritativeCashVaultEntries(connection, transaction, encryptionKey, entries);
        UpsertMeta(
            connection,
            transaction,
            CashVaultAuthoritativeRecoveryMetaKey,
            CurrentCashVaultAuthoritativeRecoveryVersion);
        // The checkpoint is the time taken before loading, so rows updated while the loaders ran
        // fall after it and are read on the next run.
        UpsertMeta(
            connection,
            transaction,
            CashVaultAuthoritativeRecoveryCheckpointMetaKey,
            nowUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Builds vault entries for product orders. A null lower bound reads every order.
    /// </summary>
    private static IReadOnlyList<CashVaultEntrySnapshot> LoadAuthoritativeProductCashVaultEntries(
        NpgsqlConnection connection,
        string encryptionKey,
        DateTime? changedAfterUtc)
    {
        var entries = new List<CashVaultEntrySnapshot>();
        // Holds the payment source event ids already present in history. An order counts as having
        // original income only when its id is found here.
        var historyPaymentIds = LoadEquipmentRentalPaymentSourceEventIds(connection, null);
        using var command = connection.CreateCommand();
        if (changedAfterUtc.HasValue)
        {
            command.CommandText = @"SELECT payload, updated_at_utc
FROM product_order_history_rows
WHERE updated_at_utc >= @changedAfterUtc
ORDER BY updated_at_utc ASC, order_id ASC;";
            command.Parameters.AddWithValue("changedAfterUtc", changedAfterUtc.Value);
        }
        else
        {
            command.CommandText = @"SELECT payload, updated_at_utc
FROM product_order_history_rows
ORDER BY updated_at_utc ASC, order_id ASC;";
        }
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Null records are skipped. Exceptions from reading the payload are not caught here
            // and end the recovery.
            ProductOrderRecordSnapshot? record = ReadProductOrderRowPayload(reader.GetString(0), encryptionKey);
            if (record == null)
            {
                continue;
            }

            // The product sale is suppressed when the record qualifies for suppression and no
            // history payment source id was built for its order.
            bool suppressLedgerForMissingOriginalIncome =
                ShouldSuppressEquipmentRentalSaleWithoutOriginalLedger(record)
                && !historyPaymentIds.Contains(BuildEquipmentRentalPaymentSourceEventId(record.OrderId));
            // One order can yield several entries, each timed from the row's updated_at_utc.
            entries.AddRange(CashVaultAuthoritativeEntryBuilder.BuildForProductOrder(
                record,
                reader.GetDateTime(1),
                allowEquipmentSellingPersistenceTime: false,
                suppressProductSale: suppressLedgerForMissingOriginalIncome));
        }

        return entries;
    }

    /// <summary>
    /// Builds vault entries for time coupons. A null lower bound reads every coupon row.
    /// </summary>
    private static IReadOnlyList<CashVaultEntrySnapshot> LoadAuthoritativeTimeCouponCashVaultEntries(
        NpgsqlConnection connection,
        string encryptionKey,
        DateTime? changedAfterUtc)
    {
        var entries = new List<CashVaultEntrySnapshot>();
        using var command = connection.CreateCommand();
        if (changedAfterUtc.HasValue)
        {
            command.CommandText = @"SELECT payload, updated_at_utc
FROM time_coupons
WHERE updated_at_utc >= @changedAfterUtc
ORDER BY updated_at_utc ASC, row_key ASC;";
            command.Parameters.AddWithValue("changedAfterUtc", changedAfterUtc.Value);
        }
        else
        {
            command.CommandText = @"SELECT payload, updated_at_utc
FROM time_coupons
ORDER BY updated_at_utc ASC, row_key ASC;";
        }
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            try
            {
                // Decryption, JSON and entry-building errors for a row all fall into the catch
                // below, which drops only that row's entries.
                var snapshot = JsonSerializer.Deserialize<TimeCouponSnapshot>(
                    EncryptionServices.Decrypt(reader.GetString(0), encryptionKey),
                    SerializerOptions);
                if (snapshot != null)
                {
                    entries.AddRange(CashVaultAuthoritativeEntryBuilder.BuildForTimeCoupon(
                        snapshot,
                        reader.GetDateTime(1),
                        allowPersistedPurchaseTime: false));
                }
            }
            catch
            {
                // 손상된 쿠폰 행 하나가 전체 복구를 막지 않도록 합니다.
            }
        }

        return entries;
    }
}

/*
 * Persists order history, preparation status, the kiosk board, kiosk guest waiting tickets and PC
 * messages to PostgreSQL through Npgsql, and reads, filters and pages operation logs. Every public
 * method calls EnsureCreated first and opens its own connection. Writes that touch several rows or
 * tables run in one transaction that commits at the end. Payloads are serialized to JSON and
 * encrypted with the current key before storage, and decrypted on read. Kiosk guest waiting
 * tickets are stored as a single encrypted list in the meta table, and changes to it are
 * serialized through a transaction-scoped advisory lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;
public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Runs coupon and mileage accounting on the selected orders, writes the order rows and their
    /// cash vault entries, then stamps the save time, all in one transaction. A null
    /// rowRewriteOrderIds accounts every order in the history. An empty list accounts none, because
    /// it becomes an empty set.
    /// </summary>
    public void SaveProductOrderHistory(ProductOrderHistorySnapshot history, IEnumerable<string>? rowRewriteOrderIds = null)
    {
        EnsureCreated();
        var normalized = ProductOrderDefaults.NormalizeHistory(history);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Runs right after the transaction begins and before any stored order is loaded, so all
        // the loads and accounting below follow it inside this transaction.
        AcquireRewardMarketingTransactionLock(connection, transaction);
        var encryptionKey = GetCurrentEncryptionKey();
        // One timestamp is shared by both accounting steps, the cash vault entries and the meta
        // stamp, so everything written by this save carries the same instant.
        var persistedAtUtc = DateTime.UtcNow;

        // Ids that are blank after normalization are dropped. Ids that differ only in letter case
        // collapse into one set entry, so an order is accounted once.
        var rewriteIds = rowRewriteOrderIds is null
            ? null
            : rowRewriteOrderIds
                .Select(orderId => InputSecurity.NormalizeIdentifier(orderId, 120))
                .Where(orderId => !string.IsNullOrWhiteSpace(orderId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Sorting case-insensitively by id makes every call process orders in the same sequence,
        // whatever order the caller listed them in.
        var accountedOrders = (rewriteIds is null
                ? normalized.Orders
                : normalized.Orders.Where(order => rewriteIds.Contains(order.OrderId)))
            .OrderBy(order => order.OrderId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        for (var index = 0; index < accountedOrders.Count; index++)
        {
            // The stored row is loaded once per order and passed unchanged to validation and to
            // both accounting steps. The coupon step's result becomes the order that the mileage
            // step adjusts.
            var existingForAccounting = LoadProductOrderForUpdate(connection, transaction, encryptionKey, accountedOrders[index].OrderId);
            ValidateStaffMealAllowanceOrder(accountedOrders[index], existingForAccounting, connection, transaction, encryptionKey);
            accountedOrders[index] = ApplyRewardDiscountCouponOrderAccounting(
                connection,
                transaction,
                encryptionKey,
                existingForAccounting,
                accountedOrders[index],
                persistedAtUtc);
            accountedOrders[index] = ApplyProductMileageOrderAccounting(
                connection,
                transaction,
                encryptionKey,
                existingForAccounting,
                accountedOrders[index],
                persistedAtUtc);
        }

        // ToDictionary throws if two accounted orders share an id ignoring case. This aborts the
        // save before anything is committed.
        var accountedOrderLookup = accountedOrders.ToDictionary(order => order.OrderId, StringComparer.OrdinalIgnoreCase);
        // Accounted versions replace their originals in place. Orders outside the rewrite set keep
        // their normalized form, and list order is preserved.
        normalized = normalized with
        {
            Orders = normalized.Orders
                .Select(order => accountedOrderLookup.TryGetValue(order.OrderId, out var accountedOrder) ? accountedOrder : order)
                .ToList()
        };

        // Filled only when specific ids were requested. For a full-history save, the lookup at the
        // cash vault step finds nothing and the flag stays false.
        var provenEquipmentSellingTransitions = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Loaded before the rewrite and the cash vault insert, so entries added by this same call
        // do not count as existing.
        var existingEquipmentRentalPaymentSourceEventIds = LoadEquipmentRentalPaymentSourceEventIds(connection, transaction);

        if (rewriteIds is not null)
        {
            foreach (var order in accountedOrders.OrderBy(order => order.OrderId, StringComparer.OrdinalIgnoreCase))
            {
                // Re-read after accounting but before RewriteProductOrderHistory runs, so the
                // comparison is between the stored row and the accounted order about to replace
                // it.
                var originalSnapshot = LoadProductOrderForUpdate(connection, transaction, encryptionKey, order.OrderId);
                provenEquipmentSellingTransitions[order.OrderId] = IsProvenEquipmentSellingTransition(originalSnapshot, order);
            }
        }

        RewriteProductOrderHistory(connection, transaction, normalized, encryptionKey, forceRowRewrite: false, rowRewriteOrderIds: rewriteIds);
        // Cash vault entries are built only for accounted orders, not for every order in the
        // history.
        InsertAuthoritativeCashVaultEntries(connection, transaction, encryptionKey, accountedOrders.SelectMany(order =>
        {
            var provenSellingTransition = rewriteIds is not null
                && provenEquipmentSellingTransitions.TryGetValue(order.OrderId, out var isProvenSellingTransition)
                && isProvenSellingTransition;
            // The rental sale is suppressed only when the helper asks for it and no payment source
            // event already exists for this order id.
            var suppressRentalSale = ShouldSuppressEquipmentRentalSaleWithoutOriginalLedger(order)
                && !existingEquipmentRentalPaymentSourceEventIds.Contains(BuildEquipmentRentalPaymentSourceEventId(order.OrderId));
            return CashVaultAuthoritativeEntryBuilder.BuildForProductOrder(
                order,
                persistedAtUtc,
                provenSellingTransition,
                suppressRentalSale);
        }));
        // Stored in round-trip "O" format with the invariant culture, so the value parses back to
        // the same UTC instant.
        UpsertMeta(
            connection,
            transaction,
            LastProductOrdersSavedKey,
            persistedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        // This is the only commit. Any exception earlier leaves the transaction uncommitted, and
        // disposing it discards every write above.
        transaction.Commit();
    }

    /// <summary>
    /// Encryption happens before the connection opens. The normalized snapshot is returned, so the
    /// caller sees exactly what was stored.
    /// </summary>
    public ProductOrderPreparationStatusSnapshot SaveProductOrderPreparationStatus(ProductOrderPreparationStatusSnapshot status)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = ProductOrderPreparationStatusDefaults.Normalize(status);
        var payload = EncryptionServices.Encrypt(JsonSerializer.Serialize(normalized, SerializerOptions), encryptionKey);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        UpsertMeta(connection, transaction, ProductOrderPreparationStatusMetaKey, payload);
        transaction.Commit();
        return normalized;
    }

    /// <summary>
    /// Rewrites the board and its last-saved stamp in one transaction, so the stamp never changes
    /// without the board.
    /// </summary>
    public void SaveKioskBoard(KioskBoardSnapshot board)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = KioskBoardDefaults.Normalize(board);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteKioskBoard(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastKioskBoardSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Reads the single meta row that holds the ticket list. A missing, null or blank value yields
    /// an empty list.
    /// </summary>
    public IReadOnlyList<KioskGuestWaitingTicketSnapshot> LoadKioskGuestWaitingTickets()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", KioskGuestWaitingTicketsMetaKey);
        // ExecuteScalar gives null when no row matches, and "as string" also turns a database null
        // into null.
        var payload = command.ExecuteScalar() as string;
        if (payload is null || string.IsNullOrWhiteSpace(payload))
        {
            return Array.Empty<KioskGuestWaitingTicketSnapshot>();
        }

        try
        {
            return NormalizeKioskGuestWaitingTickets(
                JsonSerializer.Deserialize<List<KioskGuestWaitingTicketSnapshot>>(
                    EncryptionServices.Decrypt(payload, encryptionKey),
                    SerializerOptions));
        }
        catch
        {
            // If decryption or parsing fails, the stored value is parsed as plain JSON. If that
            // also fails, the exception reaches the caller.
            return NormalizeKioskGuestWaitingTickets(
                JsonSerializer.Deserialize<List<KioskGuestWaitingTicketSnapshot>>(payload, SerializerOptions));
        }
    }

    /// <summary>
    /// Replaces any ticket with the same TicketId or the same CouponId, ignoring case. For example,
    /// with stored tickets T1/C1 and T2/C2, adding T3/C2 leaves T1/C1 and T3/C2.
    /// </summary>
    public KioskGuestWaitingTicketSnapshot AddKioskGuestWaitingTicket(KioskGuestWaitingTicketSnapshot ticket)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedTicket = NormalizeKioskGuestWaitingTicket(ticket);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // The lock is taken before the list is read, so another add or delete holding the same
        // lock cannot interleave between the read and the rewrite.
        AcquireKioskGuestWaitingTicketsLock(connection, transaction);
        var tickets = LoadKioskGuestWaitingTickets()
            .Where(item => !string.Equals(item.TicketId, normalizedTicket.TicketId, StringComparison.OrdinalIgnoreCase))
            .Where(item => !string.Equals(item.CouponId, normalizedTicket.CouponId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        tickets.Add(normalizedTicket);
        RewriteKioskGuestWaitingTickets(connection, transaction, tickets, encryptionKey);
        transaction.Commit();
        return normalizedTicket;
    }

    /// <summary>
    /// A blank id returns false without opening a connection. An id that matches nothing returns
    /// false without committing, so the stored list is unchanged.
    /// </summary>
    public bool DeleteKioskGuestWaitingTicket(string ticketId)
    {
        EnsureCreated();
        var normalizedTicketId = (ticketId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedTicketId))
        {
            return false;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AcquireKioskGuestWaitingTicketsLock(connection, transaction);
        var tickets = LoadKioskGuestWaitingTickets().ToList();
        if (tickets.RemoveAll(ticket => string.Equals(ticket.TicketId, normalizedTicketId, StringComparison.OrdinalIgnoreCase)) <= 0)
        {
            return false;
        }

        RewriteKioskGuestWaitingTickets(connection, transaction, tickets, encryptionKey);
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// pg_advisory_xact_lock blocks until no other transaction holds the lock for the same hashed
    /// key. It releases automatically at commit or rollback, so callers must hold it inside the
    /// transaction they write with.
    /// </summary>
    private static void AcquireKioskGuestWaitingTicketsLock(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
        command.Parameters.AddWithValue("key", KioskGuestWaitingTicketsMetaKey);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A null or blank pcNumber loads messages for all PCs. Only rows strictly newer than the
    /// retention cutoff are returned, oldest first, with row_key breaking ties.
    /// </summary>
    public IReadOnlyList<PcMessageSnapshot> LoadPcMessages(string? pcNumber = null)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var results = new List<PcMessageSnapshot>();
        var normalizedPcNumber = (pcNumber ?? string.Empty).Trim();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(normalizedPcNumber))
        {
            command.CommandText = "SELECT payload FROM pc_messages WHERE created_at_utc > @cutoffUtc ORDER BY created_at_utc ASC, row_key ASC;";
        }
        else
        {
            command.CommandText = "SELECT payload FROM pc_messages WHERE pc_number = @pcNumber AND created_at_utc > @cutoffUtc ORDER BY created_at_utc ASC, row_key ASC;";
            command.Parameters.AddWithValue("pcNumber", normalizedPcNumber);
        }

        command.Parameters.AddWithValue("cutoffUtc", PcMessageRetentionRules.CutoffUtc(DateTime.UtcNow));
        var skippedRows = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Rows that fail to decrypt or to parse are counted and skipped rather than failing
            // the whole load. A row that parses to null is dropped without being counted.
            var decrypted = TryDecryptPayload(reader.GetString(0), encryptionKey);
            if (decrypted is null)
            {
                skippedRows++;
                continue;
            }

            PcMessageSnapshot? snapshot;
            try
            {
                snapshot = JsonSerializer.Deserialize<PcMessageSnapshot>(decrypted, SerializerOptions);
            }
            catch (JsonException)
            {
                skippedRows++;
                continue;
            }

            if (snapshot is not null)
            {
                results.Add(NormalizeMessage(snapshot));
            }
        }

        if (skippedRows > 0)
        {
            // One diagnostic line per load reports the skipped count. "*" marks an all-PC query.
            AppendEncryptionDiagnosticLine($"load-skipped table=pc_messages rows={skippedRows.ToString(CultureInfo.InvariantCulture)}; pc={(string.IsNullOrWhiteSpace(normalizedPcNumber) ? "*" : normalizedPcNumber)}");
        }

        return results;
    }

    /// <summary>
    /// RewardProducts is cleared before normalizing, so it is never stored. A repeated MessageId
    /// overwrites the existing row's PC, payload and time instead of adding a second row.
    /// </summary>
    public PcMessageSnapshot AppendPcMessage(PcMessageSnapshot message)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = NormalizeMessage(message with { RewardProducts = null });
        var serialized = JsonSerializer.Serialize(normalized, SerializerOptions);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO pc_messages (row_key, pc_number, payload, created_at_utc)
VALUES (@rowKey, @pcNumber, @payload, @createdAtUtc)
ON CONFLICT (row_key) DO UPDATE SET
    pc_number = EXCLUDED.pc_number,
    payload = EXCLUDED.payload,
    created_at_utc = EXCLUDED.created_at_utc;
""";
        command.Parameters.AddWithValue("rowKey", normalized.MessageId);
        command.Parameters.AddWithValue("pcNumber", normalized.PcNumber);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(serialized, encryptionKey));
        // created_at_utc comes from SentAtUtc. It decides the retention cutoff and the load order,
        // not the moment of insertion.
        command.Parameters.AddWithValue("createdAtUtc", ParseTimestampUtc(normalized.SentAtUtc));
        command.ExecuteNonQuery();
        return normalized;
    }

    /// <summary>
    /// Returns the number of rows deleted. A blank pcNumber returns 0 without touching the
    /// database.
    /// </summary>
    public int DeletePcMessagesForPc(string pcNumber)
    {
        EnsureCreated();
        var normalizedPcNumber = (pcNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedPcNumber))
        {
            return 0;
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM pc_messages WHERE pc_number = @pcNumber;";
        command.Parameters.AddWithValue("pcNumber", normalizedPcNumber);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes rows at or before the cutoff. Loading keeps only rows strictly after it, so each row
    /// is either returned or deletable, never both.
    /// </summary>
    public IReadOnlyDictionary<string, int> DeleteExpiredPcMessages(DateTime utcNow)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
WITH deleted AS (
    DELETE FROM pc_messages WHERE created_at_utc <= @cutoffUtc RETURNING pc_number
)
SELECT pc_number, COUNT(*) FROM deleted GROUP BY pc_number;
""";
        command.Parameters.AddWithValue("cutoffUtc", PcMessageRetentionRules.CutoffUtc(utcNow));
        var deletedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var pcNumber = reader.GetString(0);
            // GROUP BY is case-sensitive but the dictionary is not. For example, "PC1" with 2 rows
            // and "pc1" with 3 rows sum to one entry of 5. Both the long-to-int cast and the
            // addition are inside checked, so an overflow throws.
            deletedCounts[pcNumber] = checked(deletedCounts.GetValueOrDefault(pcNumber) + (int)reader.GetInt64(1));
        }

        return deletedCounts;
    }

    /// <summary>
    /// Clears the listed PCs, then upserts the batch in one transaction, so a failure leaves
    /// nothing changed. With no messages and no PCs to clear, it returns an empty list without
    /// connecting.
    /// </summary>
    public IReadOnlyList<PcMessageSnapshot> AppendPcMessages(IReadOnlyList<PcMessageSnapshot> messages, IReadOnlyList<string>? deleteMessagesForPcNumbers = null)
    {
        EnsureCreated();
        var pcNumbersToReset = (deleteMessagesForPcNumbers ?? Array.Empty<string>())
            .Select(pcNumber => (pcNumber ?? string.Empty).Trim())
            .Where(pcNumber => !string.IsNullOrWhiteSpace(pcNumber))
            .ToList();
        if ((messages is null || messages.Count == 0) && pcNumbersToReset.Count == 0)
        {
            return Array.Empty<PcMessageSnapshot>();
        }

        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedMessages = (messages ?? Array.Empty<PcMessageSnapshot>())
            .Select(message => NormalizeMessage(message with { RewardProducts = null }))
            .ToList();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // Deletes run before the inserts, so messages in this batch for a PC that is being cleared
        // survive.
        if (pcNumbersToReset.Count > 0)
        {
            using var deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = "DELETE FROM pc_messages WHERE pc_number = @pcNumber;";
            // One prepared command is reused, and only the parameter value changes for each PC.
            var deletePcNumberParameter = deleteCommand.Parameters.AddWithValue("pcNumber", string.Empty);
            foreach (var pcNumber in pcNumbersToReset)
            {
                deletePcNumberParameter.Value = pcNumber;
                deleteCommand.ExecuteNonQuery();
            }
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO pc_messages (row_key, pc_number, payload, created_at_utc)
VALUES (@rowKey, @pcNumber, @payload, @createdAtUtc)
ON CONFLICT (row_key) DO UPDATE SET
    pc_number = EXCLUDED.pc_number,
    payload = EXCLUDED.payload,
    created_at_utc = EXCLUDED.created_at_utc;
""";
        var rowKeyParameter = command.Parameters.AddWithValue("rowKey", string.Empty);
        var pcNumberParameter = command.Parameters.AddWithValue("pcNumber", string.Empty);
        var payloadParameter = command.Parameters.AddWithValue("payload", string.Empty);
        // These initial values are placeholders. Every parameter is reassigned before each
        // execution.
        var createdAtParameter = command.Parameters.AddWithValue("createdAtUtc", DateTime.UtcNow);
        foreach (var message in normalizedMessages)
        {
            rowKeyParameter.Value = message.MessageId;
            pcNumberParameter.Value = message.PcNumber;
            payloadParameter.Value = EncryptionServices.Encrypt(JsonSerializer.Serialize(message, SerializerOptions), encryptionKey);
            createdAtParameter.Value = ParseTimestampUtc(message.SentAtUtc);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return normalizedMessages;
    }

    /// <summary>
    /// Newest entries come first. Unlike LoadPcMessages, a row that fails to decrypt or parse
    /// throws and ends the whole load.
    /// </summary>
    public IReadOnlyList<OperationLogSnapshot> LoadOperationLogs()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var results = new List<OperationLogSnapshot>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM operation_logs ORDER BY created_at_utc DESC, row_key DESC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var decrypted = EncryptionServices.Decrypt(reader.GetString(0), encryptionKey);
            var snapshot = JsonSerializer.Deserialize<OperationLogSnapshot>(decrypted, SerializerOptions);
            if (snapshot is not null)
            {
                results.Add(NormalizeLog(snapshot));
            }
        }
        return results;
    }

    public OperationLogSnapshot? LoadOperationLog(string? logId)
    {
        EnsureCreated();
        // The id is normalized with a limit of 80. A blank result returns null without opening a
        // connection.
        var normalizedLogId = InputSecurity.NormalizeIdentifier(logId, 80);
        if (string.IsNullOrWhiteSpace(normalizedLogId))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM operation_logs WHERE row_key = @rowKey LIMIT 1;";
        command.Parameters.AddWithValue("rowKey", normalizedLogId);
        var payload = command.ExecuteScalar() as string;
        return payload is not null && !string.IsNullOrWhiteSpace(payload)
            ? ReadOperationLogPayload(payload, encryptionKey)
            : null;
    }

    /// <summary>
    /// Both bounds are inclusive, and a reversed range is swapped rather than rejected. At most 16
    /// distinct kinds are used. An empty kind list returns nothing instead of meaning every kind.
    /// </summary>
    public IReadOnlyList<OperationLogSnapshot> LoadOperationLogsForRange(
        DateTime startAtUtc,
        DateTime endAtUtc,
        string? pcNumber,
        IEnumerable<string>? logKinds)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedStartUtc = NormalizeTimestampUtc(startAtUtc);
        var normalizedEndUtc = NormalizeTimestampUtc(endAtUtc);
        if (normalizedStartUtc > normalizedEndUtc)
        {
            (normalizedStartUtc, normalizedEndUtc) = (normalizedEndUtc, normalizedStartUtc);
        }

        var normalizedPcNumber = InputSecurity.NormalizeIdentifier(pcNumber, 64);
        var normalizedKinds = (logKinds ?? Array.Empty<string>())
            .Select(kind => InputSecurity.NormalizeIdentifier(kind, 80))
            .Where(kind => !string.IsNullOrWhiteSpace(kind))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(16)
            .ToList();
        if (normalizedKinds.Count == 0)
        {
            return Array.Empty<OperationLogSnapshot>();
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The raw literal ends without a trailing newline, so each appended clause depends on its
        // own leading spaces to stay separate.
        var sqlBuilder = new StringBuilder("""
SELECT payload
FROM operation_logs
WHERE created_at_utc >= @startAtUtc
  AND created_at_utc <= @endAtUtc
""");
        command.Parameters.AddWithValue("startAtUtc", normalizedStartUtc);
        command.Parameters.AddWithValue("endAtUtc", normalizedEndUtc);
        if (!string.IsNullOrWhiteSpace(normalizedPcNumber))
        {
            sqlBuilder.AppendLine("  AND pc_number = @pcNumber");
            command.Parameters.AddWithValue("pcNumber", normalizedPcNumber);
        }

        sqlBuilder.Append("  AND log_kind IN (");
        // Each kind gets its own parameter. For example, two kinds produce "AND log_kind IN
        // (@logKind0, @logKind1)", so values never enter the SQL text.
        for (var index = 0; index < normalizedKinds.Count; index++)
        {
            if (index > 0)
            {
                sqlBuilder.Append(", ");
            }

            var parameterName = $"logKind{index.ToString(CultureInfo.InvariantCulture)}";
            sqlBuilder.Append('@').Append(parameterName);
            command.Parameters.AddWithValue(parameterName, normalizedKinds[index]);
        }

        sqlBuilder.AppendLine(")");
        sqlBuilder.AppendLine("ORDER BY created_at_utc DESC, row_key DESC;");
        command.CommandText = sqlBuilder.ToString();

        var results = new List<OperationLogSnapshot>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var snapshot = ReadOperationLogPayload(reader.GetString(0), encryptionKey);
            if (snapshot is not null)
            {
                results.Add(snapshot);
            }
        }

        return results;
    }

    /// <summary>
    /// Without search terms, counting and paging are done by the helper queries. With terms, every
    /// row in the range and kind is decrypted and matched in memory.
    /// </summary>
    public OperationLogQueryResult QueryOperationLogs(OperationLogQueryRequest request)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = NormalizeOperationLogQuery(request);
        var skip = CalculateQueryPageOffset(normalized.Page, normalized.PageSize);

        using var connection = OpenConnection();
        if (normalized.SearchTerms.Length == 0)
        {
            var totalCount = CountOperationLogs(connection, normalized);
            var pageItems = LoadOperationLogPage(connection, encryptionKey, normalized, skip);
            return new OperationLogQueryResult(pageItems, totalCount, normalized.Page, normalized.PageSize);
        }

        var matchedItems = new List<OperationLogSnapshot>();
        var matchedCount = 0;
        using var command = connection.CreateCommand();
        // Binds the parameters that the SQL below uses. An empty @logKind disables the kind
        // filter.
        ApplyOperationLogQueryCommand(command, normalized);
        command.CommandText = """
SELECT payload
FROM operation_logs
WHERE created_at_utc >= @startAtUtc
  AND created_at_utc <= @endAtUtc
  AND (@logKind = '' OR log_kind = @logKind)
ORDER BY created_at_utc DESC, row_key DESC;
""";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var snapshot = ReadOperationLogPayload(reader.GetString(0), encryptionKey);
            if (snapshot is null || !MatchesOperationLogSearch(snapshot, normalized.SearchTerms))
            {
                continue;
            }

            // Every match is counted for the total, but only the page slice is kept. For example,
            // skip 20 with page size 10 keeps matches 21 through 30 and keeps counting to the end.
            if (matchedCount >= skip && matchedItems.Count < normalized.PageSize)
            {
                matchedItems.Add(snapshot);
            }

            matchedCount++;
        }

        return new OperationLogQueryResult(matchedItems, matchedCount, normalized.Page, normalized.PageSize);
    }

    /// <summary>
    /// Writes the log with no accompanying cash vault entry.
    /// </summary>
    public OperationLogSnapshot AppendOperationLog(OperationLogSnapshot log)
    {
        return AppendOperationLog(log, cashVaultEntry: null);
    }
}

/*
 * Sets or clears the usage-ended timestamp on a batch of product orders in one database
 * transaction, and returns a before-and-after pair for each order it actually changed. The
 * requested ids are cleaned and capped, and the matching encrypted rows are locked and read. Each
 * payload is then decrypted, normalized, filtered by the payment policy and an optional customer
 * predicate, re-encrypted and written back with a fresh hash. The last-saved meta value is updated
 * only when at least one row changed; otherwise the transaction is rolled back.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>주문의 사용 종료 표시를 한 트랜잭션에서 설정하거나 해제하고 바뀐 주문의 이전·현재 기록을 돌려준다.</summary>
    private IReadOnlyList<ProductOrderSeatRelabelResult> ChangeProductOrdersUsageEndedMark(
        IReadOnlyList<string> orderIds,
        DateTime usageEndedAtUtc,
        bool clear,
        Func<ProductOrderRecordSnapshot, bool>? belongsToCustomer)
    {
        // Each id is normalized with a limit of 80 and blank results are dropped. Case-insensitive
        // duplicates are removed, and the list is cut to MaxProductOrderUsageEndMarkRows before
        // any database work.
        string[] distinctOrderIds = (orderIds ?? [])
            .Select(orderId => InputSecurity.NormalizeIdentifier(orderId, 80))
            .Where(orderId => !string.IsNullOrWhiteSpace(orderId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxProductOrderUsageEndMarkRows)
            .ToArray();
        if (distinctOrderIds.Length == 0) return [];
        EnsureCreated();
        string key = GetCurrentEncryptionKey();
        var results = new List<ProductOrderSeatRelabelResult>();
        using var connection = OpenConnection();
        using NpgsqlTransaction transaction = connection.BeginTransaction();
        var rows = new List<EncryptedRow>();
        using (NpgsqlCommand select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // FOR UPDATE holds each matched row until commit or rollback. The ORDER BY makes
            // concurrent callers with overlapping id sets lock shared rows in the same order.
            select.CommandText = """
                SELECT order_id, payload
                FROM product_order_history_rows
                WHERE order_id = ANY(@orderIds)
                ORDER BY order_id ASC
                FOR UPDATE;
                """;
            select.Parameters.AddWithValue("orderIds", distinctOrderIds);
            using NpgsqlDataReader reader = select.ExecuteReader();
            while (reader.Read()) rows.Add(new EncryptedRow(reader.GetString(0), reader.GetString(1)));
        }
        // None of the ids matched a row, so nothing is written and the meta value stays unchanged.
        if (rows.Count == 0) { transaction.Rollback(); return []; }
        using (NpgsqlCommand update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE product_order_history_rows
                SET payload = @payload,
                    payload_hash = @payloadHash,
                    updated_at_utc = @updatedAtUtc
                WHERE order_id = @orderId;
                """;
            foreach (EncryptedRow row in rows)
            {
                ProductOrderRecordSnapshot? previous = ReadProductOrderRowPayload(row.EncryptedPayload, key);
                // A payload that cannot be read is skipped, and that order is left as it was.
                if (previous is null) continue;
                ProductOrderRecordSnapshot normalizedPrevious = ProductOrderDefaults.NormalizeRecord(previous);
                ProductOrderPaymentFacts paymentFacts = ProductOrderPaymentPolicy.CreateFacts(normalizedPrevious);
                bool currentlyClear = string.IsNullOrWhiteSpace(normalizedPrevious.UsageEndedAtUtc);
                // Precedence makes this clear ? currentlyClear : (!currentlyClear || !inProgress).
                // When clearing, orders with no mark are skipped. When setting, orders that are
                // already marked or whose payment is not in progress are skipped. Example: setting
                // on an unmarked order with an in-progress payment goes on to the update.
                if (clear ? currentlyClear : !currentlyClear || !ProductOrderPaymentPolicy.IsInProgress(in paymentFacts))
                    continue;
                // A null predicate accepts every remaining order; orders the predicate rejects are
                // left untouched and not reported.
                if (belongsToCustomer is null || belongsToCustomer(normalizedPrevious))
                {
                ProductOrderRecordSnapshot current = ProductOrderDefaults.NormalizeRecord(normalizedPrevious with
                {
                    UsageEndedAtUtc = clear
                        ? ""
                        : usageEndedAtUtc.ToString("O", CultureInfo.InvariantCulture)
                });
                string payload = JsonSerializer.Serialize(current, SerializerOptions);
                // The single UPDATE command is reused for every row, so its parameters must be
                // reset before each execution.
                update.Parameters.Clear();
                update.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
                update.Parameters.AddWithValue("payloadHash", ComputeProductOrderPayloadHash(payload));
                // updated_at_utc receives usageEndedAtUtc in both modes, including when the mark
                // is being cleared.
                update.Parameters.AddWithValue("updatedAtUtc", usageEndedAtUtc);
                update.Parameters.AddWithValue("orderId", row.RowKey);
                // An order is reported only when exactly one row was updated.
                if (update.ExecuteNonQuery() == 1)
                    results.Add(new ProductOrderSeatRelabelResult(normalizedPrevious, current));
                }
            }
        }
        // Nothing changed, so the rollback releases the row locks without touching the meta value.
        if (results.Count == 0) { transaction.Rollback(); return []; }
        UpsertMeta(connection, transaction, LastProductOrdersSavedKey,
            usageEndedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        transaction.Commit();
        return results;
    }
}

/*
 * Reads and rewrites encrypted per-member mileage ledgers, stores a capped, encrypted queue of
 * pending seat moves in the meta table, and relabels product-order rows from one seat to another
 * inside a single transaction. A seat move first collects settled order ids for the paying member,
 * then pages through locked order rows for the old seat and claims those that match the seat, the
 * ownership check and the settlement cutoff. Only after every move is scanned are the claimed rows
 * rewritten with new seat and payload hash. The last-saved timestamp is stamped only when a row
 * changed, and the transaction is rolled back otherwise.
 */
using Npgsql;
using NpgsqlTypes;
using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private static void DeleteProductMileageMember(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        string memberId)
    {
        // Returns early when the member has no grant or payment that is still undeleted, so a
        // second delete for the same member writes nothing.
        ProductMileageLedgerSnapshot ledger = ReadProductMileageLedger(connection, transaction, key, null);
        if (!ledger.Grants.Any(g => !g.IsMemberDeleted && SameProductMileageMember(g.MemberId, memberId))
            && !ledger.Payments.Any(p => !p.IsMemberDeleted && SameProductMileageMember(p.MemberId, memberId)))
            return;

        // Every matching record is marked deleted, including ones already marked; grants also lose
        // their remaining amount, while payments keep their amounts.
        ledger = ledger with
        {
            Grants = ledger.Grants.Select(g => SameProductMileageMember(g.MemberId, memberId)
                ? g with { RemainingAmount = 0, IsMemberDeleted = true }
                : g).ToList(),
            Payments = ledger.Payments.Select(p => SameProductMileageMember(p.MemberId, memberId)
                ? p with { IsMemberDeleted = true }
                : p).ToList()
        };
        WriteProductMileageLedger(connection, transaction, key, ledger, null);
    }

    private static void PruneDeletedProductMileageMembers(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        IReadOnlySet<string> retainedMembers)
    {
        // Members are compared case-insensitively, so a retained "Ab" keeps ledger entries for
        // "ab".
        ProductMileageLedgerSnapshot ledger = ReadProductMileageLedger(connection, transaction, key, null);
        HashSet<string> active = retainedMembers.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string memberId in ledger.Grants.Where(g => !g.IsMemberDeleted).Select(g => g.MemberId)
                     .Concat(ledger.Payments.Where(p => !p.IsMemberDeleted).Select(p => p.MemberId))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each removal re-reads and rewrites the whole ledger through
            // DeleteProductMileageMember, so pruning n members costs n read/write rounds within
            // the caller's transaction.
            if (!active.Contains(memberId))
                DeleteProductMileageMember(connection, transaction, key, memberId);
        }
    }

    private static void RenameProductMileageMember(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        string oldId,
        string newId)
    {
        // Deleted records are renamed too, and the ledger is written back even when no record
        // matches oldId.
        ProductMileageLedgerSnapshot ledger = ReadProductMileageLedger(connection, transaction, key, null);
        ledger = ledger with
        {
            Grants = ledger.Grants.Select(g => SameProductMileageMember(g.MemberId, oldId) ? g with { MemberId = newId } : g).ToList(),
            Payments = ledger.Payments.Select(p => SameProductMileageMember(p.MemberId, oldId) ? p with { MemberId = newId } : p).ToList()
        };
        WriteProductMileageLedger(connection, transaction, key, ledger, null);
    }

    private static bool HasProductMileageRecords(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        string memberId)
    {
        // Deleted records still count, so a member whose entries were all marked deleted still
        // reports true.
        ProductMileageLedgerSnapshot ledger = ReadProductMileageLedger(connection, transaction, key, null);
        return ledger.Grants.Any(g => SameProductMileageMember(g.MemberId, memberId))
               || ledger.Payments.Any(p => SameProductMileageMember(p.MemberId, memberId));
    }

    public IReadOnlyList<ProductOrderSeatMoveRequest> LoadPendingProductOrderSeatMoves()
    {
        // Callers of this overload cannot tell a missing queue from one that failed to decrypt or
        // parse.
        return LoadPendingProductOrderSeatMoves(out _);
    }

    public IReadOnlyList<ProductOrderSeatMoveRequest> LoadPendingProductOrderSeatMoves(out bool unreadable)
    {
        unreadable = false;
        EnsureCreated();
        string key = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlCommand command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", PendingProductOrderSeatMovesMetaKey);
        // A missing row, a non-string value or a blank value all mean an empty queue and leave
        // unreadable false.
        if (command.ExecuteScalar() is not string encrypted || string.IsNullOrWhiteSpace(encrypted)) return [];
        try
        {
            // Entries without both seat labels are dropped before the row cap is applied, so the
            // cap counts only usable moves.
            return (JsonSerializer.Deserialize<List<ProductOrderSeatMoveRequest>>(
                       EncryptionServices.Decrypt(encrypted, key),
                       SerializerOptions) ?? [])
                .Where(move => move != null && !string.IsNullOrWhiteSpace(move.PreviousSeatLabel)
                               && !string.IsNullOrWhiteSpace(move.NewSeatLabel))
                .Take(MaxPendingProductOrderSeatMoveRows)
                .ToList();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any decryption or JSON failure except out-of-memory is reported through the flag
            // instead of thrown.
            unreadable = true;
            return [];
        }
    }

    public void SavePendingProductOrderSeatMoves(IReadOnlyList<ProductOrderSeatMoveRequest> moves)
    {
        EnsureCreated();
        // Null entries are dropped and the list is cut to the same cap the loader uses; blank seat
        // labels are kept here and filtered only on load.
        List<ProductOrderSeatMoveRequest> normalized = (moves ?? Array.Empty<ProductOrderSeatMoveRequest>())
            .Where(move => move != null)
            .Take(MaxPendingProductOrderSeatMoveRows)
            .ToList();
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlTransaction transaction = connection.BeginTransaction();
        // An empty queue deletes the meta row rather than storing an encrypted empty list.
        if (normalized.Count == 0)
        {
            using NpgsqlCommand delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM meta WHERE meta_key = @key;";
            delete.Parameters.AddWithValue("key", PendingProductOrderSeatMovesMetaKey);
            delete.ExecuteNonQuery();
        }
        else
        {
            string key = GetCurrentEncryptionKey();
            UpsertMeta(connection, transaction, PendingProductOrderSeatMovesMetaKey,
                EncryptionServices.Encrypt(JsonSerializer.Serialize(normalized, SerializerOptions), key));
        }

        transaction.Commit();
    }

    public IReadOnlyList<ProductOrderSeatRelabelResult> MoveProductOrderSeatLabels(
        IReadOnlyList<ProductOrderSeatMoveRequest> moves)
    {
        // Both labels are trimmed to at most 80 characters; a move is dropped when either label
        // ends up blank, when old and new match ignoring case, or when the order window is empty
        // or reversed.
        List<ProductOrderSeatMoveRequest> normalized = (moves ?? Array.Empty<ProductOrderSeatMoveRequest>())
            .Select(move => move with
            {
                PreviousSeatLabel = InputSecurity.NormalizeIdentifier(move.PreviousSeatLabel, 80, string.Empty),
                NewSeatLabel = InputSecurity.NormalizeIdentifier(move.NewSeatLabel, 80, string.Empty)
            })
            .Where(move => !string.IsNullOrWhiteSpace(move.PreviousSeatLabel)
                           && !string.IsNullOrWhiteSpace(move.NewSeatLabel)
                           && !string.Equals(move.PreviousSeatLabel, move.NewSeatLabel, StringComparison.OrdinalIgnoreCase)
                           && move.OrderedUntilUtc > move.OrderedSinceUtc)
            .ToList();
        // Returns before any database work when nothing survives normalization.
        if (normalized.Count == 0) return Array.Empty<ProductOrderSeatRelabelResult>();

        EnsureCreated();
        string key = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        using NpgsqlTransaction transaction = connection.BeginTransaction();
        // Rows are keyed case-insensitively by the order id read for them, so when two moves match
        // the same row, the first move in the list keeps it.
        Dictionary<string, (ProductOrderSeatMoveRequest Move, ProductOrderRecordSnapshot Before)> claimed =
            new(StringComparer.OrdinalIgnoreCase);

        foreach (ProductOrderSeatMoveRequest move in normalized)
        {
            string orderedByMemberId = InputSecurity.NormalizeMemberIdentifier(move.SettlementMemberId, 100, "");
            // Without a settlement member or a cutoff, no order counts as settled and the cutoff
            // test below never excludes a row.
            IReadOnlySet<string> settledOrderIds = orderedByMemberId.Length == 0 || move.SettledOrderCutoffUtc == default
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : LoadSettledProductOrderIdsCore(
                    connection,
                    transaction,
                    key,
                    orderedByMemberId,
                    move.OrderedSinceUtc,
                    move.OrderedUntilUtc);
            ForEachProductOrderRowForSeatMove(connection, transaction, move, row =>
            {
                if (claimed.ContainsKey(row.RowKey)) return;
                ProductOrderRecordSnapshot? before = ReadProductOrderRowPayload(row.EncryptedPayload, key);
                if (before == null) return;
                ProductOrderRecordSnapshot normalizedBefore = ProductOrderDefaults.NormalizeRecord(before);
                // Because && binds tighter than ||, a row is skipped when its seat differs, when
                // it is both settled and ordered before the cutoff, or when the ownership check
                // fails.
                if (!string.Equals(normalizedBefore.SeatLabel, move.PreviousSeatLabel, StringComparison.OrdinalIgnoreCase)
                    || settledOrderIds.Contains(normalizedBefore.OrderId)
                        && ParseTimestampUtc(normalizedBefore.OrderedAtUtc) < move.SettledOrderCutoffUtc
                    || !ProductOrderSessionOwnership.IsOwnedBy(
                        normalizedBefore,
                        move.PreviousSeatLabel,
                        move.OwnerMemberId,
                        move.OwnerName,
                        move.OwnerType,
                        move.OwnerId))
                    return;
                claimed[row.RowKey] = (move, normalizedBefore);
            });
        }

        // Rolling back releases the FOR UPDATE locks taken while scanning.
        if (claimed.Count == 0)
        {
            transaction.Rollback();
            return Array.Empty<ProductOrderSeatRelabelResult>();
        }

        var results = new List<ProductOrderSeatRelabelResult>();
        DateTime savedAtUtc = DateTime.UtcNow;
        using NpgsqlCommand update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = @"UPDATE product_order_history_rows
SET pc_number = @pcNumber,
    payload = @payload,
    payload_hash = @payloadHash,
    updated_at_utc = @updatedAtUtc
WHERE order_id = @orderId;";
        foreach ((string orderId, (ProductOrderSeatMoveRequest move, ProductOrderRecordSnapshot before)) in claimed)
        {
            // OriginalSeatLabel keeps the first seat across repeated moves: A to B sets it to A,
            // and a later B to C leaves it at A.
            ProductOrderRecordSnapshot after = ProductOrderDefaults.NormalizeRecord(before with
            {
                SeatLabel = move.NewSeatLabel,
                OriginalSeatLabel = string.IsNullOrWhiteSpace(before.OriginalSeatLabel)
                    ? before.SeatLabel
                    : before.OriginalSeatLabel
            });
            // The hash is computed over the plain JSON, while the stored payload is its encrypted
            // form.
            string payload = JsonSerializer.Serialize(after, SerializerOptions);
            update.Parameters.Clear();
            update.Parameters.AddWithValue("pcNumber", after.SeatLabel);
            update.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(payload, key));
            update.Parameters.AddWithValue("payloadHash", ComputeProductOrderPayloadHash(payload));
            update.Parameters.AddWithValue("updatedAtUtc", savedAtUtc);
            update.Parameters.AddWithValue("orderId", orderId);
            // Only rows where exactly one row was updated are reported back.
            if (update.ExecuteNonQuery() == 1) results.Add(new ProductOrderSeatRelabelResult(before, after));
        }

        if (results.Count == 0)
        {
            transaction.Rollback();
            return Array.Empty<ProductOrderSeatRelabelResult>();
        }

        // The round-trip "O" format keeps the UTC timestamp parseable regardless of culture.
        UpsertMeta(connection, transaction, LastProductOrdersSavedKey,
            savedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
        return results;
    }

    public IReadOnlySet<string> LoadSettledProductOrderIds(
        string settlementMemberId,
        DateTime settledSinceUtc,
        DateTime settledUntilUtc,
        long currentSessionTicks = 0)
    {
        string memberId = InputSecurity.NormalizeMemberIdentifier(settlementMemberId, 100, "");
        // A blank member or a reversed range returns an empty set without opening a connection.
        if (memberId.Length == 0 || settledUntilUtc < settledSinceUtc)
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        EnsureCreated();
        string key = GetCurrentEncryptionKey();
        using NpgsqlConnection connection = OpenConnection();
        // Runs without a transaction, so the settlement rows are read without row locks.
        return LoadSettledProductOrderIdsCore(connection, null, key, memberId, settledSinceUtc, settledUntilUtc, currentSessionTicks);
    }

    private static HashSet<string> LoadSettledProductOrderIdsCore(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string key,
        string memberId,
        DateTime settledSinceUtc,
        DateTime settledUntilUtc,
        long currentSessionTicks = 0)
    {
        // Both bounds are inclusive, members match case-insensitively, and the oldest settlements
        // come first, so any cut made by the limit drops the newest ones.
        const string sql = @"SELECT payload
FROM seat_settlement_details
WHERE settled_at_utc >= @since
  AND settled_at_utc <= @until
  AND lower(member_id) = lower(@memberId)
ORDER BY settled_at_utc ASC, row_key ASC
LIMIT @limit;";
        var settlements = new List<SeatSettlementDetailSnapshot>();
        using (NpgsqlCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("since", settledSinceUtc);
            command.Parameters.AddWithValue("until", settledUntilUtc);
            command.Parameters.AddWithValue("memberId", memberId);
            command.Parameters.AddWithValue("limit", MaxSettledProductOrderLookupSettlements);
            using NpgsqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Payloads that decode to null are skipped silently.
                SeatSettlementDetailSnapshot? detail = ReadSeatSettlementDetailPayload(reader.GetString(0), key);
                if (detail != null) settlements.Add(detail);
            }
        }
        // Sessions that have a canceled settlement do not count as settled.
        string SessionOf(SeatSettlementDetailSnapshot settlement)
            => TryParseFinalSettlementSessionTicks(settlement.SettlementId, out long t)
                ? "ticks:" + t.ToString(CultureInfo.InvariantCulture)
                : "id:" + (settlement.SettlementId ?? string.Empty).Trim();
        // Sessions are keyed by parsed ticks when the id parses, otherwise by the trimmed id; the
        // prefixes keep the two kinds of key from colliding.
        HashSet<string> liveSessions = settlements
            .Where(SettlementCancellationPolicy.IsCanceled)
            .Select(SessionOf)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SeatSettlementDetailSnapshot settlement in settlements)
        {
            if (liveSessions.Contains(SessionOf(settlement))) continue;
            // A positive currentSessionTicks also excludes the settlement of that session; zero or
            // less disables this check.
            if (currentSessionTicks > 0 && TryParseFinalSettlementSessionTicks(settlement.SettlementId, out long sessionTicks)
                && sessionTicks == currentSessionTicks) continue;
            foreach (SeatSettlementProductOrderDetailSnapshot row in settlement.ProductOrderDetails ?? Array.Empty<SeatSettlementProductOrderDetailSnapshot>())
            {
                // Order ids are trimmed, blank ones are ignored, and duplicates collapse
                // case-insensitively.
                string id = (row?.OrderId ?? string.Empty).Trim();
                if (id.Length > 0) ids.Add(id);
            }
        }

        return ids;
    }

    private static void ForEachProductOrderRowForSeatMove(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ProductOrderSeatMoveRequest move,
        Action<EncryptedRow> visit)
    {
        // Rows ordered by the owner member are visited first, then rows with no ordering member,
        // so both kinds go through the same claim checks.
        string ownerMemberId = InputSecurity.NormalizeMemberIdentifier(move.OwnerMemberId, 100, "");
        if (ownerMemberId.Length > 0)
            ForEachProductOrderRowForSeatMoveCore(
                connection, transaction, move, ownerMemberId, visit);
        ForEachProductOrderRowForSeatMoveCore(
            connection, transaction, move, string.Empty, visit);
    }

    private static void ForEachProductOrderRowForSeatMoveCore(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ProductOrderSeatMoveRequest move,
        string orderedByMemberId,
        Action<EncryptedRow> visit)
    {
        // Keyset cursor: it starts at the window start with an empty order id, so the first page
        // includes rows at exactly OrderedSinceUtc whose order id is non-empty.
        DateTime afterOrderedAtUtc = move.OrderedSinceUtc;
        string afterOrderId = string.Empty;
        while (true)
        {
            var rows = new List<EncryptedRow>();
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // FOR UPDATE locks each returned row until the caller's transaction ends, so the
                // later UPDATE works on rows no other transaction can change in between.
                command.CommandText = @"SELECT order_id, payload, ordered_at_utc
FROM product_order_history_rows
WHERE ordered_at_utc >= @since
  AND ordered_at_utc <= @until
  AND (ordered_at_utc > @cursorOrderedAtUtc OR (ordered_at_utc = @cursorOrderedAtUtc AND order_id > @cursorOrderId))
  AND lower(pc_number) = lower(@previousSeat)
  AND " + (orderedByMemberId.Length > 0
                    ? "lower(ordered_by_member_id) = lower(@orderedByMemberId)"
                    : "coalesce(ordered_by_member_id, '') = ''") + @"
ORDER BY ordered_at_utc ASC, order_id ASC
LIMIT @limit
FOR UPDATE;";
                command.Parameters.AddWithValue("since", move.OrderedSinceUtc);
                command.Parameters.AddWithValue("until", move.OrderedUntilUtc);
                command.Parameters.AddWithValue("cursorOrderedAtUtc", afterOrderedAtUtc);
                command.Parameters.AddWithValue("cursorOrderId", afterOrderId);
                command.Parameters.AddWithValue("previousSeat", move.PreviousSeatLabel);
                if (orderedByMemberId.Length > 0)
                    command.Parameters.AddWithValue("orderedByMemberId", orderedByMemberId);
                command.Parameters.AddWithValue("limit", ProductOrderSeatRelabelBatchRows);
                using NpgsqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The cursor moves to the last row read, because rows arrive sorted by time
                    // and then id; a page of 100 rows with a batch size of 100 triggers another
                    // query after that row.
                    rows.Add(new EncryptedRow(reader.GetString(0), reader.GetString(1)));
                    afterOrderId = reader.GetString(0);
                    afterOrderedAtUtc = reader.GetDateTime(2);
                }
            }

            // The reader is closed before the callbacks run, and the callbacks see one page at a
            // time.
            foreach (EncryptedRow row in rows) visit(row);
            // A short page means the window is exhausted; a full page always costs one more query,
            // which may return nothing.
            if (rows.Count < ProductOrderSeatRelabelBatchRows) break;
        }
    }

    /// <summary>
    /// Passes false and no customer filter, so only the order ids limit which rows are marked.
    /// </summary>
    public IReadOnlyList<ProductOrderSeatRelabelResult> MarkProductOrdersUsageEnded(
        IReadOnlyList<string> orderIds,
        DateTime usageEndedAtUtc)
        => ChangeProductOrdersUsageEndedMark(orderIds, usageEndedAtUtc, false, null);

    /// <summary>
    /// Passes true together with an optional filter that can limit clearing to one customer's
    /// orders.
    /// </summary>
    public IReadOnlyList<ProductOrderSeatRelabelResult> ClearProductOrdersUsageEnded(
        IReadOnlyList<string> orderIds,
        DateTime updatedAtUtc,
        Func<ProductOrderRecordSnapshot, bool>? belongsToCustomer = null)
        => ChangeProductOrdersUsageEndedMark(orderIds, updatedAtUtc, true, belongsToCustomer);
}

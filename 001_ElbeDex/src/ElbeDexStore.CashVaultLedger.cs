/*
 * Keeps the cash vault ledger and shift snapshots in PostgreSQL as encrypted JSON payloads, with
 * plain timestamp and key columns for range queries and upserts.
 * InsertAuthoritativeCashVaultEntries takes the ledger lock, assigns each derived entry to a
 * shift, inserts only new source events and then recalculates every closed shift whose window
 * holds an inserted entry. Recalculation loads the entries in a shift's window, derives its cash
 * in and out and its expected opening cash from the nearest earlier counted reference, and writes
 * the snapshot back only when it changed. Every step after the lock shares one connection and
 * transaction, so a failure leaves both the entries and the shift updates unwritten.
 */
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Inserts ledger entries derived from stored orders, coupons and logs. The source event id
    /// keeps it idempotent: an entry whose source event is already in the ledger is skipped, and the
    /// return value counts only the rows actually inserted. Closed shifts that contain an inserted
    /// entry are recalculated in the same transaction.
    /// </summary>
    private static int InsertAuthoritativeCashVaultEntries(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        IEnumerable<CashVaultEntrySnapshot> entries)
    {
        // Normalization comes first; an empty result returns 0 before the lock is taken or
        // anything is read.
        var normalized = CashVaultDefaults.NormalizeEntries(entries);
        if (normalized.Count == 0)
        {
            return 0;
        }

        // Taken before any ledger read or write in this transaction;
        // RecalculateClosedCashVaultShiftsContaining takes it at the same point.
        AcquireCashVaultLedgerTransactionLock(connection, transaction);
        // The shifts are loaded once and used to attribute every entry in this batch.
        var shifts = LoadCashVaultShiftSnapshots(connection, transaction, encryptionKey);
        var inserted = new List<CashVaultEntrySnapshot>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // ON CONFLICT with no target skips a row that collides on any unique constraint, and the
        // insert then reports 0 rows.
        command.CommandText = """
            INSERT INTO cash_vault_entries (row_key, source_event_id, source_kind, entry_kind, amount, payload, created_at_utc)
            VALUES (@rowKey, @sourceEventId, @sourceKind, @entryKind, @amount, @payload, @createdAtUtc)
            ON CONFLICT DO NOTHING;
            """;
        foreach (var raw in normalized)
        {
            // Attribution happens before serialization, so the encrypted payload stores the
            // shift-attributed entry.
            var entry = CashVaultDefaults.AttributeEntryToShift(raw, shifts);
            command.Parameters.Clear();
            command.Parameters.AddWithValue("rowKey", entry.EntryId);
            command.Parameters.AddWithValue("sourceEventId", entry.SourceEventId);
            command.Parameters.AddWithValue("sourceKind", entry.SourceKind);
            command.Parameters.AddWithValue("entryKind", entry.EntryKind);
            command.Parameters.AddWithValue("amount", entry.Amount);
            // The whole entry is kept as encrypted JSON; the kind, amount and time columns are
            // duplicated in plain form for querying.
            command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(JsonSerializer.Serialize(entry, SerializerOptions), encryptionKey));
            command.Parameters.AddWithValue("createdAtUtc", ParseTimestampUtc(entry.CreatedAtUtc));
            // Example: 5 entries of which 2 are already stored returns 3, and only those 3 drive
            // the shift recalculation.
            if (command.ExecuteNonQuery() == 1)
            {
                inserted.Add(entry);
            }
        }

        if (inserted.Count > 0)
        {
            // The meta timestamp moves only when at least one row was inserted, and is written in
            // round-trip "O" format.
            UpsertMeta(connection, transaction, LastCashVaultEntriesSavedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            // Runs inside the same transaction and lock, so the updated shifts and the new entries
            // are committed together.
            RecalculateClosedCashVaultShiftsForEntries(connection, transaction, encryptionKey, inserted);
        }

        return inserted.Count;
    }

    private static IReadOnlyList<CashVaultShiftSnapshot> LoadCashVaultShiftSnapshots(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string encryptionKey)
    {
        var shifts = new List<CashVaultShiftSnapshot>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Newest shift first. A payload that deserializes to null is skipped, while a decryption
        // or JSON failure propagates to the caller.
        command.CommandText = "SELECT payload FROM cash_vault_shift_snapshots ORDER BY started_at_utc DESC, row_key DESC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var shift = JsonSerializer.Deserialize<CashVaultShiftSnapshot>(
                EncryptionServices.Decrypt(reader.GetString(0), encryptionKey),
                SerializerOptions);
            if (shift is not null)
            {
                shifts.Add(CashVaultDefaults.NormalizeShift(shift));
            }
        }

        return shifts;
    }

    private static void UpsertCashVaultShiftSnapshot(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        CashVaultShiftSnapshot shift)
    {
        // Whether the shift is open decides both is_open and whether ended_at_utc is stored as
        // NULL.
        var open = CashVaultDefaults.IsShiftOpen(shift);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A conflict on row_key replaces every stored column, so the latest snapshot wins.
        command.CommandText = """
            INSERT INTO cash_vault_shift_snapshots (row_key, staff_name, is_open, payload, started_at_utc, ended_at_utc)
            VALUES (@rowKey, @staffName, @isOpen, @payload, @startedAtUtc, @endedAtUtc)
            ON CONFLICT (row_key) DO UPDATE SET
                staff_name = EXCLUDED.staff_name,
                is_open = EXCLUDED.is_open,
                payload = EXCLUDED.payload,
                started_at_utc = EXCLUDED.started_at_utc,
                ended_at_utc = EXCLUDED.ended_at_utc;
            """;
        command.Parameters.AddWithValue("rowKey", shift.ShiftId);
        command.Parameters.AddWithValue("staffName", shift.StaffName);
        command.Parameters.AddWithValue("isOpen", open);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(JsonSerializer.Serialize(shift, SerializerOptions), encryptionKey));
        command.Parameters.AddWithValue("startedAtUtc", ParseTimestampUtc(shift.StartedAtUtc));
        // EndedAtUtc is parsed only for a closed shift; an open shift stores NULL.
        command.Parameters.AddWithValue("endedAtUtc", open ? DBNull.Value : ParseTimestampUtc(shift.EndedAtUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Entries created after startAtUtc (no lower bound when null) and at or before endAtUtc,
    /// oldest first.
    /// </summary>
    private static IReadOnlyList<CashVaultEntrySnapshot> LoadCashVaultEntriesBetween(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string encryptionKey,
        DateTime? startAtUtc,
        DateTime endAtUtc)
    {
        var entries = new List<CashVaultEntrySnapshot>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The window is start-exclusive and end-inclusive, so an entry stamped exactly at a
        // shift's start belongs to the window before it. The timestamptz casts give the parameter
        // a type even when it is DBNull.
        command.CommandText = """
            SELECT payload
            FROM cash_vault_entries
            WHERE (@startAtUtc::timestamptz IS NULL OR created_at_utc > @startAtUtc::timestamptz)
              AND created_at_utc <= @endAtUtc
            ORDER BY created_at_utc ASC, row_key ASC;
            """;
        command.Parameters.AddWithValue("startAtUtc", startAtUtc.HasValue ? NormalizeTimestampUtc(startAtUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("endAtUtc", NormalizeTimestampUtc(endAtUtc));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var entry = ReadCashVaultEntryPayload(reader.GetString(0), encryptionKey);
            // Payloads that read as null are dropped, so the list can be shorter than the matching
            // row count.
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }

        return entries;
    }

    /// <summary>
    /// Intermediate counts are partial settlements inside their parent shift; filling their cash
    /// flow would count the same ledger lines twice.
    /// </summary>
    private static bool ShouldRecalculateCashVaultShift(CashVaultShiftSnapshot shift)
    {
        // Any other kind, including an empty one, is recalculated.
        return !string.Equals(shift.SnapshotKind, "intermediate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fills the shift's cash in/out from the counter-drawer entries of its window and, where an
    /// earlier counted snapshot exists, the expected opening cash carried in from it.
    /// </summary>
    private static CashVaultShiftSnapshot ApplyCashVaultShiftCashFlow(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        CashVaultShiftSnapshot shift,
        IEnumerable<CashVaultShiftSnapshot> snapshots)
    {
        var normalized = CashVaultDefaults.NormalizeShift(shift);
        var startedAtUtc = ParseTimestampUtc(normalized.StartedAtUtc);
        // An open shift's window runs to the current time; a closed one ends at its EndedAtUtc.
        var endAtUtc = CashVaultDefaults.IsShiftOpen(normalized) ? DateTime.UtcNow : ParseTimestampUtc(normalized.EndedAtUtc);
        // The baseline is the latest counted reference at or before this shift's start, taken from
        // another shift. On equal times an end reference labelled "퇴근" wins over a start
        // reference; a reset shift's end is labelled "초기화" and gets no such preference.
        var baseline = GetCashVaultSnapshotReferences(snapshots)
            .Where(snapshot =>
                snapshot.TimestampUtc <= startedAtUtc
                && !string.Equals(snapshot.ShiftId, normalized.ShiftId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(snapshot => snapshot.TimestampUtc)
            .ThenByDescending(snapshot => string.Equals(snapshot.Kind, "퇴근", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
        var startExpectedAmount = normalized.StartExpectedAmount;
        if (baseline is not null)
        {
            // Drawer movements after the baseline and up to this shift's start are summed as long
            // values, so large totals cannot overflow before clamping.
            var carriedIn = LoadCashVaultEntriesBetween(connection, transaction, encryptionKey, baseline.TimestampUtc, startedAtUtc)
                .Where(CashVaultDefaults.IsCounterDrawerReconciliationEntry)
                .Sum(entry => (long)CashVaultDefaults.GetSignedAmount(entry));
            // Example: baseline counted 50,000 plus carried-in -20,000 gives 30,000; carried-in
            // -70,000 clamps to 0. A negative counted amount counts as 0.
            startExpectedAmount = (int)Math.Clamp(Math.Max(0, baseline.CountedAmount) + carriedIn, 0, int.MaxValue);
        }

        // These are the counter-drawer entries inside this shift's own window.
        var shiftEntries = LoadCashVaultEntriesBetween(connection, transaction, encryptionKey, startedAtUtc, endAtUtc)
            .Where(CashVaultDefaults.IsCounterDrawerReconciliationEntry)
            .ToList();
        // Example: entries of +10,000, +5,000 and -3,000 give cash in 15,000 and cash out 3,000;
        // each sum is clamped into the int range.
        var cashIn = (int)Math.Clamp(shiftEntries.Where(entry => CashVaultDefaults.GetSignedAmount(entry) > 0)
            .Sum(entry => (long)CashVaultDefaults.GetSignedAmount(entry)), 0, int.MaxValue);
        var cashOut = (int)Math.Clamp(shiftEntries.Where(entry => CashVaultDefaults.GetSignedAmount(entry) < 0)
            .Sum(entry => -(long)CashVaultDefaults.GetSignedAmount(entry)), 0, int.MaxValue);
        // A closed shift's expected end is rebuilt from its counted start amount, not the derived
        // expected start, plus cash in minus cash out; an open shift keeps its stored value.
        return CashVaultDefaults.NormalizeShift(normalized with
        {
            StartExpectedAmount = startExpectedAmount,
            ShiftCashInAmount = cashIn,
            ShiftCashOutAmount = cashOut,
            EndExpectedAmount = CashVaultDefaults.IsShiftOpen(normalized)
                ? normalized.EndExpectedAmount
                : CashVaultDefaults.CalculateShiftExpectedEndAmount(normalized.StartCountedAmount, cashIn, cashOut)
        });
    }

    /// <summary>
    /// Each shift gives a counted reference at its start and, unless it is an intermediate count,
    /// at its end.
    /// </summary>
    private static IEnumerable<CashVaultStoreSnapshotReference> GetCashVaultSnapshotReferences(IEnumerable<CashVaultShiftSnapshot> snapshots)
    {
        // References are produced lazily, each shift yielding its start reference first.
        foreach (var shift in CashVaultDefaults.NormalizeShifts(snapshots))
        {
            var isReset = string.Equals(shift.SnapshotKind, "reset", StringComparison.OrdinalIgnoreCase);
            var isIntermediate = string.Equals(shift.SnapshotKind, "intermediate", StringComparison.OrdinalIgnoreCase);
            yield return new CashVaultStoreSnapshotReference(
                shift.ShiftId,
                ParseTimestampUtc(shift.StartedAtUtc),
                Math.Max(0, shift.StartCountedAmount),
                isReset ? "초기화" : isIntermediate ? "중간시제" : "출근",
                shift.StaffName);
            // An intermediate count or a shift with no end time gives no end reference, so it can
            // serve as a baseline only through its start.
            if (!isIntermediate && !string.IsNullOrWhiteSpace(shift.EndedAtUtc))
            {
                yield return new CashVaultStoreSnapshotReference(
                    shift.ShiftId,
                    ParseTimestampUtc(shift.EndedAtUtc),
                    Math.Max(0, shift.EndCountedAmount),
                    isReset ? "초기화" : "퇴근",
                    shift.StaffName);
            }
        }
    }

    private static void RecalculateClosedCashVaultShiftsForEntries(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        IReadOnlyCollection<CashVaultEntrySnapshot> entries)
    {
        // Entry times are parsed once, not once for every shift.
        var times = entries.Select(entry => ParseTimestampUtc(entry.CreatedAtUtc)).ToList();
        // The shifts are reloaded inside the caller's transaction, so they reflect everything
        // written in it so far.
        var shifts = LoadCashVaultShiftSnapshots(connection, transaction, encryptionKey);
        foreach (var shift in shifts)
        {
            // Open shifts and intermediate counts are never rewritten here.
            if (CashVaultDefaults.IsShiftOpen(shift) || !ShouldRecalculateCashVaultShift(shift))
            {
                continue;
            }

            var startedAtUtc = ParseTimestampUtc(shift.StartedAtUtc);
            var endedAtUtc = ParseTimestampUtc(shift.EndedAtUtc);
            // Uses the same start-exclusive, end-inclusive window as LoadCashVaultEntriesBetween,
            // so only shifts whose totals can change are recalculated.
            if (!times.Any(time => time > startedAtUtc && time <= endedAtUtc))
            {
                continue;
            }

            // The full shift list is passed so that the baseline can come from any other shift.
            var recalculated = ApplyCashVaultShiftCashFlow(connection, transaction, encryptionKey, shift, shifts);
            // Record equality decides this; a result equal to the stored snapshot causes no write.
            if (recalculated != shift)
            {
                UpsertCashVaultShiftSnapshot(connection, transaction, encryptionKey, recalculated);
            }
        }
    }

    /// <summary>
    /// Opens its own connection and transaction for a single entry; if anything throws before
    /// Commit, disposing the transaction rolls the work back.
    /// </summary>
    private void RecalculateClosedCashVaultShiftsContaining(CashVaultEntrySnapshot entry)
    {
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AcquireCashVaultLedgerTransactionLock(connection, transaction);
        RecalculateClosedCashVaultShiftsForEntries(connection, transaction, encryptionKey, [entry]);
        transaction.Commit();
    }

    /// <summary>
    /// The recorded start of authoritative tracking; before the first recovery it starts now,
    /// less a grace period for rows written just before.
    /// </summary>
    private static DateTime ResolveAuthoritativeCashVaultTrackingStartedAtUtc(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        DateTime nowUtc)
    {
        // A missing or unparseable meta value falls back to the current time minus the grace
        // period. The fallback is only returned, not stored here.
        return ReadRewardHistoryMeta(connection, transaction, CashVaultAuthoritativeTrackingStartedMetaKey) is string value
               && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? NormalizeTimestampUtc(parsed)
            : NormalizeTimestampUtc(nowUtc).Subtract(CashVaultAuthoritativeTrackingStartGrace);
    }

    /// <summary>
    /// Counter mileage withdrawals paid out in cash, rebuilt from the operation logs.
    /// </summary>
    private static IReadOnlyList<CashVaultEntrySnapshot> LoadAuthoritativeMileageCashVaultEntries(
        NpgsqlConnection connection,
        string encryptionKey,
        DateTime? changedAfterUtc)
    {
        // The lower bound here is inclusive (>=) and null means every mileage log, unlike the
        // ledger window's exclusive start. This query runs without a transaction.
        var entries = new List<CashVaultEntrySnapshot>();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT payload
            FROM operation_logs
            WHERE log_kind = 'mileage'
              AND (@changedAfterUtc::timestamptz IS NULL OR created_at_utc >= @changedAfterUtc::timestamptz)
            ORDER BY created_at_utc ASC, row_key ASC;
            """;
        command.Parameters.AddWithValue("changedAfterUtc", changedAfterUtc.HasValue ? NormalizeTimestampUtc(changedAfterUtc.Value) : DBNull.Value);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            try
            {
                var log = ReadOperationLogPayload(reader.GetString(0), encryptionKey);
                // Only logs for which the builder returns an entry become ledger entries; the rest
                // are skipped without error.
                if (log is not null && CashVaultAuthoritativeEntryBuilder.BuildForMileageWithdrawal(log) is { } entry)
                {
                    entries.Add(entry);
                }
            }
            catch
            {
                // One unreadable log row does not stop the recovery of the others.
            }
        }

        return entries;
    }
}

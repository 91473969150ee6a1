/*
 * Keeps the cash vault shift statements and the kiosk cash-device event ledger in PostgreSQL. A
 * shift detail finds the latest reference point at or before the shift start, then adds the
 * counter-drawer ledger entries between that point and the start to get the expected opening cash,
 * and splits the entries inside the shift window into reconciliation and excluded lists. Shift
 * writes and recalculations run in one transaction under a transaction-scoped advisory lock, so
 * they are serialized with each other. Kiosk events are stored with plain columns that SQL can
 * filter and sum, plus an encrypted JSON payload that is decrypted only for page rows and purchase
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Builds the statement for one shift. It returns null when the id normalizes to blank or
    /// matches no stored shift (compared ignoring case). Ledger recovery runs first, so the entries
    /// read here reflect the recovered ledger.
    /// </summary>
    public CashVaultShiftDetailSnapshot? LoadCashVaultShiftDetail(string shiftId)
    {
        EnsureCreated();
        // 읽기 경로에서도 저장된 화폐별 명세를 기준으로 변경분을 보정해
        // 관리자 창을 열 때 예전 버전 기록이 다시 끌려오지 않도록 합니다.
        RecoverAuthoritativeCashVaultEntriesIfNeeded(force: false);
        var normalizedShiftId = InputSecurity.NormalizeIdentifier(shiftId, MaxSeatShortTextLength);
        if (string.IsNullOrWhiteSpace(normalizedShiftId))
        {
            return null;
        }

        var encryptionKey = GetCurrentEncryptionKey();
        var snapshots = LoadCashVaultShiftSnapshots();
        // 명세서 화면에서 사용하는 중간 퇴근/재계산 스냅샷 원본은 별도로 들고 간다.
        var normalizedSnapshots = snapshots.Select(CashVaultDefaults.NormalizeShift);
        var targetShift = normalizedSnapshots
            .FirstOrDefault(shift => string.Equals(shift.ShiftId, normalizedShiftId, StringComparison.OrdinalIgnoreCase));
        if (targetShift is null)
        {
            return null;
        }

        var startedAtUtc = ParseTimestampUtc(targetShift.StartedAtUtc);
        var isIntermediateSnapshot = string.Equals(targetShift.SnapshotKind, "intermediate", StringComparison.OrdinalIgnoreCase);
        // An open shift is read up to now. A closed shift with no end time gets an empty window
        // (end equals start), so it loads no in-shift entries.
        var detailEndAtUtc = CashVaultDefaults.IsShiftOpen(targetShift)
            ? DateTime.UtcNow
            : string.IsNullOrWhiteSpace(targetShift.EndedAtUtc)
                ? startedAtUtc
                : ParseTimestampUtc(targetShift.EndedAtUtc);
        // Intermediate snapshots must start strictly after the shift start and no later than the
        // window end. A snapshot with a ParentShiftId must name this shift; one without it is
        // matched by staff name. For example, with a 09:00–18:00 shift, a parentless 12:00
        // snapshot for the same staff is included, while one at exactly 09:00 is not.
        var intermediateSnapshots = normalizedSnapshots
            .Where(snapshot =>
                string.Equals(snapshot.SnapshotKind, "intermediate", StringComparison.OrdinalIgnoreCase)
                && ParseTimestampUtc(snapshot.StartedAtUtc) > startedAtUtc
                && ParseTimestampUtc(snapshot.StartedAtUtc) <= detailEndAtUtc
                && (string.IsNullOrWhiteSpace(snapshot.ParentShiftId)
                    ? string.Equals(snapshot.StaffName, targetShift.StaffName, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(snapshot.ParentShiftId, targetShift.ShiftId, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(snapshot => ParseTimestampUtc(snapshot.StartedAtUtc))
            .ToList();
        // The baseline is the newest reference at or before the start that belongs to another
        // shift. When two references share a timestamp, the "퇴근" kind sorts first, because
        // descending order puts true before false.
        var baseline = GetCashVaultSnapshotReferences(snapshots)
            .Where(snapshot =>
                snapshot.TimestampUtc <= startedAtUtc
                && !string.Equals(snapshot.ShiftId, targetShift.ShiftId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(snapshot => snapshot.TimestampUtc)
            .ThenByDescending(snapshot => string.Equals(snapshot.Kind, "퇴근", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();

        using var connection = OpenConnection();
        // When there is no baseline, a null start is passed. Only counter-drawer reconciliation
        // entries count toward the pre-shift flow.
        var preShiftEntries = LoadCashVaultEntriesBetween(
                connection,
                transaction: null,
                encryptionKey,
                startAtUtc: baseline?.TimestampUtc,
                endAtUtc: startedAtUtc)
            .Where(CashVaultDefaults.IsCounterDrawerReconciliationEntry)
            .ToList();
        var preShiftCashFlow = preShiftEntries.Sum(CashVaultDefaults.GetSignedAmount);
        // A negative counted amount is floored to 0. The expected opening below is floored as
        // well: a 50000 count with a -20000 flow gives 30000, but with a -70000 flow it gives 0
        // rather than -20000.
        var baselineCountedAmount = Math.Max(0, baseline?.CountedAmount ?? 0);
        // 중간 퇴근 명세서는 부모 근무의 부분 정산이므로 제외하고,
        // 초기화 구간도 의도적인 새 기준이라 근무 중 변동 내역을 싣지 않는다.
        var entries = string.Equals(targetShift.SnapshotKind, "reset", StringComparison.OrdinalIgnoreCase)
            || isIntermediateSnapshot
            ? new List<CashVaultEntrySnapshot>()
            : LoadCashVaultEntriesBetween(
                connection,
                transaction: null,
                encryptionKey,
                startAtUtc: startedAtUtc,
                endAtUtc: detailEndAtUtc)
                .ToList();
        var counterDrawerReconciliationEntries = entries
            .Where(CashVaultDefaults.IsCounterDrawerReconciliationEntry)
            .ToList();
        // Entries in the window that are not counter-drawer reconciliation entries are still
        // returned, so the screen can show them apart from the drawer balance.
        var excludedCashEntries = entries
            .Where(entry => !CashVaultDefaults.IsCounterDrawerReconciliationEntry(entry))
            .ToList();
        // Without a baseline, the timestamp, kind and staff fields are empty strings and the
        // counted amount is 0.
        return new CashVaultShiftDetailSnapshot(
            targetShift,
            new CashVaultLedgerBasisSnapshot(
                baseline?.TimestampUtc.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
                baseline?.Kind ?? string.Empty,
                baseline?.StaffName ?? string.Empty,
                baselineCountedAmount,
                preShiftCashFlow,
                Math.Max(0, baselineCountedAmount + preShiftCashFlow)),
            preShiftEntries,
            counterDrawerReconciliationEntries)
        {
            IntermediateSnapshots = intermediateSnapshots,
            ExcludedCashEntries = excludedCashEntries,
            DetailEndAtUtc = detailEndAtUtc.ToString("O", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Rebuilds the stored cash flow of every shift in one transaction. It commits only after the
    /// whole loop, so an exception anywhere leaves every row unchanged. Shifts that
    /// ShouldRecalculateCashVaultShift rejects are only counted.
    /// </summary>
    public CashVaultShiftCashFlowRecalculationResult RecalculateCashVaultShiftCashFlows()
    {
        EnsureCreated();
        // This call passes force: true, whereas the read and single-upsert paths pass false.
        RecoverAuthoritativeCashVaultEntriesIfNeeded(force: true);
        var encryptionKey = GetCurrentEncryptionKey();
        var updatedShiftCount = 0;
        var skippedIntermediateShiftCount = 0;
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // This is the same lock key the single-shift upsert takes, so the two never interleave
        // their reads and writes of shift snapshots.
        AcquireCashVaultLedgerTransactionLock(connection, transaction);
        var snapshots = LoadCashVaultShiftSnapshots(connection, transaction, encryptionKey);
        foreach (var rawShift in snapshots)
        {
            var shift = CashVaultDefaults.NormalizeShift(rawShift);
            // 중간퇴근 명세서는 부모 근무 안의 부분 정산이라 자금 흐름을 새로
            // 채우면 같은 장부선을 두 번 쓰게 된다.
            if (!ShouldRecalculateCashVaultShift(shift))
            {
                skippedIntermediateShiftCount++;
                continue;
            }

            // Each shift is recalculated against the list loaded before the loop. Rows updated in
            // earlier iterations are not reflected in that list.
            var recalculated = ApplyCashVaultShiftCashFlow(
                connection,
                transaction,
                encryptionKey,
                shift,
                snapshots);
            UpsertCashVaultShiftSnapshot(connection, transaction, encryptionKey, recalculated);
            updatedShiftCount++;
        }

        transaction.Commit();
        return new CashVaultShiftCashFlowRecalculationResult(updatedShiftCount, skippedIntermediateShiftCount);
    }

    /// <summary>
    /// Saves one shift and returns the stored, possibly recalculated form. Everything happens under
    /// the ledger lock, so the existing-row lookup, the recalculation and the write all see one
    /// consistent set of snapshots.
    /// </summary>
    public CashVaultShiftSnapshot UpsertCashVaultShiftSnapshot(CashVaultShiftSnapshot shift)
    {
        EnsureCreated();
        RecoverAuthoritativeCashVaultEntriesIfNeeded(force: false);
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = CashVaultDefaults.NormalizeShift(shift);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AcquireCashVaultLedgerTransactionLock(connection, transaction);
        var existingSnapshots = LoadCashVaultShiftSnapshots(connection, transaction, encryptionKey);
        var existing = existingSnapshots
            .FirstOrDefault(item => string.Equals(item.ShiftId, normalized.ShiftId, StringComparison.OrdinalIgnoreCase));
        // The incoming shift replaces any stored shift with the same id, ignoring case. The
        // cash-flow calculation therefore sees the new version rather than the old one.
        var nextSnapshots = existingSnapshots
            .Where(item => !string.Equals(item.ShiftId, normalized.ShiftId, StringComparison.OrdinalIgnoreCase))
            .Append(normalized)
            .ToList();
        if (ShouldRecalculateCashVaultShift(normalized))
        {
            normalized = ApplyCashVaultShiftCashFlow(
                connection,
                transaction,
                encryptionKey,
                normalized,
                nextSnapshots);
        }
        // The reconciliation check compares the stored version with the recalculated one. A
        // mismatch with a blank EndNote throws before any write, and the uncommitted transaction
        // is rolled back on dispose.
        if (CashVaultDefaults.RequiresCashReconciliationReason(existing, normalized)
            && string.IsNullOrWhiteSpace(normalized.EndNote))
        {
            throw new InvalidOperationException("퇴근 시재가 근무 중 현금 변동과 일치하지 않습니다. 차액 사유를 입력한 뒤 다시 퇴근 처리해 주세요.");
        }

        UpsertCashVaultShiftSnapshot(connection, transaction, encryptionKey, normalized);
        transaction.Commit();
        return normalized;
    }

    /// <summary>
    /// pg_advisory_xact_lock waits until the key is free and holds it until the transaction commits
    /// or rolls back. It must run inside the transaction that does the ledger work.
    /// </summary>
    private static void AcquireCashVaultLedgerTransactionLock(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT pg_advisory_xact_lock(@lockKey);";
        command.Parameters.AddWithValue("lockKey", NpgsqlDbType.Bigint, CashVaultLedgerAdvisoryLockKey);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Serializes kiosk event batches. It uses its own key constant rather than the vault ledger
    /// key.
    /// </summary>
    private static void AcquireKioskCashLedgerTransactionLock(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT pg_advisory_xact_lock(@lockKey);";
        command.Parameters.AddWithValue("lockKey", NpgsqlDbType.Bigint, KioskCashLedgerAdvisoryLockKey);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores a batch of kiosk events and returns how many rows were actually inserted. A null list
    /// or null items are dropped. Only persistable events after normalization are kept, and the
    /// MaxEventsPerSync cap applies after filtering, so events beyond it are discarded. Rows
    /// skipped by ON CONFLICT are not counted.
    /// </summary>
    public int AppendKioskCashEvents(IReadOnlyList<KioskCashEventSnapshot> events)
    {
        EnsureCreated();
        var normalizedEvents = (events ?? Array.Empty<KioskCashEventSnapshot>())
            .Where(item => item is not null)
            .Select(KioskCashDeviceDefaults.NormalizeEvent)
            .Where(KioskCashDeviceDefaults.IsPersistableEvent)
            .Take(KioskCashDeviceDefaults.MaxEventsPerSync)
            .ToList();
        // An empty batch returns 0 without opening a connection.
        if (normalizedEvents.Count == 0)
        {
            return 0;
        }

        // The fallback time is computed once, so every event in the batch that lacks RecordedAtUtc
        // gets the same value.
        var fallbackRecordedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var insertedCount = 0;
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AcquireKioskCashLedgerTransactionLock(connection, transaction);
        var encryptionKey = GetCurrentEncryptionKey();
        foreach (var snapshot in normalizedEvents)
        {
            // The with expression makes a modified copy. The caller's list is not changed.
            var item = string.IsNullOrWhiteSpace(snapshot.RecordedAtUtc)
                ? snapshot with { RecordedAtUtc = fallbackRecordedAtUtc }
                : snapshot;
            if (InsertKioskCashEventIfMissing(connection, transaction, encryptionKey, item))
            {
                insertedCount++;
            }
        }

        transaction.Commit();
        return insertedCount;
    }

    /// <summary>
    /// Inserts one event and returns true only when a row was written. The full snapshot is
    /// serialized and encrypted into payload, while the id, kind and amount fields are also stored
    /// as plain columns for SQL filtering and sums. When ON CONFLICT skips the row, ExecuteNonQuery
    /// returns 0 and the method returns false.
    /// </summary>
    private static bool InsertKioskCashEventIfMissing(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        KioskCashEventSnapshot snapshot)
    {
        var json = JsonSerializer.Serialize(snapshot, SerializerOptions);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO kiosk_cash_events (row_key, event_id, kiosk_id, device_kind, event_kind, bill_amount, count_delta, amount_delta, payload, created_at_utc)
            VALUES (@rowKey, @eventId, @kioskId, @deviceKind, @eventKind, @billAmount, @countDelta, @amountDelta, @payload, @createdAtUtc)
            ON CONFLICT DO NOTHING;
            """;
        // row_key and event_id both take the event id.
        command.Parameters.AddWithValue("rowKey", snapshot.EventId);
        command.Parameters.AddWithValue("eventId", snapshot.EventId);
        command.Parameters.AddWithValue("kioskId", snapshot.KioskId);
        command.Parameters.AddWithValue("deviceKind", snapshot.DeviceKind);
        command.Parameters.AddWithValue("eventKind", snapshot.EventKind);
        command.Parameters.AddWithValue("billAmount", snapshot.BillAmount);
        command.Parameters.AddWithValue("countDelta", snapshot.CountDelta);
        command.Parameters.AddWithValue("amountDelta", snapshot.AmountDelta);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(json, key));
        // created_at_utc comes from CreatedAtUtc, not from the RecordedAtUtc fallback filled in by
        // the caller. Every query range and ordering filters on this column.
        command.Parameters.AddWithValue("createdAtUtc", ParseTimestampUtc(snapshot.CreatedAtUtc));
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns per-bill inventory for a kiosk's dispenser and acceptor, computed as the running sum
    /// of count_delta over all its events. A blank id skips the database and returns empty lists,
    /// zero totals and an empty last-sync time.
    /// </summary>
    public KioskCashDeviceStatusSnapshot LoadKioskCashDeviceStatus(string kioskId)
    {
        EnsureCreated();
        var normalizedKioskId = InputSecurity.NormalizeIdentifier(kioskId, 80);
        var dispenserInventories = new List<KioskCashDenominationStatusSnapshot>();
        var acceptorInventories = new List<KioskCashDenominationStatusSnapshot>();
        var lastSyncUtc = string.Empty;
        if (!string.IsNullOrWhiteSpace(normalizedKioskId))
        {
            using var connection = OpenConnection();
            using (var command = connection.CreateCommand())
            {
                // Rows with a zero count_delta are excluded one by one. A bill whose deltas net to
                // zero still appears, with a count of 0.
                command.CommandText = """
                    SELECT device_kind, bill_amount, COALESCE(SUM(count_delta), 0)
                    FROM kiosk_cash_events
                    WHERE kiosk_id = @kioskId
                      AND device_kind IN (@dispenserKind, @acceptorKind)
                      AND bill_amount > 0
                      AND count_delta <> 0
                    GROUP BY device_kind, bill_amount
                    ORDER BY device_kind ASC, bill_amount DESC;
                    """;
                command.Parameters.AddWithValue("kioskId", normalizedKioskId);
                command.Parameters.AddWithValue("dispenserKind", "dispenser");
                command.Parameters.AddWithValue("acceptorKind", "acceptor");

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var deviceKind = reader.GetString(0);
                    var billAmount = reader.GetInt32(1);
                    // SUM over the counts comes back as a 64-bit value and is clamped into int
                    // range, so checked cannot throw. For the amount, a 10000 bill × 300000 count
                    // = 3,000,000,000, which clamps to 2147483647.
                    var countDelta = checked((int)Math.Clamp(reader.GetInt64(2), int.MinValue, int.MaxValue));
                    var amountDelta = checked((int)Math.Clamp((long)billAmount * countDelta, int.MinValue, int.MaxValue));
                    var denomination = new KioskCashDenominationStatusSnapshot(billAmount, countDelta, amountDelta);
                    // Only the two kinds can come back from the query; anything other than
                    // acceptor is filed as dispenser.
                    if (string.Equals(deviceKind, "acceptor", StringComparison.OrdinalIgnoreCase))
                    {
                        acceptorInventories.Add(denomination);
                    }
                    else
                    {
                        dispenserInventories.Add(denomination);
                    }
                }
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT MAX(created_at_utc)
                    FROM kiosk_cash_events
                    WHERE kiosk_id = @kioskId;
                    """;
                command.Parameters.AddWithValue("kioskId", normalizedKioskId);
                // MAX over no rows returns NULL, which fails the DateTime pattern, so lastSyncUtc
                // stays empty.
                if (command.ExecuteScalar() is DateTime value)
                {
                    lastSyncUtc = value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
                }
            }
        }

        // Totals are summed as long and then clamped, so many large denominations cannot overflow
        // int.
        return new KioskCashDeviceStatusSnapshot(
            normalizedKioskId,
            dispenserInventories,
            acceptorInventories,
            (int)Math.Clamp(dispenserInventories.Sum(item => (long)item.Amount), int.MinValue, int.MaxValue),
            (int)Math.Clamp(acceptorInventories.Sum(item => (long)item.Amount), int.MinValue, int.MaxValue),
            lastSyncUtc,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns one page of kiosk events, plus the deposit, withdrawal and purchase totals over the
    /// whole filtered range rather than the page. A blank kiosk id gives an empty result at the
    /// requested page, and any search text hands off to the separate search path.
    /// </summary>
    public KioskCashEventQueryResult QueryKioskCashEvents(KioskCashEventQueryRequest request)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var query = KioskCashDeviceDefaults.NormalizeQuery(request);
        if (string.IsNullOrWhiteSpace(query.KioskId))
        {
            return new KioskCashEventQueryResult([], 0, query.Page, query.PageSize, 0, 0);
        }

        var startAtUtc = ParseTimestampUtc(query.StartAtUtc);
        var endAtUtc = ParseTimestampUtc(query.EndAtUtc);
        // An offset of int.MaxValue is treated below as out of range: the page size becomes 0 and
        // no rows are returned.
        var offset = CalculateQueryPageOffset(query.Page, query.PageSize);
        using var connection = OpenConnection();
        // The refill and collect times cover all of the kiosk's events, ignoring the date range
        // and the kind filters.
        var (lastRefillAtUtc, lastCollectAtUtc) = LoadKioskCashMaintenanceTimestamps(connection, query.KioskId);
        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            return QueryKioskCashEventsWithSearch(
                connection,
                encryptionKey,
                query,
                startAtUtc,
                endAtUtc,
                lastRefillAtUtc,
                lastCollectAtUtc);
        }

        var totalCount = 0;
        var depositTotal = 0;
        var withdrawalTotal = 0;
        using (var command = connection.CreateCommand())
        {
            // Deposits sum the positive amount_delta values and withdrawals sum the absolute
            // negative ones. For example, deltas of +5000, -3000 and -1000 give 5000 and 4000.
            command.CommandText = """
                SELECT COUNT(*),
                       COALESCE(SUM(CASE WHEN amount_delta > 0 THEN amount_delta ELSE 0 END), 0),
                       COALESCE(SUM(CASE WHEN amount_delta < 0 THEN -amount_delta ELSE 0 END), 0)
                FROM kiosk_cash_events
                WHERE kiosk_id = @kioskId
                  AND created_at_utc >= @startAtUtc
                  AND created_at_utc <= @endAtUtc
                  AND (@deviceKind = '' OR device_kind = @deviceKind)
                  AND (@eventKind = '' OR event_kind = @eventKind);
                """;
            // An empty device or event kind makes its SQL condition true, which switches that
            // filter off.
            ApplyKioskCashEventQueryParameters(command, query, startAtUtc, endAtUtc);
            using var summaryReader = command.ExecuteReader();
            if (summaryReader.Read())
            {
                totalCount = (int)Math.Clamp(summaryReader.GetInt64(0), 0, int.MaxValue);
                depositTotal = (int)Math.Clamp(summaryReader.GetInt64(1), 0, int.MaxValue);
                withdrawalTotal = (int)Math.Clamp(summaryReader.GetInt64(2), 0, int.MaxValue);
            }
        }

        var items = new List<KioskCashEventSnapshot>();
        using (var rowsCommand = connection.CreateCommand())
        {
            // row_key breaks ties between equal timestamps, so the page order stays stable across
            // requests.
            rowsCommand.CommandText = """
                SELECT payload
                FROM kiosk_cash_events
                WHERE kiosk_id = @kioskId
                  AND created_at_utc >= @startAtUtc
                  AND created_at_utc <= @endAtUtc
                  AND (@deviceKind = '' OR device_kind = @deviceKind)
                  AND (@eventKind = '' OR event_kind = @eventKind)
                ORDER BY created_at_utc DESC, row_key DESC
                LIMIT @pageSize OFFSET @offset;
                """;
            ApplyKioskCashEventQueryParameters(rowsCommand, query, startAtUtc, endAtUtc);
            rowsCommand.Parameters.AddWithValue("pageSize", offset == int.MaxValue ? 0 : query.PageSize);
            rowsCommand.Parameters.AddWithValue("offset", Math.Max(0, offset));
            using var rowsReader = rowsCommand.ExecuteReader();
            while (rowsReader.Read())
            {
                // Payloads that decode to null are skipped, so a page can hold fewer items than
                // totalCount suggests.
                var snapshot = ReadKioskCashEventPayload(rowsReader.GetString(0), encryptionKey);
                if (snapshot is not null)
                {
                    items.Add(snapshot);
                }
            }
        }

        // Enrichment gets the same kiosk and range as the page query.
        items = EnrichKioskCashPurchaseFlows(
            connection,
            items,
            encryptionKey,
            query.KioskId,
            startAtUtc,
            endAtUtc);

        return new KioskCashEventQueryResult(items, totalCount, query.Page, query.PageSize, depositTotal, withdrawalTotal)
        {
            PurchaseAmount = SumKioskCashPurchaseAmount(connection, encryptionKey, query, startAtUtc, endAtUtc),
            LastRefillAtUtc = lastRefillAtUtc,
            LastCollectAtUtc = lastCollectAtUtc
        };
    }

    /// <summary>
    /// Latest refill and collect times for a kiosk, as round-trip UTC strings. A kind with no
    /// events stays an empty string.
    /// </summary>
    private static (string LastRefillAtUtc, string LastCollectAtUtc) LoadKioskCashMaintenanceTimestamps(
        NpgsqlConnection connection,
        string kioskId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT event_kind, MAX(created_at_utc)
            FROM kiosk_cash_events
            WHERE kiosk_id = @kioskId
              AND event_kind IN (@refillKind, @collectKind)
            GROUP BY event_kind;
            """;
        command.Parameters.AddWithValue("kioskId", kioskId);
        command.Parameters.AddWithValue("refillKind", "refill");
        command.Parameters.AddWithValue("collectKind", "collect");

        var lastRefillAtUtc = string.Empty;
        var lastCollectAtUtc = string.Empty;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(1))
            {
                continue;
            }

            var eventKind = reader.GetString(0);
            var timestampUtc = reader
                .GetDateTime(1)
                .ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture);
            if (string.Equals(eventKind, "refill", StringComparison.OrdinalIgnoreCase))
            {
                lastRefillAtUtc = timestampUtc;
            }
            else if (string.Equals(eventKind, "collect", StringComparison.OrdinalIgnoreCase))
            {
                lastCollectAtUtc = timestampUtc;
            }
        }

        return (lastRefillAtUtc, lastCollectAtUtc);
    }

    /// <summary>
    /// Totals PurchaseAmount from the decrypted payloads of purchase events that match the query
    /// filters. A non-purchase event-kind filter returns 0 without querying, because the IN clause
    /// would exclude every row anyway.
    /// </summary>
    private static int SumKioskCashPurchaseAmount(
        NpgsqlConnection connection,
        string encryptionKey,
        KioskCashEventQueryRequest query,
        DateTime startAtUtc,
        DateTime endAtUtc)
    {
        if (!string.IsNullOrWhiteSpace(query.EventKind)
            && !KioskCashEventKinds.IsPurchaseKind(query.EventKind))
        {
            return 0;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT payload
            FROM kiosk_cash_events
            WHERE kiosk_id = @kioskId
              AND created_at_utc >= @startAtUtc
              AND created_at_utc <= @endAtUtc
              AND (@eventKind = '' OR event_kind = @eventKind)
              AND (@deviceKind = '' OR device_kind = @deviceKind)
              AND event_kind IN (@timePurchase, @productPurchase);
            """;
        command.Parameters.AddWithValue("kioskId", query.KioskId);
        command.Parameters.AddWithValue("startAtUtc", startAtUtc);
        command.Parameters.AddWithValue("endAtUtc", endAtUtc);
        command.Parameters.AddWithValue("eventKind", query.EventKind ?? string.Empty);
        command.Parameters.AddWithValue("deviceKind", query.DeviceKind ?? string.Empty);
        command.Parameters.AddWithValue("timePurchase", "time-purchase");
        command.Parameters.AddWithValue("productPurchase", "product-purchase");

        long total = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var snapshot = ReadKioskCashEventPayload(reader.GetString(0), encryptionKey);
            if (snapshot is not null)
            {
                // Negative purchase amounts count as 0. The running long total is clamped to int
                // at the end, so 3,000,000,000 returns 2147483647.
                total += Math.Max(0, snapshot.PurchaseAmount);
            }
        }

        return (int)Math.Clamp(total, 0, int.MaxValue);
    }
}

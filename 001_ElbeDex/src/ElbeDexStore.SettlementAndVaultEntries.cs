/*
 * Supports final seat settlement and keeps the cash vault ledger in PostgreSQL. The settlement
 * helpers run inside a transaction the caller supplies: they lock an owner's time coupons, check
 * them against the versions the request expects, and read the server clock. They also merge
 * near-duplicate settlement details and build per-member usage totals. Cash vault rows hold
 * encrypted JSON payloads next to plain columns used for filtering. Every public reader calls
 * EnsureCreated and RecoverAuthoritativeCashVaultEntriesIfNeeded before querying, while appends
 * upsert by source event id under a ledger lock and refresh closed shifts only after commit.
 */
using Npgsql;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Reads all of one owner's coupons with FOR UPDATE inside the caller's transaction, so
    /// concurrent writers to those rows wait until that transaction ends. Owner type and id pass
    /// through the same normalizers used for lookups. Each payload is decrypted, then deserialized,
    /// and null results are dropped. Rows come back by sort_order, then row_key.
    /// </summary>
    private static IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsForOwnerForSettlementCommit(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string encryptionKey,
        string ownerType,
        string ownerId)
    {
        var coupons = new List<TimeCouponSnapshot>();

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT payload FROM time_coupons WHERE owner_type = @ownerType AND owner_id = @ownerId ORDER BY sort_order ASC, row_key ASC FOR UPDATE;";
        command.Parameters.AddWithValue("ownerType", NormalizeTimeCouponLookupOwnerType(ownerType));
        command.Parameters.AddWithValue("ownerId", NormalizeTimeCouponLookupOwnerId(ownerType, ownerId));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var coupon = JsonSerializer.Deserialize<TimeCouponSnapshot>(
                EncryptionServices.Decrypt(reader.GetString(0), encryptionKey),
                SerializerOptions);
            if (coupon is not null)
            {
                coupons.Add(coupon);
            }
        }

        return coupons;
    }

    /// <summary>
    /// Requires a one-to-one match between persisted and requested coupons, or it throws
    /// TimeCouponConcurrencyException. Requested coupons with blank ids are ignored. Two requested
    /// ids that differ only in case make ToDictionary throw. Example: persisted A v3 and B v1
    /// against a request for A v3 alone gives counts 2 and 1, so it throws.
    /// </summary>
    private static void EnsureFinalSettlementOwnerCouponsAreCurrent(
        IReadOnlyList<TimeCouponSnapshot> persistedCoupons,
        IReadOnlyList<TimeCouponSnapshot> requestedCoupons,
        string ownerType,
        string ownerId)
    {
        var requestedById = requestedCoupons
            .Where(coupon => !string.IsNullOrWhiteSpace(coupon.CouponId))
            .ToDictionary(coupon => coupon.CouponId, StringComparer.OrdinalIgnoreCase);
        // The count check rejects requested ids that have no persisted row. The loop below rejects
        // persisted rows that are missing from the request, have the wrong owner, or carry a
        // different MutationVersion.
        if (persistedCoupons.Count != requestedById.Count)
        {
            throw new TimeCouponConcurrencyException("Owner time coupons changed while final settlement was being prepared. Please retry.");
        }

        foreach (var persisted in persistedCoupons)
        {
            if (!IsSameTimeCouponOwner(persisted, ownerType, ownerId) ||
                !requestedById.TryGetValue(persisted.CouponId, out var requested) ||
                !IsSameTimeCouponOwner(requested, ownerType, ownerId) ||
                requested.MutationVersion != persisted.MutationVersion)
            {
                throw new TimeCouponConcurrencyException("Owner time coupons changed while final settlement was being prepared. Please retry.");
            }
        }
    }

    /// <summary>
    /// clock_timestamp reads the actual server time at the call, not the transaction start that
    /// now() would return, so a long transaction still records the real commit moment. The value
    /// travels as whole Unix milliseconds.
    /// </summary>
    private static DateTime GetDatabaseUtcNowForSettlementCommit(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT (EXTRACT(EPOCH FROM clock_timestamp()) * 1000)::bigint;";
        var databaseNow = DateTimeOffset.FromUnixTimeMilliseconds(
            Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture));
        return databaseNow.UtcDateTime;
    }

    /// <summary>
    /// Returns the server's wall-clock time in its session TIMEZONE, to the second. The kind is
    /// Unspecified because the text carries no offset. Unparsable or null output throws rather than
    /// falling back to the local machine clock.
    /// </summary>
    private static DateTime GetDatabaseLocalNowForSettlementCommit(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT to_char(clock_timestamp() AT TIME ZONE current_setting('TIMEZONE'), 'YYYY-MM-DD HH24:MI:SS');";
        if (!DateTime.TryParseExact(
                Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var localNow))
        {
            throw new InvalidOperationException("Database local time is unavailable for settlement cancellation.");
        }

        return DateTime.SpecifyKind(localNow, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Negative input becomes zero, and the format is hours:minutes:00. Example: 135 gives
    /// "02:15:00" and 6000 gives "100:00:00", since the hour field widens past two digits.
    /// </summary>
    private static string FormatSettlementResumeSeatDuration(int totalMinutes)
    {
        var minutes = Math.Max(0, totalMinutes);
        return $"{minutes / 60:00}:{minutes % 60:00}:00";
    }

    /// <summary>
    /// A blank seat number, or the "-" placeholder, counts as missing, and the layout's PC number
    /// is used instead.
    /// </summary>
    private static string ResolveFinalSettlementSeatNumber(SeatSettlementDetailSnapshot existingDetail, SeatLayoutSnapshot fallbackSeat)
    {
        var seatNumber = (existingDetail.SeatNumber ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(seatNumber) && !string.Equals(seatNumber, "-", StringComparison.Ordinal))
        {
            return seatNumber;
        }

        return fallbackSeat.PcNumber;
    }

    /// <summary>
    /// Normalizes the details and sorts them newest first. A detail is kept only if no detail
    /// already kept lies within 10 seconds of it and counts as a duplicate, so the newest record in
    /// each cluster survives. Example: the same settlement at 12:00:05 and 12:00:00 keeps only the
    /// 12:00:05 one. The check is quadratic in the number of details.
    /// </summary>
    private static List<SeatSettlementDetailSnapshot> DeduplicateSeatSettlementDetails(IEnumerable<SeatSettlementDetailSnapshot> details)
    {
        var uniqueDetails = new List<SeatSettlementDetailSnapshot>();
        foreach (var detail in details
                     .Select(SeatSettlementDetailDefaults.Normalize)
                     .OrderByDescending(item => ParseTimestampUtc(item.SettledAtUtc)))
        {
            var detailUtc = ParseTimestampUtc(detail.SettledAtUtc);
            if (!uniqueDetails.Any(existing =>
                    Math.Abs((ParseTimestampUtc(existing.SettledAtUtc) - detailUtc).TotalSeconds) <= 10d &&
                    IsDuplicateSeatSettlementDetail(existing, detail)))
            {
                uniqueDetails.Add(detail);
            }
        }

        return uniqueDetails;
    }

    /// <summary>
    /// Rules apply in order. A different member is never a duplicate. An equal settlement id, or an
    /// equal positive numeric suffix after the last colon, always is. Otherwise the seat must
    /// match, at least one detail must be terminal, and used minutes may differ by at most 1. After
    /// that, either charge minutes or used amount must fall within tolerance.
    /// </summary>
    private static bool IsDuplicateSeatSettlementDetail(SeatSettlementDetailSnapshot existing, SeatSettlementDetailSnapshot incoming)
    {
        if (!string.Equals(existing.MemberId, incoming.MemberId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals(existing.SettlementId, incoming.SettlementId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (TryParseFinalSettlementSessionTicks(existing.SettlementId, out var existingTicks) &&
            TryParseFinalSettlementSessionTicks(incoming.SettlementId, out var incomingTicks) &&
            existingTicks == incomingTicks)
        {
            return true;
        }

        if (!string.Equals(existing.SeatNumber, incoming.SeatNumber, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!IsTerminalSettlementDetail(existing) && !IsTerminalSettlementDetail(incoming))
        {
            return false;
        }

        if (Math.Abs(existing.ActualUsedMinutes - incoming.ActualUsedMinutes) > 1)
        {
            return false;
        }

        var chargeMinutesDifference = Math.Abs(existing.ChargeMinutes - incoming.ChargeMinutes);
        // The tolerance is 10% of the smaller charge, with a floor of 2. Example: 60 and 65 give a
        // tolerance of max(2, 6) = 6 and a difference of 5, so they are duplicates.
        var chargeMinutesTolerance = Math.Max(2, Math.Min(existing.ChargeMinutes, incoming.ChargeMinutes) / 10);
        if (chargeMinutesDifference <= chargeMinutesTolerance)
        {
            return true;
        }

        var usedAmountDifference = Math.Abs(existing.UsedAmount - incoming.UsedAmount);
        // The tolerance is 10% of the larger amount, with a floor of 100. Example: 1500 and 1620
        // give a tolerance of max(100, 162) = 162 and a difference of 120, so they are duplicates.
        var usedAmountTolerance = Math.Max(100, Math.Max(existing.UsedAmount, incoming.UsedAmount) / 10);
        return usedAmountDifference <= usedAmountTolerance;
    }

    /// <summary>
    /// Parses the text after the last colon as a positive long. Examples: "s:638" gives 638. "s:",
    /// "s:-5", "s:0" and "s638" without a colon all return false.
    /// </summary>
    private static bool TryParseFinalSettlementSessionTicks(string settlementId, out long sessionTicks)
    {
        sessionTicks = 0L;
        var normalizedId = (settlementId ?? string.Empty).Trim();
        var separatorIndex = normalizedId.LastIndexOf(':');
        if (separatorIndex >= 0 &&
            separatorIndex < normalizedId.Length - 1 &&
            long.TryParse(normalizedId[(separatorIndex + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out sessionTicks))
        {
            return sessionTicks > 0L;
        }

        return false;
    }

    /// <summary>
    /// A detail is terminal when the cancellation policy blocks it because its time was depleted.
    /// </summary>
    private static bool IsTerminalSettlementDetail(SeatSettlementDetailSnapshot detail)
    {
        return SettlementCancellationPolicy.IsBlockedByTimeDepletion(detail.IsAutoTimeDepletedSettlement, detail.RemainingAfterText);
    }

    /// <summary>
    /// Keeps only details for an equivalent member id. Minutes and statistics amounts are summed as
    /// long, then clamped into the int range. Visits are counted as distinct calendar dates in the
    /// database time zone, so two sessions on the same local day count once. The cache skips
    /// repeated zone conversion for identical timestamps.
    /// </summary>
    private SeatSettlementMemberUsageSummarySnapshot BuildSeatSettlementMemberUsageSummary(string memberId, IEnumerable<SeatSettlementDetailSnapshot> details)
    {
        var confirmedDetails = (details ?? Array.Empty<SeatSettlementDetailSnapshot>())
            .Select(SeatSettlementDetailDefaults.Normalize)
            .Where(detail => detail is not null &&
                             IdentifierRules.AreMemberIdsEquivalent(detail.MemberId, memberId))
            .ToList();
        var confirmedPlayMinutesTotal = confirmedDetails.Sum(detail => (long)detail.ActualUsedMinutes);
        var confirmedStayFee = confirmedDetails.Sum(detail => (long)GetSeatSettlementStatisticsAmount(detail));
        var databaseLocalDateCache = new Dictionary<DateTime, DateTime>();
        var confirmedVisitCount = confirmedDetails
            .Select(detail =>
            {
                var usedUtc = CoerceUnspecifiedTimestampAsUtc(detail.SettledAtUtc);
                if (!databaseLocalDateCache.TryGetValue(usedUtc, out var localDate))
                {
                    localDate = TimeZoneInfo.ConvertTimeFromUtc(
                        DateTimeConverter.ToUnspecifiedKindUtc(usedUtc),
                        GetDatabaseZone()).Date;
                    databaseLocalDateCache[usedUtc] = localDate;
                }

                return localDate;
            })
            .Distinct()
            .Count();
        return new SeatSettlementMemberUsageSummarySnapshot(
            memberId,
            ToNonNegativeInt32(confirmedPlayMinutesTotal),
            ToNonNegativeInt32(confirmedStayFee),
            Math.Max(0, confirmedVisitCount));
    }

    /// <summary>
    /// Adds UsedAmount, paid-game deductions, seat-charge deductions, and the amounts of products
    /// that deducted at least one minute, with each negative item treated as zero. Example: 3000
    /// used, a 500 game, a -200 seat charge and a 1000 product with zero minutes deducted gives
    /// 3500.
    /// </summary>
    private static int GetSeatSettlementStatisticsAmount(SeatSettlementDetailSnapshot settlement)
    {
        var paidGameAmount = Math.Max(0, settlement.PaidGameDetails.Sum(item => Math.Max(0, item.DeductedAmount)));
        var seatChargeAmount = Math.Max(0, settlement.SeatChargeDetails.Sum(item => Math.Max(0, item.DeductedAmount)));
        var productAmount = Math.Max(
            0,
            settlement.ProductOrderDetails
                .Where(item => Math.Max(0, item.DeductedMinutes) > 0)
                .Sum(item => Math.Max(0, item.Amount)));
        return Math.Max(0, settlement.UsedAmount) + paidGameAmount + seatChargeAmount + productAmount;
    }

    /// <summary>
    /// Clamps to the range 0 to int.MaxValue. Example: -5 gives 0 and 3,000,000,000 gives
    /// 2,147,483,647.
    /// </summary>
    private static int ToNonNegativeInt32(long value)
    {
        return (int)Math.Min(int.MaxValue, Math.Max(0, value));
    }

    public SeatSettlementDetailDeleteResult DeleteSeatSettlementDetails(SeatSettlementDetailDeleteRequest request)
    {
        EnsureCreated();
        return new SeatSettlementDetailDeleteResult(0);
    }

    /// <summary>
    /// Returns every entry newest first, each passed through NormalizeEntry. Unlike the date-range
    /// overload, it does not attribute entries to shifts.
    /// </summary>
    public IReadOnlyList<CashVaultEntrySnapshot> LoadCashVaultEntries()
    {
        EnsureCreated();
        RecoverAuthoritativeCashVaultEntriesIfNeeded();
        var encryptionKey = GetCurrentEncryptionKey();
        var entries = new List<CashVaultEntrySnapshot>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM cash_vault_entries ORDER BY created_at_utc DESC, row_key DESC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var entry = JsonSerializer.Deserialize<CashVaultEntrySnapshot>(
                EncryptionServices.Decrypt(reader.GetString(0), encryptionKey),
                SerializerOptions);
            if (entry is not null)
            {
                entries.Add(CashVaultDefaults.NormalizeEntry(entry));
            }
        }

        return entries;
    }

    /// <summary>
    /// Trims the ids, drops blanks and removes case-insensitive duplicates, keeping the first
    /// spelling. An empty set returns at once with no database round trip. Results come oldest
    /// first.
    /// </summary>
    public IReadOnlyList<CashVaultEntrySnapshot> LoadCashVaultEntriesBySourceEventIds(IEnumerable<string> sourceEventIds)
    {
        EnsureCreated();
        RecoverAuthoritativeCashVaultEntriesIfNeeded();
        var normalizedSourceEventIds = (sourceEventIds ?? Array.Empty<string>())
            .Select(sourceEventId => (sourceEventId ?? string.Empty).Trim())
            .Where(sourceEventId => !string.IsNullOrWhiteSpace(sourceEventId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalizedSourceEventIds.Length == 0)
        {
            return Array.Empty<CashVaultEntrySnapshot>();
        }

        var encryptionKey = GetCurrentEncryptionKey();
        var entries = new List<CashVaultEntrySnapshot>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT payload
            FROM cash_vault_entries
            WHERE source_event_id = ANY(@sourceEventIds)
            ORDER BY created_at_utc ASC, row_key ASC;
            """;
        // The string array is bound as a PostgreSQL text array, which the ANY comparison needs.
        command.Parameters.AddWithValue("sourceEventIds", normalizedSourceEventIds);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var entry = ReadCashVaultEntryPayload(reader.GetString(0), encryptionKey);
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }

        return entries;
    }

    public IReadOnlyList<CashVaultEntrySnapshot> LoadCashVaultEntries(
        DateTime exclusiveStartUtc,
        DateTime inclusiveEndUtc)
    {
        EnsureCreated();
        RecoverAuthoritativeCashVaultEntriesIfNeeded();

        // Reversed bounds are swapped rather than rejected, so the caller always gets a range.
        var normalizedStart = NormalizeTimestampUtc(exclusiveStartUtc);
        var normalizedEnd = NormalizeTimestampUtc(inclusiveEndUtc);
        if (normalizedStart > normalizedEnd)
        {
            (normalizedStart, normalizedEnd) = (normalizedEnd, normalizedStart);
        }

        var encryptionKey = GetCurrentEncryptionKey();
        // Shifts are loaded on their own connection before this one opens, and each entry is then
        // attributed to the shift that covers it.
        var shifts = LoadCashVaultShiftSnapshots();
        using var connection = OpenConnection();
        return LoadCashVaultEntriesBetween(connection, null, encryptionKey, normalizedStart, normalizedEnd)
            .Select(entry => CashVaultDefaults.AttributeEntryToShift(entry, shifts))
            .ToList();
    }

    /// <summary>
    /// Takes one of two paths. Without search terms or the counter-drawer flag, the count, totals
    /// and page all come from database-side helpers. Otherwise every row in the date and kind
    /// window is decrypted and filtered in memory, then paged with Skip and Take, so memory use
    /// grows with the size of the window.
    /// </summary>
    public CashVaultEntryQueryResult QueryCashVaultEntries(CashVaultEntryQueryRequest request)
    {
        EnsureCreated();
        RecoverAuthoritativeCashVaultEntriesIfNeeded();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = NormalizeCashVaultEntryQuery(request);
        var offset = CalculateQueryPageOffset(normalized.Page, normalized.PageSize);

        using var connection = OpenConnection();
        var searchTerms = normalized.SearchTerms;
        var counterDrawerOnly = normalized.CounterDrawerOnly;
        var hasClientFilter = searchTerms.Length > 0 || counterDrawerOnly;
        if (!hasClientFilter)
        {
            var totalCount = CountCashVaultEntries(connection, normalized);
            var (totalCashIn, totalCashOut) = SumCashVaultEntries(connection, encryptionKey, normalized);
            return new CashVaultEntryQueryResult(
                LoadCashVaultEntryPage(connection, encryptionKey, normalized, offset),
                totalCount,
                normalized.Page,
                normalized.PageSize,
                totalCashIn,
                totalCashOut);
        }

        var filteredEntries = new List<CashVaultEntrySnapshot>();
        using var command = connection.CreateCommand();
        ApplyCashVaultEntryQueryCommand(command, normalized);
        // The comparison with '' lets an empty entry or source kind match every row.
        command.CommandText =
            """
            SELECT payload
            FROM cash_vault_entries
            WHERE created_at_utc >= @startAtUtc
              AND created_at_utc <= @endAtUtc
              AND (@entryKind = '' OR entry_kind = @entryKind)
              AND (@sourceKind = '' OR source_kind = @sourceKind)
            ORDER BY created_at_utc DESC, row_key DESC;
            """;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var entry = ReadCashVaultEntryPayload(reader.GetString(0), encryptionKey);
            if (entry is null)
            {
                continue;
            }
            if (counterDrawerOnly && !CashVaultDefaults.IsCounterDrawerReconciliationEntry(entry))
            {
                continue;
            }
            if (!MatchesCashVaultEntrySearch(entry, searchTerms))
            {
                continue;
            }
            filteredEntries.Add(entry);
        }

        // Totals cover only counter-drawer reconciliation entries, with negative amounts counted
        // as zero. A non-drawer entry found by the search appears in the page but adds nothing to
        // the totals. Example: drawer cash-in of 5000 and cash-out of 2000 give totals of 5000 and
        // 2000.
        var matchingCounterEntries = filteredEntries.Where(CashVaultDefaults.IsCounterDrawerReconciliationEntry).ToList();
        var matchingCashIn = matchingCounterEntries
            .Where(entry => string.Equals(entry.EntryKind, "cash-in", StringComparison.OrdinalIgnoreCase))
            .Sum(entry => Math.Max(0, entry.Amount));
        var matchingCashOut = matchingCounterEntries
            .Where(entry => string.Equals(entry.EntryKind, "cash-out", StringComparison.OrdinalIgnoreCase))
            .Sum(entry => Math.Max(0, entry.Amount));

        return new CashVaultEntryQueryResult(
            filteredEntries.Skip(offset).Take(normalized.PageSize).ToList(),
            filteredEntries.Count,
            normalized.Page,
            normalized.PageSize,
            matchingCashIn,
            matchingCashOut);
    }

    public CashVaultCurrentBalanceSnapshot LoadCashVaultCurrentBalance()
    {
        EnsureCreated();
        RecoverAuthoritativeCashVaultEntriesIfNeeded();
        var shifts = LoadCashVaultShiftSnapshots();
        // An empty entry list is passed, so only the latest shift snapshot decides whether a
        // baseline exists.
        var currentBalance = CashVaultDefaults.CalculateCurrentBalance(Array.Empty<CashVaultEntrySnapshot>(), shifts);
        if (!currentBalance.HasSnapshot)
        {
            // With no snapshot, the balance is the signed sum of every drawer entry, floored at
            // zero.
            var signedTotal = SumCashVaultEntriesAfter(null);
            return new CashVaultCurrentBalanceSnapshot(
                Math.Max(0, signedTotal),
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                0,
                0);
        }

        var snapshotAtUtc = ParseTimestampUtc(currentBalance.SnapshotAtUtc);
        var entriesAfterSnapshotAmount = SumCashVaultEntriesAfter(snapshotAtUtc);
        // Example: a snapshot of 50000 followed by +3000 and -8000 gives Amount 45000. If the sum
        // goes negative, Amount becomes 0 while EntriesAfterSnapshotAmount keeps the signed value.
        return currentBalance with
        {
            Amount = Math.Max(0, currentBalance.SnapshotAmount + entriesAfterSnapshotAmount),
            EntriesAfterSnapshotAmount = entriesAfterSnapshotAmount
        };
    }

    /// <summary>
    /// Passing null sums the whole table, and a value sums entries strictly after that time. Only
    /// counter-drawer entries count, each with its sign from GetSignedAmount. The total builds up
    /// in a long and is clamped to the int range on return.
    /// </summary>
    private int SumCashVaultEntriesAfter(DateTime? exclusiveStartUtc)
    {
        var encryptionKey = GetCurrentEncryptionKey();
        long total = 0;
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        if (exclusiveStartUtc.HasValue)
        {
            command.Parameters.AddWithValue("startAtUtc", exclusiveStartUtc.Value);
            command.CommandText =
                """
                SELECT payload
                FROM cash_vault_entries
                WHERE created_at_utc > @startAtUtc;
                """;
        }
        else
        {
            command.CommandText =
                """
                SELECT payload
                FROM cash_vault_entries;
                """;
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var entry = ReadCashVaultEntryPayload(reader.GetString(0), encryptionKey);
            if (entry is null || !CashVaultDefaults.IsCounterDrawerReconciliationEntry(entry))
            {
                continue;
            }

            total += CashVaultDefaults.GetSignedAmount(entry);
        }

        return (int)Math.Clamp(total, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// Upserts by source_event_id inside a transaction that holds the ledger lock, which serializes
    /// concurrent appends. The existing row is read FOR UPDATE and merged with the submitted entry.
    /// A new row takes EntryId as its row_key, while an update keeps the old key. Closed shifts are
    /// recalculated only after commit, so a failure there leaves the entry saved.
    /// </summary>
    public CashVaultEntrySnapshot AppendCashVaultEntry(CashVaultEntrySnapshot entry)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AcquireCashVaultLedgerTransactionLock(connection, transaction);

        // Shifts are read inside the same transaction, so attribution sees the state that the lock
        // protects.
        var submittedEntry = CashVaultDefaults.AttributeEntryToShift(
            entry,
            LoadCashVaultShiftSnapshots(connection, transaction, encryptionKey));
        CashVaultEntrySnapshot? existingEntry = null;
        using (var existingCommand = connection.CreateCommand())
        {
            existingCommand.Transaction = transaction;
            existingCommand.CommandText =
                """
                SELECT payload
                FROM cash_vault_entries
                WHERE source_event_id = @sourceEventId
                LIMIT 1
                FOR UPDATE;
                """;
            existingCommand.Parameters.AddWithValue("sourceEventId", submittedEntry.SourceEventId);
            // ExecuteScalar returns null when no row matches, so the pattern match doubles as an
            // existence test.
            if (existingCommand.ExecuteScalar() is string existingPayload)
            {
                existingEntry = ReadCashVaultEntryPayload(existingPayload, encryptionKey);
            }
        }
        var persistedEntry = existingEntry is null
            ? submittedEntry
            : CashVaultAuthoritativeEntryBuilder.MergeAuthoritativeWithSubmitted(existingEntry, submittedEntry);

        var json = JsonSerializer.Serialize(persistedEntry, SerializerOptions);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        if (existingEntry is null)
        {
            command.CommandText =
                """
                INSERT INTO cash_vault_entries (row_key, source_event_id, source_kind, entry_kind, amount, payload, created_at_utc)
                VALUES (@rowKey, @sourceEventId, @sourceKind, @entryKind, @amount, @payload, @createdAtUtc);
                """;
            command.Parameters.AddWithValue("rowKey", persistedEntry.EntryId);
        }
        else
        {
            command.CommandText =
                """
                UPDATE cash_vault_entries
                SET source_kind = @sourceKind,
                    entry_kind = @entryKind,
                    amount = @amount,
                    payload = @payload,
                    created_at_utc = @createdAtUtc
                WHERE source_event_id = @sourceEventId;
                """;
        }
        command.Parameters.AddWithValue("sourceEventId", persistedEntry.SourceEventId);
        command.Parameters.AddWithValue("sourceKind", persistedEntry.SourceKind);
        command.Parameters.AddWithValue("entryKind", persistedEntry.EntryKind);
        command.Parameters.AddWithValue("amount", persistedEntry.Amount);
        command.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(json, encryptionKey));
        command.Parameters.AddWithValue("createdAtUtc", ParseTimestampUtc(persistedEntry.CreatedAtUtc));
        command.ExecuteNonQuery();

        // Stamps the time of the last ledger save using the application's UTC clock, not the
        // database clock.
        UpsertMeta(
            connection,
            transaction,
            LastCashVaultEntriesSavedKey,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        transaction.Commit();
        // If the merge moved CreatedAtUtc into a different shift, recalculating the old entry
        // first refreshes the shift that lost it as well as the one that gained it.
        if (existingEntry is not null)
        {
            RecalculateClosedCashVaultShiftsContaining(existingEntry);
        }
        RecalculateClosedCashVaultShiftsContaining(persistedEntry);
        return persistedEntry;
    }

    /// <summary>
    /// Opens its own connection without a transaction, after the same schema and recovery steps the
    /// other readers use.
    /// </summary>
    public IReadOnlyList<CashVaultShiftSnapshot> LoadCashVaultShiftSnapshots()
    {
        EnsureCreated();
        RecoverAuthoritativeCashVaultEntriesIfNeeded();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        return LoadCashVaultShiftSnapshots(connection, null, encryptionKey);
    }
}

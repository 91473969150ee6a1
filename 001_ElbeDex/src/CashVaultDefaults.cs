using System.Globalization;

namespace ElbeDex;

/// <summary>
/// Turns raw cash-drawer entry and shift snapshots into bounded, canonical records, then derives
/// drawer balances, reconciliation differences and shift attribution from them. Every public query
/// normalizes its own argument first, so callers may pass snapshots as they were read.
/// </summary>
public static class CashVaultDefaults
{
    /// <summary>
    /// Length caps handed to the InputSecurity helpers, one per kind of field; the PC number and
    /// line-item names use the literal caps 64 and 160 instead.
    /// </summary>
    private const int MaxIdLength = 160;
    private const int MaxKindLength = 80;
    private const int MaxNameLength = 120;
    private const int MaxTitleLength = 160;
    private const int MaxDetailLength = 1000;
    /// <summary>
    /// Only the first 100 non-null line items of an entry are ever looked at.
    /// </summary>
    private const int MaxLineItemCount = 100;

    /// <summary>
    /// Builds a copy with `with`, so properties not listed keep their values. Order matters: the
    /// entry id is chosen before the source event id because that id is its fallback, and source
    /// kind and PC number are settled before the origin channel, which settles the drawer kind. The
    /// entry itself must be non-null, since its members are read directly.
    /// </summary>
    public static CashVaultEntrySnapshot NormalizeEntry(CashVaultEntrySnapshot entry)
    {
        // The fallback id is a new GUID in 32-digit "N" form, so it differs on every call.
        var entryId = InputSecurity.NormalizeIdentifier(entry.EntryId, MaxIdLength, Guid.NewGuid().ToString("N"));
        var sourceEventId = InputSecurity.NormalizeIdentifier(entry.SourceEventId, MaxIdLength, entryId);
        // Becomes a UTC round-trip "O" string, or empty when it cannot be parsed; RecordedAtUtc
        // falls back to this value.
        var createdAtUtc = NormalizeTimestamp(entry.CreatedAtUtc);
        var sourceKind = InputSecurity.NormalizeIdentifier(entry.SourceKind, MaxKindLength, "manual");
        var pcNumber = InputSecurity.NormalizeIdentifier(entry.PcNumber, 64, "-");
        // Title and detail go in as given, not yet trimmed to their length caps.
        var originChannel = NormalizeOriginChannel(entry.OriginChannel, sourceKind, pcNumber, entry.Title, entry.Detail);
        var drawerKind = NormalizeDrawerKind(entry.DrawerKind, originChannel);

        // All amounts are floored at 0, and the optional id fields skip the identifier helper when
        // blank, so they come out empty instead of receiving a fallback.
        return entry with
        {
            EntryId = entryId,
            SourceEventId = sourceEventId,
            SourceKind = sourceKind,
            EntryKind = NormalizeEntryKind(entry.EntryKind),
            Amount = Math.Max(0, entry.Amount),
            PaymentMethod = InputSecurity.NormalizePlainText(entry.PaymentMethod, MaxNameLength),
            PcNumber = pcNumber,
            MemberId = InputSecurity.NormalizeMemberIdentifier(entry.MemberId, MaxKindLength, "-"),
            MemberName = InputSecurity.NormalizePlainText(entry.MemberName, MaxNameLength),
            Title = InputSecurity.NormalizePlainText(entry.Title, MaxTitleLength),
            Detail = InputSecurity.NormalizePlainText(entry.Detail, MaxDetailLength, allowLineBreaks: true),
            CreatedAtUtc = createdAtUtc,
            CashierShiftId = string.IsNullOrWhiteSpace(entry.CashierShiftId) ? string.Empty : InputSecurity.NormalizeIdentifier(entry.CashierShiftId, MaxIdLength),
            CashierStaffName = InputSecurity.NormalizePlainText(entry.CashierStaffName, MaxNameLength),
            OriginChannel = originChannel,
            DrawerKind = drawerKind,
            RelatedEntityKind = string.IsNullOrWhiteSpace(entry.RelatedEntityKind) ? string.Empty : InputSecurity.NormalizeIdentifier(entry.RelatedEntityKind, MaxKindLength),
            RelatedEntityId = string.IsNullOrWhiteSpace(entry.RelatedEntityId) ? string.Empty : InputSecurity.NormalizeIdentifier(entry.RelatedEntityId, MaxIdLength),
            ReversalOfSourceEventId = string.IsNullOrWhiteSpace(entry.ReversalOfSourceEventId) ? string.Empty : InputSecurity.NormalizeIdentifier(entry.ReversalOfSourceEventId, MaxIdLength),
            RecordedAtUtc = string.IsNullOrWhiteSpace(entry.RecordedAtUtc) ? createdAtUtc : NormalizeTimestamp(entry.RecordedAtUtc),
            CashReceivedAmount = Math.Max(0, entry.CashReceivedAmount),
            ChangeAmount = Math.Max(0, entry.ChangeAmount),
            LineItems = NormalizeLineItems(entry.LineItems)
        };
    }

    /// <summary>
    /// A null sequence acts as empty, null items are skipped, and entries whose amount is 0 after
    /// flooring (including negative input) are dropped.
    /// </summary>
    public static IReadOnlyList<CashVaultEntrySnapshot> NormalizeEntries(IEnumerable<CashVaultEntrySnapshot> entries)
    {
        return (entries ?? [])
            .Where(entry => entry is not null)
            .Select(NormalizeEntry)
            .Where(entry => entry.Amount > 0)
            .ToList();
    }

    /// <summary>
    /// Reads the raw EntryKind, case-insensitively: an amount of 500 gives -500 for "cash-out" and
    /// 500 for any other kind. A negative amount gives 0.
    /// </summary>
    public static int GetSignedAmount(CashVaultEntrySnapshot entry)
    {
        var amount = Math.Max(0, entry.Amount);
        return string.Equals(entry.EntryKind, "cash-out", StringComparison.OrdinalIgnoreCase) ? -amount : amount;
    }

    /// <summary>
    /// Negative inputs count as 0. For example, 3000 in and 1200 out gives 1800, and 0 in with 500
    /// out gives -500. The long arithmetic keeps the subtraction from wrapping.
    /// </summary>
    public static int CalculateShiftCashNetAmount(int cashInAmount, int cashOutAmount)
    {
        return (int)Math.Clamp((long)Math.Max(0, cashInAmount) - Math.Max(0, cashOutAmount), int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// The result is floored at 0. For example, a start of 10000 with 2000 in and 15000 out has a
    /// net of -13000, which clamps to 0 rather than -3000.
    /// </summary>
    public static int CalculateShiftExpectedEndAmount(int startCountedAmount, int cashInAmount, int cashOutAmount)
    {
        var net = CalculateShiftCashNetAmount(cashInAmount, cashOutAmount);
        return (int)Math.Clamp((long)Math.Max(0, startCountedAmount) + net, 0, int.MaxValue);
    }

    /// <summary>
    /// Actual change in the drawer minus the change the cash movements predict. With a start of
    /// 10000, an end of 11000, 2000 in and 500 out, the actual change is 1000 and the expected
    /// change is 1500, so the result is -500, a shortfall.
    /// </summary>
    public static int CalculateCashReconciliationDifference(int startCountedAmount, int endCountedAmount, int cashInAmount, int cashOutAmount)
    {
        var actualChange = (long)Math.Max(0, endCountedAmount) - Math.Max(0, startCountedAmount);
        var expectedChange = (long)Math.Max(0, cashInAmount) - Math.Max(0, cashOutAmount);
        return (int)Math.Clamp(actualChange - expectedChange, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// True only when both snapshots describe the same shift (ids compared case-insensitively), it
    /// moved from an open staff shift to a closed staff shift, and the recomputed difference is
    /// nonzero. A null previous snapshot means there is no transition, so no reason is needed;
    /// currentShift must be non-null.
    /// </summary>
    public static bool RequiresCashReconciliationReason(CashVaultShiftSnapshot previousShift, CashVaultShiftSnapshot currentShift)
    {
        if (previousShift is null)
        {
            return false;
        }

        // Both snapshots are normalized, so the difference tested below is recalculated from
        // counts and cash totals rather than taken from the stored field.
        var before = NormalizeShift(previousShift);
        var after = NormalizeShift(currentShift);
        return string.Equals(before.ShiftId, after.ShiftId, StringComparison.OrdinalIgnoreCase) &&
               IsStaffShiftOpen(before) &&
               !IsShiftOpen(after) &&
               string.Equals(after.SnapshotKind, "shift", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(after.OperatorKind, "staff", StringComparison.OrdinalIgnoreCase) &&
               after.CashReconciliationDifferenceAmount != 0;
    }

    /// <summary>
    /// Only counter-drawer cash entries count. Without any counted snapshot, the balance is the
    /// floored sum of signed amounts. Otherwise it is the latest counted amount plus the net of
    /// later entries. For example, a count of 50000, then +3000 in and -1000 out, gives 52000.
    /// </summary>
    public static CashVaultCurrentBalanceSnapshot CalculateCurrentBalance(
        IEnumerable<CashVaultEntrySnapshot> entries,
        IEnumerable<CashVaultShiftSnapshot> shifts)
    {
        var normalizedEntries = NormalizeEntries(entries)
            .Where(IsCounterDrawerReconciliationEntry)
            .ToList();
        // The most recent start or end count across all shifts, whatever their kind.
        var latestSnapshot = GetLatestSnapshotReference(shifts);
        if (latestSnapshot is null)
        {
            // With no reference, the flag is false, the text fields are empty and the counts are
            // zero.
            return new CashVaultCurrentBalanceSnapshot(
                (int)Math.Clamp(normalizedEntries.Sum(static entry => (long)GetSignedAmount(entry)), 0, int.MaxValue),
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                0,
                0);
        }

        // Uses a strict comparison, so an entry stamped exactly at the count time is treated as
        // already counted. Unparsable times become DateTime.MinValue and never fall after a parsed
        // count.
        var afterSnapshot = normalizedEntries
            .Where(entry => ParseTimestampUtc(entry.CreatedAtUtc) > latestSnapshot.TimestampUtc)
            .ToList();
        // This net may be negative; only the final balance is floored at 0.
        var afterSnapshotNet = (int)Math.Clamp(afterSnapshot.Sum(static entry => (long)GetSignedAmount(entry)), int.MinValue, int.MaxValue);
        return new CashVaultCurrentBalanceSnapshot(
            (int)Math.Clamp((long)latestSnapshot.CountedAmount + afterSnapshotNet, 0, int.MaxValue),
            true,
            latestSnapshot.TimestampUtc.ToString("O", CultureInfo.InvariantCulture),
            latestSnapshot.Kind,
            latestSnapshot.StaffName,
            latestSnapshot.CountedAmount,
            latestSnapshot.DifferenceAmount,
            afterSnapshotNet);
    }

    /// <summary>
    /// Kiosk entries and entries with no amount never count toward the counter drawer. With no
    /// payment method, only manual entries count. Otherwise an entry counts when cash was received
    /// or the payment text contains a cash token, so "Card" with CashReceivedAmount 0 is excluded.
    /// </summary>
    public static bool IsCounterDrawerReconciliationEntry(CashVaultEntrySnapshot entry)
    {
        var normalized = NormalizeEntry(entry);
        if (normalized.Amount <= 0 || IsKioskEntryNormalized(normalized))
        {
            return false;
        }

        // Whitespace is removed before matching, so spaced-out payment text still matches a token.
        var payment = CompactText(normalized.PaymentMethod);
        if (string.IsNullOrWhiteSpace(payment))
        {
            return string.Equals(normalized.SourceKind, "manual", StringComparison.OrdinalIgnoreCase);
        }

        return normalized.CashReceivedAmount > 0 ||
               ContainsAnyToken(payment, "현금", "cash");
    }

    /// <summary>
    /// Normalizes first so the inferred origin channel and drawer kind take part in the test.
    /// </summary>
    public static bool IsKioskEntry(CashVaultEntrySnapshot entry)
    {
        return IsKioskEntryNormalized(NormalizeEntry(entry));
    }

    /// <summary>
    /// Candidates are snapshots of kind "shift" whose span contains the entry time (start
    /// exclusive, end inclusive, no end meaning still open), newest start first. Both cashier
    /// fields are always overwritten and cleared when no shift is chosen, except when the entry
    /// time cannot be parsed, which leaves them as normalized.
    /// </summary>
    public static CashVaultEntrySnapshot AttributeEntryToShift(CashVaultEntrySnapshot entry, IEnumerable<CashVaultShiftSnapshot> shifts)
    {
        var normalizedEntry = NormalizeEntry(entry);
        if (!TryParseTimestampUtc(normalizedEntry.CreatedAtUtc, out var occurredAtUtc))
        {
            return normalizedEntry;
        }

        var matches = NormalizeShifts(shifts)
            .Where(shift => string.Equals(shift.SnapshotKind, "shift", StringComparison.OrdinalIgnoreCase))
            .Where(shift =>
            {
                if (!TryParseTimestampUtc(shift.StartedAtUtc, out var startedAtUtc))
                {
                    return false;
                }

                // An entry stamped at exactly the shift start is outside that shift.
                if (occurredAtUtc <= startedAtUtc)
                {
                    return false;
                }

                // An open shift covers everything after its start; a non-blank end that cannot be
                // parsed excludes the shift.
                return string.IsNullOrWhiteSpace(shift.EndedAtUtc) ||
                       (TryParseTimestampUtc(shift.EndedAtUtc, out var endedAtUtc) &&
                        occurredAtUtc <= endedAtUtc);
            })
            .OrderByDescending(shift => ParseTimestampUtc(shift.StartedAtUtc))
            .ToList();

        // An existing shift id is kept only if it is among the candidates. Without one, the entry
        // is attributed only when exactly one shift matches: two overlapping open shifts give no
        // attribution.
        var attributedShift = !string.IsNullOrWhiteSpace(normalizedEntry.CashierShiftId)
            ? matches.FirstOrDefault(shift => string.Equals(shift.ShiftId, normalizedEntry.CashierShiftId, StringComparison.OrdinalIgnoreCase))
            : matches.Count == 1
                ? matches[0]
                : null;

        return attributedShift is not null
            ? normalizedEntry with
            {
                CashierShiftId = attributedShift.ShiftId,
                CashierStaffName = attributedShift.StaffName
            }
            : normalizedEntry with
            {
                CashierShiftId = string.Empty,
                CashierStaffName = string.Empty
            };
    }

    /// <summary>
    /// Counted amounts are rebuilt from denominations, and the derived differences and totals are
    /// recomputed, not trusted. Only a normally ended shift (any kind but intermediate, with an end
    /// time) keeps its end difference, cash totals and reconciliation data. Open and intermediate
    /// snapshots get zeros there and keep EndCountPending instead.
    /// </summary>
    public static CashVaultShiftSnapshot NormalizeShift(CashVaultShiftSnapshot shift)
    {
        var shiftId = InputSecurity.NormalizeIdentifier(shift.ShiftId, MaxIdLength, Guid.NewGuid().ToString("N"));
        var startDenominations = NormalizeDenominations(shift.StartDenominations);
        var endDenominations = NormalizeDenominations(shift.EndDenominations);
        // Denominations of 10000 x 3 and 1000 x 5 give 35000, which replaces StartCountedAmount;
        // when they sum to 0, the given amount is used, floored at 0.
        var startCountedAmount = GetDenominationTotal(startDenominations, shift.StartCountedAmount);
        // While the shift has no end time, its end count is forced to 0 whatever the input says.
        var endCountedAmount = string.IsNullOrWhiteSpace(shift.EndedAtUtc)
            ? 0
            : GetDenominationTotal(endDenominations, shift.EndCountedAmount);
        var startExpectedAmount = Math.Max(0, shift.StartExpectedAmount);
        var endExpectedAmount = Math.Max(0, shift.EndExpectedAmount);
        var snapshotKind = NormalizeShiftSnapshotKind(shift.SnapshotKind);
        var isNormalEnd = !string.Equals(snapshotKind, "intermediate", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(shift.EndedAtUtc);
        var shiftCashInAmount = Math.Max(0, shift.ShiftCashInAmount);
        var shiftCashOutAmount = Math.Max(0, shift.ShiftCashOutAmount);
        var shiftCashNetAmount = CalculateShiftCashNetAmount(shiftCashInAmount, shiftCashOutAmount);
        // Both operands are non-negative ints, so this subtraction stays in range.
        var countedChangeAmount = isNormalEnd ? endCountedAmount - startCountedAmount : 0;

        return shift with
        {
            ShiftId = shiftId,
            StaffName = InputSecurity.NormalizePlainText(shift.StaffName, MaxNameLength),
            SnapshotKind = snapshotKind,
            ParentShiftId = string.IsNullOrWhiteSpace(shift.ParentShiftId) ? string.Empty : InputSecurity.NormalizeIdentifier(shift.ParentShiftId, MaxIdLength),
            StartedAtUtc = NormalizeTimestamp(shift.StartedAtUtc),
            StartExpectedAmount = startExpectedAmount,
            StartCountedAmount = startCountedAmount,
            StartDifferenceAmount = startCountedAmount - startExpectedAmount,
            StartDenominations = startDenominations,
            StartNote = InputSecurity.NormalizePlainText(shift.StartNote, MaxDetailLength, allowLineBreaks: true),
            EndedAtUtc = NormalizeOptionalTimestamp(shift.EndedAtUtc),
            EndExpectedAmount = endExpectedAmount,
            EndCountedAmount = endCountedAmount,
            EndDifferenceAmount = isNormalEnd ? endCountedAmount - endExpectedAmount : 0,
            EndDenominations = endDenominations,
            EndNote = InputSecurity.NormalizePlainText(shift.EndNote, MaxDetailLength, allowLineBreaks: true),
            ShiftCashInAmount = isNormalEnd ? shiftCashInAmount : 0,
            ShiftCashOutAmount = isNormalEnd ? shiftCashOutAmount : 0,
            ShiftCashNetAmount = isNormalEnd ? shiftCashNetAmount : 0,
            CountedChangeAmount = countedChangeAmount,
            CashReconciliationDifferenceAmount = isNormalEnd
                ? CalculateCashReconciliationDifference(startCountedAmount, endCountedAmount, shiftCashInAmount, shiftCashOutAmount)
                : 0,
            CashReconciledAtUtc = isNormalEnd ? NormalizeOptionalTimestamp(shift.CashReconciledAtUtc) : string.Empty,
            OperatorKind = CashVaultShiftOperatorKinds.Normalize(shift.OperatorKind),
            EndCountPending = !isNormalEnd && shift.EndCountPending
        };
    }

    /// <summary>
    /// Null-safe like NormalizeEntries, but no shift is dropped for having zero amounts.
    /// </summary>
    public static IReadOnlyList<CashVaultShiftSnapshot> NormalizeShifts(IEnumerable<CashVaultShiftSnapshot> shifts)
    {
        return (shifts ?? [])
            .Where(shift => shift is not null)
            .Select(NormalizeShift)
            .ToList();
    }

    /// <summary>
    /// Reset and intermediate snapshots are never open; only a "shift" without an end time is.
    /// </summary>
    public static bool IsShiftOpen(CashVaultShiftSnapshot shift)
    {
        var normalized = NormalizeShift(shift);
        return string.Equals(normalized.SnapshotKind, "shift", StringComparison.OrdinalIgnoreCase) &&
               string.IsNullOrWhiteSpace(normalized.EndedAtUtc);
    }

    /// <summary>
    /// Operator kind comes from CashVaultShiftOperatorKinds.Normalize inside NormalizeShift.
    /// </summary>
    public static bool IsStaffShiftOpen(CashVaultShiftSnapshot shift)
    {
        var normalized = NormalizeShift(shift);
        return IsShiftOpen(normalized) &&
               string.Equals(normalized.OperatorKind, "staff", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True whether the session is still open or already ended.
    /// </summary>
    public static bool IsTemporaryAdminShift(CashVaultShiftSnapshot shift)
    {
        var normalized = NormalizeShift(shift);
        return string.Equals(normalized.SnapshotKind, "shift", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(normalized.OperatorKind, "temporary-admin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The open-session counterpart of IsTemporaryAdminShift.
    /// </summary>
    public static bool IsTemporaryAdminCashSessionOpen(CashVaultShiftSnapshot shift)
    {
        var normalized = NormalizeShift(shift);
        return IsTemporaryAdminShift(normalized) && string.IsNullOrWhiteSpace(normalized.EndedAtUtc);
    }

    /// <summary>
    /// Negative unit amounts and quantities count as 0. An empty or all-zero list returns the
    /// fallback, floored at 0, so no denominations and a fallback of 20000 give 20000.
    /// </summary>
    public static int GetDenominationTotal(IEnumerable<CashVaultDenominationSnapshot> denominations, int fallbackAmount = 0)
    {
        var total = (denominations ?? [])
            .Where(item => item is not null)
            .Sum(item => Math.Max(0, item.UnitAmount) * Math.Max(0, item.Quantity));
        return total > 0 ? total : Math.Max(0, fallbackAmount);
    }

    /// <summary>
    /// Merges duplicates by unit amount and drops zero rows, largest unit first: (1000,2),
    /// (1000,3), (500,0) becomes (1000,5).
    /// </summary>
    private static IReadOnlyList<CashVaultDenominationSnapshot> NormalizeDenominations(IEnumerable<CashVaultDenominationSnapshot> denominations)
    {
        return (denominations ?? [])
            .Where(item => item is not null)
            .Select(item => new CashVaultDenominationSnapshot(Math.Max(0, item.UnitAmount), Math.Max(0, item.Quantity)))
            .Where(item => item.UnitAmount > 0 && item.Quantity > 0)
            .GroupBy(item => item.UnitAmount)
            .Select(group => new CashVaultDenominationSnapshot(group.Key, group.Sum(item => item.Quantity)))
            .OrderByDescending(item => item.UnitAmount)
            .ToList();
    }

    /// <summary>
    /// The cap is applied before the filter, so items dropped for zero quantity or a blank name
    /// still use up places among the 100.
    /// </summary>
    private static IReadOnlyList<CashVaultLineItemSnapshot> NormalizeLineItems(IEnumerable<CashVaultLineItemSnapshot> lineItems)
    {
        return (lineItems ?? [])
            .Where(item => item is not null)
            .Take(MaxLineItemCount)
            .Select(item => new CashVaultLineItemSnapshot(
                ItemId: InputSecurity.NormalizeIdentifier(item.ItemId, MaxIdLength, "-"),
                ItemName: InputSecurity.NormalizePlainText(item.ItemName, 160),
                Quantity: Math.Max(0, item.Quantity),
                UnitPrice: Math.Max(0, item.UnitPrice),
                OptionSummary: InputSecurity.NormalizePlainText(item.OptionSummary, MaxDetailLength)))
            .Where(item => item.Quantity > 0 && !string.IsNullOrWhiteSpace(item.ItemName))
            .ToList();
    }

    /// <summary>
    /// A known channel is kept, trimmed and lowercased. Otherwise, kiosk wording in the PC number
    /// or title makes the entry a kiosk entry, and failing that the source kind decides. "unknown"
    /// is not in the known list, so normalizing again runs this inference once more.
    /// </summary>
    private static string NormalizeOriginChannel(
        string originChannel,
        string sourceKind,
        string pcNumber,
        string title,
        string detail)
    {
        var existing = (originChannel ?? string.Empty).Trim().ToLowerInvariant();
        if (existing is "counter" or "customer-pc" or "kiosk" or "manual")
        {
            return existing;
        }

        var searchable = CompactText(pcNumber, title);
        if (ContainsAnyToken(searchable, "kiosk", "키오스크", "キオスク", "自助机"))
        {
            return "kiosk";
        }

        // This match is case-sensitive on the normalized source kind.
        return sourceKind switch
        {
            "customer-pc-product-order" => "unknown",
            "manual" => "manual",
            _ => "counter"
        };
    }

    /// <summary>
    /// Only two values come out, and a kiosk origin always forces the kiosk cashbox whatever drawer
    /// kind was given.
    /// </summary>
    private static string NormalizeDrawerKind(string drawerKind, string originChannel)
    {
        if (string.Equals(originChannel, "kiosk", StringComparison.OrdinalIgnoreCase))
        {
            return "kiosk-cashbox";
        }

        return string.Equals((drawerKind ?? string.Empty).Trim(), "kiosk-cashbox", StringComparison.OrdinalIgnoreCase)
            ? "kiosk-cashbox"
            : "counter-drawer";
    }

    /// <summary>
    /// Any one of the three signals is enough, including kiosk wording anywhere in the source kind,
    /// payment, PC number or title.
    /// </summary>
    private static bool IsKioskEntryNormalized(CashVaultEntrySnapshot entry)
    {
        return string.Equals(entry.OriginChannel, "kiosk", StringComparison.OrdinalIgnoreCase)
               || string.Equals(entry.DrawerKind, "kiosk-cashbox", StringComparison.OrdinalIgnoreCase)
               || ContainsAnyToken(CompactText(entry.SourceKind, entry.PaymentMethod, entry.PcNumber, entry.Title), "kiosk", "키오스크");
    }

    /// <summary>
    /// Joins the non-blank values with all whitespace removed, so "PC 12" and "Kiosk A" become
    /// "PC12KioskA".
    /// </summary>
    private static string CompactText(params string[] values)
    {
        return string.Concat(values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => new string(value.Where(ch => !char.IsWhiteSpace(ch)).ToArray()))).Trim();
    }

    /// <summary>
    /// Case-insensitive substring test; the value must be non-null, which CompactText guarantees.
    /// </summary>
    private static bool ContainsAnyToken(string value, params string[] tokens)
    {
        return tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Anything but "cash-out", including blank or unknown text, becomes "cash-in".
    /// </summary>
    private static string NormalizeEntryKind(string entryKind)
    {
        return (entryKind ?? string.Empty).Trim().ToLowerInvariant() is "cash-out"
            ? "cash-out"
            : "cash-in";
    }

    /// <summary>
    /// Unknown or blank kinds default to an ordinary "shift".
    /// </summary>
    private static string NormalizeShiftSnapshotKind(string snapshotKind)
    {
        return (snapshotKind ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "reset" => "reset",
            "intermediate" => "intermediate",
            _ => "shift"
        };
    }

    /// <summary>
    /// Unparsable input yields an empty string rather than an exception.
    /// </summary>
    private static string NormalizeTimestamp(string value)
    {
        return TryParseTimestampUtc(value, out var parsed)
            ? parsed.ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Keeps "no end time" as an empty string instead of passing blank text to the parser.
    /// </summary>
    private static string NormalizeOptionalTimestamp(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : NormalizeTimestamp(value);
    }

    /// <summary>
    /// Each shift contributes its start count and, unless it is intermediate, its end count. The
    /// latest by time wins, ties going to the earlier one in input order. The result is null when
    /// no timestamp parses.
    /// </summary>
    private static CashVaultSnapshotReference? GetLatestSnapshotReference(IEnumerable<CashVaultShiftSnapshot> shifts)
    {
        return NormalizeShifts(shifts)
            .SelectMany(GetSnapshotReferences)
            .OrderByDescending(snapshot => snapshot.TimestampUtc)
            .FirstOrDefault();

        static IEnumerable<CashVaultSnapshotReference> GetSnapshotReferences(CashVaultShiftSnapshot shift)
        {
            var isResetSnapshot = string.Equals(shift.SnapshotKind, "reset", StringComparison.OrdinalIgnoreCase);
            var isIntermediateSnapshot = string.Equals(shift.SnapshotKind, "intermediate", StringComparison.OrdinalIgnoreCase);
            // These fixed labels reach the kind field of the balance result.
            var startKind = isResetSnapshot ? "초기화" : isIntermediateSnapshot ? "중간시제" : "출근";
            var endKind = isResetSnapshot ? "초기화" : isIntermediateSnapshot ? "중간시제" : "퇴근";

            if (TryParseTimestampUtc(shift.StartedAtUtc, out var startedAt))
            {
                yield return new CashVaultSnapshotReference(
                    startedAt,
                    Math.Max(0, shift.StartCountedAmount),
                    shift.StartDifferenceAmount,
                    startKind,
                    shift.StaffName);
            }

            // An intermediate snapshot counts only by its start, which is where its count is
            // stored.
            if (!isIntermediateSnapshot &&
                !string.IsNullOrWhiteSpace(shift.EndedAtUtc) &&
                TryParseTimestampUtc(shift.EndedAtUtc, out var endedAt))
            {
                yield return new CashVaultSnapshotReference(
                    endedAt,
                    Math.Max(0, shift.EndCountedAmount),
                    shift.EndDifferenceAmount,
                    endKind,
                    shift.StaffName);
            }
        }
    }

    /// <summary>
    /// Unparsable values become DateTime.MinValue, so they sort before any real time.
    /// </summary>
    private static DateTime ParseTimestampUtc(string value)
    {
        return TryParseTimestampUtc(value, out var parsedUtc) ? parsedUtc : DateTime.MinValue;
    }

    /// <summary>
    /// With RoundtripKind, a "Z" or offset string is converted exactly, while a string without a
    /// zone is Unspecified, which ToUniversalTime treats as local time.
    /// </summary>
    private static bool TryParseTimestampUtc(string value, out DateTime parsedUtc)
    {
        if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            parsedUtc = parsed.ToUniversalTime();
            return true;
        }

        parsedUtc = DateTime.MinValue;
        return false;
    }

    /// <summary>
    /// One counted point in time: when, how much was counted, its difference and who counted it.
    /// </summary>
    private sealed record CashVaultSnapshotReference(DateTime TimestampUtc, int CountedAmount, int DifferenceAmount, string Kind, string StaffName);
}

/*
 * Immutable records describe cash vault entries, their sold line items, and a filtered, paged
 * query over entries. Timestamps are held as strings rather than date types.
 */
namespace ElbeDex;

public sealed record CashVaultLineItemSnapshot(
    string ItemId,
    string ItemName,
    int Quantity,
    int UnitPrice,
    string OptionSummary = "");

public sealed record CashVaultEntrySnapshot(
    string EntryId,
    string SourceEventId,
    string SourceKind,
    string EntryKind,
    int Amount,
    string PaymentMethod,
    string PcNumber,
    string MemberId,
    string MemberName,
    string Title,
    string Detail,
    string CreatedAtUtc)
{
    public string CashierShiftId { get; init; } = string.Empty;

    public string CashierStaffName { get; init; } = string.Empty;

    /// <summary>
    /// When an initializer omits this, the entry reads "unknown"; likewise DrawerKind below falls
    /// back to "counter-drawer".
    /// </summary>
    public string OriginChannel { get; init; } = "unknown";

    public string DrawerKind { get; init; } = "counter-drawer";

    public string RelatedEntityKind { get; init; } = string.Empty;

    public string RelatedEntityId { get; init; } = string.Empty;

    public string ReversalOfSourceEventId { get; init; } = string.Empty;

    public string RecordedAtUtc { get; init; } = string.Empty;

    public int CashReceivedAmount { get; init; }

    public int ChangeAmount { get; init; }

    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check when no items
    /// were set.
    /// </summary>
    public IReadOnlyList<CashVaultLineItemSnapshot> LineItems { get; init; } = Array.Empty<CashVaultLineItemSnapshot>();
}

public sealed record CashVaultEntryQueryRequest(
    string StartAtUtc,
    string EndAtUtc,
    string EntryKind,
    string SourceKind,
    string SearchText,
    int Page,
    int PageSize)
{
    /// <summary>
    /// Stays false unless an initializer sets it.
    /// </summary>
    public bool CounterDrawerOnly { get; init; }
}

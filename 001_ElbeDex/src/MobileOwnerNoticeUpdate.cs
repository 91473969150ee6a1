/*
 * Immutable records that carry owner-side mobile data: a notice update, an editable product and
 * order settings. Being records, they compare by value, so two instances with equal fields count
 * as equal.
 */
namespace ElbeDex
{
    /// <summary>
    /// Post, ProductNotice and Enabled default to null, so callers can omit them; a null Enabled is
    /// distinct from false.
    /// </summary>
    public sealed record MobileOwnerNoticeUpdate(
        string Kind,
        string Revision,
        string Action,
        string TargetId,
        KioskBoardPostSnapshot? Post = null,
        ProductNoticePostSnapshot? ProductNotice = null,
        bool? Enabled = null);

    /// <summary>
    /// Prices are plain ints, and sale times are strings with no format enforced here.
    /// </summary>
    public sealed record MobileOwnerEditableProduct(
        string ProductId,
        string Category,
        string ProductName,
        string ProductKind,
        int SalePrice,
        int DiscountPrice,
        int PurchasePrice,
        string Description,
        string Barcode,
        bool SellOnCustomerPc,
        bool SellOnPrepaidDevice,
        bool IsSaleEnabled,
        string SaleStartTime,
        string SaleEndTime,
        IReadOnlyList<string> SaleDays,
        bool IsOptionMenuEnabled,
        IReadOnlyList<ProductOptionGroupSnapshot> OptionGroups,
        IReadOnlyList<ProductSetComponentSnapshot> SetComponents);

    /// <summary>
    /// Nothing here checks LimitCount's range or ties it to LimitEnabled.
    /// </summary>
    public sealed record MobileOwnerOrderSettings(
        bool RequestEnabled,
        bool LimitEnabled,
        int LimitCount,
        bool BankTransferEnabled,
        bool ShowSoldOutProducts,
        bool ShowPreparationStatus);
}

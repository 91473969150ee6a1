/*
 * An immutable record holding one order line's product identity, quantity, prices, tax, category,
 * maker and set-item fields. Every field is a required constructor argument. Nullable ones such as
 * ProductId, TaxRate, StoreTax, TotalPriceExTax and PosCategoryID may be passed as null to mean
 * absent.
 */
namespace ElbeDex;

/// <summary>
/// Record equality compares every field by value, and a `with` expression copies the record with
/// selected fields changed.
/// </summary>
public sealed record NormalizedOrderItem(
    string CommandType,
    string ManualProductId,
    string? ProductId,
    string ProductGpNo,
    string? DefaultString,
    string ProductCode,
    string ProductName,
    int Quantity,
    int UnitPrice,
    int DiscountPrice,
    int SpecifiedDiscountPrice,
    int StoresTax,
    int? TaxRate,
    int? StoreTax,
    int TotalPrice,
    int? TotalPriceExTax,
    string CategoryMiddleCode,
    string CategoryMiddleName,
    string CategorySmallCode,
    string CategorySmallName,
    string CategoryDetailCode,
    string CategoryDetailName,
    int? PosCategoryID,
    string MenuDeviceTabID,
    string ManufacturerID,
    string MakerName,
    bool IndividualSlipIssueFlag,
    bool IsSetBase,
    bool IsSetItem,
    string SetItemGroupBaseManualProductID,
    int DiscountCalculationMethodKindCode);

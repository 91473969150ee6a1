/*
 * Immutable records hold a snapshot of an order line with its inventory components, and the result
 * of a time-charge order. A static helper maps loose component-kind text onto three fixed kind
 * strings.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// InventoryComponents defaults to null rather than an empty list, and IsInventorySnapshotCaptured
/// is a separate flag that defaults to false.
/// </summary>
public sealed record ProductOrderLineSnapshot(
    string ProductId,
    string ProductName,
    int Quantity,
    int UnitPrice,
    string OptionSummary = "",
    int PreparationDurationSeconds = 0,
    IReadOnlyList<ProductOrderInventoryComponentSnapshot>? InventoryComponents = null,
    bool IsInventorySnapshotCaptured = false);

public sealed record ProductOrderInventoryComponentSnapshot(
    string ProductId,
    string ProductName,
    int Quantity,
    string ComponentKind = "",
    bool AffectsInventory = true);

public static class ProductOrderInventoryComponentKinds
{
    public const string Product = "product";
    public const string Option = "option";
    public const string SetComponent = "set-component";

    /// <summary>
    /// Trims the input and compares it case-insensitively, so " SET " and "Set-Component" both give
    /// set-component. Null, empty or any unrecognised text falls back to product.
    /// </summary>
    public static string Normalize(string? componentKind)
    {
        var normalized = (componentKind ?? string.Empty).Trim();
        if (string.Equals(normalized, Option, StringComparison.OrdinalIgnoreCase))
        {
            return Option;
        }

        if (string.Equals(normalized, SetComponent, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "set", StringComparison.OrdinalIgnoreCase))
        {
            return SetComponent;
        }

        return Product;
    }
}

public sealed record TimeChargeOrderActionResult(
    string OrderId,
    string OwnerType,
    string OwnerId,
    string PlanId,
    string PlanName,
    int GrantedMinutes,
    int TotalAmount);

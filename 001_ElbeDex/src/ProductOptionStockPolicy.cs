/*
 * Computes how many units of a catalog product can be ordered, and whether it counts as sold out.
 * A single item takes its quantity from ProductStockPolicy. A set is first matched component by
 * component against the catalog by TryResolveSetComponents, and its quantity is then limited by
 * its scarcest stock-managed component. If any component cannot be matched, the set reports zero
 * stock, stock-managed and sold out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// 세트를 이루는 구성 품목과 세트 하나에 필요한 수량입니다.
/// </summary>
public sealed record ProductOptionStockComponent(ProductCatalogItemSnapshot Product, int Quantity);

/// <summary>선택 구성의 최종 주문 가능 수량입니다.</summary>
public sealed record ProductOptionStockState(
    int Quantity,
    bool IsStockManaged,
    bool IsSoldOut);

/// <summary>
/// 세트는 구성 품목 재고로, 단일 품목은 품목 마스터 재고로 계산합니다.
/// 단품에 묶인 옵션은 같은 주문 카드라서 단품 재고 안에 이미 포함됩니다.
/// </summary>
public static class ProductOptionStockPolicy
{
    /// <summary>
    /// Matches each set component reference to a non-set catalog product, first by ID or barcode,
    /// then by product name, then by the reference ID read as a name. Returns false if the product
    /// is not a set, has no components, or any reference fails to match or matches another set.
    /// </summary>
    public static bool TryResolveSetComponents(ProductCatalogItemSnapshot set,
                                               IEnumerable<ProductCatalogItemSnapshot> products,
                                               out IReadOnlyList<ProductOptionStockComponent> components)
    {
        components = Array.Empty<ProductOptionStockComponent>();
        if (!ProductCatalogProductKinds.IsSet(set.ProductKind) ||
            set.SetComponents is not { Count: > 0 })
            return false;

        // Products that repeat an ID (case-insensitive) keep only their first entry, so each
        // lookup below sees one item per ID.
        List<ProductCatalogItemSnapshot> catalog = products.DistinctBy(product =>
            product.ProductId, StringComparer.OrdinalIgnoreCase).ToList();
        var resolved = new Dictionary<string, ProductOptionStockComponent>(
            StringComparer.OrdinalIgnoreCase);

        foreach (ProductSetComponentSnapshot reference in set.SetComponents)
        {
            string targetId = (reference.ProductId ?? "").Trim();
            ProductCatalogItemSnapshot? component = targetId.Length == 0 ? null : catalog.FirstOrDefault(
                product => string.Equals(product.ProductId, targetId, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(product.Barcode, targetId, StringComparison.OrdinalIgnoreCase));
            component ??= catalog.FirstOrDefault(product =>
                (!string.IsNullOrWhiteSpace(reference.ProductName) &&
                 string.Equals(product.ProductName, reference.ProductName.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                (targetId.Length > 0 &&
                 string.Equals(product.ProductName, targetId, StringComparison.OrdinalIgnoreCase)));

            if (component is null || string.IsNullOrWhiteSpace(component.ProductId) ||
                ProductCatalogProductKinds.IsSet(component.ProductKind))
                return false;

            // A quantity below 1 counts as 1. References that land on the same product are summed
            // in long and capped at int.MaxValue; for example, references of 2 and 0 to one
            // product give 3.
            int quantity = (int)Math.Min(
                int.MaxValue,
                Math.Max(1, reference.Quantity) +
                (resolved.TryGetValue(component.ProductId, out ProductOptionStockComponent? existing)
                    ? existing.Quantity : 0L));
            resolved[component.ProductId] = new ProductOptionStockComponent(component, quantity);
        }

        components = resolved.Values.ToList();
        return true;
    }

    public static ProductOptionStockState Resolve(
        ProductCatalogItemSnapshot product,
        IEnumerable<ProductCatalogItemSnapshot> catalog)
    {
        if (!ProductCatalogProductKinds.IsSet(product.ProductKind))
        {
            int quantity = ProductStockPolicy.ResolveOrderableStockQuantity(product);
            return new ProductOptionStockState(
                quantity,
                product.IsStockManaged,
                !product.IsSaleEnabled || product.IsSoldOut ||
                (product.IsStockManaged && quantity <= 0));
        }
        // A set whose components cannot all be resolved is reported as zero stock, stock-managed
        // and sold out.
        if (!TryResolveSetComponents(product, catalog, out IReadOnlyList<ProductOptionStockComponent> components))
            return new ProductOptionStockState(0, true, true);

        List<ProductOptionStockComponent> managed = components.Where(part =>
            part.Product.IsStockManaged).ToList();
        // Each managed part allows its orderable stock divided by its per-set quantity, using
        // integer division, and the set takes the minimum. For example, stock 7 with quantity 2
        // allows 3 sets. With no managed parts the quantity is 0, but the set is not sold out on
        // stock grounds.
        int availableStock = managed.Count == 0
            ? 0
            : managed.Min(part =>
                ProductStockPolicy.ResolveOrderableStockQuantity(part.Product) / part.Quantity);

        // The set is also sold out when the set itself or any component, managed or not, is
        // sale-disabled or flagged sold out.
        return new ProductOptionStockState(
            availableStock,
            managed.Count > 0,
            !product.IsSaleEnabled ||
            product.IsSoldOut ||
            components.Any(part => !part.Product.IsSaleEnabled || part.Product.IsSoldOut) ||
            (managed.Count > 0 && availableStock <= 0));
    }
}

/*
 * Computes the lowest total a catalog-priced order could have and compares the order's stored
 * total against it. The floor uses current catalog prices after the item discount, member product
 * discounts and a grade discount. Order lines and their option components are matched to catalog
 * items by ID, barcode or name, and unmatched lines or options add nothing. Each line's unit price
 * is the discounted base price plus each option's unit price times its quantity; this is
 * multiplied by the line quantity and summed in long. Orders of other kinds and empty catalogs
 * give a floor of 0, so they always pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// 주문/결제 문서에 저장된 금액이 상품 목록 기준 최저가 이상인지 확인합니다.
/// </summary>
public static class ProductOrderCatalogPriceFloorPolicy
{
    /// <summary>
    /// A negative stored total is compared as 0. floorAmount is set even when the check fails.
    /// </summary>
    public static bool IsTotalAmountAtLeastCatalogFloor(
        ProductOrderRecordSnapshot order,
        ProductCatalogSnapshot? catalog,
        IReadOnlyList<MemberProductDiscountSnapshot>? memberDiscounts,
        int gradeDiscountPercent,
        out int floorAmount)
    {
        floorAmount = ResolveCatalogFloorAmount(order, catalog, memberDiscounts, gradeDiscountPercent);
        return Math.Max(0, order.TotalAmount) >= floorAmount;
    }

    /// <summary>
    /// An empty or whitespace kind counts as a product order; otherwise the kind must equal
    /// "product", ignoring case.
    /// </summary>
    public static bool IsCatalogPricedOrderKind(string? orderKind)
    {
        string kind = (orderKind ?? string.Empty).Trim();
        return kind.Length == 0 || string.Equals(kind, "product", StringComparison.OrdinalIgnoreCase);
    }

    public static int ResolveCatalogFloorAmount(
        ProductOrderRecordSnapshot order,
        ProductCatalogSnapshot? catalog,
        IReadOnlyList<MemberProductDiscountSnapshot>? memberDiscounts,
        int gradeDiscountPercent)
    {
        if (!IsCatalogPricedOrderKind(order.OrderKind))
            return 0;

        IReadOnlyList<ProductCatalogItemSnapshot> products =
            ProductCatalogDefaults.NormalizeCatalog(catalog).Products ?? Array.Empty<ProductCatalogItemSnapshot>();
        if (products.Count == 0)
            return 0;

        // Keys are trimmed and compared case-insensitively. TryAdd keeps the first product when
        // IDs, names or barcodes repeat.
        var byId = new Dictionary<string, ProductCatalogItemSnapshot>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, ProductCatalogItemSnapshot>(StringComparer.OrdinalIgnoreCase);
        var byBarcode = new Dictionary<string, ProductCatalogItemSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (ProductCatalogItemSnapshot product in products)
        {
            if (!string.IsNullOrWhiteSpace(product.ProductId))
                byId.TryAdd(product.ProductId.Trim(), product);
            if (!string.IsNullOrWhiteSpace(product.ProductName))
                byName.TryAdd(product.ProductName.Trim(), product);
            if (!string.IsNullOrWhiteSpace(product.Barcode))
                byBarcode.TryAdd(product.Barcode.Trim(), product);
        }

        // The grade percent is clamped to 0..100 before it is passed to the discount resolver.
        int discountPercent = Math.Clamp(gradeDiscountPercent, 0, 100);
        long floor = 0;
        foreach (ProductOrderLineSnapshot item in order.Items ?? Array.Empty<ProductOrderLineSnapshot>())
        {
            int quantity = Math.Max(0, item.Quantity);
            if (quantity <= 0)
                continue;

            ProductCatalogItemSnapshot? catalogItem = null;
            // A line with an ID is looked up by ID and then by barcode only; its name is tried
            // only when the ID is blank.
            if (!string.IsNullOrWhiteSpace(item.ProductId))
            {
                string productId = item.ProductId.Trim();
                if (!byId.TryGetValue(productId, out catalogItem))
                    byBarcode.TryGetValue(productId, out catalogItem);
            }
            else if (!string.IsNullOrWhiteSpace(item.ProductName))
                byName.TryGetValue(item.ProductName.Trim(), out catalogItem);

            if (catalogItem is null)
                continue;

            // The base price is the sale price minus the non-negative item discount, floored at 0,
            // and then passed through the member and grade discounts. For example, sale 10000 with
            // discount 2000 gives 8000 before those discounts.
            int baseUnit = MemberProductDiscountDefaults.ResolveDiscountedPrice(
                Math.Max(0, catalogItem.SalePrice - Math.Max(0, catalogItem.DiscountPrice)),
                memberDiscounts,
                catalogItem.ProductId,
                discountPercent);
            long unit = Math.Max(0, baseUnit);

            IReadOnlyList<ProductOrderInventoryComponentSnapshot> optionComponents =
                (item.InventoryComponents ?? Array.Empty<ProductOrderInventoryComponentSnapshot>())
                .Where(component => string.Equals(
                    ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind),
                    "option",
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The legacy option summary is parsed against the catalog only when the line carries
            // no "option" inventory components.
            if (optionComponents.Count == 0 &&
                ProductOrderInventoryPolicy.TryResolveLegacyOptionSummary(
                    catalogItem,
                    item.OptionSummary,
                    products,
                    out List<ProductOrderInventoryComponentSnapshot> legacyComponents))
            {
                optionComponents = legacyComponents;
            }

            foreach (ProductOrderInventoryComponentSnapshot component in optionComponents)
            {
                int componentQty = Math.Max(0, component.Quantity);
                if (componentQty <= 0)
                    continue;

                ProductCatalogItemSnapshot? optionProduct = null;
                // Unlike order lines, an option falls back to a name lookup whenever its ID and
                // barcode lookups fail.
                if (!string.IsNullOrWhiteSpace(component.ProductId))
                {
                    string optionId = component.ProductId.Trim();
                    if (!byId.TryGetValue(optionId, out optionProduct))
                        byBarcode.TryGetValue(optionId, out optionProduct);
                }

                if (optionProduct is null && !string.IsNullOrWhiteSpace(component.ProductName))
                    byName.TryGetValue(component.ProductName.Trim(), out optionProduct);

                if (optionProduct is null)
                    continue;

                int optionBase = MemberProductDiscountDefaults.ResolveDiscountedPrice(
                    Math.Max(0, optionProduct.SalePrice - Math.Max(0, optionProduct.DiscountPrice)),
                    memberDiscounts,
                    optionProduct.ProductId,
                    discountPercent);
                // The option is passed with its fully discounted price as SalePrice and zero
                // DiscountPrice, so the price ResolveUnitPrice receives already includes the item,
                // member and grade discounts.
                int unitPrice = ProductOptionPricePolicy.ResolveUnitPrice(
                    catalogItem,
                    optionProduct with { SalePrice = optionBase, DiscountPrice = 0 });
                unit += (long)Math.Max(0, unitPrice) * componentQty;
            }

            // For example, a base of 8000 plus one option at 1500 with quantity 2 gives a unit of
            // 11000, and a line quantity of 3 adds 33000 to the floor.
            floor += unit * quantity;
        }

        // The long sum is clamped into 0..int.MaxValue, so a very large order gives a floor of
        // int.MaxValue instead of overflowing.
        return (int)Math.Clamp(floor, 0L, int.MaxValue);
    }
}

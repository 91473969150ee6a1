/*
 * Checks kiosk product orders that carry a reward discount coupon. It builds a stable SHA-256
 * fingerprint of an order's content, works out the amount the kiosk must charge, and rechecks each
 * line's unit price against the catalog and the member's discounts. Fingerprint, PaymentAmount and
 * HasCanonicalPrices do not call one another and share no state, so they can be used in any order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

public static class KioskRewardCouponPolicy
{
    public const string InstanceHeader = "X-PcCafe-Kiosk-Instance";
    public const string ProofHeader = "X-PcCafe-Kiosk-Reward-Proof";

    /// <summary>
    /// Serializes chosen order fields to JSON with a fixed property order and returns the uppercase
    /// hex SHA-256 of its UTF-8 bytes, always 64 characters. Order and member ids are upper-cased,
    /// so a change of letter case alone does not change the hash. Only components whose kind is
    /// exactly "option" (ordinal) are kept, sorted by ProductId, so their stored order does not
    /// matter, while item lines keep their given order. A null InventoryComponents hashes the same
    /// as an empty one.
    /// </summary>
    public static string Fingerprint(ProductOrderRecordSnapshot order)
    {
        var canonical = JsonSerializer.Serialize(new
        {
            OrderId = order.OrderId.ToUpperInvariant(),
            MemberId = order.OrderedByMemberId.ToUpperInvariant(),
            SeatLabel = order.SeatLabel,
            OrderKind = order.OrderKind,
            CouponId = order.DiscountCouponId,
            CouponAmount = order.DiscountCouponAmount,
            TotalAmount = order.TotalAmount,
            PaymentMethod = order.PaymentMethod,
            Items = order.Items.Select(line => new
            {
                line.ProductId,
                line.Quantity,
                line.UnitPrice,
                line.OptionSummary,
                Options = (line.InventoryComponents ?? Array.Empty<ProductOrderInventoryComponentSnapshot>())
                    .Where(component => string.Equals(component.ComponentKind, "option", StringComparison.Ordinal))
                    .OrderBy(component => component.ProductId, StringComparer.Ordinal)
                    .Select(component => new { component.ProductId, component.Quantity })
            })
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Any mileage use throws. Without a coupon id (null or blank), the coupon amount must be zero
    /// and the larger of TotalAmount and the store subtotal is charged, so a total below the
    /// subtotal is raised to it. With a coupon id, the coupon amount must be 1 through subtotal and
    /// TotalAmount must equal subtotal minus coupon exactly: subtotal 10000 and coupon 2000 require
    /// a total of 8000, which is returned, while 7900 throws.
    /// </summary>
    public static int PaymentAmount(ProductOrderRecordSnapshot order)
    {
        var storeLineSubtotal = RewardDiscountCouponPolicy.Subtotal(order);
        if (order.ProductMileageUsedAmount != 0 || order.MileageUsedAmount != 0)
            throw new ArgumentException("키오스크에서는 마일리지 결제를 지원하지 않습니다.");
        if (string.IsNullOrWhiteSpace(order.DiscountCouponId))
        {
            if (order.DiscountCouponAmount != 0)
                throw new ArgumentException("할인 쿠폰 번호를 확인해 주세요.");
            return Math.Max(order.TotalAmount, storeLineSubtotal);
        }
        if (order.DiscountCouponAmount <= 0 ||
            order.DiscountCouponAmount > storeLineSubtotal ||
            order.TotalAmount != storeLineSubtotal - order.DiscountCouponAmount)
            throw new ArgumentException("할인 쿠폰 적용 금액을 다시 확인해 주세요.");
        return order.TotalAmount;
    }

    /// <summary>
    /// A line passes only if its product is in the catalog, is sale-enabled and has quantity of at
    /// least 1. Its expected price is SalePrice minus a non-negative DiscountPrice, floored at 0,
    /// then member and grade discounts, plus each option's price times its quantity. That sum must
    /// equal UnitPrice exactly. For example, a sale price of 5000 and a discount of 500 give 4500
    /// before member discounts.
    /// </summary>
    public static bool HasCanonicalPrices(
        ProductOrderRecordSnapshot order,
        ProductCatalogSnapshot catalog,
        MemberProfileSnapshot member,
        int gradeDiscountPercent)
    {
        foreach (var line in order.Items)
        {
            var product = catalog.Products.FirstOrDefault(p => p.ProductId == line.ProductId);
            if (product is null || !product.IsSaleEnabled || line.Quantity < 1) return false;
            var expected = (long)MemberProductDiscountDefaults.ResolveDiscountedPrice(
                Math.Max(0, product.SalePrice - Math.Max(0, product.DiscountPrice)),
                member.ProductDiscounts,
                product.ProductId,
                gradeDiscountPercent);
            foreach (var option in (line.InventoryComponents ?? Array.Empty<ProductOrderInventoryComponentSnapshot>())
                .Where(component => string.Equals(component.ComponentKind, "option", StringComparison.Ordinal)))
            {
                var optionProduct = catalog.Products.FirstOrDefault(p => p.ProductId == option.ProductId);
                if (optionProduct is null || !optionProduct.IsSaleEnabled || option.Quantity < 1) return false;
                var optionPrice = MemberProductDiscountDefaults.ResolveDiscountedPrice(
                    Math.Max(0, optionProduct.SalePrice - Math.Max(0, optionProduct.DiscountPrice)),
                    member.ProductDiscounts,
                    optionProduct.ProductId,
                    gradeDiscountPercent);
                // The option's price is cast to long before it is multiplied by its quantity, so
                // the product and the running total are computed in long. The copy made by the
                // with expression hands the already-discounted option price, with DiscountPrice
                // set to 0, to the option price policy along with the parent product.
                expected += (long)ProductOptionPricePolicy.ResolveUnitPrice(
                    product,
                    optionProduct with { SalePrice = optionPrice, DiscountPrice = 0 }) * option.Quantity;
            }
            if (expected != line.UnitPrice) return false;
        }
        // The loop checks nothing when there are no lines, so an order with no lines is rejected
        // here.
        return order.Items.Count > 0;
    }
}

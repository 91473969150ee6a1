/*
 * Works out an order's cash share after mileage is taken off, and the amount a card terminal must
 * charge given the declared payment method.
 */
using System;

namespace ElbeDex;

public static class ProductMileagePaymentPolicy
{
    public static int ResolveCashBasis(ProductOrderRecordSnapshot order)
    {
        var total = Math.Max(0, order.TotalAmount);
        var mileage = Math.Clamp(order.MileageUsedAmount, 0, total);
        // A refund is netted out only for orders not marked canceled. For example, total 10000,
        // mileage 3000, and product mileage 8000 with 1000 refunded gives 7000, which is clamped
        // to 7000, so the cash basis is 0.
        var productMileage = Math.Clamp(order.ProductMileageUsedAmount - (order.Status is "canceled" or "cancelled" ? 0 : order.ProductMileageRefundedAmount), 0, total - mileage);
        return total - mileage - productMileage;
    }

    public static int ResolveCardAmount(in ProductOrderPaymentFacts facts, int? cashReceivedAmount)
    {
        var due = ProductOrderPaymentPolicy.PaymentDueAmount(facts);
        if (due == 0) return 0;
        var method = (facts.PaymentMethod ?? "").Trim();
        if (PaymentMethodKinds.IsSeatCard(method)) return 0;
        if (method.Contains("복합", StringComparison.OrdinalIgnoreCase))
        {
            if (!CounterMixedPayment.TryResolveSecondaryMethod(method, out var secondary)) return 0;
            if (!CounterMixedPayment.RequiresVanAuthorization(secondary)) return 0;
            // In a mixed payment, the card covers what cash does not. Due 10000 with 4000 cash
            // gives 6000. Cash above the amount due is clamped, so the card part never drops below
            // 0.
            return Math.Max(0, due - Math.Clamp(cashReceivedAmount ?? 0, 0, due));
        }
        if (!method.Contains("카드", StringComparison.OrdinalIgnoreCase)
            && !method.Contains("card", StringComparison.OrdinalIgnoreCase)
            && !method.Contains("카카오", StringComparison.OrdinalIgnoreCase)
            && !method.Contains("네이버", StringComparison.OrdinalIgnoreCase)
            && !method.Equals("페이", StringComparison.OrdinalIgnoreCase))
            return 0;
        return due;
    }
}

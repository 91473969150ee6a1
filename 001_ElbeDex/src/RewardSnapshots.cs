/*
 * Holds reward coupon snapshots and a policy that turns a coupon into a discount against an order
 * subtotal, and that checks whether two line-item lists match. Calculate relies on the subtotal
 * produced by Subtotal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public sealed record RewardDiscountCouponSnapshot(string CouponId,string MemberId,int Amount,bool Percent,string GrantedAtUtc,string ExpiresAtUtc,string CampaignName,string OrderId="",bool Revoked=false)
{
    public string DisplayName=>Percent?$"{Amount:N0}% 할인 · {CampaignName}":$"{Amount:N0}원 할인 · {CampaignName}";
}

public static class RewardDiscountCouponPolicy
{
    public static int Calculate(int subtotal,int amount,bool percent)
    {
        if(subtotal<0||amount<1||(percent?amount>100:amount>1000000))throw new ArgumentException("할인 쿠폰 금액을 확인해 주세요. 정률은 1~100%, 정액은 1~1,000,000원입니다.");
        // The discount never exceeds the subtotal or 1,000,000. Long arithmetic keeps
        // subtotal*amount from overflowing. For example, 10% of 30000 gives 3000, while a fixed
        // 50000 on 30000 gives 30000.
        return (int)Math.Min(1000000L,Math.Min((long)subtotal,percent?(long)subtotal*amount/100L:amount));
    }
    public static int Subtotal(ProductOrderRecordSnapshot order)
    {
        // A null Items list sums to 0. Negative prices or quantities count as zero.
        long total=(order.Items??Array.Empty<ProductOrderLineSnapshot>()).Sum(item=>(long)Math.Max(0,item.UnitPrice)*Math.Max(0,item.Quantity));
        if(total>int.MaxValue)throw new ArgumentException("상품 주문 금액이 한도를 초과합니다.");
        return (int)total;
    }
    /// <summary>
    /// Lines are compared pairwise by position, so identical lines in a different order count as
    /// different.
    /// </summary>
    public static bool SameItems(IReadOnlyList<ProductOrderLineSnapshot> first,IReadOnlyList<ProductOrderLineSnapshot> second)=>first.Count==second.Count&&first.Zip(second).All(pair=>pair.Item1.ProductId==pair.Item2.ProductId&&pair.Item1.Quantity==pair.Item2.Quantity&&pair.Item1.UnitPrice==pair.Item2.UnitPrice&&pair.Item1.OptionSummary==pair.Item2.OptionSummary);
}

public sealed record RewardGrantChatProductSnapshot(string ProductId,string ProductName,int Quantity,string ImageBase64="",string ContentType="image/jpeg");

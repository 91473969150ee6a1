/*
 * Defines immutable records for the coupons shown to a customer at a store, and the request for
 * one page of them.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Threading.Channels;
using ElbeDex;

namespace ElbeDex;

/// <summary>
/// Grant and expiry times are kept as strings, not parsed date values.
/// </summary>
public sealed record CustomerEventDiscountCoupon(
    string CouponId,
    int Amount,
    bool Percent,
    string GrantedAtUtc,
    string ExpiresAtUtc,
    string CampaignName);

public sealed record CustomerEventProductCoupon(
    string CouponId,
    string ProductId,
    string ProductName,
    int RemainingQuantity,
    string GrantedAtUtc,
    string CampaignName);

/// <summary>
/// Only the product coupon list is required; the discount coupons, campaigns and next cursor
/// default to null when omitted.
/// </summary>
public sealed record CustomerEventCouponView(
    string StoreId,
    string StoreName,
    string ObservedAtUtc,
    IReadOnlyList<CustomerEventProductCoupon> Coupons,
    IReadOnlyList<CustomerEventDiscountCoupon>? DiscountCoupons = null,
    IReadOnlyList<RewardMarketingCampaignPublication>? Campaigns = null,
    string? NextCursor = null);

/// <summary>
/// Cursor defaults to null, so callers may leave it out.
/// </summary>
public sealed record CustomerEventCouponPageRequest(
    string VerifiedMemberId,
    string CredentialRevision,
    string? Cursor = null);

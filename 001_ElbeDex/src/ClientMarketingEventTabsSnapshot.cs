/*
 * Holds one member's marketing event tabs with reward payout history, product coupons, and
 * optional wallet, reward log, community news, discount coupon and lounge message data.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// The optional lists default to null rather than empty, so consumers must check them;
/// CommunityNewsSidebarCount defaults to 4.
/// </summary>
public sealed record ClientMarketingEventTabsSnapshot(
    IReadOnlyList<ClientMarketingGameTabItem> Tabs,
    MarketingRewardPayoutHistorySnapshot RewardPayoutHistory,
    IReadOnlyList<ClientMarketingEventProductCouponItem> ProductCoupons,
    string MemberId = "",
    string UpdatedAtUtc = "",
    ClientMarketingWalletSummarySnapshot? Wallet = null,
    IReadOnlyList<ClientMarketingRewardLogSnapshot>? RewardLogs = null,
    IReadOnlyList<CommunityClientNewsPostItem>? CommunityNews = null,
    bool CommunityNewsEnabled = true,
    int CommunityNewsSidebarCount = 4,
    IReadOnlyList<RewardDiscountCouponSnapshot>? DiscountCoupons = null,
    IReadOnlyList<ClientLoungeMessageSnapshot>? CommunityMessages = null,
    bool CommunityFeedEnabled = false,
    bool CommunityNewsIsStale = false);

/*
 * Two immutable records turn raw coupon and event-participation values into display-ready
 * properties for binding: status labels, action labels and color strings. Every property is
 * expression-bodied, so it is recomputed on each read. The coupon record derives its state from
 * IsUsed, IsEventCompleted, whether a product is linked and whether an order status is present.
 * The participation record normalizes its reward list and receive mode through
 * MarketingSettingsDefaults and MarketingRewardReceiveModes, then counts how many completed
 * occurrences still await a reward claim.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace ElbeDex;

public sealed record ClientMarketingEventProductCouponItem(
    string CouponKey,
    string EventId,
    int RewardRank,
    string EventTitle,
    string GameKind,
    string ProductId,
    string ProductName,
    int Quantity,
    bool IsEventCompleted,
    bool IsUsed,
    string OrderStatus = "")
{
    public string DisplayName => string.IsNullOrWhiteSpace(ProductName) ? "상품 선택 필요" : ProductName.Trim();
    public string OrderProductName => $"{EventTitle} {DisplayName}".Trim();
    /// <summary>
    /// Zero and negative quantities also show as x1.
    /// </summary>
    public string QuantityText => Quantity <= 1 ? "x1" : $"x{Quantity:N0}";
    public bool HasProductLink => !string.IsNullOrWhiteSpace(ProductId) || !string.IsNullOrWhiteSpace(ProductName);
    public string NormalizedOrderStatus => (OrderStatus ?? string.Empty).Trim();
    public bool HasOrder => !string.IsNullOrWhiteSpace(NormalizedOrderStatus);
    /// <summary>
    /// An order counts as submitted only while the coupon is not marked used, so IsUsed takes
    /// precedence in the status properties below.
    /// </summary>
    public bool IsOrderSubmitted => HasOrder && !IsUsed;
    /// <summary>
    /// Example: a completed event with ProductId set but a non-blank OrderStatus is not usable.
    /// </summary>
    public bool IsUsable => IsEventCompleted && HasProductLink && !HasOrder && !IsUsed;
    public string StatusText => IsUsed ? "사용완료" : IsEventCompleted ? (!HasProductLink ? "상품 연결 필요" : "사용가능") : "달성 전";
    public string ActionText => IsUsed ? "주문완료" : "주문하기";
    public string StatusBrush => IsUsable ? "#FF61D394" : IsUsed ? "#FF91A4BC" : "#FFFFD166";
    /// <summary>
    /// Unlike StatusText, this checks for a submitted order before completion, so a completed,
    /// unused coupon with an order status shows the order-received label.
    /// </summary>
    public string CouponStatusText => IsUsed ? "사용완료" : !IsOrderSubmitted ? (IsEventCompleted ? (!HasProductLink ? "상품 연결 필요" : "사용가능") : "달성 전") : "주문접수";
    public string CouponActionText => IsUsed ? "사용완료" : !IsOrderSubmitted ? "주문하기" : "주문접수";
    /// <summary>
    /// The coupon brush properties share one precedence: usable, then used, then not submitted,
    /// then submitted.
    /// </summary>
    public string CouponStatusBrush => IsUsable ? "#FF61D394" : IsUsed ? "#FF86A9D9" : !IsOrderSubmitted ? "#FFFFD166" : "#FFFFC857";
    public string CouponActionBackgroundBrush => IsUsable ? "#215C91" : IsUsed ? "#213A58" : !IsOrderSubmitted ? "#2A3445" : "#5A421A";
    public string CouponActionBorderBrush => IsUsable ? "#4FA9FF" : IsUsed ? "#4C77A7" : !IsOrderSubmitted ? "#526174" : "#D59B2A";
    public string CouponActionForegroundBrush => IsUsable ? "#FFFFFFFF" : IsUsed ? "#FFDDEBFF" : !IsOrderSubmitted ? "#FFB8C3D3" : "#FFFFE8AE";
}


public sealed record ClientMarketingParticipationHistoryItem(
    string GameDisplayName,
    string EventTitle,
    string StatusText,
    string ProgressText,
    string LastGameText,
    string AccentBrush,
    string MemberId = "",
    string GameKind = "",
    string EventId = "",
    string CompletedAtLocalText = "",
    string MissionType = "",
    int CompletedOccurrenceCount = 1,
    int RewardClaimedOccurrenceCount = 0,
    IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot>? Rewards = null,
    string RewardReceiveMode = "once")
{
    public string SummaryText => !string.IsNullOrWhiteSpace(CompletedAtLocalText)
        ? $"{GameDisplayName} · {ProgressText} · {CompletedAtLocalText}"
        : $"{GameDisplayName} · {ProgressText}";
    public bool HasLastGameText => !string.IsNullOrWhiteSpace(LastGameText);

    public IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot> RewardItems
        => MarketingSettingsDefaults.NormalizeRewards(Rewards);

    public bool HasClaimableReward => RewardItems.Count > 0;

    public string NormalizedRewardReceiveMode
        => MarketingRewardReceiveModes.Normalize(RewardReceiveMode);

    public bool IsRepeatRewardReceiveMode
        => string.Equals(NormalizedRewardReceiveMode, "repeat", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only repeat mode counts multiple completions, with a floor of 1; any other mode treats the
    /// event as completed once.
    /// </summary>
    public int SafeCompletedOccurrenceCount
        => IsRepeatRewardReceiveMode ? Math.Max(1, CompletedOccurrenceCount) : 1;

    /// <summary>
    /// Example: in repeat mode, 3 completed and 5 claimed gives 3 claimed and 0 pending. In once
    /// mode, 3 completed and 0 claimed gives 1 pending.
    /// </summary>
    public int SafeRewardClaimedOccurrenceCount
        => Math.Clamp(RewardClaimedOccurrenceCount, 0, SafeCompletedOccurrenceCount);

    public int PendingRewardOccurrenceCount
        => Math.Max(0, SafeCompletedOccurrenceCount - SafeRewardClaimedOccurrenceCount);

    public bool CanClaimReward
        => HasClaimableReward && PendingRewardOccurrenceCount > 0;

    /// <summary>
    /// Without any normalized rewards this stays false, even when the claimed and completed counts
    /// match.
    /// </summary>
    public bool HasReceivedReward
        => HasClaimableReward && SafeRewardClaimedOccurrenceCount >= SafeCompletedOccurrenceCount;

    public string ClaimActionText
        => CanClaimReward ? "수령하기" : string.Empty;

    public string ClaimStatusText
        => string.Empty;
}

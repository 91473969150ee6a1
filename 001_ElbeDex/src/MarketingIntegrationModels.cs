/*
 * Immutable records for marketing data: a compact event row that pairs game identity with an event
 * progress item and passes the event's display values through, a wallet count summary, reward log
 * entries, and an event action request with its response.
 */
namespace ElbeDex;

public sealed record ClientMarketingCompactEventItem(
    string GameKind,
    string GameShortName,
    string GameDisplayName,
    ClientMarketingEventProgressItem Event)
{
    /// <summary>
    /// The icon depends only on GameKind, through the game tab item's static lookup, and not on the
    /// wrapped event.
    /// </summary>
    public string IconSource => ClientMarketingGameTabItem.GetGameIconSource(GameKind);

    public string Title => Event.Title;

    public string StatusText => Event.StatusText;

    public string ProgressText => Event.ProgressText;

    public double ProgressPercent => Event.ProgressPercent;

    public string AccentBrush => Event.AccentBrush;

    public string DateRangeText => Event.DateRangeText;
}

/// <summary>
/// Every count defaults to zero, so a summary built with no arguments reads as empty.
/// </summary>
public sealed record ClientMarketingWalletSummarySnapshot(
    int MileageBalance = 0,
    int ProductMileageBalance = 0,
    int ActiveCouponCount = 0,
    int ClaimableRewardCount = 0);

public sealed record ClientMarketingRewardLogSnapshot(
    string LogId,
    string CampaignId,
    string CategoryLabel,
    string Title,
    string RewardText,
    string StatusText,
    string OccurredAtText,
    bool IsPendingApproval = false,
    string OccurredAtUtc = "");

/// <summary>
/// Omitted fields default to empty strings rather than null.
/// </summary>
public sealed record ClientMarketingEventActionRequest(
    string Action,
    string EventId = "",
    string CouponKey = "",
    string IdempotencyKey = "");

/// <summary>
/// Snapshot stays null unless the response supplies one.
/// </summary>
public sealed record ClientMarketingEventActionResponse(
    bool Success,
    string Message,
    int ClaimedCount,
    ClientMarketingEventTabsSnapshot? Snapshot = null);

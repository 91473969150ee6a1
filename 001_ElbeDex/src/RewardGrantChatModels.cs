namespace ElbeDex;

/// <summary>
/// A queued chat notice telling a member about the rewards of one grant; RewardGrantChatMessage
/// turns it into the PC message.
/// </summary>
public sealed record RewardGrantChatNoticeSnapshot(
    string NoticeId,
    string MemberId,
    string MemberName,
    string GameKind,
    string EventTitle,
    IReadOnlyList<MarketingRewardPayoutSnapshot> Payouts,
    string GrantedAtUtc,
    string AchievementText)
{
    public IReadOnlyList<RewardGrantChatProductSnapshot>? RewardProducts { get; init; }
}

/// <summary>Messages delivered in one pass, and the PCs whose earlier conversation was cleared.</summary>
public sealed record RewardGrantChatDeliveryResult(
    IReadOnlyList<PcMessageSnapshot> Delivered,
    IReadOnlyList<string> ClearedPcNumbers);

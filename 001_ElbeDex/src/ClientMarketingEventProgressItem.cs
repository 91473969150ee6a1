/*
 * Holds one marketing event's progress for display: preformatted texts, raw counts, coupons,
 * rewards and claim state, in an immutable record. The computed properties work out view flags
 * from those values on each read. The reward list and receive mode are not stored; they go through
 * shared normalizers every time they are accessed.
 */
using System.Collections.Generic;

namespace ElbeDex {
  public sealed record ClientMarketingEventProgressItem(
    string EventId,
    string Title,
    string Description,
    string StatusText,
    string ProgressText,
    string GoalText,
    string RewardText,
    string DateRangeText,
    string LastGameText,
    double ProgressPercent,
    string AccentBrush,
    bool IsCompleted,
    IReadOnlyList<ClientMarketingEventProductCouponItem> ProductCoupons,
    int CompletedOccurrenceCount = 0,
    IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot> Rewards = null,
    string MissionType = "",
    string RewardReceiveMode = "once",
    GameMissionClientProgressSnapshot GameMissionProgress = null,
    bool IsCampaignBanner = false,
    string TriggerType = "",
    double CurrentCount = 0,
    double TargetCount = 0,
    string UnitText = "",
    bool CanClaimReward = false,
    bool IsRewardClaimed = false,
    bool IsJoined = true,
    int RewardClaimedOccurrenceCount = 0) {
    public bool HasGameMissionProgress {
      get {
        return GameMissionProgress != null;
      }
    }

    public bool HasDescription {
      get {
        // A description made only of whitespace counts as missing, and so does an empty or null
        // one.
        return !string.IsNullOrWhiteSpace(Description);
      }
    }

    public bool HasLastGameText {
      get {
        return !string.IsNullOrWhiteSpace(LastGameText);
      }
    }

    public bool HasProductCoupons {
      get {
        // ProductCoupons has no default, so a null list throws here; an empty list gives false.
        return ProductCoupons.Count > 0;
      }
    }

    public IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot> RewardItems {
      get {
        // Normalization runs on every read, including when Rewards is left at its null default.
        return MarketingSettingsDefaults.NormalizeRewards(Rewards);
      }
    }

    public string NormalizedRewardReceiveMode {
      get {
        return MarketingRewardReceiveModes.Normalize(RewardReceiveMode);
      }
    }

    public bool IsRepeatRewardReceiveMode {
      get {
        // Compares the normalized value ignoring case, so any input that Normalize maps to
        // "repeat", in any casing, counts as repeating.
        return string.Equals(NormalizedRewardReceiveMode,
          "repeat",
          System.StringComparison.OrdinalIgnoreCase);
      }
    }
  }
}

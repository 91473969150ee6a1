/*
 * Derives a member's reward claim state for one event progress item from recorded payouts. Apply
 * takes one of three paths. The reward-marketing kind passes through unchanged. Items with mission
 * progress take their claimed flag from its paid state. All other items are compared against
 * CountClaimedOccurrences, which counts the unbroken run of granted occurrence indices starting at
 * 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class ClientMarketingRewardState
{
    public static ClientMarketingEventProgressItem Apply(
        string gameKind,
        ClientMarketingEventProgressItem item,
        string memberId,
        IReadOnlyList<MarketingRewardPayoutSnapshot> payouts)
    {
        if (gameKind == "reward-marketing")
        {
            return item;
        }

        var missionProgress = item.GameMissionProgress;
        if (missionProgress != null)
        {
            return item with
            {
                CanClaimReward = false,
                IsRewardClaimed = missionProgress.IsPaid
            };
        }

        // Earned occurrences are 0 when the item is not completed and 1 for a single-claim item.
        // In repeat mode there is at least one, so CompletedOccurrenceCount 0 still gives 1.
        var completed = item.IsCompleted
            ? item.IsRepeatRewardReceiveMode ? Math.Max(1, item.CompletedOccurrenceCount) : 1
            : 0;
        var claimedOccurrences = CountClaimedOccurrences(memberId, gameKind, item.EventId, completed, payouts);
        var isClaimed = completed > 0 && claimedOccurrences >= completed;
        var isCompetition = item.MissionType == "competition";
        // Competition missions and items without reward items are never claimable. Otherwise a
        // claim stays open while an earned occurrence is unpaid.
        return item with
        {
            CanClaimReward = !isCompetition && completed > claimedOccurrences && item.RewardItems.Count > 0,
            IsRewardClaimed = isClaimed,
            RewardClaimedOccurrenceCount = Math.Min(claimedOccurrences, completed)
        };
    }

    public static int CountClaimedOccurrences(
        string memberId,
        string gameKind,
        string eventId,
        int completed,
        IReadOnlyList<MarketingRewardPayoutSnapshot> payouts)
    {
        var member = InputSecurity.NormalizeMemberIdentifier(memberId, 100);
        var eventKey = InputSecurity.NormalizeIdentifier(eventId, 120);
        if (completed <= 0 || string.IsNullOrWhiteSpace(member) || string.IsNullOrWhiteSpace(eventKey))
        {
            return 0;
        }

        // A payout matches when its normalized member, game kind and event match
        // case-insensitively and its status is blank or granted. An index of 0 or below counts as
        // occurrence 1, and indices above completed are dropped.
        var paidOccurrences = payouts
            .Where(payout => string.Equals(
                                 InputSecurity.NormalizeMemberIdentifier(payout.MemberId, 100),
                                 member,
                                 StringComparison.OrdinalIgnoreCase)
                             && string.Equals(
                                 MarketingGameKinds.Normalize(payout.GameKind),
                                 MarketingGameKinds.Normalize(gameKind),
                                 StringComparison.OrdinalIgnoreCase)
                             && string.Equals(
                                 InputSecurity.NormalizeIdentifier(payout.EventId, 120),
                                 eventKey,
                                 StringComparison.OrdinalIgnoreCase)
                             && (string.IsNullOrWhiteSpace(payout.Status)
                                 || payout.Status.Equals("granted", StringComparison.OrdinalIgnoreCase)))
            .Select(payout => Math.Max(1, payout.RewardOccurrenceIndex))
            .Where(occurrence => occurrence <= completed)
            .ToHashSet();

        // Only the gap-free prefix counts. With completed 3 and paid {1, 3}, the loop stops at 1,
        // so occurrence 2 remains claimable.
        var firstMissingOccurrence = 0;
        while (firstMissingOccurrence < completed && paidOccurrences.Contains(firstMissingOccurrence + 1))
        {
            firstMissingOccurrence++;
        }
        return firstMissingOccurrence;
    }
}

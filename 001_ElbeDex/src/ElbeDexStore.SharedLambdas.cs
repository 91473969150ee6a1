using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private sealed partial class SharedLambdas
    {
        /// <summary>
        /// The delegate fields below are static and start out null. Instance is the one shared
        /// object that ExchangeOwnerLockKey is called on.
        /// </summary>
        internal static readonly SharedLambdas Instance = new();
        internal static Func<JsonNode?, bool>? isTimeRewardFilter;
        internal static Func<ProductMileageGrantDeductionSnapshot, bool>? nonPositiveDeductionFilter;
        internal static Func<ProductMileageGrantDeductionSnapshot, long>? deductionAmountSelector;

        /// <summary>
        /// Builds the exchange lock key with the same final-settlement key builder and the same
        /// "Member" owner kind.
        /// </summary>
        internal string ExchangeOwnerLockKey(string memberId)
        {
            return CreateFinalSettlementOwnerLockKey("Member", memberId);
        }
    }

    private static LeagueOfLegendsMarketingRewardSnapshot NormalizeMarketingReward(LeagueOfLegendsMarketingRewardSnapshot reward)
    {
        return MarketingSettingsDefaults.NormalizeReward(reward);
    }

    // One payout per member and source: the member part ignores case.
    private static string PayoutSourceKey(string memberId, string sourceId)
    {
        // Example: member " m1 " and source " Src " give "M1|Src". A null member gives "|Src", and
        // the source keeps its case.
        return (memberId ?? string.Empty).Trim().ToUpperInvariant() + "|" + (sourceId ?? string.Empty).Trim();
    }
}

using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private sealed partial class apb
    {
        internal static readonly apb yqe = new();
        internal static Func<JsonNode?, bool>? zaj;
        internal static Func<ProductMileageGrantDeductionSnapshot, bool>? yyg;
        internal static Func<ProductMileageGrantDeductionSnapshot, long>? yyh;

        internal string zpx(string memberId)
        {
            return CreateFinalSettlementOwnerLockKey("Member", memberId);
        }
    }

    private static LeagueOfLegendsMarketingRewardSnapshot njg(LeagueOfLegendsMarketingRewardSnapshot reward)
    {
        return MarketingSettingsDefaults.NormalizeReward(reward);
    }

    // One payout per member and source: the member part ignores case.
    private static string njh(string memberId, string sourceId)
    {
        return (memberId ?? string.Empty).Trim().ToUpperInvariant() + "|" + (sourceId ?? string.Empty).Trim();
    }
}

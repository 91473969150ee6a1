/*
 * Holds cash vault amount limits and checks whether a counted difference needs review; Normalize
 * turns any settings, including null, into a copy with non-negative, capped amounts.
 */
using System.Linq;
using System.Text.Json;

namespace ElbeDex;

public sealed class CashVaultPolicySettings
{
    public int ReviewThresholdAmount { get; set; }

    public int BaselineAmount { get; set; }

    public int MinimumAmount { get; set; }

    public int RecommendedMaximumAmount { get; set; }

    public static CashVaultPolicySettings CreateDefault()
    {
        return new CashVaultPolicySettings();
    }

    /// <summary>
    /// Returns a new instance and never changes the input. Example: MinimumAmount 500 with
    /// RecommendedMaximumAmount 300 yields 500 for both, while a RecommendedMaximumAmount of 0 is
    /// left at 0.
    /// </summary>
    public static CashVaultPolicySettings Normalize(CashVaultPolicySettings? settings)
    {
        CashVaultPolicySettings source = settings ?? CreateDefault();
        int minimumAmount = Math.Max(0, source.MinimumAmount);
        int recommendedMaximumAmount = Math.Max(0, source.RecommendedMaximumAmount);
        if (recommendedMaximumAmount > 0 && recommendedMaximumAmount < minimumAmount)
        {
            recommendedMaximumAmount = minimumAmount;
        }

        return new CashVaultPolicySettings
        {
            ReviewThresholdAmount = Math.Clamp(source.ReviewThresholdAmount, 0, 10000000),
            BaselineAmount = Math.Clamp(Math.Max(0, source.BaselineAmount), 0, 100000000),
            MinimumAmount = Math.Clamp(minimumAmount, 0, 100000000),
            RecommendedMaximumAmount = Math.Clamp(recommendedMaximumAmount, 0, 100000000),
        };
    }

    /// <summary>
    /// Compares the magnitude, so shortfalls and surpluses count alike; with a threshold of 1000, a
    /// difference of -1000 is not flagged but -1001 is.
    /// </summary>
    public bool IsReviewRequiredDifference(int differenceAmount)
    {
        return Math.Abs(differenceAmount) > ReviewThresholdAmount;
    }
}

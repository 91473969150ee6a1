namespace ElbeDex;

/// <summary>What a game mission pays and how it reaches the member's account.</summary>
public static class GameMissionMarketingService
{
    /// <summary>
    /// True when the rewards credit the member's account: mileage, product mileage, PC time,
    /// coupons, or a product the catalog holds. Such grants need the member's settlement lock.
    /// </summary>
    public static bool IsGamingProductMileageReward(
        ProductCatalogSnapshot? catalog,
        IReadOnlyList<LeagueOfLegendsMarketingRewardSnapshot>? rewards)
        => (rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>()).Any(reward => reward.RewardType switch
        {
            "mileage" or "product-mileage" or "time" or "service-time" or "coupon" => true,
            "product" => (catalog?.Products ?? Array.Empty<ProductCatalogItemSnapshot>())
                .Any(product => product is not null && string.Equals(product.ProductId, reward.ProductId, StringComparison.Ordinal)),
            _ => false
        });
}

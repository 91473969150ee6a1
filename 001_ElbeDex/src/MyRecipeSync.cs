/*
 * String constants for recipe sync modes and job statuses, plus the job record that carries a
 * leased sync request with its target, recipe revision and product payload.
 */
namespace ElbeDex;

public static class MyRecipeSyncModes
{
    public const string Update = "update";
    public const string Create = "create";

    /// <summary>
    /// Exact, case-sensitive match, so "Update" and null are both unknown.
    /// </summary>
    public static bool IsKnown(string? value) =>
        value == Update || value == Create;
}

public static class MyRecipeSyncStatuses
{
    public const string Pending = "pending";
    public const string Leased = "leased";
    public const string Applied = "applied";
    public const string Failed = "failed";
    public const string Canceled = "canceled";
    public const string Expired = "expired";

    /// <summary>
    /// Only pending and leased count as active.
    /// </summary>
    public static bool IsActive(string? value) =>
        value == Pending || value == Leased;
}

/// <summary>
/// A default job uses update mode and sells immediately.
/// </summary>
public sealed record MyRecipeSyncJob(
    long JobId = 0L,
    string LeaseToken = "",
    string Mode = MyRecipeSyncModes.Update,
    string TargetProductId = "",
    long RecipeId = 0L,
    int RecipeRevision = 0,
    CommunityRecipeProduct? Product = null,
    string RecipeDocument = "",
    bool HasPhoto = false,
    string CreatedAtUtc = "",
    string Title = "",
    bool HasRecipeDocument = false,
    bool SellImmediately = true);

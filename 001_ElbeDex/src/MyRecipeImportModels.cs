/*
 * Immutable records for a recipe import: candidate product targets with prices and match reasons,
 * and a plan grouping them with whether a choice is needed.
 */
namespace ElbeDex;

public sealed record MyRecipeImportTarget(
    string ProductId,
    string ProductName,
    string Category,
    int SalePrice,
    int DiscountPrice,
    string ProductKind,
    string MatchKind,
    string Reason,
    int SyncedRevision);

public sealed record MyRecipeImportPlan(
    string Mode,
    string TargetProductId,
    string MatchKind,
    string Reason,
    IReadOnlyList<MyRecipeImportTarget> Targets,
    int SyncedRevision,
    bool NeedsChoice);

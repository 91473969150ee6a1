/*
 * A recipe payload record whose fields all have defaults, so partial data still constructs.
 */
namespace ElbeDex;

public sealed record CommunityRecipeData(
    CommunityRecipeProduct Product = null,
    int CookMinutes = 0,
    string Servings = "",
    string Difficulty = "",
    IReadOnlyList<CommunityRecipeIngredient> Ingredients = null,
    int Version = 1);

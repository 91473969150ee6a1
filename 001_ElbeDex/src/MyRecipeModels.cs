/*
 * Immutable records that carry recipe data: a sync result with optional candidate components, a
 * merged list item whose origin may be another store or a personal box, and a store reference.
 * Every parameter has a default, so callers can build them from named arguments only.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Status defaults to "applied", and Candidates stays null unless given, so readers must check for
/// null rather than expect an empty list.
/// </summary>
public sealed record MyRecipeSyncResult(
    string LeaseToken = "",
    string Status = "applied",
    string ProductId = "",
    string Message = "",
    IReadOnlyList<MyRecipeSyncCandidate>? Candidates = null);

/// <summary>
/// StoreProductNames is also null by default.
/// </summary>
public sealed record MyRecipeSyncCandidate(string ComponentName = "", IReadOnlyList<string>? StoreProductNames = null);

/// <summary>
/// 내 레시피 통합목록 항목 — 다른 상점이나 개인 보관함에서 온 레시피도 함께 담습니다.
/// </summary>
public sealed record MyRecipeStoreListItem(
    long RecipeId = 0,
    string Title = "",
    int Revision = 0,
    string UpdatedAtUtc = "",
    string UpdatedFrom = "",
    CommunityRecipeProduct? Product = null,
    bool HasPhoto = false,
    bool HasRecipeDocument = false,
    string SourceProductId = "",
    int CounterRevision = 0,
    string LinkedProductId = "",
    int LinkedRevision = 0,
    string OriginBoardName = "",
    string OriginTitle = "",
    int IngredientCount = 0,
    int CookMinutes = 0,
    string SourceStoreId = "",
    string SourceStoreName = "",
    bool IsOtherStore = false,
    bool IsPersonalBox = false);

/// 내 레시피가 쌓인 상점 이름표 — 개인정보가 아닌 상점용이름만 싣습니다.
public sealed record MyRecipeStoreRef(
    string StoreId = "",
    string StoreName = "",
    bool IsCurrent = false,
    bool IsPersonalBox = false);

/*
 * Two data records, where unset lists default to null rather than empty and the import request's
 * three boolean flags default to true.
 */
namespace ElbeDex;

public sealed record MyRecipeStoreList(
    IReadOnlyList<MyRecipeStoreListItem> Items = null,
    int Total = 0,
    IReadOnlyList<MyRecipeStoreRef> Stores = null,
    bool Truncated = false);

public sealed record MyRecipeImportRequest(
    string Mode = "",
    string TargetProductId = "",
    int Revision = 0,
    bool ReplacePhoto = true,
    bool ReplaceDocument = true,
    bool SellImmediately = true,
    string PreviousLeaseToken = "");

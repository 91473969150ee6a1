/*
 * Fixes the string codes for recipe import matching, conflicts, statuses, sync apply results and
 * change kinds, plus the sync size and count limits. The value none appears in both
 * MyRecipeImportMatchKinds and MyRecipeSyncChangeKinds, so a bare value does not say which set it
 * came from.
 */
namespace ElbeDex;

public static class MyRecipeImportMatchKinds
{
    public const string Source = "source";
    public const string Linked = "linked";
    public const string Name = "name";
    public const string Manual = "manual";
    public const string Ambiguous = "ambiguous";
    public const string None = "none";
}

public static class MyRecipeImportConflicts
{
    public const string Revision = "revision";
    public const string Busy = "busy";
}

public static class MyRecipeImportStatuses
{
    public const string Problem = "problem";
    /// <summary>
    /// The value is choice, not the member name's needs-choice.
    /// </summary>
    public const string NeedsChoice = "choice";
    public const string Create = "create";
    public const string Latest = "latest";
    public const string StoreChanged = "store-changed";
    public const string Sync = "sync";
}

public static class MyRecipeSyncApplyStatuses
{
    public const string Applied = "applied";
    public const string Already = "already";
    public const string Failed = "failed";
    public const string Changed = "changed";
    public const string Invalid = "invalid";
}

public static class MyRecipeSyncChangeKinds
{
    public const string New = "new";
    public const string Change = "change";
    public const string Set = "set";
    public const string Add = "add";
    public const string Remove = "remove";
    public const string None = "none";
}

public static class MyRecipeSyncLimits
{
    /// <summary>
    /// 6 × 1024 × 1024 gives 6,291,456.
    /// </summary>
    public const int MaxRecipeDocumentLength = 6 * 1024 * 1024;
    public const int DocumentImageLongSide = 1024;
    public const int MaxMessageLength = 300;
    public const int MaxCandidates = 20;
}

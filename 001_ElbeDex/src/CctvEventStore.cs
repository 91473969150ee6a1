/*
 * Gives the rest of the program static access to stored alarm events. Each method passes its
 * arguments unchanged to one shared repository rooted at the events storage directory and returns
 * that repository's result, so no caller has to create or hold an instance.
 */
namespace ElbeDex;

public static class CctvEventStore
{
    /// <summary>
    /// Built once by the static initializer before any member runs, so every call in this class
    /// shares this instance and its directory.
    /// </summary>
    private static readonly CctvEventRepository Repository =
        new(StoragePaths.CctvEventsDirectory);

    public const int MaxQueryTake = 5000;

    public static CctvAlarmEventCatalogSnapshot LoadCatalog() => Repository.LoadCatalog();

    public static IReadOnlyList<CctvAlarmEventSnapshot> Query(CctvAlarmEventQuery? query = null) =>
        Repository.Query(query);

    public static CctvAlarmEventSnapshot Upsert(CctvAlarmEventSnapshot item) =>
        Repository.Upsert(item);

    public static bool TryFind(string eventId, out CctvAlarmEventSnapshot item) =>
        Repository.TryFind(eventId, out item);

    public static Task<CctvAlarmEventSnapshot> SaveMediaAsync(
        string eventId,
        Stream? thumbnail,
        Stream? video,
        string? errorMessage,
        CancellationToken cancellationToken = default) =>
        Repository.SaveMediaAsync(eventId, thumbnail, video, errorMessage, cancellationToken);

    public static CctvAlarmEventSnapshot Acknowledge(string eventId, bool isAcknowledged) =>
        Repository.Acknowledge(eventId, isAcknowledged);

    public static CctvAlarmEventSnapshot MarkFailed(string eventId, string? errorMessage) =>
        Repository.MarkFailed(eventId, errorMessage);

    public static bool TryResolveThumbnailPath(CctvAlarmEventSnapshot item, out string fullPath) =>
        Repository.TryResolveThumbnailPath(item, out fullPath);

    public static bool TryResolveVideoPath(CctvAlarmEventSnapshot item, out string fullPath) =>
        Repository.TryResolveVideoPath(item, out fullPath);

    /// <summary>
    /// Callers that pass only a retention period get the integration's default storage cap in
    /// gigabytes.
    /// </summary>
    public static int Prune(int retentionDays, int maxStorageSizeGb = CctvIntegrationDefaults.DefaultMaxStorageSizeGb) =>
        Repository.Prune(retentionDays, maxStorageSizeGb);
}

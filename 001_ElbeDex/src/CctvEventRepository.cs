/*
 * Keeps a JSON catalog of CCTV alarm events under one storage root, along with the thumbnail and
 * clip files each event points to. Every catalog read and write runs under one lock. They share an
 * in-memory copy that each save clears, so the next read reloads the file. New and updated events
 * go through Upsert, which merges an incoming event with the stored one and checks media files
 * against their declared sizes to decide between ready and failed. SaveMediaAsync streams uploads
 * to temporary files outside the lock, moves them into place under it, and deletes them again if
 * the catalog update does not complete. Prune removes the oldest events and their files by age and
 * by total size.
 */
using System.Globalization;
using System.Text.Json;

namespace ElbeDex;

internal sealed class CctvEventRepository
{
    /// <summary>
    /// Upper bound on stored events. Loading and Upsert keep only the newest this many by
    /// occurrence time, so older entries fall out of the catalog.
    /// </summary>
    private const int MaxCatalogEvents = 20000;
    /// <summary>
    /// Largest page Query returns. Requested sizes are clamped into 1 to this value.
    /// </summary>
    public const int MaxQueryTake = 5000;
    /// <summary>
    /// Guards the cached catalog and the catalog file. The lock is a reentrant Monitor, so code
    /// already holding it can still call LoadCatalog, TryFind and Upsert.
    /// </summary>
    private readonly object Sync = new();
    /// <summary>
    /// Absolute storage root. The catalog file and every media path are resolved beneath it.
    /// </summary>
    private readonly string RootDirectory;
    /// <summary>
    /// Last catalog read from disk. It is null after a save, so the next load rereads the file.
    /// </summary>
    private CctvAlarmEventCatalogSnapshot? _cachedCatalog;
    /// <summary>
    /// Default error stored on a failed event when no message was given.
    /// </summary>
    private const string MissingMediaError = "스냅샷 또는 녹화 영상 파일이 생성되지 않았습니다.";

    public CctvEventRepository(string storageRoot)
    {
        RootDirectory = Path.GetFullPath(storageRoot);
    }

    /// <summary>
    /// The catalog sits directly in the root, next to the dated media folders.
    /// </summary>
    private string CatalogPath => Path.Combine(RootDirectory, "events.json");
    /// <summary>
    /// Web defaults give camel-case names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Returns the shared cached instance, which is why writers copy Events with ToList before
    /// editing.
    /// </summary>
    public CctvAlarmEventCatalogSnapshot LoadCatalog()
    {
        lock (Sync)
        {
            return LoadCatalogUnsafe();
        }
    }

    public IReadOnlyList<CctvAlarmEventSnapshot> Query(CctvAlarmEventQuery? query = null)
    {
        // A missing query applies no filters and returns the 100 newest events.
        var safeQuery = query ?? new CctvAlarmEventQuery("", "", "", "", "", 100, "");
        // An empty or unparsable bound comes back as DateTime.MinValue, which the checks below
        // treat as no bound.
        var fromUtc = CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(safeQuery.FromUtc);
        var toUtc = CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(safeQuery.ToUtc);
        var deviceId = InputSecurity.NormalizeIdentifier(safeQuery.DeviceId, 80, "");
        var alarmKind = string.IsNullOrWhiteSpace(safeQuery.AlarmKind) ? string.Empty : CctvAlarmKinds.Normalize(safeQuery.AlarmKind);
        var triggerKind = string.IsNullOrWhiteSpace(safeQuery.TriggerKind) ? string.Empty : CctvTriggerKinds.Normalize(safeQuery.TriggerKind);
        var acknowledged = CctvAcknowledgeFilters.Normalize(safeQuery.Acknowledged);
        // Example: Take 0 becomes 1 and Take 9000 becomes 5000.
        var take = Math.Clamp(safeQuery.Take, 1, MaxQueryTake);

        // The filters are chained lazily and run only when the final ToList executes.
        IEnumerable<CctvAlarmEventSnapshot> events = LoadCatalog().Events;
        if (fromUtc != DateTime.MinValue)
        {
            events = events.Where(item => CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(item.OccurredAtUtc) >= fromUtc);
        }
        if (toUtc != DateTime.MinValue)
        {
            events = events.Where(item => CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(item.OccurredAtUtc) <= toUtc);
        }
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            events = events.Where(item => string.Equals(item.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(alarmKind))
        {
            events = events.Where(item => string.Equals(item.AlarmKind, alarmKind, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(triggerKind))
        {
            events = events.Where(item => string.Equals(item.TriggerKind, triggerKind, StringComparison.OrdinalIgnoreCase));
        }
        // Any other normalized value applies no acknowledgement filter.
        if (acknowledged == "yes")
        {
            events = events.Where(item => !string.IsNullOrWhiteSpace(item.AcknowledgedAtUtc));
        }
        else if (acknowledged == "no")
        {
            events = events.Where(item => string.IsNullOrWhiteSpace(item.AcknowledgedAtUtc));
        }

        // Newest first. Events whose time does not parse sort last as MinValue.
        return events
            .OrderByDescending(item => CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(item.OccurredAtUtc))
            .Take(take)
            .ToList();
    }

    public CctvAlarmEventSnapshot Upsert(CctvAlarmEventSnapshot item)
    {
        // Normalizing runs outside the lock because it touches only the incoming record.
        var normalized = CctvIntegrationDefaults.NormalizeEvent(item);
        lock (Sync)
        {
            var events = LoadCatalogUnsafe().Events.ToList();
            // Ids match ignoring case, so "CAM-1" and "cam-1" are the same event.
            var previous = events.FirstOrDefault(existing => string.Equals(existing.EventId, normalized.EventId, StringComparison.OrdinalIgnoreCase));
            // Merging with the stored copy keeps its valid media, its acknowledgement and its
            // original times.
            normalized = MergeExisting(normalized, previous);
            // Replaces the old entry, re-sorts newest first and caps the list. When the catalog is
            // full, the oldest event is dropped, which can be the one just written.
            var updated = events
                .Where(existing => !string.Equals(existing.EventId, normalized.EventId, StringComparison.OrdinalIgnoreCase))
                .Append(normalized)
                .OrderByDescending(existing => CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(existing.OccurredAtUtc))
                .Take(MaxCatalogEvents)
                .ToList();
            SaveCatalogUnsafe(new CctvAlarmEventCatalogSnapshot(updated));
            // The returned record can differ from the input in status, error text and media
            // fields.
            return normalized;
        }
    }

    public bool TryFind(string eventId, out CctvAlarmEventSnapshot? item)
    {
        // Uses the same 120-character normalizing as Acknowledge. LoadCatalog takes the lock
        // itself.
        var normalizedId = InputSecurity.NormalizeIdentifier(eventId, 120, "");
        item = LoadCatalog().Events.FirstOrDefault(existing =>
            string.Equals(existing.EventId, normalizedId, StringComparison.OrdinalIgnoreCase));
        return item != null;
    }

    /// <summary>
    /// A staged upload: its temporary file, the relative name it gets once promoted, and its byte
    /// count.
    /// </summary>
    private sealed record PendingMedia(string TemporaryPath, string RelativePath, long Length);

    public async Task<CctvAlarmEventSnapshot> SaveMediaAsync(
        string eventId,
        Stream? thumbnail,
        Stream? video,
        string errorMessage,
        CancellationToken cancellationToken = default)
    {
        // This lookup only fixes the target folder. The event is looked up again under the lock
        // before anything is committed.
        if (!TryFind(eventId, out var item) || item == null)
        {
            throw new KeyNotFoundException("CCTV event was not found.");
        }

        var occurredAtUtc = CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(item.OccurredAtUtc);
        // Without a parsable occurrence time, the files go under the current UTC date.
        if (occurredAtUtc == DateTime.MinValue)
        {
            occurredAtUtc = DateTime.UtcNow;
        }

        var normalizedEventId = InputSecurity.NormalizeIdentifier(item.EventId, 120, "");
        // The folder is four-digit year, two-digit month, two-digit day, then the normalized event
        // id.
        var relativeDirectory = Path.Combine(
            occurredAtUtc.ToString("yyyy"),
            occurredAtUtc.ToString("MM"),
            occurredAtUtc.ToString("dd"),
            normalizedEventId);
        var fullDirectory = ResolveUnderRoot(relativeDirectory);
        // Created before staging because the temporary files are written inside it. The finally
        // block removes it again if it ends up empty.
        Directory.CreateDirectory(fullDirectory);

        PendingMedia? pendingThumbnail = null;
        PendingMedia? pendingVideo = null;
        // Final paths moved into place so far. They are deleted again unless the catalog save
        // completes.
        var promotedPaths = new List<string>();
        var committed = false;
        try
        {
            if (thumbnail != null)
            {
                // Copying runs outside the lock, so a long upload does not block other catalog
                // access.
                pendingThumbnail = await StageMediaAsync(thumbnail, relativeDirectory, "thumbnail", ".jpg", cancellationToken).ConfigureAwait(false);
            }

            if (video != null)
            {
                pendingVideo = await StageMediaAsync(video, relativeDirectory, "clip", ".mp4", cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            lock (Sync)
            {
                // Re-reading under the lock picks up changes made while the streams were copied.
                // If the event is gone, the lookup throws and the staged files are removed.
                cancellationToken.ThrowIfCancellationRequested();
                if (!TryFind(eventId, out item) || item == null)
                {
                    throw new KeyNotFoundException("CCTV event was not found.");
                }

                // Merging with no previous record revalidates the stored media against disk, so a
                // slot whose file is missing or has the wrong size counts as empty.
                var updated = MergeExisting(item, null);
                // An upload only fills an empty slot. If a valid thumbnail is already stored, the
                // staged file is discarded by the finally block.
                if (pendingThumbnail != null && updated.ThumbnailSizeBytes == 0)
                {
                    Promote(pendingThumbnail, promotedPaths);
                    updated = updated with
                    {
                        ThumbnailFileName = pendingThumbnail.RelativePath,
                        ThumbnailSizeBytes = pendingThumbnail.Length
                    };
                }

                if (pendingVideo != null && updated.VideoSizeBytes == 0)
                {
                    Promote(pendingVideo, promotedPaths);
                    updated = updated with
                    {
                        VideoFileName = pendingVideo.RelativePath,
                        VideoSizeBytes = pendingVideo.Length
                    };
                }

                // "failed" is only a default here. Upsert's merge turns it into "ready" with an
                // empty error once both files are valid. Example: a staged thumbnail plus an
                // already stored clip yields ready.
                updated = Upsert(updated with
                {
                    Status = "failed",
                    ErrorMessage = string.IsNullOrWhiteSpace(errorMessage)
                        ? MissingMediaError
                        : errorMessage
                });
                // Set only after the catalog save, so any earlier exception rolls back the
                // promoted files.
                committed = true;
                return updated;
            }
        }
        finally
        {
            // A temporary file that was already moved no longer exists, and File.Delete does
            // nothing for a missing file.
            TryDeleteFile(pendingThumbnail?.TemporaryPath);
            TryDeleteFile(pendingVideo?.TemporaryPath);
            if (!committed)
            {
                foreach (var path in promotedPaths)
                {
                    TryDeleteFile(path);
                }
            }

            // Removes the event folder only when no file ended up in it.
            TryDeleteDirectoryIfEmpty(fullDirectory);
        }
    }

    public CctvAlarmEventSnapshot Acknowledge(string eventId, bool isAcknowledged)
    {
        var normalizedId = InputSecurity.NormalizeIdentifier(eventId, 120, "");
        lock (Sync)
        {
            var events = LoadCatalogUnsafe().Events.ToList();
            var index = events.FindIndex(existing => string.Equals(existing.EventId, normalizedId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new KeyNotFoundException("CCTV event was not found.");
            }

            // An acknowledgement stores a round-trip "O" UTC time. Clearing it stores an empty
            // string, which the "no" query filter counts as unacknowledged.
            var updated = events[index] with
            {
                AcknowledgedAtUtc = isAcknowledged ? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) : string.Empty
            };
            // Edited in place with no merge or re-sort, so media, status and order stay as stored.
            events[index] = updated;
            SaveCatalogUnsafe(new CctvAlarmEventCatalogSnapshot(events));
            return updated;
        }
    }

    public CctvAlarmEventSnapshot MarkFailed(string eventId, string errorMessage)
    {
        // Holding the lock across the lookup and Upsert stops another writer from changing the
        // event in between. Both calls re-enter the same lock.
        lock (Sync)
        {
            if (!TryFind(eventId, out var existing) || existing == null)
            {
                throw new KeyNotFoundException("CCTV event was not found.");
            }

            // Upsert's merge still has the final say. An event with both files valid comes back
            // "ready" with its error cleared and its stored recording end time kept.
            return Upsert(existing with
            {
                Status = "failed",
                ErrorMessage = errorMessage ?? string.Empty,
                RecordingEndedAtUtc = DateTime.UtcNow.ToString("O")
            });
        }
    }

    public bool TryResolveThumbnailPath(CctvAlarmEventSnapshot item, out string fullPath)
    {
        // Returns false when the name is empty, rooted, outside the root, or points to a missing
        // file.
        return TryResolveMediaPath(item.ThumbnailFileName, out fullPath);
    }

    public bool TryResolveVideoPath(CctvAlarmEventSnapshot item, out string fullPath)
    {
        return TryResolveMediaPath(item.VideoFileName, out fullPath);
    }

    public int Prune(int retentionDays, int maxStorageSizeGb = CctvIntegrationDefaults.DefaultMaxStorageSizeGb)
    {
        // Example: 0 days clamps to 1, so anything older than one day counts as expired.
        var cutoff = DateTime.UtcNow.AddDays(-Math.Clamp(retentionDays, 1, 365));
        // Casting to long before multiplying avoids int overflow. Example: 10 GB gives 10 × 1024³
        // = 10,737,418,240 bytes.
        var maxBytes = (long)Math.Clamp(maxStorageSizeGb, 1, CctvIntegrationDefaults.MaximumStorageSizeGb) * 1024L * 1024L * 1024L;
        lock (Sync)
        {
            var catalog = LoadCatalogUnsafe();
            // Oldest first. Events with unparsable times sort as MinValue, so they come first and
            // always count as expired.
            var candidates = catalog.Events
                .OrderBy(item => CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(item.OccurredAtUtc))
                .ToList();
            // Sizes are measured once up front. The loaded catalog holds one event per id ignoring
            // case, so the dictionary keys do not collide.
            var measuredSizes = candidates.ToDictionary(
                item => item.EventId,
                GetEventMediaSizeBytes,
                StringComparer.OrdinalIgnoreCase);
            var totalBytes = measuredSizes.Values.Sum();
            var removable = new List<CctvAlarmEventSnapshot>();

            foreach (var item in candidates)
            {
                var expired = CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(item.OccurredAtUtc) < cutoff;
                var exceedsStorage = totalBytes > maxBytes;
                // Because the list runs oldest first, the first event that is neither expired nor
                // over budget ends the scan and every newer event is kept.
                if (!expired && !exceedsStorage)
                {
                    break;
                }

                // An event whose files could not be deleted stays in the catalog, and its bytes
                // stay in the total.
                if (!TryDeleteEventMedia(item))
                {
                    continue;
                }

                removable.Add(item);
                // Example: a 12 GB total against a 10 GB budget drops to 9 GB after removing a 3
                // GB event, so the next unexpired event stops the scan.
                totalBytes = Math.Max(0, totalBytes - measuredSizes.GetValueOrDefault(item.EventId));
            }

            if (removable.Count == 0)
            {
                return 0;
            }

            var removedIds = removable.Select(item => item.EventId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Filters the same snapshot read at the start, which cannot have changed because the
            // lock is still held.
            SaveCatalogUnsafe(new CctvAlarmEventCatalogSnapshot(
                catalog.Events.Where(item => !removedIds.Contains(item.EventId)).ToList()));
            return removable.Count;
        }
    }

    private CctvAlarmEventCatalogSnapshot LoadCatalogUnsafe()
    {
        if (_cachedCatalog != null)
        {
            return _cachedCatalog;
        }
        try
        {
            // A missing file is cached as an empty catalog.
            if (!File.Exists(CatalogPath))
            {
                return _cachedCatalog = new CctvAlarmEventCatalogSnapshot(Array.Empty<CctvAlarmEventSnapshot>());
            }

            var catalog = JsonSerializer.Deserialize<CctvAlarmEventCatalogSnapshot>(File.ReadAllText(CatalogPath), SerializerOptions);
            // Normalizes, drops blank ids, keeps one event per id (the newest CreatedAtUtc), sorts
            // newest first and caps. Example: entries "a" and "A" collapse into whichever was
            // created later.
            return _cachedCatalog = new CctvAlarmEventCatalogSnapshot((catalog?.Events ?? Array.Empty<CctvAlarmEventSnapshot>())
                .Select(CctvIntegrationDefaults.NormalizeEvent)
                .Where(item => !string.IsNullOrWhiteSpace(item.EventId))
                .GroupBy(item => item.EventId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(item.CreatedAtUtc)).First())
                .OrderByDescending(item => CctvIntegrationDefaults.ParseTimestampUtcOrMinValue(item.OccurredAtUtc))
                .Take(MaxCatalogEvents)
                .ToList());
        }
        catch (JsonException)
        {
            // A corrupt file yields an empty catalog, and that empty result is not cached, so each
            // later load tries the file again; read errors propagate. A save made while in this state
            // replaces the file with only the events passed to it.
            return new CctvAlarmEventCatalogSnapshot(Array.Empty<CctvAlarmEventSnapshot>());
        }
    }

    private void SaveCatalogUnsafe(CctvAlarmEventCatalogSnapshot catalog)
    {
        Directory.CreateDirectory(RootDirectory);
        // The random suffix keeps temporary names from colliding.
        var temporaryPath = $"{CatalogPath}.tmp-{Guid.NewGuid():N}";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(catalog, SerializerOptions));
            // Writing to a temporary file and then replacing the catalog means a failed write
            // leaves the old file intact.
            File.Move(temporaryPath, CatalogPath, true);
        }
        finally
        {
            // After a successful move this finds nothing. After a failed write it removes the
            // partial file.
            TryDeleteFile(temporaryPath);
        }

        // Reached only when the move succeeded. A failed save leaves the cache as it was.
        _cachedCatalog = null;
    }

    private bool TryResolveMediaPath(string relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        // Rooted paths are rejected because Path.Combine would discard the root for them.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            return false;
        }

        try
        {
            var resolved = ResolveUnderRoot(relativePath);
            if (!File.Exists(resolved))
            {
                return false;
            }

            fullPath = resolved;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private string ResolveUnderRoot(string relativePath)
    {
        var root = RootDirectory;
        // GetFullPath collapses ".." segments before the prefix check.
        var resolved = Path.GetFullPath(Path.Combine(root, relativePath));
        // The trailing separator stops a sibling folder such as "<root>2" from passing the prefix
        // test.
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : $"{root}{Path.DirectorySeparatorChar}";
        if (!resolved.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("CCTV media path escaped its storage root.");
        }

        return resolved;
    }

    private CctvAlarmEventSnapshot MergeExisting(CctvAlarmEventSnapshot incoming, CctvAlarmEventSnapshot? previous)
    {
        // Stored media wins when its file still exists at the declared size. The clip's recording
        // times are kept only if both stored files pass.
        var existingThumbnail = ValidMedia(previous?.ThumbnailFileName, previous?.ThumbnailSizeBytes ?? 0);
        var existingVideo = ValidMedia(previous?.VideoFileName, previous?.VideoSizeBytes ?? 0);
        var keepsExistingClip = existingThumbnail.Size > 0 && existingVideo.Size > 0;

        // Otherwise the incoming record's media is used, checked the same way.
        if (existingThumbnail.Size == 0)
        {
            existingThumbnail = ValidMedia(incoming.ThumbnailFileName, incoming.ThumbnailSizeBytes);
        }

        if (existingVideo.Size == 0)
        {
            existingVideo = ValidMedia(incoming.VideoFileName, incoming.VideoSizeBytes);
        }

        var complete = existingThumbnail.Size > 0 && existingVideo.Size > 0;
        // Example: incoming "ready" with only a thumbnail becomes "failed" with MissingMediaError.
        // Any other incoming status is kept when the media is incomplete.
        var mergedStatus = complete
            ? "ready"
            : incoming.Status == "ready"
                ? "failed"
                : incoming.Status;
        return incoming with
        {
            ThumbnailFileName = existingThumbnail.RelativePath,
            ThumbnailSizeBytes = existingThumbnail.Size,
            VideoFileName = existingVideo.RelativePath,
            VideoSizeBytes = existingVideo.Size,
            Status = mergedStatus,
            ErrorMessage = complete
                ? string.Empty
                : mergedStatus == "failed" && string.IsNullOrWhiteSpace(incoming.ErrorMessage)
                    ? MissingMediaError
                    : incoming.ErrorMessage,
            AcknowledgedAtUtc = previous?.AcknowledgedAtUtc ?? incoming.AcknowledgedAtUtc,
            OccurredAtUtc = previous?.OccurredAtUtc ?? incoming.OccurredAtUtc,
            CreatedAtUtc = previous?.CreatedAtUtc ?? incoming.CreatedAtUtc,
            RecordingStartedAtUtc = keepsExistingClip ? previous!.RecordingStartedAtUtc : incoming.RecordingStartedAtUtc,
            RecordingEndedAtUtc = keepsExistingClip ? previous!.RecordingEndedAtUtc : incoming.RecordingEndedAtUtc,
            ClipDurationSeconds = keepsExistingClip ? previous!.ClipDurationSeconds : incoming.ClipDurationSeconds
        };
    }

    /// <summary>
    /// Accepts a slot only when the declared size is positive, the path resolves to an existing
    /// file and that file's length equals the declared size. Example: declared 2048 but 1024 on
    /// disk gives (empty, 0).
    /// </summary>
    private (string RelativePath, long Size) ValidMedia(string? relativePath, long declaredSize)
    {
        if (declaredSize <= 0 || !TryResolveMediaPath(relativePath!, out var fullPath))
        {
            return (string.Empty, 0);
        }

        try
        {
            var actualSize = new FileInfo(fullPath).Length;
            return actualSize == declaredSize
                ? (relativePath!, actualSize)
                : (string.Empty, 0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (string.Empty, 0);
        }
    }

    private async Task<PendingMedia> StageMediaAsync(
        Stream source,
        string relativeDirectory,
        string name,
        string extension,
        CancellationToken cancellationToken)
    {
        // One random part names both the temporary and the final file, so two uploads for the same
        // event do not collide.
        var unique = Guid.NewGuid().ToString("N");
        var relativePath = Path.Combine(relativeDirectory, $"{name}-{unique}{extension}");
        // The temporary file lives in the event folder itself, with a dot prefix and no media
        // extension.
        var temporaryPath = ResolveUnderRoot(Path.Combine(relativeDirectory, $".upload-{unique}"));
        try
        {
            // CreateNew throws rather than overwrite an existing file.
            await using (var output = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await source.CopyToAsync(output, 128 * 1024, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            var length = new FileInfo(temporaryPath).Length;
            if (length <= 0)
            {
                // An empty upload is rejected. The catch below deletes the temporary file and
                // rethrows.
                throw new IOException("Uploaded CCTV media file is empty.");
            }

            return new PendingMedia(temporaryPath, relativePath, length);
        }
        catch
        {
            TryDeleteFile(temporaryPath);
            throw;
        }
    }

    private void Promote(PendingMedia media, List<string> promotedPaths)
    {
        var destinationPath = ResolveUnderRoot(media.RelativePath);
        // The move does not overwrite, so an existing destination throws into SaveMediaAsync's
        // rollback.
        File.Move(media.TemporaryPath, destinationPath);
        // Recorded only after the move succeeds, so rollback never deletes a file it did not
        // place.
        promotedPaths.Add(destinationPath);
    }

    private static void TryDeleteFile(string? path)
    {
        if (path == null)
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private long GetEventMediaSizeBytes(CctvAlarmEventSnapshot item)
    {
        // Negative declared sizes count as zero.
        var declaredSize = Math.Max(0, item.ThumbnailSizeBytes) + Math.Max(0, item.VideoSizeBytes);
        long actualSize = 0;
        foreach (var relativePath in new[] { item.ThumbnailFileName, item.VideoFileName })
        {
            if (TryResolveMediaPath(relativePath, out var path))
            {
                try { actualSize += Math.Max(0, new FileInfo(path).Length); }
                catch { /* A vanished file contributes no storage. */ }
            }
        }

        // Takes the larger of declared and on-disk size. Example: declared 500 with an 800-byte
        // file gives 800; declared 500 with both files gone gives 500.
        return Math.Max(declaredSize, actualSize);
    }

    private bool TryDeleteEventMedia(CctvAlarmEventSnapshot item)
    {
        var deleted = true;
        foreach (var relativePath in new[] { item.ThumbnailFileName, item.VideoFileName })
        {
            // A file that does not resolve counts as already deleted.
            if (!TryResolveMediaPath(relativePath, out var path))
            {
                continue;
            }

            try
            {
                var directory = Path.GetDirectoryName(path);
                File.Delete(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    // Removes the event folder once it is empty. The dated parent folders remain.
                    TryDeleteDirectoryIfEmpty(directory);
                }
            }
            catch
            {
                // One failed delete marks the whole event as not deleted, even if the other file
                // was removed.
                deleted = false;
            }
        }

        return deleted;
    }

    private static void TryDeleteDirectoryIfEmpty(string directory)
    {
        try
        {
            // Only the given directory is removed, never its parents. Errors are ignored.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }
        catch
        {
        }
    }
}

/*
 * Persists the clip catalog as indented JSON at a fixed storage path and normalizes it through
 * CctvClipDefaults on both load and save. Nothing is cached: every query and lookup re-reads and
 * re-normalizes the file, so changes written by SaveCatalog are seen at once. QueryClips and
 * TryFindClip select catalog entries. TryResolveClipFilePath maps an entry to a file on disk only
 * if that file lies inside the clip directory and exists.
 */
using System.Text.Json;

namespace ElbeDex;

public static class CctvClipStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public static CctvClipCatalogSnapshot LoadCatalog()
    {
        // A missing, unreadable or malformed file yields an empty catalog rather than an
        // exception.
        try
        {
            if (!File.Exists(StoragePaths.CctvClipCatalogPath))
            {
                return new CctvClipCatalogSnapshot(Array.Empty<CctvClipSnapshot>());
            }

            string json = File.ReadAllText(StoragePaths.CctvClipCatalogPath);
            CctvClipCatalogSnapshot? catalog = JsonSerializer.Deserialize<CctvClipCatalogSnapshot>(json, SerializerOptions);
            return CctvClipDefaults.NormalizeCatalog(catalog);
        }
        catch
        {
            return new CctvClipCatalogSnapshot(Array.Empty<CctvClipSnapshot>());
        }
    }

    /// <summary>
    /// Returns the normalized catalog that was actually written, which can differ from the input
    /// after deduplication and cleanup; unlike loading, IO errors reach the caller.
    /// </summary>
    public static CctvClipCatalogSnapshot SaveCatalog(CctvClipCatalogSnapshot catalog)
    {
        CctvClipCatalogSnapshot normalized = CctvClipDefaults.NormalizeCatalog(catalog);

        Directory.CreateDirectory(StoragePaths.CctvClipsDirectory);
        string json = JsonSerializer.Serialize(normalized, SerializerOptions);
        File.WriteAllText(StoragePaths.CctvClipCatalogPath, json);
        return normalized;
    }

    /// <summary>
    /// Returns at most one clip per order id: a ready clip comes before any other status, then the
    /// largest file, and remaining ties follow catalog order, which is newest capture first. When
    /// no usable ids are given, every order in the catalog is returned.
    /// </summary>
    public static IReadOnlyList<CctvClipSnapshot> QueryClips(IEnumerable<string>? orderIds = null)
    {
        HashSet<string> normalizedOrderIds = (orderIds ?? Array.Empty<string>())
            .Select(orderId => InputSecurity.NormalizeIdentifier(orderId, 120))
            .Where(orderId => !string.IsNullOrWhiteSpace(orderId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        IEnumerable<CctvClipSnapshot> query = LoadCatalog().Clips;
        if (normalizedOrderIds.Count > 0)
        {
            query = query.Where(clip => normalizedOrderIds.Contains(clip.OrderId));
        }

        return query
            .GroupBy(clip => clip.OrderId, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => group
                .OrderByDescending(clip => string.Equals(clip.Status, "ready", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(clip => clip.FileSizeBytes)
                .Take(1))
            .ToList();
    }

    public static bool TryFindClip(string clipId, out CctvClipSnapshot? clip)
    {
        string normalizedClipId = InputSecurity.NormalizeIdentifier(clipId, 120);
        clip = LoadCatalog().Clips.FirstOrDefault(item =>
            string.Equals(item.ClipId, normalizedClipId, StringComparison.OrdinalIgnoreCase));
        return clip is not null;
    }

    public static bool TryResolveClipFilePath(CctvClipSnapshot clip, out string fullPath)
    {
        fullPath = string.Empty;
        string normalizedRelativePath = (clip.FileName ?? string.Empty)
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .Trim();

        if (string.IsNullOrWhiteSpace(normalizedRelativePath) || Path.IsPathRooted(normalizedRelativePath))
        {
            return false;
        }

        string rootDirectory = Path.GetFullPath(StoragePaths.CctvClipsDirectory);
        // GetFullPath resolves any .. segments, so the containment check below sees the real
        // target path.
        string resolvedPath = Path.GetFullPath(Path.Combine(rootDirectory, normalizedRelativePath));
        // The trailing separator stops a sibling folder whose name merely starts with the root
        // folder's name from passing the prefix check.
        string normalizedRootDirectory = rootDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? rootDirectory
            : rootDirectory + Path.DirectorySeparatorChar;

        if (!resolvedPath.StartsWith(normalizedRootDirectory, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(resolvedPath, rootDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!File.Exists(resolvedPath))
        {
            return false;
        }

        fullPath = resolvedPath;
        return true;
    }
}

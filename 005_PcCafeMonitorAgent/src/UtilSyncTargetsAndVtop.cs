/*
 * Decides when drive roots holding a Util folder need syncing, parses a download-list response
 * into task records, and checks, expands and recursively deletes game paths across sync disks.
 * UtilSyncTargets shares two volatile strings between whoever calls Observe and whoever runs Begin
 * and Complete. VtopDeletePaths funnels every path through NormalizeCore before use. Delete and
 * IsAbsent call VerifyDriveAndAncestors before touching the file system, so a protected path, an
 * unsuitable drive or a reparse point on the chain raises an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
namespace PcCafeMonitorAgent;

// Tracks the set of drive roots that hold a Util folder: Observe publishes the current
// root-set key, Complete records the key that was last synced, and NeedsSync compares them.
internal sealed class UtilSyncTargets
{
    /// <summary>
    /// Starts empty while _completed starts null, so NeedsSync is true before the first Observe and
    /// Complete pair.
    /// </summary>
    private string _observed = string.Empty;

    /// <summary>
    /// Null means no sync has finished for the current round. Observe never writes null, so
    /// NeedsSync stays true from Begin until Complete.
    /// </summary>
    private string? _completed;

    internal bool NeedsSync => !string.Equals(Volatile.Read(in _observed), Volatile.Read(in _completed), StringComparison.OrdinalIgnoreCase);

    internal string ObservedKey => Volatile.Read(ref _observed);

    // Roots that contain a Util folder, normalized to a trailing separator,
    // case-insensitively deduplicated and ordered.
    internal static string[] PresentRoots(IEnumerable<string> driveRoots) => driveRoots
        .Where(root => Directory.Exists(Path.Combine(root, "Util")))
        .Select(Path.GetFullPath)
        .Select(root => root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(root => root, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    internal string Observe(IEnumerable<string> roots)
    {
        // Sorting again makes the key independent of input order: roots "D:\" and "c:\" give
        // "c:\|D:\". No roots give an empty key.
        var key = string.Join("|", roots.OrderBy(root => root, StringComparer.OrdinalIgnoreCase));
        Volatile.Write(ref _observed, key);
        return key;
    }

    internal void Begin() => Volatile.Write(ref _completed, null);

    internal void Complete(string key) => Volatile.Write(ref _completed, key);
}
internal sealed record VtopCatalogGame(int Id, int UniversalId, string Name, long Version, long Size, double LastUpdate, long Clicks, string RelativePath, string InstallPath, bool HasInstallMetadata = true);
internal sealed record VtopDownloadTask(string Name, int UniversalId, string Path, int Status, double? Percent);

internal static partial class VtopCatalog
{
    /// <summary>
    /// Speed must be zero and every status must be in the listed set. An empty task array with zero
    /// speed counts as no patch, because All is true on an empty sequence.
    /// </summary>
    internal static bool NoPatchInProgress(VtopDownloadTask[] tasks, long downloadSpeed) =>
        downloadSpeed == 0 && tasks.All(t => t.Status is 1 or 4 or 6 or 8 or 9 or 10 or 11 or 12 or 14 or 15 or 16 or 17 or 19);

    internal static VtopDownloadTask[] Tasks(JsonElement response)
    {
        // Each line is one task with '|'-separated fields. Index 0 is the name, 3 the percent, 4
        // the status, 9 the path and 12 the universal id.
        var lines = response.GetProperty("downloading_list_simple").GetString()!
            .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        // The whole response is rejected rather than truncated.
        if (lines.Length > 2000) throw new InvalidDataException();
        return lines
            .Select(line =>
            {
                var fields = line.Split('|');
                // One malformed line makes the entire parse throw. No partial list is returned.
                if (fields.Length is not (19 or 20) || fields[0].Length is < 1 or > 200 ||
                    !int.TryParse(fields[4], out var status) || !int.TryParse(fields[12], out var universalId))
                    throw new InvalidDataException();
                // A percent that can't be parsed or lies outside 0 to 100 becomes null instead of
                // failing the line. InvariantCulture means "12.5" parses with a dot.
                double? percent = double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
                    value is >= 0 and <= 100 ? value : null;
                return new VtopDownloadTask(fields[0], universalId, fields[9], status, percent);
            })
            .ToArray();
    }
}

internal static class VtopDeletePaths
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, IntPtr name, int nameSize,
        out uint serial, out uint maxComponent, out uint flags, IntPtr fileSystem, int fileSystemSize);
    // Kernel volume serial of the volume holding the path.
    internal static uint VolumeIdentity(string path)
    {
        VerifyDriveAndAncestors(path);
        // Only the serial is requested, so the name and file-system buffers are passed as zero
        // pointers with size zero.
        if (!GetVolumeInformation(Path.GetPathRoot(path)!, IntPtr.Zero, 0,
            out uint serial, out _, out _, IntPtr.Zero, 0)) throw new IOException("Disk identity unavailable");
        return serial;
    }

    internal static string Normalize(string path) => NormalizeCore(path, deleteTarget: true);

    // Accepts only rooted drive paths (X:\...) without control characters, forward slashes
    // or further colons; for delete targets, protected top-level folders are rejected.
    private static string NormalizeCore(string path, bool deleteTarget)
    {
        // "C:\Games\X" passes. "C:\" fails both the length test and the regex, which needs a
        // non-backslash character after the root. "C:\a:b" fails the colon check past index 2.
        var invalid = path.Length is < 4 or > 400 ||
            !Regex.IsMatch(path, @"^[A-Za-z]:\\[^\\]", RegexOptions.CultureInvariant) ||
            path.Any(char.IsControl) || path.Contains('/') || path[2..].Contains(':');
        if (invalid) throw new InvalidDataException("Invalid game path");
        // Trailing backslashes are trimmed first, so "C:\Games\" yields ["Games"]. A doubled
        // backslash yields an empty segment, which is rejected below.
        var segments = path[3..].TrimEnd('\\').Split('\\');
        // Empty, dot, trailing-dot/space segments and invalid file name characters.
        if (segments.Any(p => p.Length == 0 || p is "." or ".." ||
            p.EndsWith('.') || p.EndsWith(' ') ||
            p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new InvalidDataException("Invalid path segment");
        // Listed folders are protected at any depth below them. Program Files folders are
        // protected only as the whole path, so "C:\Program Files\Game" is accepted.
        if (deleteTarget &&
            (Enumerable.Contains(new[] { "Windows", "Users", "ProgramData", "System Volume Information",
                "$RECYCLE.BIN", "HxDServer", "HxD", "EnterAi" }, segments[0], StringComparer.OrdinalIgnoreCase) ||
            (segments.Length == 1 && Enumerable.Contains(new[] { "Program Files", "Program Files (x86)" },
                segments[0], StringComparer.OrdinalIgnoreCase))))
            throw new InvalidDataException("Protected path");
        return Path.GetFullPath(path).TrimEnd('\\');
    }

    // The source path plus the same path on every ';'-separated sync disk.
    internal static string[] Resolve(string source, string syncDisks)
        => ResolveCore(source, syncDisks, deleteTarget: true);
    // Same as Resolve without the protected-path check; for comparison only.
    internal static string[] ResolveForComparison(string source, string syncDisks)
        => ResolveCore(source, syncDisks, deleteTarget: false);
    private static string[] ResolveCore(string source, string syncDisks, bool deleteTarget)
    {
        var normalized = NormalizeCore(source, deleteTarget);
        // The set is case-insensitive, so a sync disk equal to the source's own drive adds no
        // duplicate.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { normalized };
        foreach (var disk in syncDisks.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // "D:" or "d:\" are accepted. Any other entry aborts the whole resolution.
            if (!Regex.IsMatch(disk, @"^[A-Za-z]:\\?$", RegexOptions.CultureInvariant)) throw new InvalidDataException("Unknown sync disk");
            // Swaps the drive letter and revalidates. Source "C:\Games\X" with disks "d:;E:\"
            // yields C:, D: and E: copies of "\Games\X".
            targets.Add(NormalizeCore(char.ToUpperInvariant(disk[0]) + normalized[1..], deleteTarget));
        }
        return [.. targets.Order(StringComparer.OrdinalIgnoreCase)];
    }

    // The drive must be ready and fixed or removable, and neither the path nor any
    // existing ancestor may be a reparse point.
    internal static void VerifyDriveAndAncestors(string path)
    {
        // Uses Normalize, so the delete-target protected-folder rules apply here too. A protected
        // path fails verification even when it is only being read.
        var root = Normalize(path);
        var drive = new DriveInfo(Path.GetPathRoot(root)!);
        if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) throw new IOException("Sync disk unavailable");
        // Walks from the path up to its root; GetDirectoryName returns null after the root, so the
        // root itself is checked. Parts that don't exist yet are skipped.
        for (var current = root; current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse path");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    internal static bool IsAbsent(string path)
    {
        VerifyDriveAndAncestors(path);
        // Any successful attribute read, whether for a file or a directory, counts as present.
        try { File.GetAttributes(path); return false; }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
    }

    // True when the path is missing or is an empty directory.
    internal static bool IsAbsentOrEmpty(string path)
    {
        if (IsAbsent(path)) return true;
        // An existing file is never treated as empty.
        if ((File.GetAttributes(path) & FileAttributes.Directory) == 0) return false;
        return !Directory.EnumerateFileSystemEntries(path).Any();
    }

    // Recursive delete; authorize runs before each file removal and before the directory itself is removed.
    internal static void Delete(string path, Action authorize)
    {
        // Files go first, then subdirectories through recursion, then the now-empty directory. An
        // exception from authorize or a check stops the walk and leaves earlier removals done.
        VerifyDriveAndAncestors(path);
        if (IsAbsent(path)) return;
        foreach (var file in Directory.EnumerateFiles(path))
        {
            authorize();
            VerifyDriveAndAncestors(file);
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
            // A read-only file would make File.Delete fail, so that flag is cleared first.
            File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
            File.Delete(file);
        }
        // Each recursive call re-runs the ancestor check, so a linked subdirectory is rejected
        // rather than followed.
        foreach (var directory in Directory.EnumerateDirectories(path)) Delete(directory, authorize);
        authorize();
        VerifyDriveAndAncestors(path);
        // Non-recursive delete, so an entry created after enumeration makes this call fail instead
        // of being removed unchecked.
        Directory.Delete(path, false);
    }
}

namespace ElbeDex;

/// <summary>
/// Settings and key files: each write goes to a temporary file that then replaces the target, so a
/// reader never sees a half-written file; the previous file can be kept as the ".bak" copy that
/// the profile stores fall back to.
/// </summary>
public static class SettingsFileStore
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static string GetBackupPath(string path) => path + ".bak";

    /// <summary>Null when the file or its folder does not exist.</summary>
    public static string? TryReadAllText(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    public static void WriteAllText(string path, string contents, bool rotateBackup = false)
    {
        WriteAllBytes(path, Utf8NoBom.GetBytes(contents), rotateBackup);
    }

    public static void WriteAllBytes(string path, byte[] bytes, bool backupExisting = false, bool flushToDisk = false)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var temporary = WriteTemporary(fullPath, bytes, flushToDisk);
        try
        {
            if (File.Exists(fullPath))
            {
                File.Replace(temporary, fullPath, backupExisting ? GetBackupPath(fullPath) : null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporary, fullPath);
            }
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Writes the file only when it does not exist yet; false when another writer got there first.
    /// </summary>
    public static bool TryCreateFileOnce(string path, byte[] bytes)
    {
        var fullPath = Path.GetFullPath(path);
        if (File.Exists(fullPath)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var temporary = WriteTemporary(fullPath, bytes, flushToDisk: true);
        try
        {
            File.Move(temporary, fullPath, overwrite: false);
            return true;
        }
        catch (IOException) when (File.Exists(fullPath))
        {
            return false;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Moves an unreadable file aside under a time-stamped ".corrupt" name, so the next write does
    /// not overwrite it.
    /// </summary>
    public static void QuarantineCorruptFile(string path)
    {
        if (!File.Exists(path)) return;
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        File.Move(path, $"{path}.{stamp}.corrupt");
    }

    private static string WriteTemporary(string fullPath, byte[] bytes, bool flushToDisk)
    {
        var temporary = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk);
        return temporary;
    }
}

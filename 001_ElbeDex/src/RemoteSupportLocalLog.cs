/*
 * Appends timestamped lines to remote-support.log under one lock, rolling the file over once it
 * passes 1 MiB. IO and access errors are ignored.
 */
using System.Globalization;

namespace ElbeDex;

public static class RemoteSupportLocalLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// When set, replaces the standard logs directory.
    /// </summary>
    public static string? DirectoryOverride { get; set; }

    public static void Write(string message)
    {
        lock (Gate)
        {
            try
            {
                var directory = DirectoryOverride ?? StoragePaths.LogsDirectory;
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "remote-support.log");
                // A file over 1,048,576 bytes is renamed to .previous, replacing any earlier one,
                // so at most two log files exist.
                if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
                {
                    File.Move(path, path + ".previous", overwrite: true);
                }
                File.AppendAllText(path,
                    $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}

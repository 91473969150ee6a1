namespace PcCafeClient;

internal sealed partial class HardwareProbeRuntime
{
    /// <summary>
    /// The executable exists as a plain file (not a directory or reparse point) and its SHA-256
    /// equals the manifest's hash.
    /// </summary>
    private static bool ValidExecutable(string path, string expectedHash)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
        return HashMatches(path, expectedHash);
    }
}

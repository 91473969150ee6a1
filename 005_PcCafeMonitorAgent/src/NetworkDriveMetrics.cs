using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace PcCafeMonitorAgent;

/// <summary>
/// Sizes of mapped network drives. A network drive can hang its reader, so each one is read by a
/// child run of this program (<c>--read-network-drive X</c>) that is abandoned after five seconds;
/// the UI and heartbeat only ever get the last completed sample.
/// </summary>
internal static class NetworkDriveMetrics
{
    private static readonly BackgroundSample<JsonArray> Sample = new();

    public static JsonArray Snapshot() => Sample.Read(Collect, TimeSpan.FromSeconds(60)) ?? [];

    /// <summary>Writes the drive's entry as JSON to standard output; 0 on success, 1 otherwise.</summary>
    public static int RunProbe(string letter)
    {
        try
        {
            if (letter.Length < 1 || !char.IsAsciiLetter(letter[0])) return 1;
            var drive = new DriveInfo(char.ToUpperInvariant(letter[0]) + ":\\");
            if (!drive.IsReady || drive.TotalSize <= 0) return 1;
            Console.Out.Write(Entry(drive.Name[..1], drive.TotalSize, drive.TotalFreeSpace).ToJsonString());
            Console.Out.Flush();
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 1;
        }
    }

    internal static JsonObject Entry(string letter, long total, long free) => new()
    {
        ["letter"] = letter.ToUpperInvariant(),
        ["usedPercent"] = Math.Round(Math.Clamp((total - free) * 100.0 / total, 0, 100), 1),
        ["totalGb"] = Math.Round(total / 1073741824.0, 1),
        ["totalBytes"] = total,
        ["freeBytes"] = free,
        ["network"] = true,
    };

    private static JsonArray Collect()
    {
        var drives = new JsonArray();
        var self = Environment.ProcessPath;
        if (self is null) return drives;
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Network).Take(26))
        {
            using var probe = Process.Start(new ProcessStartInfo(self, "--read-network-drive " + drive.Name[..1])
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            });
            if (probe is null) continue;
            var output = probe.StandardOutput.ReadToEndAsync();
            if (!probe.WaitForExit(5000))
            {
                try { probe.Kill(); } catch (InvalidOperationException) { }
                continue;
            }
            if (probe.ExitCode == 0 && JsonNode.Parse(output.Result) is JsonObject entry) drives.Add(entry);
        }
        return drives;
    }
}

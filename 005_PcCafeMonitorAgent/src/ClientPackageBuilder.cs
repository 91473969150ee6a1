using System.IO.Compression;
using System.Text.Json;

namespace PcCafeMonitorAgent;

/// <summary>
/// Builds the seat client package: the client source files plus <c>PcCafeMonitorClient.json</c> (the seat client's settings), which tells a
/// seat where and how to reach this agent (hosts, port, client key, certificate thumbprint).
/// </summary>
internal static class ClientPackageBuilder
{
    public const string ConfigFileName = "PcCafeMonitorClient.json";
    public const string PackageFileName = "PcCafeMonitorClient.zip";
    public const string StartBatchName = "모니터링클라이언트-시작.bat";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal sealed record AgentConfig(string[] AgentHosts, int AgentPort, string Key, string CertificateThumbprint, int DownloadPort, string DownloadToken);
    internal sealed record DeployedConfig(string Drive, bool Exists, bool KeyOk, bool ThumbprintOk, string Hosts);

    public static AgentConfig ConfigFor(AgentProfile profile) => new(
        [.. AgentCertificate.SeatAddresses().Select(a => a.ToString()), Environment.MachineName],
        profile.LanPort, profile.ClientKey, profile.CertificateThumbprint, profile.DownloadPort, profile.DownloadToken);

    /// <summary>
    /// Without a target, writes the package zip into <see cref="AgentProfile.PackageDirectory"/>;
    /// with a drive root, deploys the files to <c>Util\PcCafeMonitorClient</c> on it. Returns the
    /// path written.
    /// </summary>
    public static string Build(AgentProfile profile, string? target)
    {
        var source = ClientSourceUpdater.SourceDirectory(profile);
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("좌석 클라이언트 원본이 없습니다: " + source);
        var config = JsonSerializer.Serialize(ConfigFor(profile), Json);
        if (target is null)
        {
            Directory.CreateDirectory(AgentProfile.PackageDirectory);
            var zip = Path.Combine(AgentProfile.PackageDirectory, PackageFileName);
            var temp = zip + ".tmp";
            File.Delete(temp);
            using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(source, file).Replace('\\', '/'));
                using var writer = new StreamWriter(archive.CreateEntry(ConfigFileName).Open());
                writer.Write(config);
            }
            File.Move(temp, zip, true);
            return zip;
        }
        var folder = Path.Combine(target, "Util", EnterBatEditor.MonitorClientFolder);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(folder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
        File.WriteAllText(Path.Combine(folder, ConfigFileName), config);
        // Enter.bat's monitor line runs this batch file from the folder (EnterBatEditor).
        File.WriteAllText(Path.Combine(folder, StartBatchName), "@echo off\r\nstart \"\" \"%~dp0PcCafeMonitorClient.exe\"\r\n");
        return folder;
    }

    /// <summary>What the config deployed on each drive (or <paramref name="roots"/>) says about this agent.</summary>
    public static IReadOnlyList<DeployedConfig> InspectDeployedConfigs(AgentProfile profile, IEnumerable<string>? roots)
    {
        var result = new List<DeployedConfig>();
        foreach (var root in UtilSyncTargets.PresentRoots(roots ?? EnterBatEditor.ReadyDriveRoots()))
        {
            var path = Path.Combine(root, "Util", EnterBatEditor.MonitorClientFolder, ConfigFileName);
            AgentConfig? config = null;
            try { config = File.Exists(path) ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), Json) : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            result.Add(new DeployedConfig(root, config is not null, config?.Key == profile.ClientKey,
                string.Equals(config?.CertificateThumbprint, profile.CertificateThumbprint, StringComparison.OrdinalIgnoreCase),
                config is null ? string.Empty : string.Join(",", config.AgentHosts)));
        }
        return result;
    }
}

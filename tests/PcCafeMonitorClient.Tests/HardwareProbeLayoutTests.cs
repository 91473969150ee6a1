/*
 * Finds the built HardwareProbe folder and has HardwareProbeRuntime resolve the probe executable
 * into a fresh temp cache. If a mono binary is on PATH, it then runs that executable and checks
 * that it prints a CPU usage line. The cache folder is removed whether or not the checks pass.
 */
using System.Diagnostics;
using PcCafeClient;
using Xunit;

namespace PcCafeMonitorClient.Tests;

public class HardwareProbeLayoutTests
{
    [Fact]
    public void The_built_HardwareProbe_folder_resolves_a_probe_that_prints_a_capture()
    {
        // 006's net48 output: bin/Debug/net48 beside the project, or, built with --artifacts-path,
        // bin/PcCafeMonitorClient/debug_net48 beside this test's own folder.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "PcCafe.sln"))) root = root.Parent;
        // The loop above walks up from the test folder to the one that holds PcCafe.sln. If no
        // such folder is found, only the artifacts-path candidate is tried.
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "..", "..", "PcCafeMonitorClient", "debug_net48", "HardwareProbe"),
            .. root is null ? [] : new[] { Path.Combine(root.FullName, "006_PcCafeMonitorClient", "bin", "Debug", "net48", "HardwareProbe") },
        ];
        // The first candidate that exists is used. If none exists, the test fails with a message
        // that lists every path tried.
        var source = candidates.Select(Path.GetFullPath).FirstOrDefault(Directory.Exists)
            ?? throw new DirectoryNotFoundException("Build the net48 target first: " + string.Join(", ", candidates));
        var cache = Directory.CreateTempSubdirectory("p006-probe-").FullName;
        try
        {
            var probe = new HardwareProbeRuntime(source, cache).Resolve();
            Assert.Equal(HardwareProbeRuntime.ExecutableName, Path.GetFileName(probe));
            // The resolved executable must lie inside the cache, not in the source folder.
            Assert.StartsWith(cache, probe);

            // The net48 probe runs under Mono; without Mono the resolution alone is checked.
            var mono = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(d => Path.Combine(d, "mono")).FirstOrDefault(File.Exists);
            // PATH is split on ':' only, so where no mono is found the test ends after the
            // resolution checks.
            if (mono is null) return;
            using var process = Process.Start(new ProcessStartInfo(mono, [probe]) { RedirectStandardOutput = true })!;
            var output = process.StandardOutput.ReadToEnd();
            // ReadToEnd has already drained the output, so the exit wait cannot stall on a full
            // pipe; it is capped at 60 s.
            Assert.True(process.WaitForExit(60_000));
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("cpuUsagePercent=", output);
        }
        finally { Directory.Delete(cache, recursive: true); }
    }
}

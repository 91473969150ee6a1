/*
 * Fills today's log file with exactly 4 MiB, so that ClientLog.Write must move it to the
 * .previous.log file before appending. The test then checks that the old contents moved intact and
 * that the new entry was written.
 */
using System.Globalization;
using Xunit;

namespace PcCafeMonitorClient.Tests;

public class ClientLogTests
{
    [Fact]
    public async Task A_full_day_file_rolls_over_to_previous()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "logs");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "client-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
        var previous = Path.ChangeExtension(path, ".previous.log");
        File.Delete(previous);
        File.WriteAllBytes(path, new byte[4 * 1024 * 1024]);

        // The entry's line break is expected back as two spaces, and two more spaces lead the
        // entry, so each entry stays on one line.
        ClientLog.Write("첫 줄\r\n둘째 줄");

        // Each loop polls up to 100 × 50 ms = 5 s, because the files may appear only after Write
        // returns.
        for (var i = 0; i < 100 && !File.Exists(previous); i++) await Task.Delay(50);
        Assert.Equal(4 * 1024 * 1024, new FileInfo(previous).Length);
        for (var i = 0; i < 100 && !File.Exists(path); i++) await Task.Delay(50);
        Assert.Contains("  첫 줄  둘째 줄" + Environment.NewLine, File.ReadAllText(path));
    }
}

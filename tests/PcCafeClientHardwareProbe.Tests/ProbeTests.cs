/*
 * Tests the hardware probe through its non-public Program class, which is reached by reflection,
 * and through the public VxeBatteryProtocol helpers. Each Program call runs with Console.Out
 * redirected, so a test asserts on exactly what was printed. Two kinds of check are mixed here.
 * The sensor tests build an in-memory Computer and compare the exact key=value lines. The Main
 * tests run on whatever machine hosts the test, so they check only the format, the exit codes and
 * the serve-mode framing.
 */
using System.Reflection;
using System.Text.Json;
using ElbeDex;
using OpenHardwareMonitor.Hardware;
using PcCafeClientHardwareProbe;
using Xunit;

namespace PcCafeClientHardwareProbe.Tests;

// One class: the tests swap the process-wide Console streams.
public class ProbeTests
{
    /// <summary>
    /// Program is looked up by its full name in the assembly that holds VxeBatteryProtocol, so its
    /// non-public static methods can be invoked.
    /// </summary>
    private static readonly Type ProgramType = typeof(VxeBatteryProtocol).Assembly.GetType("PcCafeClientHardwareProbe.Program")!;

    /// <summary>
    /// Invokes a non-public static method by name and returns its result boxed; an exception thrown
    /// inside it reaches the caller wrapped in a TargetInvocationException.
    /// </summary>
    private static object? Call(string name, params object?[] args) =>
        ProgramType.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// The args array is wrapped in an object[] so Invoke receives it as Main's single string[]
    /// argument rather than spreading it as the params list.
    /// </summary>
    private static int RunMain(params string[] args) => (int)Call("Main", new object[] { args })!;

    /// <summary>
    /// Runs the action with Console.Out sent to a StringWriter and returns what was written; the
    /// finally restores the previous writer even when the action throws.
    /// </summary>
    private static string Output(Action action)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); } finally { Console.SetOut(previous); }
        return writer.ToString();
    }

    /// <summary>
    /// Feeds the snapshot from CaptureHardwareMetrics straight into WriteMetrics, so the returned
    /// text is what the probe would print for that Computer.
    /// </summary>
    private static string Capture(Computer computer) =>
        Output(() => Call("WriteMetrics", Call("CaptureHardwareMetrics", computer, false)));

    /// <summary>A 17-byte reply with the given bytes from index <paramref name="at"/> and a valid checksum.</summary>
    private static byte[] Reply(byte command, int at, params byte[] values)
    {
        var packet = new byte[17];
        packet[0] = VxeBatteryProtocol.ReportId;
        packet[1] = command;
        values.CopyTo(packet, at);
        // The checksum byte is 0x55 minus the sum of bytes 0..15, truncated to a byte, so all 17
        // bytes sum to 0x55 mod 256.
        packet[16] = (byte)(0x55 - packet.Take(16).Sum(b => b));
        return packet;
    }

    [Fact]
    public void VxeRequestCarriesReportIdCommandAndChecksum()
    {
        // A 20-byte request still carries its report id, command and checksum in the first 17
        // bytes. With report id 8 and command 4 the checksum is 0x55 - 12 = 0x49.
        var request = VxeBatteryProtocol.Request(VxeBatteryProtocol.Battery, 20);
        Assert.Equal(20, request.Length);
        Assert.Equal(new byte[] { 8, 4, 0x49 }, new[] { request[0], request[1], request[16] });
        Assert.True(VxeBatteryProtocol.Valid(request, 17, VxeBatteryProtocol.Battery));
        // Command 5 makes Request throw, even with the 17-byte length that the battery command
        // accepts.
        Assert.Throws<ArgumentOutOfRangeException>(() => VxeBatteryProtocol.Request(5, 17));
    }

    [Fact]
    public void VxeBatteryAndIdentityRepliesAreDecoded()
    {
        // Bytes 6..9 are 85, 1 and 0x0F 0xA0, decoded as 85 %, charging, and 0x0FA0 = 4000 mV read
        // high byte first.
        var reply = Reply(VxeBatteryProtocol.Battery, 6, 85, 1, 0x0F, 0xA0);
        Assert.True(VxeBatteryProtocol.TryBattery(reply, out var percent, out var charging, out var millivolts));
        Assert.Equal((85, true, (int?)4000), (percent, charging, millivolts));
        // 0x01 0x00 reads as 256 mV; TryBattery still succeeds but reports no voltage because the
        // value is outside the accepted range.
        Assert.True(VxeBatteryProtocol.TryBattery(Reply(VxeBatteryProtocol.Battery, 6, 50, 0, 0x01, 0x00), out _, out _, out millivolts));
        Assert.Null(millivolts); // 256 mV is outside 2000..5000
        // A reply whose percent byte is 0 is rejected even though its checksum is valid.
        Assert.False(VxeBatteryProtocol.TryBattery(Reply(VxeBatteryProtocol.Battery, 6, 0), out _, out _, out _));
        // Changing one byte after the checksum was computed breaks the sum, so the same reply that
        // decoded above is now refused.
        reply[3] += 1;
        Assert.False(VxeBatteryProtocol.TryBattery(reply, out _, out _, out _));
        Assert.Equal("VXE R1 Ultra", VxeBatteryProtocol.Model(Reply(VxeBatteryProtocol.Identity, 6, 2, 114)));
    }

    [Fact]
    public void PreferredSensorsAreSelectedAndPrintedAsKeyValueLines()
    {
        // The CPU temperature is the mean of Core #0 and Core #1, (60 + 68) / 2 = 64; Core Max at
        // 95 is ignored. The clock comes from Cores (Average), not Bus Speed.
        var computer = new Computer();
        computer.Hardware.Add(new Hardware("CPU", HardwareType.Cpu, null,
            new Sensor("Core Max", SensorType.Temperature, 95), new Sensor("Core #0", SensorType.Temperature, 60),
            new Sensor("Core #1", SensorType.Temperature, 68), new Sensor("CPU Total", SensorType.Load, 12.34f),
            new Sensor("Bus Speed", SensorType.Clock, 100), new Sensor("Cores (Average)", SensorType.Clock, 3600)));
        // The GPU load of 150 is printed as 100. The SmallData memory values 4096 and 8192 come
        // out as 4 and 8 GB, so they are divided by 1024.
        computer.Hardware.Add(new Hardware("GPU", HardwareType.GpuNvidia, null,
            new Sensor("GPU Core", SensorType.Temperature, 55.5f), new Sensor("GPU Core", SensorType.Load, 150),
            new Sensor("GPU Memory Used", SensorType.SmallData, 4096), new Sensor("GPU Memory Total", SensorType.SmallData, 8192)));
        // Load 12.34 is printed with one decimal as 12.3. The one GPU Core temperature fills both
        // gpuTemperatureC and gpuCoreTemperatureC. Lines end in \n and follow this fixed key
        // order.
        Assert.Equal("cpuTemperatureC=64\ncpuUsagePercent=12.3\ncpuClockMhz=3600\ngpuTemperatureC=55.5\n"
            + "gpuCoreTemperatureC=55.5\ngpuUsagePercent=100\ngpuMemoryUsedGb=4\ngpuMemoryTotalGb=8\n", Capture(computer));
    }

    [Fact]
    public void CpuTemperatureFallsBackToMotherboardCpuSensor()
    {
        var computer = new Computer();
        // The CPU node has no sensors, so the temperature comes from the motherboard's CPUTIN (45)
        // rather than SYSTIN (50).
        computer.Hardware.Add(new Hardware("CPU", HardwareType.Cpu, null));
        computer.Hardware.Add(new Hardware("Nuvoton NCT6798D", HardwareType.Motherboard, null,
            new Sensor("CPUTIN", SensorType.Temperature, 45), new Sensor("SYSTIN", SensorType.Temperature, 50)));
        Assert.Equal("cpuTemperatureC=45\n", Capture(computer));
    }

    [Fact]
    public void OneCaptureExitsTwoOnlyWhenNothingWasRead()
    {
        var exit = -1;
        // Main without arguments reads the real machine, so only the line format is checked. Exit
        // 0 means something was printed and 2 means nothing was read.
        var output = Output(() => exit = RunMain());
        Assert.All(output.Split('\n', StringSplitOptions.RemoveEmptyEntries), line => Assert.Matches(@"^[a-zA-Z]+=[0-9.]+$", line));
        Assert.Equal(output.Length > 0 ? 0 : 2, exit);
    }

    [Fact]
    public void ServeAnswersEachCaptureWithABlockUntilAnotherLine()
    {
        // In serve mode each "capture" line on stdin gets a block ending in "snapshot-end". After
        // "stop" the last "capture" is not answered, so only two markers appear and one is the
        // final line.
        Console.SetIn(new StringReader("capture\ncapture\nstop\ncapture\n"));
        var exit = -1;
        var lines = Output(() => exit = RunMain("--serve")).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(0, exit);
        Assert.Equal(2, lines.Count(line => line == "snapshot-end"));
        Assert.Equal("snapshot-end", lines.Last());
    }

    [Fact]
    public void BatteryWithNoDevicePrintsAnEmptySnapshotTheClientAccepts()
    {
        var exit = -1;
        var output = Output(() => exit = RunMain("--battery"));
        // The printed JSON is read with Web defaults (camelCase, case-insensitive names) and
        // passed through the client's own BatteryValidation.Normalize, as the client would handle
        // it.
        var snapshot = BatteryValidation.Normalize(
            JsonSerializer.Deserialize<ClientBatterySnapshot>(output, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        Assert.Equal(0, exit);
        Assert.Equal("ok", snapshot!.Status);
        Assert.Empty(snapshot.Devices);
    }

    [Fact]
    public void BadArgumentsExitWith64()
    {
        // Both an unknown flag and the combination of --serve with --battery end with exit code 64
        // rather than running.
        Assert.Equal(64, RunMain("--bogus"));
        Assert.Equal(64, RunMain("--serve", "--battery"));
    }
}

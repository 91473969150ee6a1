/*
 * Reads CPU and GPU sensor values through OpenHardwareMonitor and prints them as name=value lines
 * on standard output. Main either hands off to BatteryProbe, takes one snapshot and exits with a
 * status code, or in serve mode waits for a "capture" line on standard input before each snapshot
 * and ends each snapshot with "snapshot-end". Each snapshot refreshes the whole hardware tree,
 * flattens it, and picks one sensor per metric by filtering on sensor type and then trying name
 * fragments in order, falling back to the highest reading. The Computer is opened before the first
 * capture and closed in Main's finally block, and only the first capture gets a warmup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenHardwareMonitor.Hardware;

namespace PcCafeClientHardwareProbe
{
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 64 for arguments other than no arguments or exactly one "--battery" or
        /// "--serve", 1 for any exception, 2 when a single-shot capture found no usable value, and
        /// 0 otherwise.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--battery")
            {
                return BatteryProbe.Run();
            }

            var serveMode = args.Length == 1 && args[0] == "--serve";
            if (args.Length != 0 && !serveMode)
            {
                return 64;
            }

            // Controllers are switched off, so the tree holds only CPU, GPU and motherboard
            // hardware and whatever sub-hardware the library attaches to them.
            var computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = false
            };

            try
            {
                var opened = false;
                var isFirstCapture = true;
                do
                {
                    if (serveMode)
                    {
                        // ReadLine runs on a task so the wait can time out. If no line arrives
                        // within two minutes, or the line is anything but exactly "capture"
                        // (including null at end of input), the loop breaks and Main returns 0.
                        var command = Task.Run(() => Console.ReadLine());
                        if (!command.Wait(TimeSpan.FromMinutes(2)) || command.Result != "capture")
                        {
                            break;
                        }
                    }

                    // Opening happens inside the loop, after the first command has passed, so a
                    // serve session that ends before any "capture" never opens the hardware; the
                    // finally block still calls Close.
                    if (!opened)
                    {
                        computer.Open(true);
                        opened = true;
                    }

                    var metrics = CaptureHardwareMetrics(computer, isFirstCapture);
                    // Only the first snapshot of the process pays for the warmup passes; later
                    // serve-mode captures update once.
                    isFirstCapture = false;
                    WriteMetrics(metrics);
                    if (!serveMode)
                    {
                        // This return sits inside the try, so the finally block still closes the
                        // Computer.
                        return metrics.HasAnyValue ? 0 : 2;
                    }

                    // The marker tells the reader that one snapshot's lines are complete. The
                    // flush pushes them out at once when stdout is redirected, before the next
                    // command is read.
                    Console.WriteLine("snapshot-end");
                    Console.Out.Flush();
                } while (serveMode);

                return 0;
            }
            catch
            {
                return 1;
            }
            finally
            {
                // A failure in Close is swallowed so it cannot replace the exit code already
                // chosen.
                try
                {
                    computer.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lines come out in this fixed order, but WriteMetric drops null, zero and NaN values, so
        /// a metric that was not found simply has no line.
        /// </summary>
        private static void WriteMetrics(HardwareProbeMetrics metrics)
        {
            WriteMetric("cpuTemperatureC", metrics.CpuTemperatureC);
            WriteMetric("cpuUsagePercent", metrics.CpuUsagePercent);
            WriteMetric("cpuClockMhz", metrics.CpuClockMhz);
            WriteMetric("cpuPowerW", metrics.CpuPowerW);
            WriteMetric("gpuTemperatureC", metrics.GpuTemperatureC);
            WriteMetric("gpuCoreTemperatureC", metrics.GpuCoreTemperatureC);
            WriteMetric("gpuMemoryTemperatureC", metrics.GpuMemoryTemperatureC);
            WriteMetric("gpuUsagePercent", metrics.GpuUsagePercent);
            WriteMetric("gpuMemoryUsedGb", metrics.GpuMemoryUsedGb);
            WriteMetric("gpuMemoryTotalGb", metrics.GpuMemoryTotalGb);
            WriteMetric("gpuPowerW", metrics.GpuPowerW);
        }

        /// <summary>
        /// With warmup there are three full update passes, each followed by a 150 ms sleep (about
        /// 450 ms). Otherwise there is one pass with no sleep. Sensors are read only after the last
        /// pass.
        /// </summary>
        private static HardwareProbeMetrics CaptureHardwareMetrics(Computer computer, bool warmup)
        {
            var captures = warmup ? 3 : 1;
            for (var index = 0; index < captures; index += 1)
            {
                foreach (var hardware in computer.Hardware)
                {
                    UpdateHardwareTree(hardware);
                }

                if (warmup)
                {
                    Thread.Sleep(150);
                }
            }

            // The flattened tree is materialized once so every selector below scans the same list
            // of nodes.
            var allHardware = FlattenHardware(computer.Hardware).ToList();

            // Name fragments are tried in order as case-insensitive substrings, so earlier entries
            // take precedence over broader later ones such as "Total" or "Used". GpuTemperatureC
            // falls back to the hottest GPU reading, while the core and memory temperatures pass
            // false and stay null when no name matches.
            return new HardwareProbeMetrics
            {
                CpuTemperatureC = SelectCpuTemperature(allHardware),
                CpuUsagePercent = SelectLoad(allHardware, IsCpuHardware, new[] { "CPU Total", "Total" }),
                CpuClockMhz = SelectClock(allHardware, IsCpuHardware, new[] { "Cores (Average)", "Average" }),
                CpuPowerW = SelectPower(allHardware, IsCpuHardware, new[] { "Package", "CPU Package", "Total" }),
                GpuTemperatureC = SelectTemperature(allHardware, IsGpuHardware, new[] { "GPU Core", "Core", "Hot Spot", "Junction", "Memory" }),
                GpuCoreTemperatureC = SelectTemperature(allHardware, IsGpuHardware, new[] { "GPU Core", "Core" }, false),
                GpuMemoryTemperatureC = SelectTemperature(allHardware, IsGpuHardware, new[] { "Memory Junction", "GPU Memory", "Memory" }, false),
                GpuUsagePercent = SelectLoad(allHardware, IsGpuHardware, new[] { "GPU Core", "Core", "D3D 3D", "Total" }),
                GpuMemoryUsedGb = SelectGpuMemoryGb(allHardware, new[] { "Memory Used", "GPU Memory Used", "Dedicated Memory Used", "Used" }),
                GpuMemoryTotalGb = SelectGpuMemoryGb(allHardware, new[] { "Memory Total", "GPU Memory Total", "Dedicated Memory Total", "Total" }),
                GpuPowerW = SelectPower(allHardware, IsGpuHardware, new[] { "Board Power", "GPU Package", "Total" })
            };
        }

        /// <summary>
        /// An Update failure on one node is ignored, so its children and the remaining hardware
        /// still get refreshed.
        /// </summary>
        private static void UpdateHardwareTree(IHardware hardware)
        {
            try
            {
                hardware.Update();
            }
            catch
            {
            }

            foreach (var subhardware in hardware.SubHardware)
            {
                UpdateHardwareTree(subhardware);
            }
        }

        /// <summary>
        /// Depth-first pre-order: each node is yielded before all of its nested sub-hardware.
        /// </summary>
        private static IEnumerable<IHardware> FlattenHardware(IEnumerable<IHardware> hardwareItems)
        {
            foreach (var hardware in hardwareItems)
            {
                yield return hardware;
                foreach (var nested in FlattenHardware(hardware.SubHardware))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// A null Sensors list or one that throws is treated as empty, so one bad node does not
        /// break a whole selection.
        /// </summary>
        private static IReadOnlyList<ISensor> GetSensors(IHardware hardware)
        {
            try
            {
                return hardware.Sensors ?? Array.Empty<ISensor>();
            }
            catch
            {
                return Array.Empty<ISensor>();
            }
        }

        /// <summary>
        /// Sensors on CPU hardware come first. Only when they give no valid temperature does it
        /// look at motherboard, Super I/O or CPU-named hardware, keeping only sensors whose names
        /// look CPU-related. The helper returns null only for an empty list, so any valid
        /// CPU-hardware sensor decides the result.
        /// </summary>
        private static double? SelectCpuTemperature(IReadOnlyList<IHardware> hardwareItems)
        {
            var cpuTemperature = SelectCpuTemperatureFromSensors(hardwareItems.Where(IsCpuHardware).SelectMany(GetSensors).Where(IsValidTemperatureSensor).ToList());
            if (cpuTemperature.HasValue)
            {
                return cpuTemperature;
            }

            return SelectCpuTemperatureFromSensors(
                hardwareItems
                    .Where(hardware => !IsCpuHardware(hardware) && IsCpuTemperatureHardware(hardware))
                    .SelectMany(GetSensors)
                    .Where(IsValidTemperatureSensor)
                    .Where(IsLikelyCpuTemperatureSensor)
                    .ToList());
        }

        /// <summary>
        /// With useMaxFallback false the result is null unless some sensor name contains one of the
        /// preferred fragments.
        /// </summary>
        private static double? SelectTemperature(
            IEnumerable<IHardware> hardwareItems,
            Func<IHardware, bool> hardwareFilter,
            IReadOnlyList<string> preferredNames,
            bool useMaxFallback = true)
        {
            return SelectPreferredSensorValue(
                hardwareItems.Where(hardwareFilter).SelectMany(GetSensors).Where(IsValidTemperatureSensor).ToList(),
                preferredNames,
                useMaxFallback);
        }

        /// <summary>
        /// A missing load becomes 0. The value is clamped to 0..100 and rounded to one decimal:
        /// 103.27 gives 100, and 45.26 gives 45.3.
        /// </summary>
        private static double SelectLoad(
            IEnumerable<IHardware> hardwareItems,
            Func<IHardware, bool> hardwareFilter,
            IReadOnlyList<string> preferredNames)
        {
            var sensors = hardwareItems
                .Where(hardwareFilter)
                .SelectMany(GetSensors)
                .Where(sensor => sensor.SensorType == SensorType.Load && sensor.Value.HasValue && !double.IsNaN(sensor.Value.Value))
                .ToList();
            var value = SelectPreferredSensorValue(sensors, preferredNames, true) ?? 0;
            return Round(Math.Min(100, Math.Max(0, value)), 1);
        }

        private static double SelectClock(
            IEnumerable<IHardware> hardwareItems,
            Func<IHardware, bool> hardwareFilter,
            IReadOnlyList<string> preferredNames)
        {
            // Sensors with "Bus" in the name are excluded, so the bus clock can never win a name
            // match or the max fallback.
            var sensors = hardwareItems
                .Where(hardwareFilter)
                .SelectMany(GetSensors)
                .Where(sensor => sensor.SensorType == SensorType.Clock && sensor.Value.HasValue && !double.IsNaN(sensor.Value.Value))
                .Where(sensor => sensor.Name.IndexOf("Bus", StringComparison.OrdinalIgnoreCase) < 0)
                .ToList();
            var value = SelectPreferredSensorValue(sensors, preferredNames, true) ?? 0;
            return Round(Math.Max(0, value), 1);
        }

        private static double SelectPower(
            IEnumerable<IHardware> hardwareItems,
            Func<IHardware, bool> hardwareFilter,
            IReadOnlyList<string> preferredNames)
        {
            // Only strictly positive power readings are kept, so zero or negative readings cannot
            // be selected and 0 means none was found.
            var sensors = hardwareItems
                .Where(hardwareFilter)
                .SelectMany(GetSensors)
                .Where(sensor => sensor.SensorType == SensorType.Power && sensor.Value.HasValue && !double.IsNaN(sensor.Value.Value))
                .Where(sensor => sensor.Value > 0)
                .ToList();
            var value = SelectPreferredSensorValue(sensors, preferredNames, true) ?? 0;
            return Round(Math.Max(0, value), 1);
        }

        /// <summary>
        /// Readings above 128 are taken as megabytes and divided by 1024, while smaller ones are
        /// kept as gigabytes. 8192 gives 8, 6144.5 gives about 6.0005 and rounds to 6, and 8 stays
        /// 8.
        /// </summary>
        private static double SelectGpuMemoryGb(IEnumerable<IHardware> hardwareItems, IReadOnlyList<string> preferredNames)
        {
            var valueMb = SelectPreferredSensorValue(
                hardwareItems
                    .Where(IsGpuHardware)
                    .SelectMany(GetSensors)
                    .Where(sensor => (sensor.SensorType == SensorType.SmallData || sensor.SensorType == SensorType.Data)
                        && sensor.Value.HasValue
                        && !double.IsNaN(sensor.Value.Value))
                    .ToList(),
                preferredNames,
                true) ?? 0;
            if (valueMb <= 0)
            {
                return 0;
            }

            return Round(valueMb > 128 ? valueMb / 1024.0 : valueMb, 2);
        }

        /// <summary>
        /// Names such as limits or offsets are dropped unless that would leave nothing. Fragments
        /// are then tried in order, and the highest value wins among the sensors matching the first
        /// fragment that matches any. Without a match, the "Core" sensors are averaged (50 and 54
        /// give 52); failing that, the maximum is returned. Value.Value is safe because callers
        /// pass only validated temperature sensors.
        /// </summary>
        private static double? SelectCpuTemperatureFromSensors(IReadOnlyList<ISensor> sensors)
        {
            if (sensors.Count == 0)
            {
                return null;
            }

            var filteredSensors = sensors.Where(sensor => !IsIgnoredTemperatureSensor(sensor.Name)).ToList();
            if (filteredSensors.Count == 0)
            {
                filteredSensors = sensors.ToList();
            }

            foreach (var preferredName in new[] { "Tctl/Tdie", "Tctl", "Tdie", "CPU Package", "Package", "CCD" })
            {
                var sensor = filteredSensors
                    .Where(item => item.Name.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(item => item.Value.Value)
                    .FirstOrDefault();

                if (sensor != null)
                {
                    return sensor.Value;
                }
            }

            var coreSensors = filteredSensors
                .Where(item => item.Name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            if (coreSensors.Count > 0)
            {
                return coreSensors.Average(item => item.Value.Value);
            }

            return filteredSensors.Max(item => item.Value.Value);
        }

        /// <summary>
        /// Returns null for an empty list. For the first fragment that appears in any sensor name,
        /// it returns the highest of those matches. With ["GPU Core","Core"], sensors "GPU Core"=61
        /// and "GPU Hot Spot"=75 give 61. Callers pass only sensors that have a value.
        /// </summary>
        private static double? SelectPreferredSensorValue(
            IReadOnlyList<ISensor> sensors,
            IReadOnlyList<string> preferredNames,
            bool useMaxFallback = true)
        {
            if (sensors.Count == 0)
            {
                return null;
            }

            foreach (var preferredName in preferredNames)
            {
                var sensor = sensors
                    .Where(item => item.Name.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(item => item.Value.Value)
                    .FirstOrDefault();
                if (sensor != null)
                {
                    return sensor.Value;
                }
            }

            return useMaxFallback ? sensors.Max(sensor => sensor.Value.Value) : (double?)null;
        }

        private static bool IsCpuHardware(IHardware hardware)
        {
            return hardware.HardwareType == HardwareType.Cpu;
        }

        /// <summary>
        /// Matches on the enum name containing "Gpu", so any HardwareType member with that text
        /// counts as a GPU.
        /// </summary>
        private static bool IsGpuHardware(IHardware hardware)
        {
            return hardware.HardwareType.ToString().IndexOf("Gpu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True for hardware whose type name contains "Motherboard" or "Super", or whose own name
        /// contains a CPU or vendor fragment, all compared case-insensitively.
        /// </summary>
        private static bool IsCpuTemperatureHardware(IHardware hardware)
        {
            var hardwareTypeName = hardware.HardwareType.ToString();
            return hardwareTypeName.IndexOf("Motherboard", StringComparison.OrdinalIgnoreCase) >= 0
                || hardwareTypeName.IndexOf("Super", StringComparison.OrdinalIgnoreCase) >= 0
                || hardware.Name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0
                || hardware.Name.IndexOf("Ryzen", StringComparison.OrdinalIgnoreCase) >= 0
                || hardware.Name.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0
                || hardware.Name.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keeps only temperature readings strictly between 0 and 150, so placeholder zeros and
        /// implausible spikes never reach selection.
        /// </summary>
        private static bool IsValidTemperatureSensor(ISensor sensor)
        {
            return sensor.SensorType == SensorType.Temperature
                && sensor.Value.HasValue
                && !double.IsNaN(sensor.Value.Value)
                && sensor.Value > 0
                && sensor.Value < 150;
        }

        /// <summary>
        /// A null name is treated as empty and so is never ignored.
        /// </summary>
        private static bool IsIgnoredTemperatureSensor(string sensorName)
        {
            var name = sensorName ?? string.Empty;
            return name.IndexOf("Distance", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Max", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Maximum", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Limit", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("TjMax", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Offset", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Throttle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Used only on the fallback path for non-CPU hardware, to keep board sensors that are not
        /// about the CPU out of the average and max.
        /// </summary>
        private static bool IsLikelyCpuTemperatureSensor(ISensor sensor)
        {
            var name = sensor.Name ?? string.Empty;
            return name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Tctl", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Tdie", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("CCD", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("CPUTIN", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Values are rounded to two decimals and formatted with the invariant culture, so the
        /// separator is always a dot and trailing zeros vanish: 45.50 prints "45.5" and 52.0 prints
        /// "52".
        /// </summary>
        private static void WriteMetric(string name, double? value)
        {
            if (value.HasValue && value.Value > 0 && !double.IsNaN(value.Value))
            {
                Console.WriteLine("{0}={1}", name, Round(value.Value, 2).ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Midpoints round away from zero rather than to even: 0.25 to one digit gives 0.3, not
        /// 0.2.
        /// </summary>
        private static double Round(double value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Temperatures are nullable so "not found" stays distinct from a reading, while the other
        /// metrics use 0 for absent. WriteMetric treats both the same.
        /// </summary>
        private sealed class HardwareProbeMetrics
        {
            public double? CpuTemperatureC { get; set; }
            public double CpuUsagePercent { get; set; }
            public double CpuClockMhz { get; set; }
            public double CpuPowerW { get; set; }
            public double? GpuTemperatureC { get; set; }
            public double? GpuCoreTemperatureC { get; set; }
            public double? GpuMemoryTemperatureC { get; set; }
            public double GpuUsagePercent { get; set; }
            public double GpuMemoryUsedGb { get; set; }
            public double GpuMemoryTotalGb { get; set; }
            public double GpuPowerW { get; set; }

            /// <summary>
            /// Decides single-shot exit code 2. A temperature only has a value if a sensor passed
            /// the 0..150 filter, so any true term means a positive reading was found.
            /// </summary>
            public bool HasAnyValue =>
                CpuTemperatureC.HasValue
                || CpuUsagePercent > 0
                || CpuClockMhz > 0
                || CpuPowerW > 0
                || GpuTemperatureC.HasValue
                || GpuCoreTemperatureC.HasValue
                || GpuMemoryTemperatureC.HasValue
                || GpuUsagePercent > 0
                || GpuMemoryUsedGb > 0
                || GpuMemoryTotalGb > 0
                || GpuPowerW > 0;
        }
    }
}

// STAND-IN for the OpenHardwareMonitor.Hardware library, which NuGet does not serve. It is a
// device stand-in, not the library: it reports only what this machine exposes through Linux
// /proc and /sys - CPU load from /proc/stat, CPU clock from /proc/cpuinfo, temperatures from
// /sys/class/hwmon (or /sys/class/thermal where hwmon has none) - and nothing it cannot read
// (no power, no GPU load or memory, no fans). Without those files it reports no sensors.
// Only the members the probe's Program.cs uses are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, Cpu, GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Clock, Temperature, Load, Power, Data, SmallData }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public sealed class Sensor : ISensor
    {
        public Sensor(string name, SensorType sensorType, float? value)
        {
            Name = name;
            SensorType = sensorType;
            Value = value;
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; }
    }

    /// <summary>One device; Update replaces its sensors with a fresh reading from its source.</summary>
    public sealed class Hardware : IHardware
    {
        private readonly Func<ISensor[]> read;

        public Hardware(string name, HardwareType hardwareType, Func<ISensor[]> read, params ISensor[] sensors)
        {
            Name = name;
            HardwareType = hardwareType;
            this.read = read;
            Sensors = sensors;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public IHardware[] SubHardware { get; } = new IHardware[0];
        public ISensor[] Sensors { get; private set; }

        public void Update()
        {
            if (read != null) Sensors = read();
        }
    }

    public sealed class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; } // no controllers are read here
        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        /// <summary>Builds the device list from the enabled groups; updateNow takes a first reading at once.</summary>
        public void Open(bool updateNow)
        {
            Hardware.Clear();
            long[] previous = null;
            var cpuName = CpuInfo("model name").FirstOrDefault() ?? "CPU";
            if (IsCpuEnabled) Hardware.Add(new Hardware(cpuName, HardwareType.Cpu, () =>
            {
                var sensors = Temperatures(HardwareType.Cpu);
                // Load is the busy share of the jiffies since the previous update (none on the first).
                var now = ProcStat();
                if (previous != null && now != null && now[0] > previous[0])
                    sensors.Add(new Sensor("CPU Total", SensorType.Load, (float)(100.0 * (1 - (double)(now[1] - previous[1]) / (now[0] - previous[0])))));
                previous = now;
                var mhz = CpuInfo("cpu MHz").Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToList();
                if (mhz.Count > 0) sensors.Add(new Sensor("Cores (Average)", SensorType.Clock, (float)mhz.Average()));
                return sensors.ToArray();
            }));
            if (IsMotherboardEnabled) Hardware.Add(new Hardware("Motherboard", HardwareType.Motherboard, () => Temperatures(HardwareType.Motherboard).ToArray()));
            if (IsGpuEnabled)
                foreach (var type in new[] { HardwareType.GpuNvidia, HardwareType.GpuAmd, HardwareType.GpuIntel })
                    if (Temperatures(type).Count > 0) Hardware.Add(new Hardware(type.ToString(), type, () => Temperatures(type).ToArray()));
            if (updateNow)
                foreach (var hardware in Hardware) hardware.Update();
        }

        public void Close()
        {
            Hardware.Clear();
        }

        private static IEnumerable<string> CpuInfo(string key)
        {
            if (!File.Exists("/proc/cpuinfo")) return new string[0];
            return File.ReadAllLines("/proc/cpuinfo")
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(parts => parts.Length == 2 && parts[0].Trim() == key)
                .Select(parts => parts[1].Trim()).ToList();
        }

        /// <summary>Total and idle (idle + iowait) jiffies of the "cpu" line, or null.</summary>
        private static long[] ProcStat()
        {
            if (!File.Exists("/proc/stat")) return null;
            var fields = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(long.Parse).ToArray();
            return new[] { fields.Sum(), fields[3] + fields[4] };
        }

        private static HardwareType Owner(string driver)
        {
            switch (driver)
            {
                case "coretemp": case "k10temp": case "zenpower": case "x86_pkg_temp": case "cpu_thermal": return HardwareType.Cpu;
                case "nouveau": return HardwareType.GpuNvidia;
                case "amdgpu": case "radeon": return HardwareType.GpuAmd;
                case "i915": case "xe": return HardwareType.GpuIntel;
                default: return HardwareType.Motherboard;
            }
        }

        /// <summary>Temperature sensors (°C) whose driver belongs to the given hardware type.</summary>
        private static List<ISensor> Temperatures(HardwareType owner)
        {
            var found = new List<Tuple<string, string, string>>(); // driver, label, millidegree file
            if (Directory.Exists("/sys/class/hwmon"))
                foreach (var dir in Directory.GetDirectories("/sys/class/hwmon"))
                    foreach (var input in Directory.GetFiles(dir, "temp*_input"))
                    {
                        var label = input.Replace("_input", "_label");
                        found.Add(Tuple.Create(ReadText(Path.Combine(dir, "name")), File.Exists(label) ? ReadText(label) : Path.GetFileName(input).Replace("_input", ""), input));
                    }
            if (found.Count == 0 && Directory.Exists("/sys/class/thermal"))
                foreach (var dir in Directory.GetDirectories("/sys/class/thermal", "thermal_zone*"))
                {
                    var type = ReadText(Path.Combine(dir, "type"));
                    found.Add(Tuple.Create(type, type == "x86_pkg_temp" ? "CPU Package" : type, Path.Combine(dir, "temp")));
                }
            var sensors = new List<ISensor>();
            foreach (var item in found.Where(item => Owner(item.Item1) == owner))
            {
                long milli;
                if (long.TryParse(ReadText(item.Item3), NumberStyles.Integer, CultureInfo.InvariantCulture, out milli))
                    sensors.Add(new Sensor(item.Item2, SensorType.Temperature, milli / 1000f));
            }
            return sensors;
        }

        private static string ReadText(string path)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch (IOException) { return ""; } // a sensor that fails to read is left out
            catch (UnauthorizedAccessException) { return ""; }
        }
    }
}

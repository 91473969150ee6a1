using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PcCafePcCheck;

/// <summary>The machine's logical processors, each with its group, number and efficiency class.</summary>
internal static class CpuTopology
{
    internal static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    private static IReadOnlyList<LogicalProcessor>? _logical;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, byte[]? buffer, ref int length);

    /// <summary>
    /// Read once per process. Outside Windows every processor counts as group 0 with one
    /// efficiency class.
    /// </summary>
    internal static IReadOnlyList<LogicalProcessor> Logical() => _logical ??= Windows
        ? Read()
        : Enumerable.Range(0, Environment.ProcessorCount).Select(i => new LogicalProcessor(0, (byte)i, 0)).ToArray();

    private static LogicalProcessor[] Read()
    {
        var length = 0;
        GetLogicalProcessorInformationEx(0, null, ref length); // RelationProcessorCore
        var buffer = new byte[length];
        if (!GetLogicalProcessorInformationEx(0, buffer, ref length)) throw new Win32Exception();
        var processors = new List<LogicalProcessor>();
        // Each record: Relationship, Size, then PROCESSOR_RELATIONSHIP (Flags, EfficiencyClass,
        // 20 reserved bytes, GroupCount at 30, GROUP_AFFINITY entries from 32).
        for (var at = 0; at < length; at += BitConverter.ToInt32(buffer, at + 4))
        {
            var efficiency = buffer[at + 9];
            var groups = BitConverter.ToUInt16(buffer, at + 30);
            for (var g = 0; g < groups; g++)
            {
                var entry = at + 32 + g * (IntPtr.Size + 8);
                var mask = IntPtr.Size == 8 ? BitConverter.ToUInt64(buffer, entry) : BitConverter.ToUInt32(buffer, entry);
                var group = BitConverter.ToUInt16(buffer, entry + IntPtr.Size);
                for (var bit = 0; bit < 64; bit++)
                    if ((mask >> bit & 1) != 0) processors.Add(new LogicalProcessor(group, (byte)bit, efficiency));
            }
        }
        return [.. processors.OrderBy(p => p.Group).ThenBy(p => p.Number)];
    }
}

/// <summary>What the check process inherited from its parent and what it changed.</summary>
internal sealed record CpuSchedulingState(
    int SystemLogical, int InheritedLogical, ProcessPriorityClass InheritedPriority, bool PriorityRaised,
    string? AffinityProblem, bool InJob, double? JobCpuCapPercent, bool JobAffinityLimited,
    bool PowerThrottlingOff, int PerformanceProcessors, int EfficientProcessors)
{
    /// <summary>Inherited limits that can keep the CPU check below full load.</summary>
    internal IEnumerable<string> Limits()
    {
        if (InheritedLogical < SystemLogical)
            yield return $"시작 시 허용 프로세서 {InheritedLogical}/{SystemLogical}개" + (AffinityProblem is null ? "" : " (확장 실패)");
        if (JobCpuCapPercent is { } cap) yield return $"상위 프로그램 CPU 제한 {cap:0}%";
        if (JobAffinityLimited) yield return "상위 프로그램 프로세서 제한";
        if (InheritedPriority is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal)
            yield return $"낮은 시작 우선순위({InheritedPriority})";
        if (!PowerThrottlingOff) yield return "전원 절약 제한 해제 실패";
        if (EfficientProcessors > 0) yield return $"효율 코어 {EfficientProcessors}개";
    }
}

/// <summary>Process priority, affinity, job limits and power throttling for the stress checks.</summary>
internal static class CpuScheduling
{
    private static CpuSchedulingState? _current;

    /// <summary>The state PrepareProcess left, or, before it ran, the state as inherited.</summary>
    internal static CpuSchedulingState Current => _current ?? Read(false);

    /// <summary>Raises a below-normal priority, widens a narrowed affinity and turns off power throttling.</summary>
    internal static CpuSchedulingState PrepareProcess() => _current = Read(true);

    private static CpuSchedulingState Read(bool prepare)
    {
        var processors = CpuTopology.Logical();
        var top = processors.Max(p => p.EfficiencyClass);
        var performance = processors.Count(p => p.EfficiencyClass == top);
        using var process = Process.GetCurrentProcess();
        if (!CpuTopology.Windows)
            return new(processors.Count, Environment.ProcessorCount, ProcessPriorityClass.Normal, false, null,
                false, null, false, false, performance, processors.Count - performance);
        var affinity = (ulong)(long)process.ProcessorAffinity;
        var inherited = processors.Count > 64 ? processors.Count : Enumerable.Range(0, 64).Count(bit => (affinity >> bit & 1) != 0);
        var priority = process.PriorityClass;
        var raise = prepare && priority is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal;
        if (raise) process.PriorityClass = ProcessPriorityClass.Normal;
        string? problem = null;
        if (prepare && inherited < processors.Count && processors.Count <= 64)
        {
            try { process.ProcessorAffinity = (IntPtr)(processors.Count == 64 ? -1L : (1L << processors.Count) - 1); }
            catch (Win32Exception error) { problem = error.Message; }
        }
        IsProcessInJob(process.Handle, IntPtr.Zero, out var inJob);
        double? cap = null;
        var limitAffinity = false;
        if (inJob)
        {
            // JobObjectCpuRateControlInformation: enabled (1) with a hard cap (4), or a min/max
            // rate (0x10) whose maximum sits in the upper 16 bits; rates are hundredths of a percent.
            if (QueryInformationJobObject(IntPtr.Zero, 15, out CpuRate rate, 8, IntPtr.Zero) && (rate.Flags & 1) != 0)
                cap = (rate.Flags & 0x10) != 0 ? (rate.Rate >> 16) / 100.0 : (rate.Flags & 4) != 0 ? rate.Rate / 100.0 : null;
            var limits = new JobLimits();
            limitAffinity = QueryInformationJobObject(IntPtr.Zero, 9, out limits, Marshal.SizeOf<JobLimits>(), IntPtr.Zero)
                && (limits.LimitFlags & 0x10) != 0; // JOB_OBJECT_LIMIT_AFFINITY
        }
        var throttling = new PowerThrottling { Version = 1, ControlMask = 1, StateMask = 0 };
        var throttlingOff = prepare && Try(() => SetProcessInformation(process.Handle, 4, ref throttling, 12));
        return new(processors.Count, inherited, priority, raise, problem, inJob, cap, limitAffinity,
            throttlingOff || (!prepare && _current?.PowerThrottlingOff == true), performance, processors.Count - performance);
    }

    /// <summary>Binds the calling thread to one logical processor; false when that is not possible.</summary>
    internal static bool PinCurrentThread(LogicalProcessor processor)
    {
        if (!CpuTopology.Windows) return false;
        var affinity = new GroupAffinity { Mask = (nuint)1 << processor.Number, Group = processor.Group };
        if (!SetThreadGroupAffinity(GetCurrentThread(), ref affinity, out _)) return false;
        DisableThreadPowerThrottling();
        return true;
    }

    /// <summary>Asks Windows not to run the calling thread at reduced speed.</summary>
    internal static bool DisableThreadPowerThrottling()
    {
        if (!CpuTopology.Windows) return false;
        var state = new PowerThrottling { Version = 1, ControlMask = 1, StateMask = 0 };
        return Try(() => SetThreadInformation(GetCurrentThread(), 3, ref state, 12));
    }

    // SetProcessInformation and SetThreadInformation are missing before Windows 8 and 10.
    private static bool Try(Func<bool> call)
    {
        try { return call(); }
        catch (EntryPointNotFoundException) { return false; }
    }

    [StructLayout(LayoutKind.Sequential)] private struct PowerThrottling { public uint Version, ControlMask, StateMask; }
    [StructLayout(LayoutKind.Sequential)] private struct GroupAffinity { public nuint Mask; public ushort Group, Reserved0, Reserved1, Reserved2; }
    [StructLayout(LayoutKind.Sequential)] private struct CpuRate { public uint Flags, Rate; }

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetThreadGroupAffinity(IntPtr thread, ref GroupAffinity affinity, out GroupAffinity previous);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetThreadInformation(IntPtr thread, int information, ref PowerThrottling state, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessInformation(IntPtr process, int information, ref PowerThrottling state, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool result);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool QueryInformationJobObject(IntPtr job, int information, out CpuRate rate, int size, IntPtr returned);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool QueryInformationJobObject(IntPtr job, int information, out JobLimits limits, int size, IntPtr returned);
}

/// <summary>JOBOBJECT_EXTENDED_LIMIT_INFORMATION.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct JobLimits
{
    public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
    public uint LimitFlags;
    public nuint MinimumWorkingSetSize, MaximumWorkingSetSize;
    public uint ActiveProcessLimit;
    public nuint Affinity;
    public uint PriorityClass, SchedulingClass;
    public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
    public nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
}

/// <summary>
/// Puts a child process (the Speedtest CLI or the GPU worker) into a job object that kills it,
/// with everything it started, when the job is disposed or this process ends.
/// </summary>
internal sealed class ChildProcessJob : IDisposable
{
    private readonly IntPtr _job;

    internal ChildProcessJob(Process process, string name)
    {
        try
        {
            _job = CreateJobObject(IntPtr.Zero, null);
            var limits = new JobLimits { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
            if (_job == IntPtr.Zero
                || !SetInformationJobObject(_job, 9, ref limits, Marshal.SizeOf<JobLimits>())
                || !AssignProcessToJobObject(_job, process.Handle))
                throw new Win32Exception(Marshal.GetLastWin32Error(), name + " 프로세스를 작업 개체에 묶지 못했습니다.");
        }
        catch
        {
            // A child that cannot be bound to the job is not left running unsupervised.
            try { process.Kill(); } catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (_job != IntPtr.Zero) CloseHandle(_job);
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int information, ref JobLimits limits, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
}

/// <summary>
/// Whole-machine and per-core utilisation between samples. The steady interval starts at the
/// first sample after the warm-up; SteadyStart is NaN until then.
/// </summary>
internal sealed class CpuLoadMonitor(TimeSpan warmup)
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private (long Idle, long Total)[]? _last, _steady;
    private double _lastAt;

    internal double? Current { get; private set; }
    internal double? SteadyAverage { get; private set; }
    internal double? SteadyMinimum { get; private set; }
    internal double SteadyStart { get; private set; } = double.NaN;
    internal double SteadySeconds => double.IsNaN(SteadyStart) ? 0 : _lastAt - SteadyStart;

    internal void Sample()
    {
        var now = Read();
        var at = _clock.Elapsed.TotalSeconds;
        // A reading with another processor count cannot be compared with the previous one.
        if (now is null || (_last is not null && _last.Length != now.Length)) { _last = now; return; }
        if (_last is not null) Current = Busy(_last, now, true);
        if (_steady is null && _clock.Elapsed >= warmup) { _steady = now; SteadyStart = at; }
        else if (_steady is not null && at > SteadyStart)
        {
            SteadyAverage = Busy(_steady, now, true);
            SteadyMinimum = Enumerable.Range(0, now.Length).Min(i => Busy([_steady[i]], [now[i]], false));
            _lastAt = at;
        }
        _last = now;
    }

    private static double Busy((long Idle, long Total)[] from, (long Idle, long Total)[] to, bool whole)
    {
        double idle = 0, total = 0;
        for (var i = 0; i < to.Length; i++) { idle += to[i].Idle - from[i].Idle; total += to[i].Total - from[i].Total; }
        return total <= 0 ? (whole ? 0 : 100) : Math.Clamp(100 * (1 - idle / total), 0, 100);
    }

    /// <summary>Cumulative idle and total time per processor, or null where neither source exists.</summary>
    private static (long Idle, long Total)[]? Read()
    {
        if (CpuTopology.Windows)
        {
            // SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION: IdleTime, KernelTime (with idle), UserTime, … 48 bytes each.
            var buffer = new byte[48 * 64];
            if (NtQuerySystemInformation(8, buffer, buffer.Length, out var length) != 0) return null;
            return [.. Enumerable.Range(0, length / 48).Select(i => (BitConverter.ToInt64(buffer, i * 48),
                BitConverter.ToInt64(buffer, i * 48 + 8) + BitConverter.ToInt64(buffer, i * 48 + 16)))];
        }
        if (!File.Exists("/proc/stat")) return null;
        // "cpuN user nice system idle iowait irq softirq steal …"; idle and iowait count as idle.
        return [.. File.ReadLines("/proc/stat").Where(l => l.Length > 3 && l.StartsWith("cpu") && char.IsDigit(l[3]))
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray())
            .Select(v => (v[3] + v[4], v.Sum()))];
    }

    [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int information, byte[] buffer, int length, out int returned);
}

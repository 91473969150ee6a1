// What the net48 build needs and no served package gives (BUILD.md: one shim file, net48 only).
#if NETFRAMEWORK
using System.Net;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace System.Text.RegularExpressions
{
    /// <summary>.NET 7's regex source-generator marker; net48 has no generator, so the pattern is read back below.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
    {
        internal Regex Build() => new(pattern, options);
    }
}

namespace System.Windows.Forms
{
    /// <summary>.NET Core's DPI modes, for ApplicationConfiguration.Initialize in 002's Program.cs.</summary>
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

// Global namespace, so the linked files of 001, 002 and 006 see these members as well.
internal static class Net48Shim
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        /// <summary>Any DPI-aware mode makes the process system DPI aware (the one mode user32 offers before Windows 8.1).</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            mode != HighDpiMode.DpiUnaware && Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(uint)
    {
        public static uint RotateLeft(uint value, int offset) => value << offset | value >> (32 - offset);
        public static uint RotateRight(uint value, int offset) => value >> offset | value << (32 - offset);
    }

    extension(TimeSpan)
    {
        public static double operator /(TimeSpan dividend, TimeSpan divisor) => dividend.Ticks / (double)divisor.Ticks;
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(StringSplitOptions)
    {
        /// <summary>
        /// net48's string.Split throws for any flag beyond RemoveEmptyEntries, so here the flag
        /// adds nothing and entries keep their surrounding white space.
        /// </summary>
        public static StringSplitOptions TrimEntries => StringSplitOptions.None;
    }

    extension(Vector)
    {
        public static T Sum<T>(Vector<T> value) where T : struct => Vector.Dot(value, Vector<T>.One);
    }

    extension(Volatile)
    {
        public static T Read<T>(in T location) where T : class => Volatile.Read(ref Unsafe.AsRef(in location));
    }

    extension(nint value)
    {
        public long ToInt64() => value;
    }

    extension(Dns)
    {
        /// <summary>net48 cannot cancel the lookup itself; the caller stops waiting for it.</summary>
        public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct) =>
            Dns.GetHostAddressesAsync(host).WaitAsync(ct);
    }

    extension(Ping ping)
    {
        public async Task<PingReply> SendPingAsync(IPAddress address, TimeSpan timeout, byte[] buffer, PingOptions? options, CancellationToken ct)
        {
            using var cancel = ct.Register(ping.SendAsyncCancel);
            var reply = await ping.SendPingAsync(address, (int)timeout.TotalMilliseconds, buffer, options).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return reply;
        }
    }
}

namespace ElbeDex
{
    public static partial class PcCheckPolicy
    {
        private static readonly Regex RunIdRegex = typeof(PcCheckPolicy)
            .GetMethod(nameof(RunIdPattern), BindingFlags.NonPublic | BindingFlags.Static)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!.Build();
        private static partial Regex RunIdPattern() => RunIdRegex;
    }
}
#endif

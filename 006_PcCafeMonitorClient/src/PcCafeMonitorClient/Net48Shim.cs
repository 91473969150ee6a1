#if NETFRAMEWORK
// .NET Framework 4.8 stand-ins for the few newer APIs no served polyfill package covers
// (../shared/BUILD.md): compiled only into the net48 build.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Linked 001 files name these namespaces in using lines only.
namespace System.Runtime.Intrinsics { }
namespace System.Runtime.Intrinsics.X86 { }

namespace System.Text.RegularExpressions
{
    /// <summary>No regex source generator before .NET 7: the pattern is read back from this attribute at run time.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;

        /// <summary>The regex a [GeneratedRegex] method of <paramref name="owner"/> stands for, built once.</summary>
        internal static Regex For(Type owner, string method) => Cache.GetOrAdd(owner.FullName + "." + method, _ =>
        {
            var attribute = owner.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
                .GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attribute.Pattern, attribute.Options | RegexOptions.Compiled);
        });

        private static readonly Collections.Concurrent.ConcurrentDictionary<string, Regex> Cache = new();
    }
}

namespace ElbeDex
{
    public static partial class ImageNoticeFileNames
    {
        private static partial Regex ValidPattern() => GeneratedRegexAttribute.For(typeof(ImageNoticeFileNames), nameof(ValidPattern));
    }

    public static partial class PcCheckPolicy
    {
        private static partial Regex RunIdPattern() => GeneratedRegexAttribute.For(typeof(PcCheckPolicy), nameof(RunIdPattern));
    }
}

namespace System
{
    /// <summary>A calendar date without time, as far as the linked code uses it.</summary>
    public readonly record struct DateOnly(int DayNumber) : IComparable<DateOnly>
    {
        public static DateOnly FromDateTime(DateTime value) => new((int)(value.Date.Ticks / TimeSpan.TicksPerDay));
        public DateTime ToDateTime() => new(DayNumber * TimeSpan.TicksPerDay);
        public DateOnly AddDays(int days) => new(DayNumber + days);
        public static DateOnly ParseExact(string text, string format) =>
            FromDateTime(DateTime.ParseExact(text, format, CultureInfo.InvariantCulture));
        public static bool TryParseExact(string? text, string format, out DateOnly date)
        {
            var ok = DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value);
            date = ok ? FromDateTime(value) : default;
            return ok;
        }
        public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
        public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
        public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;
        public static bool operator <=(DateOnly a, DateOnly b) => a.DayNumber <= b.DayNumber;
        public static bool operator >=(DateOnly a, DateOnly b) => a.DayNumber >= b.DayNumber;
        public override string ToString() => ToDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

namespace System.Threading
{
    /// <summary>A timer whose ticks are awaited one at a time (.NET 6's PeriodicTimer); ticks missed while busy collapse into one.</summary>
    internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        private readonly CancellationTokenSource _disposed = new();
        private DateTime _next = DateTime.UtcNow + period;

        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed.IsCancellationRequested) return false;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
            var wait = _next - DateTime.UtcNow;
            try
            {
                if (wait > TimeSpan.Zero) await Task.Delay(wait, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            var now = DateTime.UtcNow;
            _next = _next + period > now ? _next + period : now + period;
            return true;
        }

        public void Dispose() => _disposed.Cancel();
    }
}

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of <c>Application.SetHighDpiMode</c> (.NET Core 3.0+).</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

// Global namespace, so the linked files of 001 and 005 see these members as well.
internal static class Net48Shim
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint context);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, int message, nint wParam, string lParam);

    private const int EmSetCueBanner = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    private static bool _noTickCount64;

    extension(Environment)
    {
        /// <summary>Milliseconds since the system started.</summary>
        public static long TickCount64
        {
            get
            {
                if (!_noTickCount64)
                {
                    try { return (long)GetTickCount64(); }
                    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _noTickCount64 = true; }
                }
                return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
            }
        }
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance?.GetType().FullName);
        }
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }

        public static byte[] HashData(byte[] key, ReadOnlySpan<byte> source) => HMACSHA256.HashData(key, source.ToArray());
    }

    extension(StringSplitOptions)
    {
        /// <summary>net48's string.Split throws for any flag beyond RemoveEmptyEntries, so the flag adds nothing here.</summary>
        public static StringSplitOptions TrimEntries => StringSplitOptions.None;
    }

    extension(Dns)
    {
        /// <summary>net48 cannot cancel the lookup itself; the caller stops waiting for it.</summary>
        public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct) =>
            Dns.GetHostAddressesAsync(host).WaitAsync(ct);
    }

    extension<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary)
    {
        /// <summary>Removes the entry only while it still holds this value.</summary>
        public bool TryRemove(KeyValuePair<TKey, TValue> item) =>
            ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
    }

    extension(WebSocket socket)
    {
        public Task SendAsync(byte[] buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken ct) =>
            socket.SendAsync(new ArraySegment<byte>(buffer), type, endOfMessage, ct);
    }

    extension(Application)
    {
        /// <summary>Sets the process DPI awareness through user32, as .NET Core's Application does.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try
            {
                return mode switch
                {
                    HighDpiMode.PerMonitorV2 => SetProcessDpiAwarenessContext(-4) || SetProcessDPIAware(),
                    HighDpiMode.PerMonitor => SetProcessDpiAwarenessContext(-3) || SetProcessDPIAware(),
                    HighDpiMode.SystemAware => SetProcessDpiAwarenessContext(-2) || SetProcessDPIAware(),
                    HighDpiMode.DpiUnawareGdiScaled => SetProcessDpiAwarenessContext(-5),
                    _ => SetProcessDpiAwarenessContext(-1),
                };
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    extension(TextBox box)
    {
        /// <summary>The grey cue text of an empty box, set with EM_SETCUEBANNER once the handle exists.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : string.Empty;
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? string.Empty);
                if (box.IsHandleCreated) ApplyPlaceholder(box, EventArgs.Empty);
                else box.HandleCreated += ApplyPlaceholder;
            }
        }
    }

    private static void ApplyPlaceholder(object? sender, EventArgs e)
    {
        if (sender is not TextBox box || !Placeholders.TryGetValue(box, out var text)) return;
        try { SendMessage(box.Handle, EmSetCueBanner, 1, text); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    extension(ClientWebSocketOptions options)
    {
        /// <summary>
        /// .NET Framework's ClientWebSocket checks certificates through ServicePointManager; mono's
        /// opens its TLS stream without a callback, which reaches ServicePointManager only once
        /// mono's default TLS settings say so.
        /// </summary>
        public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback
        {
            get => ServicePointManager.ServerCertificateValidationCallback;
            set
            {
                ServicePointManager.ServerCertificateValidationCallback = value;
                var monoTls = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                monoTls?.GetProperty("UseServicePointManagerCallback")?.SetValue(monoTls.GetProperty("DefaultSettings")?.GetValue(null), (bool?)true);
            }
        }
    }
}
#endif

/*
 * Measures how close the process is to running out of window resources, and classifies exceptions
 * that such shortages produce. Capture walks every ID in the user atom range and reads each name
 * through the clipboard-format-name call. It sorts those names into this process's WPF window
 * classes (counted per thread name), other WPF classes, and coarse name families. It then adds
 * GDI/USER, handle and thread counts to build a WindowResourceSnapshot, which Format renders as
 * one invariant-culture log line. The exception helpers read only error codes and stack-trace
 * text, and UnregisterClassByName is the one member that changes native state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ElbeDex;

/// <summary>윈도우 리소스 진단 스냅샷. 사용자 아톰 표 포화·핸들 고갈 등을 측정한다.</summary>
public static class WindowResourceDiagnostics
{
    /// <summary>사용자 아톰 테이블의 첫 문자열 아톰 ID(0xC000).</summary>
    public const int UserAtomTableFirst = 0xC000;

    /// <summary>사용자 아톰 테이블의 마지막 아톰 ID(0xFFFF).</summary>
    public const int UserAtomTableLast = 0xFFFF;

    /// <summary>사용자 아톰 테이블 용량.</summary>
    public const int UserAtomTableCapacity = 0x4000;

    /// <summary>.NET 스레드풀 작업 스레드 이름.</summary>
    public const string ThreadPoolWorkerThreadName = ".NET TP Worker";

    /// <summary>WPF가 등록하는 창 클래스 이름 접두사.</summary>
    private const string WpfClassPrefix = "HwndWrapper[";

    /// <summary>
    /// Win32 error codes matched against Win32Exception.NativeErrorCode in
    /// IsWindowResourceExhaustion; any other code is not treated as exhaustion.
    /// </summary>
    private const int ErrorNotEnoughMemory = 8;
    private const int ErrorOutOfMemory = 14;
    private const int ErrorNoMoreUserHandles = 1158;
    private const int ErrorNoSystemResources = 1450;

    /// <summary>
    /// Flag values for GetGuiResources; each call returns one counter, either a current count or a
    /// peak for GDI or USER objects.
    /// </summary>
    private const uint GdiObjects = 0;
    private const uint UserObjects = 1;
    private const uint GdiObjectsPeak = 2;
    private const uint UserObjectsPeak = 4;

    /// <summary>클립보드 형식 이름을 조회한다. 사용자 아톰도 이 함수로 문자열을 얻는다.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClipboardFormatNameW(uint format, [Out] char[] name, int maxCount);

    /// <summary>GUI 리소스(GDI/USER 핸들) 사용 현황을 조회한다.</summary>
    [DllImport("user32.dll")]
    private static extern uint GetGuiResources(nint process, uint flags);

    /// <summary>현재 프로세스 핸들을 구한다.</summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>창 클래스 등록을 해제한다.</summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClassW(string className, nint instance);

    /// <summary>프로세스 모듈 핸들을 구한다. 클래스 해제 시 hInstance에 들어간다.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? moduleName);

    /// <summary>
    /// 이 프로세스(<see cref="AppDomain.FriendlyName"/>)에 속한 WPF 창 클래스 이름 접두사.
    /// </summary>
    public static string CurrentProcessWpfClassPrefix() =>
        BuildWpfClassPrefix(AppDomain.CurrentDomain.FriendlyName);

    /// <summary>창 클래스 접두사에 넣는 앱 이름 길이 상한.</summary>
    private const int WpfAppNameMaxLength = 128;

    /// <summary>
    /// Builds "HwndWrapper[" + app name + ";", so "App.exe" gives "HwndWrapper[App.exe;". A null
    /// name yields "HwndWrapper[;". Names of 128 or more characters are cut to their first 128, so
    /// a 200-character name keeps 128. The trailing ';' marks where the app name ends for
    /// TryGetWpfClassThreadName.
    /// </summary>
    internal static string BuildWpfClassPrefix(string appFriendlyName)
    {
        var safeAppName = appFriendlyName ?? string.Empty;
        if (safeAppName.Length >= WpfAppNameMaxLength)
        {
            safeAppName = safeAppName[..WpfAppNameMaxLength];
        }

        return WpfClassPrefix + safeAppName + ';';
    }

    /// <summary>창 클래스 이름에서 스레드 이름을 추출한다. 이 프로세스의 WPF 클래스가 아니면 <see langword="null"/>.</summary>
    internal static string? TryGetWpfClassThreadName(string className, string ownPrefix)
    {
        // Both checks are ordinal. A WPF class from an app with a different name fails here, and
        // Capture counts it under otherWpfClasses instead.
        if (!className.StartsWith(ownPrefix, StringComparison.Ordinal) || !className.EndsWith(']'))
        {
            return null;
        }

        // For "HwndWrapper[App.exe;Main;xyz]" with prefix "HwndWrapper[App.exe;", inner is
        // "Main;xyz". The last ';' then splits off "Main".
        var inner = className[ownPrefix.Length..^1];
        var separator = inner.LastIndexOf(';');
        // With no ';' left, the class is not attributed to any thread. A leading ';' yields an
        // empty thread name.
        return separator < 0 ? null : inner[..separator];
    }

    /// <summary>윈도우 생성 계열 실패 스택인지 판별한다.</summary>
    internal static bool IsWindowCreationStack(string? stackTrace)
    {
        var safeStackTrace = stackTrace ?? string.Empty;
        // This is plain substring matching, so any frame mentioning these types or native calls
        // qualifies, wherever it appears in the trace.
        return safeStackTrace.Contains("MS.Win32.HwndWrapper", StringComparison.Ordinal)
            || safeStackTrace.Contains("System.Windows.Interop.HwndSource", StringComparison.Ordinal)
            || safeStackTrace.Contains("CreateWindowEx", StringComparison.Ordinal)
            || safeStackTrace.Contains("RegisterClassEx", StringComparison.Ordinal);
    }

    /// <summary>예외 체인에 윈도우 생성 중 리소스 고갈로 난 Win32 오류가 있는지 판별한다.</summary>
    public static bool IsWindowResourceExhaustion(Exception exception)
    {
        // Only the InnerException chain is followed. The matching error code and the
        // window-creation frame must come from the same exception.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            var hresult = current is Win32Exception win32
                && win32.NativeErrorCode is ErrorNotEnoughMemory or ErrorOutOfMemory or ErrorNoMoreUserHandles or ErrorNoSystemResources;

            if (hresult && IsWindowCreationStack(current.StackTrace))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>팝업(툴팁/콤보 드롭다운) 창 생성 실패인지 판별한다.</summary>
    public static bool IsPopupWindowCreation(Exception? exception)
    {
        // A null exception or missing trace becomes an empty string, which matches nothing and
        // returns false.
        var stackTrace = exception?.StackTrace ?? string.Empty;
        return stackTrace.Contains("System.Windows.Controls.Primitives.Popup", StringComparison.Ordinal)
            || stackTrace.Contains("System.Windows.Controls.PopupControlService", StringComparison.Ordinal)
            || stackTrace.Contains("System.Windows.Controls.ToolTip", StringComparison.Ordinal);
    }

    /// <summary>사용자 아톰 테이블과 GDI/USER 핸들 사용 현황을 수집한다.</summary>
    public static WindowResourceSnapshot Capture()
    {
        // The prefix is computed once, so every atom is compared against the same string.
        var wpfClassPrefix = CurrentProcessWpfClassPrefix();

        var totalClasses = 0;
        var otherWpfClasses = 0;
        var ownByThread = new Dictionary<string, int>(StringComparer.Ordinal);
        var byPrefix = new Dictionary<string, int>(StringComparer.Ordinal);

        // Counters update per atom, so if enumeration throws partway, the snapshot keeps the
        // counts gathered up to that point.
        try
        {
            foreach (var (_, name) in EnumerateUserAtoms())
            {
                totalClasses++;

                var classThread = TryGetWpfClassThreadName(name, wpfClassPrefix);
                if (classThread is not null)
                {
                    // A class like "HwndWrapper[App.exe;;xyz]" has an empty thread name and is
                    // grouped under "(이름 없음)".
                    var threadKey = classThread.Length == 0 ? "(이름 없음)" : classThread;
                    ownByThread[threadKey] = ownByThread.GetValueOrDefault(threadKey) + 1;
                }
                else if (name.StartsWith(WpfClassPrefix, StringComparison.Ordinal))
                {
                    otherWpfClasses++;
                }

                // Every atom, including this process's own classes, is also counted by family, so
                // the byPrefix totals add up to totalClasses.
                var prefix = SummarizeAtomName(name);
                byPrefix[prefix] = byPrefix.GetValueOrDefault(prefix) + 1;
            }
        }
        catch
        {
            // 진단 수집 실패가 앱을 죽이지 않게 한다.
        }

        // These stay zero for any reading the following block fails to reach.
        uint gdi = 0, user = 0, gdiPeak = 0, userPeak = 0;
        var handleCount = 0;
        var threadCount = 0;
        try
        {
            // Returns a pseudo-handle for the current process, which needs no closing.
            var process = GetCurrentProcess();
            gdi = GetGuiResources(process, GdiObjects);
            user = GetGuiResources(process, UserObjects);
            gdiPeak = GetGuiResources(process, GdiObjectsPeak);
            userPeak = GetGuiResources(process, UserObjectsPeak);

            // The GUI counters are assigned before this point, so an exception from Process keeps
            // them and loses only the handle and thread counts.
            using var current = Process.GetCurrentProcess();
            handleCount = current.HandleCount;
            threadCount = current.Threads.Count;
        }
        catch
        {
        }

        // Families are ranked by count descending with ordinal ties, and only the top 6 are kept.
        // The capacity passed here, 16384, gives IsNearExhaustion a threshold of 16384*88/100 =
        // 14417 atoms.
        return new WindowResourceSnapshot(
            totalClasses,
            UserAtomTableCapacity,
            ownByThread.Values.Sum(),
            ownByThread.GetValueOrDefault(ThreadPoolWorkerThreadName),
            ownByThread,
            otherWpfClasses,
            byPrefix.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).Take(6).Select(pair => new KeyValuePair<string, int>(pair.Key, pair.Value)).ToList(),
            gdi,
            user,
            gdiPeak,
            userPeak,
            handleCount,
            threadCount);
    }

    /// <summary>로그/예외 진단 문자열.</summary>
    public static string Format(WindowResourceSnapshot snapshot, bool includeAtomPrefixes = true)
    {
        var builder = new StringBuilder();
        // Typical output begins "userAtoms=9000/16384; ownWpfClasses=12 (Main=10, .NET TP
        // Worker=2); otherWpfClasses=3; …".
        builder.Append(CultureInfo.InvariantCulture, $"userAtoms={snapshot.UserAtomsUsed}/{snapshot.UserAtomCapacity}");
        builder.Append(CultureInfo.InvariantCulture, $"; ownWpfClasses={snapshot.OwnWpfClasses}");

        // The per-thread breakdown appears only when at least one own class was found, and it
        // lists at most the five largest threads.
        if (snapshot.OwnWpfClassesByThread.Count > 0)
        {
            builder.Append(" (");
            builder.Append(string.Join(", ", snapshot.OwnWpfClassesByThread
                .OrderByDescending(pair => pair.Value)
                .Take(5)
                .Select(pair => string.Create(CultureInfo.InvariantCulture, $"{pair.Key}={pair.Value}"))));
            builder.Append(')');
        }

        builder.Append(CultureInfo.InvariantCulture, $"; otherWpfClasses={snapshot.OtherWpfClasses}");
        builder.Append(CultureInfo.InvariantCulture, $"; gdi={snapshot.GdiObjects} (peak {snapshot.GdiObjectsPeak})");
        builder.Append(CultureInfo.InvariantCulture, $"; user={snapshot.UserObjects} (peak {snapshot.UserObjectsPeak})");
        builder.Append(CultureInfo.InvariantCulture, $"; handles={snapshot.HandleCount}; threads={snapshot.ThreadCount}");

        // Passing false drops the family list, which shortens the line.
        if (includeAtomPrefixes && snapshot.TopAtomPrefixes.Count > 0)
        {
            builder.Append("; topAtoms=");
            builder.Append(string.Join(", ", snapshot.TopAtomPrefixes.Select(pair => string.Create(CultureInfo.InvariantCulture, $"{pair.Key}={pair.Value}"))));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Entries are tested in array order and the first match wins, so an entry placed earlier that
    /// is a prefix of a later one would absorb its names.
    /// </summary>
    private static readonly string[] KnownAtomFamilies =
    [
        "HwndWrapper[",
        "WindowsForms",
        "Chrome_",
        "ControlOfs",
        "WndProcPtr",
        "Delphi",
        "Afx:",
        "ATL:",
        "Qt",
        "GDI+",
        "OleMainThreadWndClass",
        "CicMarshalWnd",
        "MSCTFIME",
        "IME",
        "tooltips_class",
        "SysShadow",
        "Shell_",
        "TaskbarButtonCreated",
        "UIRibbon",
        "WM_",
        "Internet Explorer_",
        "Edge",
        "Mozilla",
        "Electron",
        "CEF",
        "WTSSessionNotification",
        "PcCafe",
    ];

    /// <summary>아톰 이름을 알려진 접두사 계열로 요약한다.</summary>
    /// <remarks>알려진 접두사에 해당하지 않으면 "기타"로 묶는다.</remarks>
    internal static string SummarizeAtomName(string name)
    {
        foreach (var family in KnownAtomFamilies)
        {
            if (name.StartsWith(family, StringComparison.Ordinal))
            {
                // Trailing separators are removed from the label, so "Chrome_" reports as "Chrome"
                // and "Afx:" as "Afx". "GDI+" stays unchanged because '+' is not trimmed.
                return family.TrimEnd('_', ':', '[', '.');
            }
        }

        // Names outside every family share the single bucket "기타".
        return "기타";
    }

    /// <summary>전역 사용자 아톰 테이블(0xC000~0xFFFF)을 순회한다. 사용 중인 아톰만 열거된다.</summary>
    internal static IEnumerable<(ushort Atom, string Name)> EnumerateUserAtoms()
    {
        // One buffer is reused for every lookup, and each yielded name is a new string copied from
        // it. Names longer than the buffer come back truncated.
        var buffer = new char[512];
        // The counter is an int so that the inclusive bound 0xFFFF can end the loop; a ushort
        // counter would wrap to 0 and never exceed it.
        for (var atom = UserAtomTableFirst; atom <= UserAtomTableLast; atom++)
        {
            var length = GetClipboardFormatNameW((uint)atom, buffer, buffer.Length);
            // Zero means the ID holds no atom or the lookup failed, and that ID is skipped.
            if (length <= 0)
            {
                continue;
            }

            yield return ((ushort)atom, new string(buffer, 0, length));
        }
    }

    /// <summary>창 클래스 등록 해제를 시도하고, 실패하면 마지막 Win32 오류 코드를 함께 돌려준다.</summary>
    internal static (bool Unregistered, int LastError) UnregisterClassByName(string className)
    {
        // Passing null to GetModuleHandleW gives the executable's module handle, so only classes
        // registered under that instance can be released.
        var unregistered = UnregisterClassW(className, GetModuleHandleW(null));
        // The error is read right after the call, relying on SetLastError on the import. A success
        // returns 0 in its place.
        return (unregistered, unregistered ? 0 : Marshal.GetLastWin32Error());
    }

}

/// <summary>사용자 아톰 테이블과 GDI/USER 핸들 사용 현황 스냅샷.</summary>
public sealed record WindowResourceSnapshot(
    int UserAtomsUsed,
    int UserAtomCapacity,
    int OwnWpfClasses,
    int OwnThreadPoolWpfClasses,
    IReadOnlyDictionary<string, int> OwnWpfClassesByThread,
    int OtherWpfClasses,
    IReadOnlyList<KeyValuePair<string, int>> TopAtomPrefixes,
    uint GdiObjects,
    uint UserObjects,
    uint GdiObjectsPeak,
    uint UserObjectsPeak,
    int HandleCount,
    int ThreadCount)
{
    /// <summary>사용자 아톰 테이블이나 핸들이 고갈에 가까운지.</summary>
    /// <remarks>
    /// 사용자 아톰이 용량의 88% 이상이거나, USER 또는 GDI 핸들이 8,000개 이상이면 고갈에 가깝다고 본다.
    /// </remarks>
    public bool IsNearExhaustion =>
        this.UserAtomsUsed >= this.UserAtomCapacity * 88 / 100
        || this.UserObjects >= 8000
        || this.GdiObjects >= 8000;
}

/// <summary>자기 프로세스 소속 WPF 창 클래스 정리 결과.</summary>
public sealed record WpfWindowClassReclaimResult(int Candidates, int Freed, int StillInUse, int Failed);

using Microsoft.Win32;

namespace PcCafePcCheck;

/// <summary>
/// Windows GPU 선호도를 이 프로세스가 도는 동안만 고성능으로 바꿔요.
/// 점검이 끝나면 원래 값으로 되돌려요. 값을 바꾼 뒤에는 프로세스 종료에도 정리 처리기를 걸어요. 돌아가기 전에 값이 바뀌었으면 손대지 않아요.
/// </summary>
internal sealed class GpuPreference : IDisposable
{
    internal const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";

    private readonly string _application;
    private readonly string? _previous;
    private readonly bool _changed;

    // IDisposable 규약과 종료 처리기가 다른 스레드에서 닿을 수 있으니 한 번만 돌려요.
    private int _restored;

    private GpuPreference(string application, string? previous, bool changed)
    {
        _application = application;
        _previous = previous;
        _changed = changed;

        if (changed)
        {
            // Subscribed only after a write, so instances with nothing to undo are never kept
            // alive by the static event.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }
    }

    // Dispose 없이 프로세스가 끝나도 값을 되돌려요.
    private void OnProcessExit(object? sender, EventArgs args) => Dispose();

    /// <summary>이 프로세스를 고성능 GPU로 돌리되, 사용자가 정한 다른 항목은 보존해요.</summary>
    internal static GpuPreference HighPerformance(string application)
    {
        try
        {
            // CreateSubKey also creates the key when it is missing, so the first run can still
            // write a preference.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
            var previous = key.GetValue(application) as string;
            var next = WithHighPerformance(previous);

            // 바뀔 게 없으면 되돌릴 때도 건드리지 않아요.
            if (previous == next)
            {
                return new GpuPreference(application, previous, false);
            }

            key.SetValue(application, next, RegistryValueKind.String);

            return new GpuPreference(application, previous, true);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // 쓰지 못해도 점검은 그대로 돌아요. 되돌릴 값이 없어 Dispose가 아무것도 하지 않아요.
            return new GpuPreference(application, null, false);
        }
    }

    /// <summary>
    /// 기존 선호도에서 고성능 항목만 바꾼 값이에요. 다른 항목은 그대로 남겨요.
    /// </summary>
    /// <remarks>
    /// 형식: `이름=값` 쌍을 `;`로 이어 써요.
    /// </remarks>
    internal static string WithHighPerformance(string? value)
    {
        var parts = (value ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !p.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase))
            .ToList();

        parts.Add("GpuPreference=2");

        // "X=1;GpuPreference=1;" becomes "X=1;GpuPreference=2;", and null becomes
        // "GpuPreference=2;"; a trailing semicolon is always added.
        return string.Join(";", parts) + ";";
    }

    public void Dispose()
    {
        // Nothing was written when _changed is false; the exchange lets only the first caller
        // through, whether Dispose or the exit handler.
        if (!_changed || Interlocked.Exchange(ref _restored, 1) != 0)
        {
            return;
        }

        // Unsubscribing releases the process-wide event's hold on this instance once restoring has
        // begun.
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);

            if (key is null)
            {
                return;
            }

            // 돌아오는 사이에 값이 바뀌었으면 그 시점의 값을 존중해요.
            if (key.GetValue(_application) as string != WithHighPerformance(_previous))
            {
                return;
            }

            if (_previous is null)
            {
                // A null previous value means the entry did not exist, so deleting it restores
                // that absence instead of writing an empty string.
                key.DeleteValue(_application, throwOnMissingValue: false);
            }
            else
            {
                key.SetValue(_application, _previous, RegistryValueKind.String);
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // 정리에 실패해도 점검 결과는 이미 나왔어요.
        }
    }
}

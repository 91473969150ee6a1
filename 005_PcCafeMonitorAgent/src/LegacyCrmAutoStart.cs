/*
 * Finds and deletes the CRM_AutoPatch value under the machine-wide Run key. EnsureRemoved checks
 * with Exists, then tries Remove in-process. If the value survives and the process is not
 * elevated, it relaunches its own executable with the runas verb and RemoveArgument, then waits.
 * Remove reports 0 or 1 like an exit code, so the in-process result and the child's exit code are
 * judged alike, and Exists rechecks both paths.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace PcCafeMonitorAgent;

internal static class LegacyCrmAutoStart
{
    internal const string RemoveArgument = "--remove-legacy-crm-autostart";
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CRM_AutoPatch";

    /// <summary>
    /// On 64-bit Windows the Run key is split into two views, so the value may sit in either and
    /// both are searched.
    /// </summary>
    private static RegistryView[] Views =>
        Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };

    private static bool Exists()
    {
        foreach (var view in Views)
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = baseKey.OpenSubKey(RunPath);
            if (key is not null && key.GetValueNames().Contains(ValueName, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    internal static int Remove()
    {
        var anyUnexpectedError = false;
        foreach (var view in Views)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                // Reading first avoids asking for write access when there is nothing to delete, so
                // an unelevated call on a clean view does not fail.
                using (var read = baseKey.OpenSubKey(RunPath))
                {
                    if (read is null || !read.GetValueNames().Contains(ValueName, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                using var write = baseKey.OpenSubKey(RunPath, writable: true);
                write?.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            catch
            {
                // An error in one view, such as being refused write access, is recorded but does
                // not stop the loop from trying the other view.
                anyUnexpectedError = true;
            }
        }

        try
        {
            // The recheck catches a value left behind without any exception, for example when the
            // writable open returns null.
            return anyUnexpectedError || Exists() ? 1 : 0;
        }
        catch
        {
            return 1;
        }
    }

    internal static void EnsureRemoved(AgentLog log, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Exists())
            {
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (Remove() != 0)
            {
                // A process that is already elevated gains nothing from relaunching, so the
                // failure is reported instead.
                if (FirewallRules.IsElevated)
                {
                    throw new InvalidOperationException("관리자 권한으로도 레지스트리를 삭제하지 못했습니다.");
                }

                var processPath = Environment.ProcessPath
                    ?? throw new InvalidOperationException("실행 파일 경로를 찾지 못했습니다.");
                cancellationToken.ThrowIfCancellationRequested();
                var startInfo = new ProcessStartInfo(processPath, RemoveArgument)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var process = Process.Start(startInfo);
                if (process is null || !process.WaitForExit(60000))
                {
                    throw new InvalidOperationException("관리자 권한 삭제 작업이 완료되지 않았습니다.");
                }
                // The child's exit code alone is not trusted; Exists rechecks the registry from
                // this process.
                if (process.ExitCode != 0 || Exists())
                {
                    throw new InvalidOperationException("삭제 후에도 등록값이 남아 있거나 확인에 실패했습니다.");
                }
            }

            log.WriteCrm("CRM_AutoPatch 시작프로그램 등록을 제거했습니다 (HKLM Run).");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Error 1223 here means the elevation prompt was declined; the value stays and a later
            // call tries again.
            log.WriteCrm("CRM_AutoPatch 시작프로그램 제거: 관리자 권한 승인이 취소되었습니다. 다음 서버 실행 시 다시 시도합니다.");
        }
        catch (Exception ex)
        {
            log.WriteCrm("CRM_AutoPatch 시작프로그램 제거 실패: " + ex.Message);
        }
    }
}

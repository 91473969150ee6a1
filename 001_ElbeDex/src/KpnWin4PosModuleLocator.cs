/*
 * Finds the Win4POS DLL and Win4POS.exe on disk. Candidate paths come, in priority order, from the
 * configured path, the application folder, installed locations read from the Windows registry, a
 * fixed drive folder and SDK patch folders in ancestor directories. ResolveDllPath walks those
 * candidates lazily. It prefers the first existing DLL whose PE machine type matches the current
 * process bitness, and otherwise falls back to the first existing one. IsDllArchitectureCompatible
 * reads only the PE header, so callers can also use it to explain a bitness mismatch to the user.
 */
using Microsoft.Win32;
using System.IO;

namespace ElbeDex;

/// <summary>
/// Win4POS 모듈(Win4POSDll.dll / Win4POSDll_64bit.dll) 위치를 찾는다.
/// 프로세스 비트·Win4POS 등록 상태·로컬 실행 폴더를 함께 고려한다.
/// </summary>
public static class KpnWin4PosModuleLocator
{
    /// <summary>
    /// PE COFF machine codes as defined by the Portable Executable format: x86 and x64 (AMD64).
    /// </summary>
    private const ushort PeMachineX86 = 0x014c;
    private const ushort PeMachineX64 = 0x8664;
    /// <summary>
    /// Relative path appended to the application directory and to each of its ancestors by
    /// EnumerateAncestorSdkDirectories.
    /// </summary>
    private const string SdkPatchRelativePath = @"KPN\Win4POS\3.Patch";

    public static string ResolveDllPath(string? configuredPath)
    {
        // If no existing candidate matches the process bitness, the first existing file is still
        // returned. The caller can then report the mismatch through IsDllArchitectureCompatible
        // instead of receiving an empty path.
        string? firstExisting = null;
        var examined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in EnumerateDllCandidates(configuredPath))
        {
            // Paths are compared case-insensitively, so the same file reached by two routes is
            // checked only once. Missing files never count as firstExisting.
            if (!examined.Add(candidate) || !File.Exists(candidate))
            {
                continue;
            }

            firstExisting ??= candidate;
            if (IsDllArchitectureCompatible(candidate, out _))
            {
                return candidate;
            }
        }

        // Empty string, not null, when nothing exists. Example: in a 64-bit process where only a
        // 32-bit DLL exists in the configured folder, that path is returned here.
        return firstExisting ?? string.Empty;
    }

    public static IEnumerable<string> EnumerateDllCandidates(string? configuredPath)
    {
        var configured = (configuredPath ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A configured directory contributes only the two standard DLL names inside it, not
            // the directory itself.
            if (Directory.Exists(configured))
            {
                foreach (var candidate in EnumerateDirectoryDllCandidates(configured))
                {
                    yield return candidate;
                }
            }
            else
            {
                // 명시 파일뿐 아니라 설치 폴더의 같은 디렉터리 DLL도 후보에 둔다.
                // NVCAT.dll을 구성값으로 줘도 실제 모듈은 Win4POSDll*.dll로 넘어가는 쌍이다.
                if (!string.Equals(Path.GetFileName(configured), "NVCAT.dll", StringComparison.OrdinalIgnoreCase))
                {
                    yield return configured;
                }

                var configuredDirectory = Path.GetDirectoryName(configured);
                if (!string.IsNullOrWhiteSpace(configuredDirectory))
                {
                    foreach (var candidate in EnumerateDirectoryDllCandidates(configuredDirectory))
                    {
                        yield return candidate;
                    }
                }
            }
        }

        // Default module folders always follow the configured candidates, so a missing or wrong
        // configured path still falls back to the standard locations.
        foreach (var directory in EnumerateModuleDirectories())
        {
            foreach (var candidate in EnumerateDirectoryDllCandidates(directory))
            {
                yield return candidate;
            }
        }
    }

    public static IEnumerable<string> EnumerateExecutableCandidates(string? dllPath)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // dllPath may be null or blank, in which case only the installed, fixed and application
        // folders are searched.
        var dllDirectory = string.IsNullOrWhiteSpace(dllPath) ? null : Path.GetDirectoryName(dllPath);
        var directories = new List<string?>();
        if (!string.IsNullOrWhiteSpace(dllDirectory))
        {
            directories.Add(dllDirectory);
            directories.Add(Path.Combine(dllDirectory, "Win4POS"));
        }

        directories.AddRange(EnumerateInstalledDirectories());
        directories.Add("C:\\Win4POS");
        directories.Add(Path.Combine(AppContext.BaseDirectory, "Win4POS"));
        directories.Add(AppContext.BaseDirectory);

        foreach (var directory in directories)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            string fullPath;
            try
            {
                // GetFullPath normalizes the path so differently written duplicates collapse in
                // the seen set. A malformed directory string throws and is skipped.
                fullPath = Path.GetFullPath(Path.Combine(directory, "Win4POS.exe"));
            }
            catch
            {
                continue;
            }

            if (seen.Add(fullPath))
            {
                yield return fullPath;
            }
        }
    }

    public static string ResolveExecutablePath(string? dllPath)
    {
        // First candidate that exists on disk, in the same priority order as the enumeration, or
        // empty when none does.
        return EnumerateExecutableCandidates(dllPath).FirstOrDefault(File.Exists) ?? string.Empty;
    }

    public static bool IsDllArchitectureCompatible(string dllPath, out string message)
    {
        var machine = TryReadPeMachine(dllPath);
        var fileName = Path.GetFileName(dllPath);
        // Zero means TryReadPeMachine could not read a valid PE header: the file is too short,
        // unreadable or has a bad signature.
        if (machine == 0)
        {
            message = fileName + " 형식을 확인할 수 없습니다: " + dllPath;
            return false;
        }

        var processIs64 = Environment.Is64BitProcess;
        if (machine == PeMachineX86 && processIs64)
        {
            message = fileName + "은 32비트 DLL입니다. 64비트 프로그램에는 Win4POSDll_64bit.dll이 필요합니다.";
            return false;
        }

        if (machine == PeMachineX64 && !processIs64)
        {
            message = fileName + "은 64비트 DLL입니다. 32비트 프로그램에는 Win4POSDll.dll이 필요합니다.";
            return false;
        }

        // Any machine type other than the two checked mismatches, for example ARM64, is treated as
        // compatible.
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Order matters because ResolveDllPath takes the first compatible hit: the application's own
    /// Win4POS subfolder wins over registry installs, and ancestor SDK folders are tried last.
    /// </summary>
    private static IEnumerable<string> EnumerateModuleDirectories()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "Win4POS");
        yield return AppContext.BaseDirectory;

        foreach (var installed in EnumerateInstalledDirectories())
        {
            yield return installed;
        }

        yield return "C:\\Win4POS";

        foreach (var modulePath in EnumerateAncestorSdkDirectories(AppContext.BaseDirectory))
        {
            yield return modulePath;
        }
    }

    private static IEnumerable<string> EnumerateDirectoryDllCandidates(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            yield break;
        }

        // Two names per directory, preferred first, so the preferred module is tried before the
        // alternate in every folder.
        yield return Path.Combine(directory, KpnWin4Pos.PreferredDllFileName);
        yield return Path.Combine(directory, KpnWin4Pos.AlternateDllFileName);
    }

    private static IEnumerable<string> EnumerateAncestorSdkDirectories(string startDirectory)
    {
        DirectoryInfo? directory;
        try
        {
            // Only the constructor is guarded. An invalid start path yields nothing rather than
            // throwing out of the enumeration.
            directory = new DirectoryInfo(Path.GetFullPath(startDirectory));
        }
        catch
        {
            yield break;
        }

        var depth = 0;
        // At most 8 levels are probed, starting with the start directory itself, which bounds the
        // walk on deep paths.
        while (directory != null && depth < 8)
        {
            yield return Path.Combine(directory.FullName, SdkPatchRelativePath);
            depth++;
            directory = directory.Parent;
        }
    }

    public static IEnumerable<string> EnumerateInstalledDirectories()
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        // Results are gathered into a list first because C# does not allow yield return inside a
        // try block that has a catch. Any registry failure keeps whatever was collected before it.
        var results = new List<string>();
        try
        {
            // Both registry views are read so installs recorded by 32-bit and 64-bit installers
            // are found. Within each view, HKLM is read before HKCU.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                CollectUninstallDirectories(machine, results);
                CollectWin4PosKeyDirectories(machine, results);

                using var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                CollectUninstallDirectories(user, results);
                CollectWin4PosKeyDirectories(user, results);
            }
        }
        catch
        {
        }

        // The same folder can appear in several keys and views. It is reported once, in first-seen
        // order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in results)
        {
            if (seen.Add(directory))
            {
                yield return directory;
            }
        }
    }

    private static void CollectUninstallDirectories(RegistryKey baseKey, List<string> results)
    {
        using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        if (uninstall == null)
        {
            return;
        }

        foreach (var name in uninstall.GetSubKeyNames())
        {
            try
            {
                using var item = uninstall.OpenSubKey(name);
                var displayName = item?.GetValue("DisplayName") as string ?? string.Empty;
                // Matches any uninstall entry whose display name contains "Win4POS",
                // case-insensitively. InstallLocation is not checked for existence here.
                if (!displayName.Contains("Win4POS", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var location = item?.GetValue("InstallLocation") as string ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(location))
                {
                    // A trailing backslash is removed so the same folder dedups in
                    // EnumerateInstalledDirectories.
                    results.Add(location.Trim().TrimEnd('\\'));
                }
            }
            catch
            {
            }
        }
    }

    private static void CollectWin4PosKeyDirectories(RegistryKey baseKey, List<string> results)
    {
        // Every string value under these keys is inspected regardless of its name, since any of
        // them may hold a folder or an exe path.
        foreach (var subKey in new[] { @"SOFTWARE\Win4POS", @"SOFTWARE\Win4POS\Setup", @"SOFTWARE\FDK\Win4POS", @"SOFTWARE\KPN\Win4POS" })
        {
            try
            {
                using var key = baseKey.OpenSubKey(subKey);
                if (key == null)
                {
                    continue;
                }

                foreach (var valueName in key.GetValueNames())
                {
                    if (key.GetValue(valueName) is not string value)
                    {
                        continue;
                    }

                    var candidate = value.Trim().Trim('"');
                    // A value pointing at Win4POS.exe is reduced to its folder. Example:
                    // "\"C:\\Win4POS\\Win4POS.exe\"" becomes C:\Win4POS after the quotes are
                    // trimmed.
                    if (candidate.EndsWith("Win4POS.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        candidate = Path.GetDirectoryName(candidate) ?? string.Empty;
                    }

                    // Only drive-letter paths that exist are kept. Relative paths, UNC paths and
                    // non-path values such as version strings are rejected.
                    if (candidate.Length > 2 && candidate[1] == ':' && Directory.Exists(candidate))
                    {
                        results.Add(candidate.TrimEnd('\\'));
                    }
                }
            }
            catch
            {
            }
        }
    }

    private static ushort TryReadPeMachine(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            // 64 bytes is the size of the DOS header that holds the PE header offset at 0x3c.
            if (stream.Length < 64)
            {
                return 0;
            }

            stream.Position = 0x3c;
            var peOffset = reader.ReadInt32();
            // Requires room for the 4-byte signature plus the 2-byte machine field at peOffset.
            if (peOffset <= 0 || peOffset + 6 > stream.Length)
            {
                return 0;
            }

            stream.Position = peOffset;
            // PE signature check as specified by the PE format. The machine field immediately
            // follows it.
            if (reader.ReadUInt32() != 0x00004550)
            {
                return 0;
            }

            return reader.ReadUInt16();
        }
        catch
        {
            return 0;
        }
    }
}

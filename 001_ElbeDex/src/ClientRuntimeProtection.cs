/*
 * Hardens a Windows client installation. One path edits the DACL of a running process so the
 * built-in Users group is denied termination, suspend/resume and memory-write rights. Another
 * replaces the ACLs of the install folder and everything under it with explicit SYSTEM and
 * Administrators full control, plus a Users grant whose breadth depends on the mode. A third opens
 * known runtime files read-only and keeps the handles open until the returned object is disposed.
 * The first two report failures through ClientRuntimeProtectionResult instead of throwing.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Npgsql;

namespace ElbeDex;

public sealed record ClientRuntimeProtectionResult(bool Success, string Message)
{
    public static ClientRuntimeProtectionResult Ok(string message) => new(true, message);

    public static ClientRuntimeProtectionResult Failed(string message) => new(false, message);
}

public static class ClientRuntimeProtection
{
    private const uint ProcessTerminate = 0x0001;
    private const uint ProcessVmOperation = 0x0008;
    private const uint ProcessVmWrite = 0x0020;
    private const uint ProcessSuspendResume = 0x0800;
    /// <summary>
    /// Combined access mask written into the single deny entry for the Users group.
    /// </summary>
    private const uint DeniedStandardUserProcessRights = ProcessTerminate | ProcessVmOperation | ProcessVmWrite | ProcessSuspendResume;
    /// <summary>
    /// Selects only the DACL in the Get/SetSecurityInfo calls, so owner, group and SACL are neither
    /// read nor changed.
    /// </summary>
    private const uint DaclSecurityInformation = 0x0004;

    /// <summary>
    /// Looked up directly under the install root by HoldCriticalRuntimeFileLocks; names that do not
    /// exist there are skipped.
    /// </summary>
    private static readonly string[] CriticalRuntimeFileNames =
    [
        "PcCafeClient.exe",
        "PcCafeClient.dll",
        "PcCafeClient.deps.json",
        "PcCafeClient.runtimeconfig.json",
        "PcCafeClientWatchdog.exe",
        "PcCafeClientWatchdog.dll",
        "PcCafeClientWatchdog.deps.json",
        "PcCafeClientWatchdog.runtimeconfig.json",
        "PcCafeKiosk.exe",
        "PcCafeKiosk.dll",
        "PcCafeKiosk.deps.json",
        "PcCafeKiosk.runtimeconfig.json",
        "PcCafeKioskWatchdog.exe",
        "PcCafeKioskWatchdog.dll",
        "PcCafeKioskWatchdog.deps.json",
        "PcCafeKioskWatchdog.runtimeconfig.json",
        "ElbeDex.dll"
    ];

    public static ClientRuntimeProtectionResult ProtectCurrentProcessFromStandardUserTermination()
    {
        // The Process wrapper is disposed after the call; its handle is only needed while the DACL
        // is rewritten.
        using var process = Process.GetCurrentProcess();
        return ProtectProcessFromStandardUserTermination(process);
    }

    public static ClientRuntimeProtectionResult ProtectProcessFromStandardUserTermination(Process process)
    {
        // The platform check comes before the null check, so a null process on another OS gives a
        // failure result rather than an exception.
        if (!OperatingSystem.IsWindows()) return ClientRuntimeProtectionResult.Failed("Process protection is only supported on Windows.");
        ArgumentNullException.ThrowIfNull(process);

        var securityDescriptor = IntPtr.Zero;
        var newDacl = IntPtr.Zero;
        var usersSidPtr = IntPtr.Zero;

        try
        {
            // The SID is copied into unmanaged memory because the Trustee struct carries it as a
            // raw pointer; the memory is freed in the finally block.
            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var sidBytes = new byte[usersSid.BinaryLength];
            usersSid.GetBinaryForm(sidBytes, 0);
            usersSidPtr = Marshal.AllocHGlobal(sidBytes.Length);
            Marshal.Copy(sidBytes, 0, usersSidPtr, sidBytes.Length);

            // oldDacl points inside securityDescriptor, so the descriptor must stay allocated
            // until SetEntriesInAcl has used it; it is freed only in the finally block.
            var result = GetSecurityInfo(
                process.Handle,
                SeObjectType.KernelObject,
                DaclSecurityInformation,
                out _,
                out _,
                out var oldDacl,
                out _,
                out securityDescriptor);

            // These advapi32 functions return a Win32 error code directly, with 0 meaning success,
            // so the last-error value is not consulted.
            if (result != 0) return ClientRuntimeProtectionResult.Failed($"GetSecurityInfo failed: {result}");

            // A single deny entry with no inheritance flags, aimed at the well-known Users group.
            var denyRule = new ExplicitAccess
            {
                grfAccessPermissions = DeniedStandardUserProcessRights,
                grfAccessMode = AccessMode.DenyAccess,
                grfInheritance = 0,
                Trustee = new Trustee
                {
                    pMultipleTrustee = IntPtr.Zero,
                    MultipleTrusteeOperation = 0,
                    TrusteeForm = TrusteeForm.Sid,
                    TrusteeType = TrusteeType.WellKnownGroup,
                    ptstrName = usersSidPtr
                }
            };

            // SetEntriesInAcl merges the deny entry with the existing DACL into a newly allocated
            // ACL that must be released with LocalFree.
            var aclResult = SetEntriesInAcl(1, ref denyRule, oldDacl, out newDacl);
            if (aclResult != 0 || newDacl == IntPtr.Zero) return ClientRuntimeProtectionResult.Failed($"SetEntriesInAcl failed: {aclResult}");

            // Owner, group and SACL are passed as zero and are untouched, because only the DACL
            // flag is set.
            var setResult = SetSecurityInfo(
                process.Handle,
                SeObjectType.KernelObject,
                DaclSecurityInformation,
                IntPtr.Zero,
                IntPtr.Zero,
                newDacl,
                IntPtr.Zero);

            return setResult == 0
                ? ClientRuntimeProtectionResult.Ok("Process terminate right was denied for standard users.")
                : ClientRuntimeProtectionResult.Failed($"SetSecurityInfo failed: {setResult}");
        }
        catch (Exception ex)
        {
            // Exceptions such as an exited process or an invalid handle are turned into a failure
            // result instead of propagating.
            return ClientRuntimeProtectionResult.Failed(ex.Message);
        }
        finally
        {
            // Each buffer is released only if it was allocated, so an early return or an exception
            // at any step leaks nothing.
            if (newDacl != IntPtr.Zero) LocalFree(newDacl);
            if (securityDescriptor != IntPtr.Zero) LocalFree(securityDescriptor);
            if (usersSidPtr != IntPtr.Zero) Marshal.FreeHGlobal(usersSidPtr);
        }
    }

    public static ClientRuntimeProtectionResult ApplyInstallDirectoryProtection(
        string installDirectory,
        ClientRuntimeProtectionMode mode)
    {
        if (!OperatingSystem.IsWindows()) return ClientRuntimeProtectionResult.Failed("Install directory protection is only supported on Windows.");
        // A blank path or a missing folder fails before any ACL is touched.
        if (string.IsNullOrWhiteSpace(installDirectory) || !Directory.Exists(installDirectory))
            return ClientRuntimeProtectionResult.Failed("Install directory does not exist.");

        try
        {
            var root = Path.GetFullPath(installDirectory);
            // The root is secured first, then every subdirectory, then every file. If a later step
            // throws, the earlier changes remain in place.
            ApplyDirectorySecurity(root, mode);

            // Errors from enumerating directories propagate to the catch below and produce a
            // failure result.
            foreach (var directory in SafeEnumerateDirectories(root))
                ApplyDirectorySecurity(directory, mode);

            // Errors from enumerating files are swallowed into an empty list, so success can be
            // reported even though no file ACL was changed.
            foreach (var file in SafeEnumerateFiles(root))
                ApplyFileSecurity(file, mode);

            return ClientRuntimeProtectionResult.Ok($"Install directory protection applied. Mode={mode}");
        }
        catch (Exception ex)
        {
            return ClientRuntimeProtectionResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Returns a shared no-op disposable when the folder is missing or no file could be opened.
    /// Callers must dispose the result to release the handles.
    /// </summary>
    public static IDisposable HoldCriticalRuntimeFileLocks(string installDirectory)
    {
        if (string.IsNullOrWhiteSpace(installDirectory) || !Directory.Exists(installDirectory))
            return EmptyDisposable.Instance;

        var streams = new List<FileStream>();
        var root = Path.GetFullPath(installDirectory);
        foreach (var fileName in CriticalRuntimeFileNames)
        {
            var path = Path.Combine(root, fileName);
            if (!File.Exists(path)) continue;
            try
            {
                // The read share with delete lets other processes read, delete or rename these
                // files, but not open them for writing, while the handle is held.
                streams.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete));
            }
            catch
            {
            }
        }

        return streams.Count == 0 ? EmptyDisposable.Instance : new FileLockLease(streams);
    }

    /// <summary>
    /// Owns the opened streams until Dispose; each close is attempted separately so one failure
    /// does not leave the others open.
    /// </summary>
    private sealed class FileLockLease : IDisposable
    {
        private readonly IReadOnlyList<FileStream> _streams;

        public FileLockLease(IReadOnlyList<FileStream> streams)
        {
            _streams = streams;
        }

        public void Dispose()
        {
            foreach (var stream in _streams)
            {
                try { stream.Dispose(); } catch { }
            }
        }
    }

    private sealed class EmptyDisposable : IDisposable
    {
        public static EmptyDisposable Instance { get; } = new();
        public void Dispose() { }
    }

    /// <summary>
    /// Reparse points are skipped so a link cannot carry ACL changes to a target elsewhere. Paths
    /// whose attributes cannot be read are skipped as well.
    /// </summary>
    private static void ApplyDirectorySecurity(string path, ClientRuntimeProtectionMode mode)
    {
        if (IsReparsePoint(path)) return;
        var info = new DirectoryInfo(path);
        var security = new DirectorySecurity();
        // Inheritance is blocked and inherited entries are discarded, so the resulting DACL holds
        // exactly the three allow rules added below.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        AddDirectoryRule(security, WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
        AddDirectoryRule(security, WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);
        AddDirectoryRule(security, WellKnownSidType.BuiltinUsersSid, ResolveUserDirectoryRights(mode));
        info.SetAccessControl(security);
    }

    private static void ApplyFileSecurity(string path, ClientRuntimeProtectionMode mode)
    {
        if (IsReparsePoint(path)) return;
        var info = new FileInfo(path);
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        AddFileRule(security, WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
        AddFileRule(security, WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);
        AddFileRule(security, WellKnownSidType.BuiltinUsersSid, ResolveUserFileRights(mode));
        info.SetAccessControl(security);
    }

    /// <summary>
    /// Update mode lets Users create, append, write attributes and delete in addition to listing
    /// and executing; any other mode grants only read, list, execute and permission reading.
    /// </summary>
    private static FileSystemRights ResolveUserDirectoryRights(ClientRuntimeProtectionMode mode)
    {
        return mode == ClientRuntimeProtectionMode.Update
            ? FileSystemRights.ListDirectory
              | FileSystemRights.CreateFiles
              | FileSystemRights.AppendData
              | FileSystemRights.ReadExtendedAttributes
              | FileSystemRights.WriteExtendedAttributes
              | FileSystemRights.ExecuteFile
              | FileSystemRights.ReadAttributes
              | FileSystemRights.WriteAttributes
              | FileSystemRights.Delete
              | FileSystemRights.ReadPermissions
              | FileSystemRights.Synchronize
            : FileSystemRights.ListDirectory
              | FileSystemRights.ReadExtendedAttributes
              | FileSystemRights.ExecuteFile
              | FileSystemRights.ReadAttributes
              | FileSystemRights.ReadPermissions
              | FileSystemRights.Synchronize;
    }

    /// <summary>
    /// Same flag sets as for directories. On a file, ListDirectory, CreateFiles and AppendData
    /// share their values with ReadData, WriteData and append rights, so Update mode lets Users
    /// read and write file contents.
    /// </summary>
    private static FileSystemRights ResolveUserFileRights(ClientRuntimeProtectionMode mode)
    {
        return mode == ClientRuntimeProtectionMode.Update
            ? FileSystemRights.ListDirectory
              | FileSystemRights.CreateFiles
              | FileSystemRights.AppendData
              | FileSystemRights.ReadExtendedAttributes
              | FileSystemRights.WriteExtendedAttributes
              | FileSystemRights.ExecuteFile
              | FileSystemRights.ReadAttributes
              | FileSystemRights.WriteAttributes
              | FileSystemRights.Delete
              | FileSystemRights.ReadPermissions
              | FileSystemRights.Synchronize
            : FileSystemRights.ListDirectory
              | FileSystemRights.ReadExtendedAttributes
              | FileSystemRights.ExecuteFile
              | FileSystemRights.ReadAttributes
              | FileSystemRights.ReadPermissions
              | FileSystemRights.Synchronize;
    }

    /// <summary>
    /// Container and object inheritance make the rules flow to files and folders created later, so
    /// new files under an Update-mode folder receive the Users grant.
    /// </summary>
    private static void AddDirectoryRule(DirectorySecurity security, WellKnownSidType sidType, FileSystemRights rights)
    {
        var sid = new SecurityIdentifier(sidType, null);
        security.AddAccessRule(new FileSystemAccessRule(
            sid,
            rights,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
    }

    /// <summary>
    /// File rules carry no inheritance flags because files have no children.
    /// </summary>
    private static void AddFileRule(FileSecurity security, WellKnownSidType sidType, FileSystemRights rights)
    {
        var sid = new SecurityIdentifier(sidType, null);
        security.AddAccessRule(new FileSystemAccessRule(
            sid,
            rights,
            InheritanceFlags.None,
            PropagationFlags.None,
            AccessControlType.Allow));
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string root)
    {
        // The listing is materialised before any subfolder changes; an enumeration error is
        // passed on, so the caller reports a failure.
        return Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
            .Where(path => !IsReparsePoint(path))
            .ToArray();
    }

    /// <summary>
    /// Unlike the directory listing, any enumeration error yields an empty array here, leaving
    /// every file untouched.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateFiles(string root)
    {
        try
        {
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(path => !IsReparsePoint(path))
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Any failure to read attributes returns true, so callers treat unreadable or vanished paths
    /// as reparse points and skip them.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            var attr = File.GetAttributes(path);
            return (attr & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return true;
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern uint GetSecurityInfo(
        IntPtr handle,
        SeObjectType objectType,
        uint securityInfo,
        out IntPtr owner,
        out IntPtr group,
        out IntPtr dacl,
        out IntPtr sacl,
        out IntPtr securityDescriptor);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern uint SetSecurityInfo(
        IntPtr handle,
        SeObjectType objectType,
        uint securityInfo,
        IntPtr owner,
        IntPtr group,
        IntPtr dacl,
        IntPtr sacl);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint SetEntriesInAcl(
        int countOfExplicitEntries,
        ref ExplicitAccess explicitEntries,
        IntPtr oldAcl,
        out IntPtr newAcl);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Numeric values must match the native SE_OBJECT_TYPE enum; KernelObject (6) is used for the
    /// process handle.
    /// </summary>
    private enum SeObjectType
    {
        Unknown = 0,
        FileObject = 1,
        Service = 2,
        Printer = 3,
        RegistryKey = 4,
        LmShare = 5,
        KernelObject = 6
    }

    private enum AccessMode
    {
        NotUsedAccess = 0,
        GrantAccess = 1,
        SetAccess = 2,
        DenyAccess = 3,
        RevokeAccess = 4,
        SetAuditSuccess = 5,
        SetAuditFailure = 6
    }

    /// <summary>
    /// Values must match native TRUSTEE_FORM, where Sid is 0 even though it is declared second.
    /// </summary>
    private enum TrusteeForm
    {
        Name = 1,
        Sid = 0,
        ObjectsAndSid = 2,
        ObjectsAndName = 3
    }

    private enum TrusteeType
    {
        Unknown = 0,
        User = 1,
        Group = 2,
        Domain = 3,
        Alias = 4,
        WellKnownGroup = 5,
        Deleted = 6,
        Invalid = 7,
        Computer = 8
    }

    /// <summary>
    /// Field order and sizes must match the native TRUSTEE layout for marshalling to
    /// SetEntriesInAcl.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Trustee
    {
        public IntPtr pMultipleTrustee;
        public int MultipleTrusteeOperation;
        public TrusteeForm TrusteeForm;
        public TrusteeType TrusteeType;
        public IntPtr ptstrName;
    }

    /// <summary>
    /// Must mirror the native EXPLICIT_ACCESS layout, with the trustee embedded by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ExplicitAccess
    {
        public uint grfAccessPermissions;
        public AccessMode grfAccessMode;
        public uint grfInheritance;
        public Trustee Trustee;
    }
}

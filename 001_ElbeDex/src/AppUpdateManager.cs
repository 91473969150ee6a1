/*
 * Finds, downloads, verifies and launches installation of application updates, taking them either
 * from a site update server (CounterServerClient) or from a central server (CentralServerClient),
 * and runs background loops that repeat those attempts. Each start path runs the same chain:
 * normalize the app id, check the skip gates, read the install's own manifest, fetch the remote
 * one, compare versions, and check the signature and any pinned build. It then takes a per-install
 * lease, downloads and verifies the package, opens the install folder for update, and writes and
 * starts a PowerShell installer that takes over the lease. A Started or true result means the
 * installer is waiting for this process to exit, so the caller must shut down next. Static state
 * shared across calls includes the process start time behind the skip window and the set of
 * monitors already running.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Holds no per-update instance state; every call builds its own server client, lease, options and
/// download path, so concurrent calls for different apps meet only in the static fields below and
/// the log file.
/// </summary>
public static class AppUpdateManager
{
    /// <summary>
    /// Pause between background attempts when a monitor is started without an interval; both
    /// StartBackgroundUpdateMonitor and StartCentralServerBackgroundUpdateMonitor fall back to it,
    /// and it also spaces the retries after a deferred or failed attempt.
    /// </summary>
    private static readonly TimeSpan DefaultBackgroundUpdateInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The installer script relaunches the app, updated or not, with this argument, so the fresh
    /// process does not immediately start another update; ShouldSkipAutoUpdate honors it only
    /// inside CommandLineSkipArgumentWindow after process start.
    /// </summary>
    private const string SkipUpdateArgument = "--skip-auto-update";
    /// <summary>
    /// Unlike the argument, this variable has no time limit and IgnoreCommandLineSkipArgument does
    /// not override it, so it stops every start path including the background monitors; only the
    /// exact value 1 counts.
    /// </summary>
    private const string SkipUpdateEnvironmentVariable = "PCCAFE_SKIP_AUTO_UPDATE";
    /// <summary>
    /// The installer script writes a file with this same name into the install folder before
    /// copying and deletes it only after every file was copied and verified; the script spells the
    /// name out itself, so both must change together. While it exists LoadLocalManifest reports no
    /// manifest and HasActiveUpdateForInstallDirectory reports an update in progress.
    /// </summary>
    internal const string IncompleteInstallFileName = ".pccafe-update-incomplete";
    // A stale launcher shortcut argument must not silently disable every future update.
    private static readonly TimeSpan CommandLineSkipArgumentWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Read once when the type is first used. If the process start time cannot be read the fallback
    /// is the current time, so the skip window then counts from the first use of this class instead
    /// of from launch.
    /// </summary>
    private static readonly DateTime ProcessStartedUtc = ResolveProcessStartedUtc();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when
    /// app-update.local.json is read.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    // Serialize job-level starts only. Install payload mutation uses RestartManager
    // locks plus bounded process-scoped retries; holding this monitor for that
    // whole window wedged startup watchdogs whenever a prior attempt was slow.
    private static readonly object MonitorGate = new();
    /// <summary>
    /// Keys are normalized app ids for site-server monitors and the fixed key server:central for
    /// the central monitor. Nothing removes an entry, so a second start call for the same key
    /// returns at once for the rest of the process lifetime, even with different arguments. The set
    /// is case-insensitive, so ids differing only in case share one monitor.
    /// </summary>
    private static readonly HashSet<string> ActiveMonitors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Startup entry: the same as TryBeginUpdate with no options, so the command-line skip argument
    /// is honored, the running executable and its folder are the target, no progress is reported
    /// and no version is pinned.
    /// </summary>
    public static bool TryBeginStartupUpdate(string appId, string displayName, out string statusMessage)
    {
        return TryBeginUpdate(appId, displayName, null, out statusMessage);
    }

    /// <summary>
    /// Read-only availability check against the site server: it never takes a lease or downloads.
    /// True only when the remote manifest is newer than the recorded install and its signature is
    /// valid for this app id; that manifest is then returned so a caller can show it and later pin
    /// it through RequiredVersion.
    /// </summary>
    public static bool TryCheckUpdateAvailable(
        string appId,
        string displayName,
        AppUpdateStartOptions? options,
        out AppUpdateManifestSnapshot? remoteManifest,
        out string statusMessage)
    {
        // Outputs are reset first so every early return leaves them null and empty.
        remoteManifest = null;
        statusMessage = string.Empty;

        try
        {
            var normalizedAppId = AppUpdateIds.Normalize(appId);
            // A blank id or an active skip gate returns false with an empty status, so the caller
            // cannot tell a skip from an up-to-date result on this path.
            if (string.IsNullOrWhiteSpace(normalizedAppId) || ShouldSkipAutoUpdate(options?.IgnoreCommandLineSkipArgument == true))
            {
                return false;
            }

            // Reads the running app's own folder; options.InstallDirectory is not consulted on
            // this check path, unlike TryBeginUpdate.
            var installDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var localManifest = LoadLocalManifest(installDirectory, normalizedAppId);
            var serverClient = CreateUpdateServerClient(options);
            // Passed by ref so that, after an authorization failure, the retry can swap in a
            // client built from a freshly provided connection profile.
            var loadedManifest = LoadRemoteManifestWithProfileRefresh(normalizedAppId, displayName, options, ref serverClient);
            // A missing remote manifest produces the same message as an install that is already
            // current.
            if (loadedManifest is null || !IsRemoteNewer(loadedManifest, localManifest))
            {
                statusMessage = "Latest version is already installed.";
                return false;
            }

            // A newer manifest that fails the signature or app-id check is not offered, so a
            // caller cannot pin a build that would be rejected at install time.
            if (!VerifyPackageSignature(loadedManifest, normalizedAppId))
            {
                statusMessage = "업데이트 서명 또는 프로그램 종류 검증에 실패했습니다.";
                return false;
            }

            // The manifest leaves the method only on this success path.
            remoteManifest = loadedManifest;
            statusMessage = displayName + " update available: " + loadedManifest.Version;
            return true;
        }
        catch (Exception exception)
        {
            // The full exception goes to the log while the caller gets only its message; the
            // result is the same false as any no-update case.
            statusMessage = displayName + " update check failed: " + exception.Message;
            AppendUpdateLog($"{displayName} update availability check failed: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Site-server update. Returns true only after the installer script has started and taken over
    /// the lease, at which point the caller must exit. Package verification failures and exceptions
    /// return false with an empty status and are reported only through progress and the log.
    /// </summary>
    public static bool TryBeginUpdate(string appId, string displayName, AppUpdateStartOptions? options, out string statusMessage)
    {
        statusMessage = string.Empty;

        try
        {
            // Normalization comes before any comparison, so the literal client checks below see
            // the canonical id.
            var normalizedAppId = AppUpdateIds.Normalize(appId);
            // Client updates wait while a PC check is active. This first gate runs before any
            // network work; the same concern is checked again against the install folder below and
            // once more, under a held activity lease, when the installer starts.
            if (normalizedAppId == "client" && PcCheckRuntime.IsActive)
            {
                statusMessage = "PC 점검 준비 또는 실행 중이어서 클라이언트 업데이트를 연기했습니다.";
                ReportProgress(options, statusMessage, 0, false);
                AppendUpdateLog(statusMessage);
                return false;
            }
            // The status names the gate from DescribeAutoUpdateGate; a blank app id also lands
            // here and then shows gate=open.
            if (string.IsNullOrWhiteSpace(normalizedAppId) || ShouldSkipAutoUpdate(options?.IgnoreCommandLineSkipArgument == true))
            {
                statusMessage = displayName + " auto-update skipped: gate=" + DescribeAutoUpdateGate();
                return false;
            }

            // Progress percentages rise through fixed stages: 5 checking, 12 found, 18 to 78
            // downloading, 82 verifying, 90 preparing, 98 installer started; 100 marks a terminal
            // state, success or not.
            ReportProgress(options, "업데이트 확인 중", 5, false);
            // The target may be another program's executable passed in options, so one process can
            // update a separate install.
            var executablePath = ResolveTargetExecutablePath(options);
            // A target missing on disk can be neither relaunched nor matched to its processes, so
            // the attempt is skipped.
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                statusMessage = displayName + " auto-update skipped: target executable missing";
                return false;
            }

            // The folder comes from options.InstallDirectory or, without it, from this process's
            // base directory; the executable path does not influence it.
            var installDirectory = ResolveInstallDirectory(options, executablePath);
            // Second PC-check gate, now tied to the resolved install folder: a check engine
            // running from that folder defers the client update.
            if (normalizedAppId == "client" && PcCheckRuntime.IsEngineProcessRunning(installDirectory))
            {
                statusMessage = "PC 점검 프로그램이 실행 중이어서 클라이언트 업데이트를 연기했습니다.";
                ReportProgress(options, statusMessage, 0, false);
                AppendUpdateLog(statusMessage);
                return false;
            }
            // Defaults to the executable's file name without extension; the installer script uses
            // it, with the path and companion names, to find processes to stop.
            var targetProcessName = ResolveTargetProcessName(options, executablePath);
            // Null here (no manifest, a foreign manifest, or an interrupted install) makes any
            // remote manifest count as newer.
            var localManifest = LoadLocalManifest(installDirectory, normalizedAppId);
            // Built from the profile provider, then the static profile, then the default
            // constructor when neither gives a profile.
            var serverClient = CreateUpdateServerClient(options);
            // One retry after a token refresh if the first fetch fails with an authorization
            // error.
            var remoteManifest = LoadRemoteManifestWithProfileRefresh(normalizedAppId, displayName, options, ref serverClient);
            // ForceInstall lets a repair reinstall a build that is not newer; without it an equal
            // or older remote stops the attempt.
            var force = options?.ForceInstall == true;
            // Both a missing remote manifest and a current install end here; the status text tells
            // them apart and shows unknown for a missing local version.
            if (remoteManifest is null || (!force && !IsRemoteNewer(remoteManifest, localManifest)))
            {
                ReportProgress(options, "최신 버전을 사용 중입니다.", 100, false);
                statusMessage = remoteManifest is not null
                    ? $"{displayName} is up to date ({localManifest?.Version ?? "unknown"} vs {remoteManifest.Version})."
                    : displayName + " update manifest unavailable.";
                return false;
            }

            // "이 버전으로 업데이트" must install exactly the build the operator saw. If another
            // release was published between the availability check and the button press, installing
            // the newer one would contradict the confirmation dialog.
            var requiredVersion = (options?.RequiredVersion ?? string.Empty).Trim();
            // The pin is trimmed and compared case-insensitively; an empty RequiredVersion turns
            // it off. This site path pins the version only, while the central paths also compare
            // the artifact hash through MatchesRequiredPackage.
            if (requiredVersion.Length > 0 &&
                !string.Equals((remoteManifest.Version ?? string.Empty).Trim(), requiredVersion, StringComparison.OrdinalIgnoreCase))
            {
                statusMessage = $"서버의 업데이트 버전이 확인한 버전({requiredVersion})과 달라졌습니다({remoteManifest.Version}). 다시 시도해 주세요.";
                ReportProgress(options, statusMessage, 100, true, remoteManifest);
                AppendUpdateLog(displayName + " update skipped: " + statusMessage);
                return false;
            }

            // Signature is mandatory for every app. Version and artifact checks still
            // run below before the installer is allowed to replace the install folder.
            if (!VerifyPackageSignature(remoteManifest, normalizedAppId))
            {
                statusMessage = "업데이트 서명 또는 프로그램 종류 검증에 실패했습니다.";
                ReportProgress(options, statusMessage, 100, true, remoteManifest);
                return false;
            }

            // Wording only: a forced run on a build that is not newer is shown as a repair
            // install; the steps that follow are identical.
            var progressMessage = force && !IsRemoteNewer(remoteManifest, localManifest)
                ? "버전 " + remoteManifest.Version + " 복구 설치 준비"
                : "새 버전 " + remoteManifest.Version + " 발견";
            ReportProgress(options, progressMessage, 12, true, remoteManifest);
            // Taken only after the manifest passed its checks, so a rejected manifest never holds
            // the lock. Disposed when this method returns, by which point StartUpdaterScript has
            // handed it to the installer.
            using var updateLease = TryAcquireUpdateRunLease(normalizedAppId, displayName, installDirectory, options);
            // Null covers both an update already running for this app and install folder and a
            // lock file that cannot be opened.
            if (updateLease is null)
            {
                statusMessage = displayName + " update lease unavailable (another update active or lock inaccessible).";
                return false;
            }

            // Download with at most one retry after a token refresh; a second failure, or any
            // failure that is not an authorization error, goes to the catch below.
            var packagePath = DownloadPackageWithProfileRefresh(displayName, options, ref serverClient, remoteManifest);

            ReportProgress(options, "업데이트 파일 확인 중", 82, true, remoteManifest);
            // Checks the downloaded file against the signed manifest for this app id. On failure
            // the file stays where it is; the next attempt deletes it before downloading again.
            if (!VerifyPackage(remoteManifest, packagePath, normalizedAppId))
            {
                AppendUpdateLog(displayName + " update package hash mismatch: " + packagePath);
                ReportProgress(options, "업데이트 파일 검증 실패", 100, true, remoteManifest);
                return false;
            }

            ReportProgress(options, "업데이트 설치 준비 중", 90, true, remoteManifest);
            // Runs the caller's BeforeInstallerStart hook first, then opens protected client and
            // kiosk folders for writing. A throwing hook aborts through the catch below before any
            // ACL change and before any installer exists.
            PrepareInstallDirectoryForUpdate(displayName, installDirectory, options, normalizedAppId);
            // If the script cannot be written or started, no-relaunch runs get their folder
            // protection restored before the error surfaces.
            StartUpdaterScriptOrRestoreProtection(displayName, normalizedAppId, installDirectory, packagePath, executablePath, targetProcessName, remoteManifest, options, updateLease);

            // Reaching this point means the installer holds the lease and waits for this process
            // to exit.
            statusMessage = displayName + " update started: " + remoteManifest.Version;
            AppendUpdateLog(statusMessage);
            // The final message depends on SkipRelaunchAfterInstall because the installer then
            // only replaces files and leaves the app closed.
            ReportProgress(
                options,
                (options?.SkipRelaunchAfterInstall == true ? "설치 창에서 파일을 교체합니다. 프로그램은 다시 실행하지 않습니다." : "프로그램을 재시작하여 업데이트를 적용합니다."),
                98,
                true,
                remoteManifest);
            return true;
        }
        catch (Exception exception)
        {
            // Covers network, download, hook and installer-start failures alike; the status stays
            // empty and the message goes to progress and the log.
            AppendUpdateLog($"{displayName} update check failed: {exception}");
            ReportProgress(options, "업데이트 실패: " + exception.Message, 100, true);
            return false;
        }
    }

    /// <summary>
    /// Boolean wrapper over BeginCentralServerUpdate. Up-to-date, busy and skipped outcomes clear
    /// the status, so a non-empty message after false signals a failure, a deferral, an unavailable
    /// server or a changed version.
    /// </summary>
    public static bool TryBeginCentralServerUpdate(bool includeManualDeployment, AppUpdateStartOptions? options, out string statusMessage)
    {
        var outcome = BeginCentralServerUpdate(includeManualDeployment, options, out statusMessage);
        if (outcome is AppUpdateAttemptOutcome.UpToDate or AppUpdateAttemptOutcome.Busy or AppUpdateAttemptOutcome.Skipped)
        {
            statusMessage = string.Empty;
        }
        return outcome == AppUpdateAttemptOutcome.Started;
    }

    /// <summary>
    /// Like <see cref="TryBeginCentralServerUpdate"/>, but tells the caller whether
    /// a genuine installer start failure happened instead of collapsing "up to date",
    /// "lease busy" and "deferred" into the same false.
    /// </summary>
    public static AppUpdateAttemptOutcome BeginCentralServerUpdate(bool includeManualDeployment, AppUpdateStartOptions? options, out string statusMessage)
    {
        statusMessage = string.Empty;

        try
        {
            // Same environment and command-line gates as the site path; the background monitor
            // sets IgnoreCommandLineSkipArgument, so only the environment variable stops it.
            if (ShouldSkipAutoUpdate(options?.IgnoreCommandLineSkipArgument == true))
            {
                statusMessage = "DB Server auto-update skipped: gate=" + DescribeAutoUpdateGate();
                return AppUpdateAttemptOutcome.Skipped;
            }

            ReportProgress(options, "중앙 패치 확인 중", 5, false);
            // The "server" app id is the DB Server: a normal AppData install with one
            // executable in its own folder.
            var executablePath = Environment.ProcessPath;
            // Without a resolvable own executable there is nothing to relaunch, so this is Failed
            // rather than Skipped.
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                statusMessage = "DB Server executable was not found.";
                return AppUpdateAttemptOutcome.Failed;
            }

            // Options can still override the folder and process name even though the executable is
            // this process.
            var installDirectory = ResolveInstallDirectory(options, executablePath);
            var targetProcessName = ResolveTargetProcessName(options, executablePath);
            // The local manifest is read under the fixed id server regardless of options, matching
            // the fixed id used for signature, lease and package checks below.
            var localManifest = LoadLocalManifest(installDirectory, "server");
            // The background monitor passes its own client; otherwise a default one is built, and
            // a disabled integration reports Unavailable rather than Failed.
            var centralClient = options?.CentralClient ?? new CentralServerClient();
            if (!centralClient.IsEnabled)
            {
                statusMessage = "Central server integration is disabled.";
                return AppUpdateAttemptOutcome.Unavailable;
            }

            // The server receives the local manifest and whether manually deployed patches count;
            // only the Manifest of its answer is used, and a null answer or a null Manifest both
            // mean there is nothing to install.
            var remoteManifest = centralClient.LoadServerPatchManifest(includeManualDeployment, localManifest)?.Manifest;
            if (remoteManifest is null || !IsRemoteNewer(remoteManifest, localManifest))
            {
                ReportProgress(options, "최신 DB 서버 버전을 사용 중입니다.", 100, false);
                // ResolveNoNewerOutcome chooses between UpToDate, VersionChanged and Unavailable,
                // so a caller that pinned a build learns whether that build is still obtainable.
                return ResolveNoNewerOutcome(remoteManifest, localManifest, options, out statusMessage);
            }

            // The update offer names a specific build; only that build may be installed, never whatever else the server holds.
            if (!MatchesRequiredPackage(remoteManifest, options))
            {
                statusMessage = $"서버가 내주는 DB 서버 버전({remoteManifest.Version})이 요청한 버전({options?.RequiredVersion})과 다릅니다.";
                ReportProgress(options, statusMessage, 100, true, remoteManifest);
                AppendUpdateLog("DB Server update skipped: " + statusMessage);
                return AppUpdateAttemptOutcome.VersionChanged;
            }

            // Signature and app id are checked against the fixed id server, so a manifest for
            // another app is rejected here.
            if (!VerifyPackageSignature(remoteManifest, "server"))
            {
                statusMessage = "DB 서버 업데이트 서명 또는 프로그램 종류 검증에 실패했습니다.";
                ReportProgress(options, statusMessage, 100, true, remoteManifest);
                return AppUpdateAttemptOutcome.Failed;
            }

            ReportProgress(options, "DB 서버 새 버전 " + remoteManifest.Version + " 발견", 12, true, remoteManifest);
            // The lease key is the fixed id server plus this install folder, so two DB Server
            // central updates of one folder cannot run together; the second gets Busy, not Failed.
            using var updateLease = TryAcquireUpdateRunLease("server", "DB Server", installDirectory, options);
            if (updateLease is null)
            {
                statusMessage = "DB Server update lease unavailable (another update active or lock inaccessible).";
                return AppUpdateAttemptOutcome.Busy;
            }

            // Downloads the package of exactly this manifest; the progress wording changes if the
            // first transfer route fails and the central copy is requested.
            var packagePath = DownloadCentralPackage(centralClient, remoteManifest, options);

            ReportProgress(options, "중앙 패치 파일 확인 중", 82, true, remoteManifest);
            if (!VerifyPackage(remoteManifest, packagePath, "server"))
            {
                AppendUpdateLog("DB Server update package hash mismatch: " + packagePath);
                ReportProgress(options, "중앙 패치 파일 검증 실패", 100, true, remoteManifest);
                statusMessage = "DB 서버 업데이트 파일 검증에 실패했습니다.";
                return AppUpdateAttemptOutcome.Failed;
            }

            ReportProgress(options, "DB 서버 업데이트 설치 준비 중", 90, true, remoteManifest);
            PrepareInstallDirectoryForUpdate("DB Server", installDirectory, options, "server");
            // Server folders are not ACL-protected (UsesProtectedInstallDirectory), so there is no
            // protection to restore and the script is started directly rather than through
            // StartUpdaterScriptOrRestoreProtection.
            var scriptPath = WriteUpdaterScript("server");
            StartUpdaterScript(scriptPath, installDirectory, packagePath, executablePath, targetProcessName, remoteManifest, options, updateLease);
            statusMessage = "DB Server update started: " + remoteManifest.Version;
            AppendUpdateLog(statusMessage);
            ReportProgress(options, "DB 서버를 다시 시작해 업데이트를 적용합니다.", 98, true, remoteManifest);
            return AppUpdateAttemptOutcome.Started;
        }
        catch (Exception exception) when (IsDeferral(exception, out var deferralMessage))
        {
            // An AppUpdateDeferredException anywhere in the inner-exception chain makes this a
            // deferral instead of a failure; the filter decides before the general catch below is
            // considered.
            AppendUpdateLog("DB Server central update deferred: " + deferralMessage);
            ReportProgress(options, deferralMessage, 100, true);
            statusMessage = deferralMessage;
            return AppUpdateAttemptOutcome.Deferred;
        }
        catch (Exception exception)
        {
            // Any other exception is Failed; the full exception goes to the log and only its
            // message to the caller.
            AppendUpdateLog($"DB Server central update check failed: {exception}");
            ReportProgress(options, "DB 서버 업데이트 실패: " + exception.Message, 100, true);
            statusMessage = "DB Server central update failed: " + exception.Message;
            return AppUpdateAttemptOutcome.Failed;
        }
    }

    /// <summary>
    /// True when the installed build already satisfies a required build identity.
    /// </summary>
    /// <remarks>
    /// Version equality alone is not enough: the central server's patch policy can point at
    /// the same version with a different artifact. A satisfied requirement must then come from
    /// another source than the changed server decision, or the apply would restart the
    /// application without installing the approved build. The artifact check leaves "server
    /// holds something different" to the individual deployment, which decides what a mismatch
    /// means there, and it never fails for an install that cannot report a hash.
    /// </remarks>
    public static bool IsInstalledAtLeastRequired(AppUpdateManifestSnapshot? installed, string? requiredVersion, string? requiredSha256)
    {
        // Worked cases with required version 1.2.0: installed 1.3 compares as newer and passes;
        // installed 1.1.9 fails; installed 1.2.0 passes unless both a required hash and an
        // installed hash are present and differ, compared trimmed and case-insensitively.
        var normalizedVersion = (requiredVersion ?? string.Empty).Trim();
        if (normalizedVersion.Length == 0)
        {
            // No required version means any install, even none, satisfies the request.
            return true;
        }

        if (installed is null || string.IsNullOrWhiteSpace(installed.Version))
        {
            // A missing install manifest (absent, unreadable, foreign or under an
            // interrupted-install marker) satisfies no non-empty requirement.
            return false;
        }

        // CompareVersion orders numerically when both sides parse as System.Version and by
        // ordinal, case-insensitive text otherwise.
        var order = CompareVersion(installed.Version.Trim(), normalizedVersion);
        if (order != 0)
        {
            return order > 0;
        }

        // The artifact hash is consulted only when the versions are equal; a newer installed
        // version passes whatever its hash.
        var normalizedHash = (requiredSha256 ?? string.Empty).Trim();
        return normalizedHash.Length == 0
            || string.IsNullOrWhiteSpace(installed.Sha256)
            || string.Equals(installed.Sha256.Trim(), normalizedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reads the manifest an installation recorded for itself (its app-update.local.json).</summary>
    /// <remarks>
    /// The process may run from a different folder than the protected install it manages
    /// (the Client HOST boots RuntimeRoot and serves PlatformRoot), so the caller names the
    /// folder to read. Returns null when nothing is recorded there; an unreadable or foreign
    /// manifest reads as null too, which the callers treat as "not satisfiable by that install".
    /// </remarks>
    public static AppUpdateManifestSnapshot? ReadInstalledManifest(string appId, string? installDirectory = null)
    {
        var normalizedAppId = AppUpdateIds.Normalize(appId);
        // An unknown or blank id reads as nothing recorded.
        if (string.IsNullOrWhiteSpace(normalizedAppId))
        {
            return null;
        }

        // Without an explicit folder the running app's own folder is read, trimmed of trailing
        // separators like the other default paths.
        var directory = string.IsNullOrWhiteSpace(installDirectory)
            ? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : installDirectory;
        // LoadLocalManifest already turns parse errors into null; this catch turns any remaining
        // failure, such as an unusable folder string, into null as well.
        try
        {
            return LoadLocalManifest(directory, normalizedAppId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whether the build the central patch policy approved is the one being installed.</summary>
    /// <remarks>
    /// The comparison is made by version *and* artifact, both provided by the caller's
    /// connection pin. The named manifest may be either offered or policy-current; both are
    /// succeeded by inventory reports, while the report itself carries the observed
    /// build and the patch id. Only explicitly unpinned manual starts keep the operator's
    /// choice of the newest build; they have nothing to contradict.
    /// </remarks>
    private static bool MatchesRequiredPackage(AppUpdateManifestSnapshot remoteManifest, AppUpdateStartOptions? options)
    {
        // Version pin: trimmed strings compared case-insensitively, so 2.0 and 2.0.0 do not match
        // here. Hash pin: empty accepts any artifact, otherwise the manifest Sha256 must equal it
        // ignoring case and surrounding spaces.
        var requiredVersion = (options?.RequiredVersion ?? string.Empty).Trim();
        var requiredSha256 = (options?.RequiredSha256 ?? string.Empty).Trim();
        if (requiredVersion.Length > 0 &&
            !string.Equals((remoteManifest.Version ?? string.Empty).Trim(), requiredVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return requiredSha256.Length == 0 || string.Equals((remoteManifest.Sha256 ?? string.Empty).Trim(), requiredSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What "no newer version" means for a requested apply.
    /// </summary>
    /// <remarks>
    /// When the installed build already satisfies the request (possibly superseded by a newer
    /// one) there is nothing to do; only a request the install does NOT satisfy, coupled with a
    /// remote that no longer holds the same build, is a real determinate change. A fetch failure
    /// or a same-version artifact change stays Unavailable.
    /// </remarks>
    private static AppUpdateAttemptOutcome ResolveNoNewerOutcome(
        AppUpdateManifestSnapshot? remoteManifest,
        AppUpdateManifestSnapshot? localManifest,
        AppUpdateStartOptions? options,
        out string statusMessage)
    {
        // Nothing to do when the local install already satisfies a (possibly superseded) requirement.
        if (IsInstalledAtLeastRequired(localManifest, options?.RequiredVersion, options?.RequiredSha256))
        {
            // Example: installed 1.5 with required 1.4 is already past the request, so the outcome
            // is UpToDate even though the server now holds something else.
            statusMessage = "Latest version is already installed.";
            return AppUpdateAttemptOutcome.UpToDate;
        }

        // Example: installed 1.3, required 1.4, server answering 1.3 or 1.5: the pinned build is
        // gone, so the outcome is VersionChanged.
        if (remoteManifest is not null && !MatchesRequiredPackage(remoteManifest, options))
        {
            statusMessage = $"서버가 내주는 버전({remoteManifest.Version})이 요청한 버전({options?.RequiredVersion})과 다릅니다.";
            return AppUpdateAttemptOutcome.VersionChanged;
        }

        // Reached with no remote manifest, or with one that matches the pin yet was not judged
        // newer than the install; both report Unavailable.
        statusMessage = "요청한 업데이트 파일을 중앙서버에서 찾지 못했습니다.";
        return AppUpdateAttemptOutcome.Unavailable;
    }

    /// <summary>Whether a failure boundary wraps a deliberate, non-failure deferral.</summary>
    private static bool IsDeferral(Exception exception, out string message)
    {
        // Walks the InnerException chain, so a deferral wrapped by
        // PrepareInstallDirectoryForUpdate or another layer is still found; the outermost
        // AppUpdateDeferredException supplies the message. As an exception filter it decides
        // before any catch body runs.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is AppUpdateDeferredException deferred)
            {
                message = deferred.Message;
                return true;
            }
        }

        message = string.Empty;
        return false;
    }

    /// <summary>
    /// Central-server counterpart of TryCheckUpdateAvailable: read-only, uses the running app's own
    /// folder, applies no version pin, and returns the manifest only when it is newer and validly
    /// signed.
    /// </summary>
    public static bool TryCheckCentralUpdateAvailable(
        string appId,
        string displayName,
        AppUpdateStartOptions? options,
        out AppUpdateManifestSnapshot? remoteManifest,
        out string statusMessage)
    {
        remoteManifest = null;
        statusMessage = string.Empty;

        try
        {
            var normalizedAppId = AppUpdateIds.Normalize(appId);
            if (string.IsNullOrWhiteSpace(normalizedAppId) || ShouldSkipAutoUpdate(options?.IgnoreCommandLineSkipArgument == true))
            {
                return false;
            }

            var installDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var localManifest = LoadLocalManifest(installDirectory, normalizedAppId);
            var centralClient = options?.CentralClient ?? new CentralServerClient();
            // A disabled central integration gives a status but the same false as an up-to-date
            // result.
            if (!centralClient.IsEnabled)
            {
                statusMessage = "Central server integration is disabled.";
                return false;
            }

            // Asks for the latest build for this app id, not for any pinned one.
            var loadedManifest = centralClient.LoadLatestAppUpdateManifest(normalizedAppId);
            if (loadedManifest is null || !IsRemoteNewer(loadedManifest, localManifest))
            {
                statusMessage = "Latest version is already installed.";
                return false;
            }

            if (!VerifyPackageSignature(loadedManifest, normalizedAppId))
            {
                statusMessage = "중앙서버 업데이트 서명 또는 프로그램 종류 검증에 실패했습니다.";
                return false;
            }

            remoteManifest = loadedManifest;
            statusMessage = displayName + " central update available: " + loadedManifest.Version;
            return true;
        }
        catch (Exception exception)
        {
            statusMessage = displayName + " central update check failed: " + exception.Message;
            AppendUpdateLog($"{displayName} central update availability check failed: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Starts an app update from the central server; true only when the installer was started.
    /// </summary>
    public static bool TryBeginCentralAppUpdate(string appId, string displayName, AppUpdateStartOptions? options, out string statusMessage)
    {
        // Only Started gives true; unlike TryBeginCentralServerUpdate the status message passes
        // through unchanged for every outcome.
        return BeginCentralAppUpdate(appId, displayName, options, out statusMessage) == AppUpdateAttemptOutcome.Started;
    }

    /// <summary>
    /// Like <see cref="TryBeginCentralAppUpdate"/>, but tells the caller whether a
    /// genuine installer start failure happened instead of collapsing "up to date",
    /// "lease busy" and "deferred" into the same false.
    /// </summary>
    public static AppUpdateAttemptOutcome BeginCentralAppUpdate(string appId, string displayName, AppUpdateStartOptions? options, out string statusMessage)
    {
        statusMessage = string.Empty;

        try
        {
            var normalizedAppId = AppUpdateIds.Normalize(appId);
            // A blank id is Failed here, whereas the site path treats it as a skip.
            if (string.IsNullOrWhiteSpace(normalizedAppId))
            {
                statusMessage = "Unknown app id.";
                return AppUpdateAttemptOutcome.Failed;
            }

            if (ShouldSkipAutoUpdate(options?.IgnoreCommandLineSkipArgument == true))
            {
                statusMessage = displayName + " auto-update skipped: gate=" + DescribeAutoUpdateGate();
                return AppUpdateAttemptOutcome.Skipped;
            }

            ReportProgress(options, "중앙서버 최신 빌드 확인 중", 5, false);
            // The target executable may come from options, as on the site path, so a host process
            // can update another app's folder.
            var executablePath = ResolveTargetExecutablePath(options);
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                statusMessage = displayName + " executable was not found.";
                return AppUpdateAttemptOutcome.Failed;
            }

            var installDirectory = ResolveInstallDirectory(options, executablePath);
            var targetProcessName = ResolveTargetProcessName(options, executablePath);
            var localManifest = LoadLocalManifest(installDirectory, normalizedAppId);
            // An injected client is used when given; otherwise a default one, and a disabled
            // integration is Unavailable.
            var centralClient = options?.CentralClient ?? new CentralServerClient();
            if (!centralClient.IsEnabled)
            {
                statusMessage = "Central server integration is disabled.";
                return AppUpdateAttemptOutcome.Unavailable;
            }

            // Latest build for this app id; the pin is checked after the newness test, so a
            // request the install already satisfies still resolves to UpToDate through
            // ResolveNoNewerOutcome.
            var remoteManifest = centralClient.LoadLatestAppUpdateManifest(normalizedAppId);
            if (remoteManifest is null || !IsRemoteNewer(remoteManifest, localManifest))
            {
                ReportProgress(options, "중앙서버 기준 최신 버전을 사용 중입니다.", 100, false);
                return ResolveNoNewerOutcome(remoteManifest, localManifest, options, out statusMessage);
            }

            // The operator has seen one release and confirmed it; installing any other would be a surprise update.
            if (!MatchesRequiredPackage(remoteManifest, options))
            {
                statusMessage = $"서버가 내주는 버전({remoteManifest.Version})이 요청한 버전({options?.RequiredVersion})과 다릅니다.";
                ReportProgress(options, statusMessage, 100, true, remoteManifest);
                AppendUpdateLog(displayName + " central update skipped: " + statusMessage);
                return AppUpdateAttemptOutcome.VersionChanged;
            }

            // The signature must be valid for this app id before any lease or download.
            if (!VerifyPackageSignature(remoteManifest, normalizedAppId))
            {
                statusMessage = "중앙서버 업데이트 서명 또는 프로그램 종류 검증에 실패했습니다.";
                ReportProgress(options, statusMessage, 100, true, remoteManifest);
                return AppUpdateAttemptOutcome.Failed;
            }

            ReportProgress(options, "중앙서버 새 버전 " + remoteManifest.Version + " 발견", 12, true, remoteManifest);
            // Busy carries an operator-facing message asking to retry after the running update
            // ends.
            using var updateLease = TryAcquireUpdateRunLease(normalizedAppId, displayName, installDirectory, options);
            if (updateLease is null)
            {
                statusMessage = "다른 업데이트가 진행 중이거나 업데이트 작업 폴더에 접근할 수 없습니다. 진행 중인 업데이트가 끝난 뒤 다시 시도해 주세요.";
                return AppUpdateAttemptOutcome.Busy;
            }

            // Passes the manifest's version and hash so the central server serves that exact
            // artifact; VerifyPackage then checks the file anyway.
            var packagePath = DownloadCentralAppPackage(centralClient, remoteManifest, options);

            ReportProgress(options, "중앙서버 업데이트 파일 확인 중", 82, true, remoteManifest);
            if (!VerifyPackage(remoteManifest, packagePath, normalizedAppId))
            {
                AppendUpdateLog(displayName + " central update package hash mismatch: " + packagePath);
                ReportProgress(options, "중앙서버 업데이트 파일 검증 실패", 100, true, remoteManifest);
                statusMessage = "Central update package verification failed.";
                return AppUpdateAttemptOutcome.Failed;
            }

            ReportProgress(options, "업데이트 설치 준비 중", 90, true, remoteManifest);
            PrepareInstallDirectoryForUpdate(displayName, installDirectory, options, normalizedAppId);
            // Client and kiosk folders were opened for update just above; if the script cannot
            // start, no-relaunch runs restore their protection.
            StartUpdaterScriptOrRestoreProtection(displayName, normalizedAppId, installDirectory, packagePath, executablePath, targetProcessName, remoteManifest, options, updateLease);

            statusMessage = displayName + " central update started: " + remoteManifest.Version;
            AppendUpdateLog(statusMessage);
            ReportProgress(options, "프로그램을 다시 시작해 업데이트를 적용합니다.", 98, true, remoteManifest);
            return AppUpdateAttemptOutcome.Started;
        }
        catch (Exception exception) when (IsDeferral(exception, out var deferralMessage))
        {
            AppendUpdateLog(displayName + " central update deferred: " + deferralMessage);
            ReportProgress(options, deferralMessage, 100, true);
            statusMessage = deferralMessage;
            return AppUpdateAttemptOutcome.Deferred;
        }
        catch (Exception exception)
        {
            AppendUpdateLog($"{displayName} central update failed: {exception}");
            ReportProgress(options, "중앙서버 업데이트 실패: " + exception.Message, 100, true);
            statusMessage = displayName + " central update failed: " + exception.Message;
            return AppUpdateAttemptOutcome.Failed;
        }
    }

    /// <summary>
    /// Starts at most one central DB Server loop per process, keyed server:central; later calls
    /// return without effect even with other arguments. The loop waits the initial delay (45
    /// seconds by default), then each interval checks readiness, tries a central update without
    /// manual deployments, and on a started installer calls shutdownApplication and stops. Nothing
    /// else ends the loop.
    /// </summary>
    public static void StartCentralServerBackgroundUpdateMonitor(
        Action shutdownApplication,
        Action? beforeInstallerStart = null,
        Func<bool>? canStartUpdate = null,
        TimeSpan? initialDelay = null,
        TimeSpan? interval = null,
        CentralServerClient? centralClient = null)
    {
        var delay = initialDelay ?? TimeSpan.FromSeconds(45);
        var checkInterval = interval ?? DefaultBackgroundUpdateInterval;
        // The lock covers only registration in ActiveMonitors, never the update attempt itself, so
        // a slow attempt cannot hold up another monitor's registration.
        lock (MonitorGate)
        {
            if (!ActiveMonitors.Add("server:central"))
            {
                return;
            }
        }

        // Fire-and-forget; each step inside handles its own exceptions, so the loop keeps running
        // across failed attempts.
        _ = Task.Run(async () =>
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }

            while (true)
            {
                // Readiness is asked before any network work; a false or throwing predicate only
                // postpones to the next interval.
                if (!CanStartCentralServerBackgroundUpdate(canStartUpdate))
                {
                    AppendUpdateLog("DB Server background update deferred because protected seats are in use or their usage state could not be verified.");
                    await Task.Delay(checkInterval).ConfigureAwait(false);
                    continue;
                }

                // IgnoreCommandLineSkipArgument lets the monitor update a process that was
                // relaunched with the skip argument; the environment variable still blocks it.
                var options = new AppUpdateStartOptions
                {
                    IgnoreCommandLineSkipArgument = true,
                    CentralClient = centralClient,
                    // Readiness is checked again right before the installer starts.
                    BeforeInstallerStart = () =>
                    {
                        // Throwing here cancels the attempt after the download but before the
                        // installer starts; PrepareInstallDirectoryForUpdate wraps it, the outcome
                        // is Failed, and the loop retries after the interval.
                        if (!CanStartCentralServerBackgroundUpdate(canStartUpdate))
                        {
                            throw new InvalidOperationException("DB Server background update was deferred because protected seats became active.");
                        }

                        // The caller's own hook runs only after readiness was confirmed a second
                        // time.
                        beforeInstallerStart?.Invoke();
                    },
                };
                // Passes false for includeManualDeployment and discards the status; any outcome
                // but Started waits for the next interval.
                if (TryBeginCentralServerUpdate(false, options, out _))
                {
                    try
                    {
                        // The installer waits for this process to exit before replacing files, so
                        // the application must actually close.
                        shutdownApplication();
                    }
                    catch (Exception exception)
                    {
                        AppendUpdateLog($"DB Server shutdown for central update failed: {exception}");
                        // If graceful shutdown throws, the process exits anyway because the
                        // installer is already running and holds the lease.
                        Environment.Exit(0);
                    }
                    return;
                }

                await Task.Delay(checkInterval).ConfigureAwait(false);
            }
        });
    }

    private static bool CanStartCentralServerBackgroundUpdate(Func<bool>? canStartUpdate)
    {
        // No predicate means always ready. A throwing predicate counts as not ready and is logged,
        // so an unknown seat state defers the update.
        if (canStartUpdate is null)
        {
            return true;
        }

        try
        {
            return canStartUpdate();
        }
        catch (Exception exception)
        {
            AppendUpdateLog($"DB Server background update readiness check failed: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Site-server loop, one per normalized app id; a blank id starts nothing. It waits the initial
    /// delay (30 seconds by default), then each interval fetches a connection profile if a provider
    /// was given, tries TryBeginUpdate, and on a started installer calls shutdownApplication and
    /// ends.
    /// </summary>
    public static void StartBackgroundUpdateMonitor(
        string appId,
        string displayName,
        Action shutdownApplication,
        TimeSpan? initialDelay = null,
        TimeSpan? interval = null,
        Func<LocalServerConnectionProfile?>? connectionProfileProvider = null)
    {
        var normalizedAppId = AppUpdateIds.Normalize(appId);
        if (string.IsNullOrWhiteSpace(normalizedAppId))
        {
            return;
        }
        lock (MonitorGate)
        {
            if (!ActiveMonitors.Add(normalizedAppId))
            {
                return;
            }
        }

        _ = Task.Run(async () =>
        {
            var delay = initialDelay ?? TimeSpan.FromSeconds(30);
            var effectiveInterval = interval ?? DefaultBackgroundUpdateInterval;
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }

            while (true)
            {
                // With a provider, every round needs a fresh profile; a null profile or a throwing
                // provider skips the round without contacting the server. Without a provider the
                // options carry no profile and CreateUpdateServerClient uses its default
                // constructor.
                LocalServerConnectionProfile? connectionProfile = null;
                if (connectionProfileProvider is not null)
                {
                    try
                    {
                        connectionProfile = connectionProfileProvider();
                    }
                    catch (Exception exception)
                    {
                        AppendUpdateLog($"{displayName} update connection profile provider failed: {exception}");
                    }

                    if (connectionProfile is null)
                    {
                        await Task.Delay(effectiveInterval).ConfigureAwait(false);
                        continue;
                    }
                }

                // The provider is passed along too, so an authorization failure during the attempt
                // can fetch a new profile once and retry.
                var options = new AppUpdateStartOptions
                {
                    IgnoreCommandLineSkipArgument = true,
                    ConnectionProfile = connectionProfile,
                    ConnectionProfileProvider = connectionProfileProvider,
                };
                // Status is discarded; the loop only cares whether an installer started.
                if (TryBeginUpdate(normalizedAppId, displayName, options, out _))
                {
                    try
                    {
                        // The installer is waiting for this process, so shutdown must follow
                        // immediately.
                        shutdownApplication();
                    }
                    catch (Exception exception)
                    {
                        AppendUpdateLog($"{displayName} shutdown for update failed: {exception}");
                        // A protected process cannot always satisfy a graceful shutdown
                        // request from an unelevated launcher. Do not discard the update.
                        Environment.Exit(0);
                    }

                    return;
                }

                await Task.Delay(effectiveInterval).ConfigureAwait(false);
            }
        });
    }

    private static bool ShouldSkipAutoUpdate(bool ignoreCommandLineSkipArgument = false)
    {
        // Order matters: the environment variable wins outright; the argument counts only when the
        // caller has not asked to ignore it and the process is younger than the window. Example: a
        // process launched twelve minutes ago with the argument gets 12 ≥ 10, so updates are
        // allowed again.
        if (IsSkipEnvironmentVariableSet())
        {
            return true;
        }

        if (ignoreCommandLineSkipArgument || !HasCommandLineSkipArgument())
        {
            return false;
        }

        return DateTime.UtcNow - ProcessStartedUtc < CommandLineSkipArgumentWindow;
    }

    private static bool IsSkipEnvironmentVariableSet()
    {
        // Exact ordinal match: values such as true, 01 or 1 with spaces do not disable updates.
        return string.Equals(
            Environment.GetEnvironmentVariable(SkipUpdateEnvironmentVariable),
            "1",
            StringComparison.Ordinal);
    }

    private static bool HasCommandLineSkipArgument()
    {
        // The argument may appear in any position and in any letter case.
        return Environment.GetCommandLineArgs().Any(
            static argument => string.Equals(argument, SkipUpdateArgument, StringComparison.OrdinalIgnoreCase));
    }

    private static DateTime ResolveProcessStartedUtc()
    {
        // Process.StartTime can throw when the process information is not accessible; the fallback
        // keeps the static initializer from failing.
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }
        catch
        {
            return DateTime.UtcNow;
        }
    }

    public static string DescribeAutoUpdateGate()
    {
        // Diagnostic text for status messages. Example: 3.7 minutes after start with the argument
        // gives arg-skip(3/10m), with minutes truncated; once the window has passed it gives
        // open-arg-expired.
        if (IsSkipEnvironmentVariableSet())
        {
            return "env-skip";
        }

        if (HasCommandLineSkipArgument())
        {
            var age = DateTime.UtcNow - ProcessStartedUtc;
            if (age >= CommandLineSkipArgumentWindow)
            {
                return "open-arg-expired";
            }

            return $"arg-skip({(int)age.TotalMinutes}/{(int)CommandLineSkipArgumentWindow.TotalMinutes}m)";
        }

        return "open";
    }

    private static string ResolveTargetExecutablePath(AppUpdateStartOptions? options)
    {
        // A configured path is trimmed and made absolute against the current directory. Otherwise
        // the running executable is used; Environment.ProcessPath can be null, which callers catch
        // with their blank-or-missing check.
        var value = options?.TargetExecutablePath ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(value))
        {
            return Path.GetFullPath(value.Trim());
        }

        return Environment.ProcessPath!;
    }

    private static string ResolveInstallDirectory(AppUpdateStartOptions? options, string executablePath)
    {
        // Trailing separators are trimmed because BuildUpdateLeasePath hashes this exact string;
        // the default base directory ends with one.
        var value = options?.InstallDirectory ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(value))
        {
            return TrimEndingDirectorySeparator(Path.GetFullPath(value.Trim()));
        }

        return TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    }

    private static string ResolveTargetProcessName(AppUpdateStartOptions? options, string executablePath)
    {
        // Accepts a name with or without path and extension: C:\Apps\Kiosk.exe and Kiosk.exe both
        // give Kiosk.
        var value = options?.TargetProcessName ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(value))
        {
            return Path.GetFileNameWithoutExtension(value.Trim());
        }

        return Path.GetFileNameWithoutExtension(executablePath);
    }

    private static string TrimEndingDirectorySeparator(string path)
    {
        // Removes trailing separators but never eats into the root: C:\Apps\ becomes C:\Apps,
        // while C:\ stays as it is because its root is three characters long. Both separator kinds
        // are trimmed.
        var root = Path.GetPathRoot(path) ?? string.Empty;
        var trimmed = path;
        while (trimmed.Length > root.Length && (trimmed[^1] == Path.DirectorySeparatorChar || trimmed[^1] == Path.AltDirectorySeparatorChar))
        {
            trimmed = trimmed[..^1];
        }

        return trimmed;
    }

    private static CounterServerClient CreateUpdateServerClient(AppUpdateStartOptions? options)
    {
        var connectionProfile = ResolveConnectionProfile(options);
        // The cast picks the store-based constructor with no store when no profile is available;
        // otherwise the client is built from the profile.
        return connectionProfile is null
            ? new CounterServerClient((LocalServerConnectionProfileStore?)null)
            : new CounterServerClient(connectionProfile);
    }

    private static LocalServerConnectionProfile? ResolveConnectionProfile(AppUpdateStartOptions? options)
    {
        // Provider first, since it can issue a current profile, then the static profile from
        // options. Provider exceptions are not caught here; they reach the calling method's catch.
        if (options?.ConnectionProfileProvider is not null)
        {
            var profile = options.ConnectionProfileProvider();
            if (profile is not null)
            {
                return profile;
            }
        }

        return options?.ConnectionProfile;
    }

    private static AppUpdateManifestSnapshot? LoadRemoteManifestWithProfileRefresh(
        string appId,
        string displayName,
        AppUpdateStartOptions? options,
        ref CounterServerClient serverClient)
    {
        // One attempt, then at most one retry after TryRefreshUpdateServerClient replaced the
        // client; the retry's own failure propagates.
        try
        {
            return serverClient.LoadAppUpdateManifest(appId);
        }
        catch (Exception exception) when (TryRefreshUpdateServerClient(displayName, options, ref serverClient, exception))
        {
            // The filter has already replaced serverClient through ref before this block runs, so
            // the second call uses the refreshed client.
            ReportProgress(options, "DB서버 보안 토큰 재발급 후 업데이트를 다시 확인하는 중", 8, false);
            return serverClient.LoadAppUpdateManifest(appId);
        }
    }

    private static string DownloadPackageWithProfileRefresh(
        string displayName,
        AppUpdateStartOptions? options,
        ref CounterServerClient serverClient,
        AppUpdateManifestSnapshot manifest)
    {
        // Same single-retry pattern for the download; DownloadPackage deletes any partial file
        // first, so the retry starts from zero.
        try
        {
            return DownloadPackage(serverClient, manifest, options);
        }
        catch (Exception exception) when (TryRefreshUpdateServerClient(displayName, options, ref serverClient, exception))
        {
            ReportProgress(options, "DB서버 보안 토큰 재발급 후 업데이트 파일을 다시 받는 중", 18, true, manifest);
            return DownloadPackage(serverClient, manifest, options);
        }
    }

    private static bool TryRefreshUpdateServerClient(string displayName, AppUpdateStartOptions? options, ref CounterServerClient serverClient, Exception exception)
    {
        // True only when options carry a provider, the failure looks like an authorization error
        // and the provider returned a profile. Every other case returns false, letting the
        // original exception continue to the outer catch.
        if (options?.ConnectionProfileProvider is null || !IsAuthorizationFailure(exception))
        {
            return false;
        }

        try
        {
            var refreshedProfile = options.ConnectionProfileProvider();
            if (refreshedProfile is null)
            {
                AppendUpdateLog(displayName + " update token refresh returned no connection profile after: " + exception.Message);
                return false;
            }

            // Assigned through ref so the caller's retry uses the new client.
            serverClient = new CounterServerClient(refreshedProfile);
            AppendUpdateLog(displayName + " update token refreshed after authorization failure.");
            return true;
        }
        catch (Exception refreshException)
        {
            AppendUpdateLog($"{displayName} update token refresh failed: {refreshException}");
            return false;
        }
    }

    private static bool IsAuthorizationFailure(Exception exception)
    {
        // Walks the exception and its inner exceptions. HTTP 401 and 403 are recognized by status
        // code; failures without a status code are recognized by message text, including the
        // server's token error wording.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException httpRequestException &&
                httpRequestException.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return true;
            }

            var message = current.Message ?? string.Empty;
            if (message.Contains("401", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Invalid secure token", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Secure token is required", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static AppUpdateRunLease? TryAcquireUpdateRunLease(string appId, string displayName, string installDirectory, AppUpdateStartOptions? options)
    {
        // The path depends on app id and install folder, so updates of different folders of one
        // app can proceed side by side.
        var lockPath = BuildUpdateLeasePath(appId, installDirectory);
        // Active and inaccessible lock files are handled inside the lease: all updaters
        // for an app/install derive one .update.lock path.
        var lease = AppUpdateRunLease.TryAcquire(lockPath, AppUpdateIds.Normalize(appId), installDirectory);
        if (lease is null)
        {
            ReportActiveUpdateLease(displayName, options, lockPath);
            return null;
        }

        // A lease left by an owner that has exited is taken over inside TryAcquire, as the log
        // text states.
        AppendUpdateLog(displayName + " update lease acquired (dead owners are recovered immediately): " + lockPath);
        return lease;
    }

    private static void ReportActiveUpdateLease(string displayName, AppUpdateStartOptions? options, string lockPath)
    {
        ReportProgress(options, "이미 업데이트가 진행 중입니다.", 100, false);
        AppendUpdateLog(displayName + " update skipped because another update is active: " + lockPath);
    }

    private static string BuildUpdateLeasePath(string appId, string installDirectory)
    {
        // Example: app id client and folder C:\Apps\Client give client-<first 16 hex characters of
        // the SHA-256 of that path string>.update.lock in the staging directory. The hash covers
        // the exact string, so callers pass a full path with trailing separators trimmed to make
        // every updater of one folder derive the same name.
        var normalizedAppId = AppUpdateIds.Normalize(appId);
        if (string.IsNullOrWhiteSpace(normalizedAppId))
        {
            // A blank id falls back to unknown so a lease path can still be built.
            normalizedAppId = "unknown";
        }

        var installHash = ComputeSha256Text(installDirectory)[..16];
        return Path.Combine(StoragePaths.AppUpdateStagingDirectory, normalizedAppId + "-" + installHash + ".update.lock");
    }

    /// <summary>
    /// 이 설치 폴더에 진행 중이거나 미완료로 남은 업데이트가 있는지.
    /// </summary>
    /// <remarks>
    /// 파일 교체 중에는 .exe/.dll 이 잠겨 앱이 뜨지 않는 순간이 있으므로, 워치독은 그 사실만으로 가동을 멈추면 안 된다.
    /// 잠금·미완료 표식이 살아 있는 동안만 참이며, 죽은 소유자의 표식은 다음 업데이트가
    /// 이어받으므로 오래 묶어 두지 않는다.
    /// </remarks>
    public static bool HasActiveUpdateForInstallDirectory(string appId, string installDirectory)
    {
        var normalizedAppId = AppUpdateIds.Normalize(appId);
        if (string.IsNullOrWhiteSpace(normalizedAppId))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(installDirectory))
        {
            // Problems with this folder, such as a malformed path or an unreadable lock, are
            // swallowed so the broader scans below still run.
            try
            {
                var normalizedInstallDirectory = TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
                // An interrupted install leaves this marker; the folder stays in update state
                // until a later installer run completes and removes it.
                if (File.Exists(Path.Combine(normalizedInstallDirectory, IncompleteInstallFileName)))
                {
                    return true;
                }

                // The exact lease for this folder, derived the same way TryAcquireUpdateRunLease
                // derives it.
                if (AppUpdateRunLease.IsLockFileActive(BuildUpdateLeasePath(normalizedAppId, normalizedInstallDirectory)))
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        // Then any active lease for this app id in any candidate staging directory, whatever
        // folder it guards, so an update of another install of the same app also counts.
        var pattern = normalizedAppId + "-*.update.lock";
        foreach (var directory in EnumerateCandidateUpdateStagingDirectories())
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                foreach (var lockFile in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                {
                    if (AppUpdateRunLease.IsLockFileActive(lockFile))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
        }

        // 클라이언트 수동 업데이터는 이 폴더 밖에 자기 잠금을 두므로, 수동 업데이터가 떠 있으면 업데이트 중으로 본다.
        if (string.Equals(normalizedAppId, "client", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Handles are disposed right away; only the count matters, and any running manual
                // updater counts whatever folder it is updating.
                var manualUpdaters = Process.GetProcessesByName("PcCafeClientManualUpdater");
                foreach (var process in manualUpdaters)
                {
                    process.Dispose();
                }

                if (manualUpdaters.Length > 0)
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    private static IEnumerable<string> EnumerateCandidateUpdateStagingDirectories()
    {
        // Candidates: this user's staging directory, a machine-wide one under ProgramData, and the
        // local app-data path under every folder beside the current profile. Yielded lazily; the
        // caller skips folders that do not exist, and an unreadable users root ends the list
        // early.
        yield return StoragePaths.AppUpdateStagingDirectory;
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PcCafePlatform", "updates");

        // The users root is the parent of the current profile folder; the literal fallback applies
        // only when that parent is null.
        var usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "C:\\Users";
        if (!Directory.Exists(usersRoot))
        {
            yield break;
        }

        string[] profileDirectories;
        try
        {
            profileDirectories = Directory.GetDirectories(usersRoot);
        }
        catch
        {
            yield break;
        }

        foreach (var profileDirectory in profileDirectories)
        {
            yield return Path.Combine(profileDirectory, "AppData", "Local", "PcCafePlatform", "updates");
        }
    }

    private static string ComputeSha256Text(string value)
    {
        // Lowercase hexadecimal SHA-256 of the UTF-8 bytes: 64 characters, of which
        // BuildUpdateLeasePath keeps the first 16.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static void TryDeleteFile(string path)
    {
        // Best-effort delete; failures are ignored.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static AppUpdateManifestSnapshot? LoadLocalManifest(string installDirectory, string appId)
    {
        // Null in five cases: interrupted-install marker present, no manifest file, unparsable
        // JSON, a different app id, or a manifest bound to another install folder. Callers treat
        // null as nothing installed, so any remote build counts as newer.
        if (File.Exists(Path.Combine(installDirectory, IncompleteInstallFileName)))
        {
            // A crash must force a clean install even when old mixed binaries still
            // carry the previous manifest version.
            return null;
        }

        var path = Path.Combine(installDirectory, "app-update.local.json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var text = File.ReadAllText(path);
            var manifest = JsonSerializer.Deserialize<AppUpdateManifestSnapshot>(text, SerializerOptions);
            // The appId argument is expected to be normalized already; the file's own id is
            // normalized before comparing.
            return manifest is not null
                && AppUpdateIds.Normalize(manifest.AppId) == appId
                && AppUpdateInstallationIdentity.Matches(installDirectory, manifest)
                ? manifest
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads only an install-bound local snapshot for callers outside startup auto-update.
    /// </summary>
    public static AppUpdateManifestSnapshot? TryLoadInstalledManifest(
        string? installDirectory,
        string appId)
    {
        // Unlike ReadInstalledManifest the folder must be given; it is made absolute and trimmed
        // like the update paths, and Path.GetFullPath errors on a malformed path reach the caller.
        var normalizedAppId = AppUpdateIds.Normalize(appId);
        if (string.IsNullOrWhiteSpace(installDirectory) || string.IsNullOrWhiteSpace(normalizedAppId))
        {
            return null;
        }

        return LoadLocalManifest(
            TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)),
            normalizedAppId);
    }

    /// <summary>Explicit top-level manifest version ordering, never storage time or artifact identity.</summary>
    public static int CompareManifestVersions(AppUpdateManifestSnapshot remote, AppUpdateManifestSnapshot installed)
    {
        // Positive when remote is newer, negative when older, zero when equal; null arguments
        // throw instead of reading as missing.
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(installed);
        return CompareVersion(remote.Version, installed.Version);
    }

    private static bool IsRemoteNewer(AppUpdateManifestSnapshot remoteManifest, AppUpdateManifestSnapshot? localManifest)
    {
        // Examples: no local manifest gives true; 1.3 against 1.2.9 gives true; equal 1.2.0
        // versions give true only when both hashes are present and differ, which covers a rebuilt
        // package under an unchanged version; a blank hash on either side gives false.
        if (localManifest is null)
        {
            return true;
        }

        var versionComparison = CompareVersion(remoteManifest.Version, localManifest.Version);
        if (versionComparison != 0)
        {
            return versionComparison > 0;
        }

        return !string.IsNullOrWhiteSpace(remoteManifest.Sha256)
            && !string.IsNullOrWhiteSpace(localManifest.Sha256)
            && !string.Equals(remoteManifest.Sha256, localManifest.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static int CompareVersion(string remoteVersion, string localVersion)
    {
        // Numeric when both strings parse as System.Version: 1.10 is newer than 1.9. Otherwise
        // ordinal text ignoring case: 1.10-beta sorts before 1.9-beta because 1 precedes 9 at the
        // third character.
        if (Version.TryParse(remoteVersion, out var remote) && Version.TryParse(localVersion, out var local))
        {
            return remote.CompareTo(local);
        }

        return string.Compare(remoteVersion, localVersion, StringComparison.OrdinalIgnoreCase);
    }

    private static string DownloadPackage(CounterServerClient serverClient, AppUpdateManifestSnapshot manifest, AppUpdateStartOptions? options)
    {
        // Package path: downloads root, then normalized app id, then sanitized version (or build
        // stamp when the version is blank), then file name. Path.GetFileName keeps only the last
        // segment of the manifest's name; a blank name becomes <appid>-<version>.zip.
        var fileName = Path.GetFileName(manifest.PackageFileName);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = AppUpdateIds.Normalize(manifest.AppId) + "-" + manifest.Version + ".zip";
        }

        // Characters invalid in file names become underscores, and an empty result becomes latest.
        var safeVersion = SanitizePathPart(string.IsNullOrWhiteSpace(manifest.Version) ? manifest.BuildStampUtc : manifest.Version);
        var downloadDirectory = Path.Combine(StoragePaths.AppUpdateDownloadsDirectory, AppUpdateIds.Normalize(manifest.AppId), safeVersion);
        Directory.CreateDirectory(downloadDirectory);
        var packagePath = Path.Combine(downloadDirectory, fileName);
        // An earlier file at this path is removed first, so a leftover partial download is never
        // verified as the new package.
        if (File.Exists(packagePath))
        {
            File.Delete(packagePath);
        }

        ReportProgress(options, "업데이트 파일 다운로드 중", 18, true, manifest);
        serverClient.DownloadAppUpdatePackage(manifest.AppId, packagePath, (bytesRead, totalBytes) =>
        {
            double? percent = null;
            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                // Maps the download onto 18 to 78 percent: 25 MB of 100 MB gives 18 + 0.25 × 60 =
                // 33. Without a known total the percent stays null.
                percent = 18 + (Math.Clamp((double)bytesRead / totalBytes.Value, 0, 1) * 60);
            }

            ReportProgress(options, "업데이트 파일 다운로드 중", percent, true, manifest);
        });

        return packagePath;
    }

    private static string DownloadCentralPackage(CentralServerClient centralClient, AppUpdateManifestSnapshot manifest, AppUpdateStartOptions? options)
    {
        // Same path layout as DownloadPackage, fetched through CentralServerClient as a server
        // patch. The second callback fires when the first transfer route fails and a central copy
        // is requested; it changes the captured message so later progress reports use the new
        // wording.
        var fileName = Path.GetFileName(manifest.PackageFileName);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = AppUpdateIds.Normalize(manifest.AppId) + "-" + manifest.Version + ".zip";
        }

        var safeVersion = SanitizePathPart(string.IsNullOrWhiteSpace(manifest.Version) ? manifest.BuildStampUtc : manifest.Version);
        var downloadDirectory = Path.Combine(StoragePaths.AppUpdateDownloadsDirectory, AppUpdateIds.Normalize(manifest.AppId), safeVersion);
        Directory.CreateDirectory(downloadDirectory);
        var packagePath = Path.Combine(downloadDirectory, fileName);
        if (File.Exists(packagePath))
        {
            File.Delete(packagePath);
        }

        var downloadMessage = "NAS 우선으로 DB 서버 업데이트 파일 다운로드 중";
        ReportProgress(options, downloadMessage, 18, true, manifest);
        centralClient.DownloadServerPatchPackage(
            manifest,
            packagePath,
            (bytesRead, totalBytes) =>
            {
                double? percent = null;
                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    percent = 18 + (Math.Clamp((double)bytesRead / totalBytes.Value, 0, 1) * 60);
                }

                ReportProgress(options, downloadMessage, percent, true, manifest);
            },
            () =>
            {
                downloadMessage = "NAS 전송 실패로 중앙서버에서 업데이트 파일 다운로드 중";
                AppendUpdateLog("DB Server update NAS transfer failed; requesting central copy version=" + manifest.Version);
                ReportProgress(options, downloadMessage, 18, true, manifest);
            });

        return packagePath;
    }

    private static string DownloadCentralAppPackage(CentralServerClient centralClient, AppUpdateManifestSnapshot manifest, AppUpdateStartOptions? options)
    {
        // Central app download with the same layout; the manifest's version and hash are passed so
        // the server serves exactly the artifact that was checked and pinned.
        var fileName = Path.GetFileName(manifest.PackageFileName);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = AppUpdateIds.Normalize(manifest.AppId) + "-" + manifest.Version + ".zip";
        }

        var safeVersion = SanitizePathPart(string.IsNullOrWhiteSpace(manifest.Version) ? manifest.BuildStampUtc : manifest.Version);
        var downloadDirectory = Path.Combine(StoragePaths.AppUpdateDownloadsDirectory, AppUpdateIds.Normalize(manifest.AppId), safeVersion);
        Directory.CreateDirectory(downloadDirectory);
        var packagePath = Path.Combine(downloadDirectory, fileName);
        if (File.Exists(packagePath))
        {
            File.Delete(packagePath);
        }

        var downloadMessage = "NAS 우선으로 업데이트 파일 다운로드 중";
        ReportProgress(options, downloadMessage, 18, true, manifest);
        centralClient.DownloadLatestAppUpdatePackage(
            manifest.AppId,
            packagePath,
            (bytesRead, totalBytes) =>
            {
                double? percent = null;
                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    percent = 18 + (Math.Clamp((double)bytesRead / totalBytes.Value, 0, 1) * 60);
                }

                ReportProgress(options, downloadMessage, percent, true, manifest);
            },
            manifest.Version,
            manifest.Sha256,
            () =>
            {
                downloadMessage = "NAS 전송 실패로 중앙서버에서 업데이트 파일 다운로드 중";
                AppendUpdateLog(manifest.AppId + " update NAS transfer failed; requesting central copy version=" + manifest.Version);
                ReportProgress(options, downloadMessage, 18, true, manifest);
            });

        return packagePath;
    }

    private static void ReportProgress(AppUpdateStartOptions? options, string message, double? percent, bool isUpdateAvailable, AppUpdateManifestSnapshot? manifest = null)
    {
        // Percent is clamped to 0–100 and null stays null; callback exceptions are swallowed so a
        // failing UI never aborts an update. Version is empty when no manifest is passed.
        try
        {
            options?.ProgressChanged?.Invoke(new AppUpdateProgressSnapshot
            {
                Message = message,
                Percent = percent.HasValue ? Math.Clamp(percent.Value, 0, 100) : null,
                IsUpdateAvailable = isUpdateAvailable,
                Version = manifest?.Version ?? string.Empty,
            });
        }
        catch
        {
        }
    }

    private static void PrepareInstallDirectoryForUpdate(string displayName, string installDirectory, AppUpdateStartOptions? options, string appId)
    {
        // Order: the caller's hook first, so a veto comes before any ACL change; then only client
        // and kiosk folders switch to update mode. A failed switch is only logged: the installer
        // script tests writability itself and grants write access when it must.
        try
        {
            options?.BeforeInstallerStart?.Invoke();
        }
        catch (Exception exception)
        {
            AppendUpdateLog($"{displayName} before-installer hook failed: {exception}");
            // Wrapped with the original as inner exception, so IsDeferral still finds a deferral
            // thrown by the hook.
            throw new InvalidOperationException(displayName + " pre-update step failed: " + exception.Message, exception);
        }

        if (!UsesProtectedInstallDirectory(appId))
        {
            AppendUpdateLog(displayName + " install directory ACL left unchanged (not a protected install folder).");
            return;
        }

        try
        {
            var result = ClientRuntimeProtection.ApplyInstallDirectoryProtection(installDirectory, ClientRuntimeProtectionMode.Update);
            AppendUpdateLog(displayName + " install directory update mode: " + result.Message);
        }
        catch (Exception exception)
        {
            AppendUpdateLog($"{displayName} install directory update mode failed: {exception}");
        }
    }

    /// <summary>
    /// Whether the installation directory is ACL-protected for this app (client/kiosk).
    /// </summary>
    /// <remarks>
    /// Only these app ids are put into protected mode elsewhere in their product flows;
    /// every other updater must keep its install directory ACL untouched. The check is on
    /// the app id, not on a copied mode enum, so a new protected app only needs to be
    /// added here.
    /// </remarks>
    private static bool UsesProtectedInstallDirectory(string appId)
    {
        var normalized = AppUpdateIds.Normalize(appId);
        // The installer script's Restore-InstallDirProtection hard-codes the same two ids, so
        // adding one here needs the same change in the script.
        return normalized == "client" || normalized == "kiosk";
    }

    /// <summary>
    /// Writes and starts the updater script. When that throws after the install folder was opened
    /// for the update, the folder's protection is restored, or the error says it could not be.
    /// </summary>
    private static void StartUpdaterScriptOrRestoreProtection(
        string displayName,
        string normalizedAppId,
        string installDirectory,
        string packagePath,
        string executablePath,
        string targetProcessName,
        AppUpdateManifestSnapshot remoteManifest,
        AppUpdateStartOptions? options,
        AppUpdateRunLease updateLease)
    {
        // The filter runs the restore only once a failure occurred. A successful or unneeded
        // restore leaves the filter false, so the original exception propagates unchanged; only a
        // failed restore replaces it with one whose message asks for a rerun with administrator
        // rights.
        try
        {
            var scriptPath = WriteUpdaterScript(normalizedAppId);
            StartUpdaterScript(scriptPath, installDirectory, packagePath, executablePath, targetProcessName, remoteManifest, options, updateLease);
        }
        catch (Exception exception) when (!RestoreInstallDirectoryAfterFailedInstallerStart(displayName, installDirectory, options))
        {
            throw new InvalidOperationException(exception.Message + " (설치 폴더 권한을 되돌리지 못했습니다. 관리자 권한으로 다시 실행해 주세요.)", exception);
        }
    }

    private static bool RestoreInstallDirectoryAfterFailedInstallerStart(string displayName, string installDirectory, AppUpdateStartOptions? options)
    {
        // Without SkipRelaunchAfterInstall it returns true and touches nothing. Otherwise it
        // applies Protected mode up to twice, returning true on the first reported success; a 500
        // ms pause follows each failed attempt, so two failures cost about one second.
        if (options?.SkipRelaunchAfterInstall != true)
        {
            return true;
        }

        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                var result = ClientRuntimeProtection.ApplyInstallDirectoryProtection(installDirectory, ClientRuntimeProtectionMode.Protected);
                AppendUpdateLog($"{displayName} install directory protection restore after the installer did not start (attempt {attempt}): {result.Message}");
                if (result.Success)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                AppendUpdateLog($"{displayName} install directory protection restore failed (attempt {attempt}): {exception}");
            }

            Thread.Sleep(500);
        }

        return false;
    }

    private static bool VerifyPackage(AppUpdateManifestSnapshot manifest, string packagePath, string expectedAppId)
    {
        // Delegates to AppUpdateSignature to check the downloaded file against the manifest and
        // the expected app id.
        return AppUpdateSignature.VerifyPackageFile(manifest, expectedAppId, packagePath);
    }

    private static bool VerifyPackageSignature(AppUpdateManifestSnapshot manifest, string expectedAppId)
    {
        // The status is computed for the log line only; IsValidFor alone decides the result.
        var status = AppUpdateSignature.Verify(manifest);
        if (AppUpdateSignature.IsValidFor(manifest, expectedAppId))
        {
            return true;
        }

        AppendUpdateLog(
            $"update signature {status} appId={manifest.AppId} version={manifest.Version} " +
            $"policy={AppUpdateSignature.Policy}");
        return false;
    }

    private static string ComputeSha256(string filePath)
    {
        // Lowercase hexadecimal SHA-256 of the file contents, read as a stream.
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Writes the embedded PowerShell installer to a fresh file and returns its path. The text is
    /// constant; every per-update value reaches it as a parameter from StartUpdaterScript. It
    /// targets Windows PowerShell 2.0 and later, so it checks for Get-CimInstance and Unblock-File
    /// before using them and relies on a pre-extracted folder where Expand-Archive is missing.
    /// </summary>
    private static string WriteUpdaterScript(string appId)
    {
        // The staging directory also holds lease files, client startup gates and pre-extracted
        // packages, and may not exist yet on a first update.
        Directory.CreateDirectory(StoragePaths.AppUpdateStagingDirectory);
        // A new GUID per call keeps concurrent or leftover scripts from overwriting one another.
        var scriptPath = Path.Combine(StoragePaths.AppUpdateStagingDirectory, $"{appId}-apply-{Guid.NewGuid():N}.ps1");
        // Script start: for a client it waits up to 15 seconds for the startup gate file; it then
        // reopens the lease file, retrying for 15 seconds during the handoff, checks that the
        // recorded PID, process start time and lease id are its own, and keeps that handle. For a
        // client it also opens the PC-check activity file exclusively, waiting up to 11400
        // seconds. Any failure there logs, restores protection for no-relaunch runs holding the
        // lease, clears the lock and exits without stopping a process.
        var script = """
param(
    [Parameter(Mandatory = $true)]
    [int]$ProcessId,
    [Parameter(Mandatory = $true)]
    [string]$InstallDir,
    [Parameter(Mandatory = $true)]
    [string]$ZipPath,
    [Parameter(Mandatory = $true)]
    [string]$ExePath,
    [Parameter(Mandatory = $true)]
    [string]$LogPath,
    [string]$DisplayName = 'PcCafe',
    [string]$AppId = '',
    [string]$ProcessName = '',
    [string]$TargetVersion = '',
    [string]$ProgressTitle = '',
    [string]$ProgressSubtitle = '',
    [string]$UpdateLockPath = '',
    [string]$UpdateLeaseId = '',
    [string]$StartupGatePath = '',
    [string]$PcCheckActivityPath = '',
    [string]$StagingDir = '',
    [switch]$ShowProgressWindow,
    [switch]$NoRelaunch
)

$ErrorActionPreference = 'Stop'

function Test-BlankText {
    param([string]$Value)

    # [string]::IsNullOrWhiteSpace 는 .NET 4 부터라 PowerShell 2.0(CLR 2.0, 윈도우7 기본)에서는 없다.
    return ($null -eq $Value) -or ($Value.Trim().Length -eq 0)
}

function Get-ProcessInventory {
    # Win32_Process 목록(Name/ProcessId/ExecutablePath). Get-CimInstance 는 PowerShell 3 부터라
    # 2.0 에서는 Get-WmiObject 로, 그것도 안 되면 Get-Process 로 대신한다.
    try {
        if (Get-Command Get-CimInstance -ErrorAction SilentlyContinue) {
            return @(Get-CimInstance Win32_Process -ErrorAction Stop)
        }
    }
    catch {
        Write-UpdateLog ('CIM process scan failed: ' + $_.Exception.Message)
    }

    try {
        return @(Get-WmiObject -Class Win32_Process -ErrorAction Stop)
    }
    catch {
        Write-UpdateLog ('WMI process scan failed: ' + $_.Exception.Message)
    }

    return @(Get-Process -ErrorAction SilentlyContinue | ForEach-Object {
        $path = $null
        try { $path = $_.Path } catch { $path = $null }
        New-Object PSObject -Property @{ Name = ($_.Name + '.exe'); ProcessId = $_.Id; ExecutablePath = $path }
    })
}

function Get-ServiceProcessId {
    param([string]$ServiceName)

    try {
        if (Get-Command Get-CimInstance -ErrorAction SilentlyContinue) {
            $serviceInfo = Get-CimInstance Win32_Service -ErrorAction Stop | Where-Object {
                [string]::Equals($_.Name, $ServiceName, [System.StringComparison]::OrdinalIgnoreCase)
            } | Select-Object -First 1
            if ($null -ne $serviceInfo) {
                return [int]$serviceInfo.ProcessId
            }

            return 0
        }
    }
    catch {
    }

    try {
        $serviceInfo = Get-WmiObject -Class Win32_Service -ErrorAction Stop | Where-Object {
            [string]::Equals($_.Name, $ServiceName, [System.StringComparison]::OrdinalIgnoreCase)
        } | Select-Object -First 1
        if ($null -ne $serviceInfo) {
            return [int]$serviceInfo.ProcessId
        }
    }
    catch {
    }

    return 0
}

$progressForm = $null
$progressBar = $null
$statusLabel = $null
$percentLabel = $null
$updateSucceeded = $false
$updateFailureMessage = ''
$clientWatchdogPauseWritten = $false
$manualUpdateStoppedPrograms = $false
$installProtectionFailedCount = 0
$staging = $null

function Initialize-ProgressWindow {
    if (-not $ShowProgressWindow) {
        return
    }

    try {
        Add-Type -AssemblyName System.Windows.Forms
        Add-Type -AssemblyName System.Drawing

        $script:progressForm = New-Object System.Windows.Forms.Form
        $script:progressForm.Text = $DisplayName + ' Update'
        $script:progressForm.WindowState = [System.Windows.Forms.FormWindowState]::Maximized
        $script:progressForm.FormBorderStyle = [System.Windows.Forms.FormBorderStyle]::None
        $script:progressForm.TopMost = $true
        $script:progressForm.BackColor = [System.Drawing.ColorTranslator]::FromHtml('#EEF7FF')
        $script:progressForm.StartPosition = [System.Windows.Forms.FormStartPosition]::CenterScreen

        $panel = New-Object System.Windows.Forms.TableLayoutPanel
        $panel.Dock = [System.Windows.Forms.DockStyle]::Fill
        $panel.ColumnCount = 3
        $panel.RowCount = 5
        $panel.ColumnStyles.Add((New-Object System.Windows.Forms.ColumnStyle([System.Windows.Forms.SizeType]::Percent, 20))) | Out-Null
        $panel.ColumnStyles.Add((New-Object System.Windows.Forms.ColumnStyle([System.Windows.Forms.SizeType]::Percent, 60))) | Out-Null
        $panel.ColumnStyles.Add((New-Object System.Windows.Forms.ColumnStyle([System.Windows.Forms.SizeType]::Percent, 20))) | Out-Null
        $panel.RowStyles.Add((New-Object System.Windows.Forms.RowStyle([System.Windows.Forms.SizeType]::Percent, 30))) | Out-Null
        $panel.RowStyles.Add((New-Object System.Windows.Forms.RowStyle([System.Windows.Forms.SizeType]::AutoSize))) | Out-Null
        $panel.RowStyles.Add((New-Object System.Windows.Forms.RowStyle([System.Windows.Forms.SizeType]::AutoSize))) | Out-Null
        $panel.RowStyles.Add((New-Object System.Windows.Forms.RowStyle([System.Windows.Forms.SizeType]::AutoSize))) | Out-Null
        $panel.RowStyles.Add((New-Object System.Windows.Forms.RowStyle([System.Windows.Forms.SizeType]::Percent, 70))) | Out-Null

        $title = New-Object System.Windows.Forms.Label
        $title.Text = if ((Test-BlankText ($ProgressTitle))) { '프로그램 업데이트 중' } else { $ProgressTitle }
        $title.Dock = [System.Windows.Forms.DockStyle]::Fill
        $title.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter
        $title.Font = New-Object System.Drawing.Font('Malgun Gothic', 34, [System.Drawing.FontStyle]::Bold)
        $title.ForeColor = [System.Drawing.ColorTranslator]::FromHtml('#102033')
        $title.Height = 92

        $subtitle = New-Object System.Windows.Forms.Label
        $subtitle.Text = if ((Test-BlankText ($ProgressSubtitle))) { '새 버전을 설치하고 있습니다. 전원을 끄지 마세요.' } else { $ProgressSubtitle }
        if (-not (Test-BlankText ($TargetVersion))) {
            $subtitle.Text = $subtitle.Text + '  (' + $TargetVersion + ')'
        }
        $subtitle.Dock = [System.Windows.Forms.DockStyle]::Fill
        $subtitle.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter
        $subtitle.Font = New-Object System.Drawing.Font('Malgun Gothic', 16, [System.Drawing.FontStyle]::Regular)
        $subtitle.ForeColor = [System.Drawing.ColorTranslator]::FromHtml('#52657A')
        $subtitle.Height = 44

        $script:progressBar = New-Object System.Windows.Forms.ProgressBar
        $script:progressBar.Minimum = 0
        $script:progressBar.Maximum = 100
        $script:progressBar.Value = 5
        $script:progressBar.Style = [System.Windows.Forms.ProgressBarStyle]::Continuous
        $script:progressBar.Height = 32
        $script:progressBar.Dock = [System.Windows.Forms.DockStyle]::Fill

        $script:statusLabel = New-Object System.Windows.Forms.Label
        $script:statusLabel.Text = '업데이트 준비 중'
        $script:statusLabel.Dock = [System.Windows.Forms.DockStyle]::Fill
        $script:statusLabel.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter
        $script:statusLabel.Font = New-Object System.Drawing.Font('Malgun Gothic', 18, [System.Drawing.FontStyle]::Regular)
        $script:statusLabel.ForeColor = [System.Drawing.ColorTranslator]::FromHtml('#226CE8')
        $script:statusLabel.Height = 50

        $script:percentLabel = New-Object System.Windows.Forms.Label
        $script:percentLabel.Text = '5%'
        $script:percentLabel.Dock = [System.Windows.Forms.DockStyle]::Fill
        $script:percentLabel.TextAlign = [System.Drawing.ContentAlignment]::MiddleCenter
        $script:percentLabel.Font = New-Object System.Drawing.Font('Malgun Gothic', 15, [System.Drawing.FontStyle]::Bold)
        $script:percentLabel.ForeColor = [System.Drawing.ColorTranslator]::FromHtml('#102033')
        $script:percentLabel.Height = 38

        $panel.Controls.Add($title, 1, 1)
        $panel.Controls.Add($subtitle, 1, 2)
        $panel.Controls.Add($script:progressBar, 1, 3)
        $panel.Controls.Add($script:statusLabel, 1, 4)
        $panel.Controls.Add($script:percentLabel, 1, 0)
        $script:progressForm.Controls.Add($panel)
        $script:progressForm.Show()
        $script:progressForm.Refresh()
    }
    catch {
        Write-UpdateLog ('Progress window failed: ' + $_.Exception.ToString())
    }
}

function Set-UpdateProgress {
    param(
        [string]$Message,
        [int]$Percent
    )

    Write-UpdateLog $Message
    if ($null -eq $script:progressForm) {
        return
    }

    try {
        $safePercent = [Math]::Max(0, [Math]::Min(100, $Percent))
        $script:progressBar.Value = $safePercent
        $script:statusLabel.Text = $Message
        $script:percentLabel.Text = ($safePercent.ToString() + '%')
        [System.Windows.Forms.Application]::DoEvents()
        $script:progressForm.Refresh()
    }
    catch {
    }
}

function Write-UpdateLog {
    param([string]$Message)

    try {
        $directory = Split-Path -Parent $LogPath
        if (-not (Test-BlankText ($directory))) {
            New-Item -ItemType Directory -Force -Path $directory | Out-Null
        }

        $maxLogBytes = 16MB
        $archiveCount = 3
        if (Test-Path -LiteralPath $LogPath) {
            $currentLength = (Get-Item -LiteralPath $LogPath).Length
            if ($currentLength -ge $maxLogBytes) {
                $lastArchive = "$LogPath.$archiveCount"
                if (Test-Path -LiteralPath $lastArchive) {
                    Remove-Item -LiteralPath $lastArchive -Force -ErrorAction SilentlyContinue
                }

                for ($index = $archiveCount - 1; $index -ge 1; $index--) {
                    $source = "$LogPath.$index"
                    if (Test-Path -LiteralPath $source) {
                        Move-Item -LiteralPath $source -Destination "$LogPath.$($index + 1)" -Force
                    }
                }

                Move-Item -LiteralPath $LogPath -Destination "$LogPath.1" -Force
            }
        }

        Add-Content -LiteralPath $LogPath -Encoding UTF8 -Value ("[{0}] {1}" -f (Get-Date -Format 'yyyy-MM-dd HH:mm:ss.fff'), $Message)
    }
    catch {
    }
}

function Enter-UpdateRunLease {
    if ((Test-BlankText $UpdateLockPath) -or (Test-BlankText $UpdateLeaseId)) {
        throw 'Update lease identity is missing.'
    }

    $candidate = $null
    $deadline = (Get-Date).AddSeconds(15)
    while ($null -eq $candidate) {
        try {
            $candidate = [System.IO.File]::Open($UpdateLockPath, [System.IO.FileMode]::Open,
                [System.IO.FileAccess]::ReadWrite, [System.IO.FileShare]::Read)
        }
        catch [System.IO.IOException] {
            if ((Get-Date) -ge $deadline) { throw 'Update lease handoff timed out.' }
            Start-Sleep -Milliseconds 100
        }
    }

    try {
        if ($candidate.Length -gt 16384) { throw 'Invalid update lease.' }
        $bytes = New-Object byte[] ([int]$candidate.Length)
        $read = $candidate.Read($bytes, 0, $bytes.Length)
        $lines = [System.Text.Encoding]::UTF8.GetString($bytes, 0, $read).Split([char]10)
        if ($lines.Length -lt 6 -or $lines[1].Trim() -ne ([string]$PID) -or $lines[5].Trim() -ne $UpdateLeaseId) {
            throw 'Update lease belongs to another execution.'
        }
        $expectedStart = [System.DateTimeOffset]::Parse($lines[4].Trim(), [System.Globalization.CultureInfo]::InvariantCulture)
        $actualStart = (Get-Process -Id $PID).StartTime.ToUniversalTime()
        if ($actualStart -ne $expectedStart.UtcDateTime) { throw 'Update lease process identity changed.' }
        $script:updateRunLease = $candidate
        $candidate = $null
        Write-UpdateLog 'Installer acquired update lease.'
    }
    finally {
        if ($null -ne $candidate) { $candidate.Dispose() }
    }
}

function Clear-UpdateLock {
    # 다른 실행의 파일을 지우지 않는다. 소유 핸들 아래에서만 잠금을 비운다.
    if ($null -eq $script:updateRunLease) { return }
    try {
        $script:updateRunLease.SetLength(0)
        $script:updateRunLease.Flush()
    }
    finally {
        $script:updateRunLease.Dispose()
        $script:updateRunLease = $null
    }
}

function Begin-UpdateFileReplacement {
    $markerPath = Join-Path $InstallDir '.pccafe-update-incomplete'
    [System.IO.File]::WriteAllText($markerPath, $TargetVersion + [System.Environment]::NewLine + $UpdateLeaseId)
}

function Complete-UpdateFileReplacement {
    $markerPath = Join-Path $InstallDir '.pccafe-update-incomplete'
    if (Test-Path -LiteralPath $markerPath) {
        Remove-Item -LiteralPath $markerPath -Force -ErrorAction Stop
    }
}

function Wait-ForUpdaterStartupGate {
    if ((Get-NormalizedAppId) -ne 'client' -or (Test-BlankText ($StartupGatePath))) {
        return
    }

    $deadline = (Get-Date).AddSeconds(15)
    while ((Get-Date) -lt $deadline) {
        if (Test-Path -LiteralPath $StartupGatePath) {
            Remove-Item -LiteralPath $StartupGatePath -Force -ErrorAction SilentlyContinue
            Write-UpdateLog 'Client updater process protection confirmed.'
            return
        }

        Start-Sleep -Milliseconds 100
    }

    throw 'Client updater process protection was not confirmed. Update was stopped before closing the client.'
}

function Get-NormalizedAppId {
    return ([string]$AppId).Trim().ToLowerInvariant()
}

function Write-KioskWatchdogPauseForUpdate {
    if ((Get-NormalizedAppId) -ne 'kiosk') {
        return
    }

    try {
        $pauseUntilUtc = [System.DateTimeOffset]::UtcNow.AddMinutes(15).ToString('O', [System.Globalization.CultureInfo]::InvariantCulture)
        $contents = $pauseUntilUtc + [System.Environment]::NewLine + 'kiosk-update-install' + [System.Environment]::NewLine
        $pausePaths = New-Object System.Collections.Generic.List[string]

        if (-not (Test-BlankText ($env:LOCALAPPDATA))) {
            $pausePaths.Add((Join-Path $env:LOCALAPPDATA 'PcCafePlatform\kiosk-watchdog.pause'))
        }

        if (-not (Test-BlankText ($env:ProgramData))) {
            $pausePaths.Add((Join-Path $env:ProgramData 'PcCafePlatform\kiosk-watchdog.pause'))
        }

        if (-not (Test-BlankText ($env:USERPROFILE))) {
            $usersRoot = Split-Path -Parent $env:USERPROFILE
            if (-not (Test-BlankText ($usersRoot)) -and (Test-Path -LiteralPath $usersRoot)) {
                $null = Get-ChildItem -LiteralPath $usersRoot -ErrorAction SilentlyContinue | Where-Object { $_.PSIsContainer } | ForEach-Object {
                    $null = $pausePaths.Add((Join-Path $_.FullName 'AppData\Local\PcCafePlatform\kiosk-watchdog.pause'))
                }
            }
        }

        foreach ($pausePath in @($pausePaths | Sort-Object -Unique)) {
            try {
                $directory = Split-Path -Parent $pausePath
                if (-not (Test-BlankText ($directory))) {
                    New-Item -ItemType Directory -Force -Path $directory | Out-Null
                }

                [System.IO.File]::WriteAllText($pausePath, $contents, [System.Text.Encoding]::UTF8)
                Write-UpdateLog ('Kiosk watchdog update pause written: ' + $pausePath)
            }
            catch {
                Write-UpdateLog ('Kiosk watchdog update pause write failed: ' + $pausePath + ', ' + $_.Exception.Message)
            }
        }
    }
    catch {
        Write-UpdateLog ('Kiosk watchdog update pause failed: ' + $_.Exception.Message)
    }
}

function Stop-ServiceIfInstalled {
    param([string]$ServiceName)

    try {
        $queryOutput = & sc.exe query $ServiceName 2>&1
        if ($LASTEXITCODE -ne 0) {
            return
        }

        Write-UpdateLog ('Stopping companion service: ' + $ServiceName)
        & sc.exe stop $ServiceName 2>&1 | ForEach-Object { Write-UpdateLog ([string]$_) }
        for ($attempt = 1; $attempt -le 8; $attempt++) {
            Start-Sleep -Milliseconds 150
            $stateOutput = & sc.exe query $ServiceName 2>&1
            if (($stateOutput -join "`n").IndexOf('STOPPED', [System.StringComparison]::OrdinalIgnoreCase) -ge 0) {
                Write-UpdateLog ('Companion service stopped: ' + $ServiceName)
                return
            }
        }

        Write-UpdateLog ('Companion service did not report STOPPED in time: ' + $ServiceName)
        if ((Test-ManualClientUpdate) -and $ServiceName -eq 'PcCafeClientWatchdog') {
            # 수동 업데이트: 강제로 끝내면 SCM 복구 동작이 곧바로 되살린다. 정상 정지만 쓴다.
            return
        }

        try {
            $serviceProcessId = Get-ServiceProcessId -ServiceName $ServiceName
            if ($serviceProcessId -gt 0) {
                Write-UpdateLog ('Force stopping companion service process: ' + $ServiceName + '(' + $serviceProcessId + ')')
                Stop-Process -Id $serviceProcessId -Force -ErrorAction SilentlyContinue
            }
        }
        catch {
            Write-UpdateLog ('Companion service process force stop failed: ' + $ServiceName + ', ' + $_.Exception.Message)
        }
    }
    catch {
        Write-UpdateLog ('Companion service stop failed: ' + $ServiceName + ', ' + $_.Exception.Message)
    }
}

function Stop-UpdateCompanionServices {
    $normalizedAppId = Get-NormalizedAppId
    if ($normalizedAppId -eq 'kiosk') {
        # Killing a STOP_PENDING service triggers its restart/1000 recovery action.
        # A standard-user installer may only pause the SYSTEM watchdog, not stop it.
        # In that case keep the service alive so it can release locks/stop the old kiosk.
        if (-not (Stop-KioskWatchdogServiceGracefully)) {
            if (-not (Test-KioskWatchdogUpdatePauseActive)) {
                throw '키오스크 감시 서비스를 일시중지하지 못했습니다. 파일을 교체하지 않고 다시 시도합니다.'
            }
            Write-UpdateLog 'Kiosk watchdog service left running under a verified update pause; it will not be force-killed.'
        }
        return
    }

    if ($normalizedAppId -eq 'client') {
        Stop-ServiceIfInstalled 'PcCafeClientWatchdog'
        return
    }

    Stop-ServiceIfInstalled 'PcCafeKioskWatchdog'
    Stop-ServiceIfInstalled 'PcCafeClientWatchdog'
}

function Stop-KioskWatchdogServiceGracefully {
    param([int]$TimeoutSeconds = 30)

    $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
    $stopRequested = $false
    do {
        try {
            $query = & sc.exe query 'PcCafeKioskWatchdog' 2>&1
            if ($LASTEXITCODE -eq 1060) { return $true }
            if ($LASTEXITCODE -ne 0) {
                Write-UpdateLog ('Kiosk watchdog service query failed: ' + ($query -join ' '))
                return $false
            }
            if (($query -join ' ').IndexOf('STOPPED', [System.StringComparison]::OrdinalIgnoreCase) -ge 0) {
                return $true
            }
            if (-not $stopRequested) {
                & sc.exe stop 'PcCafeKioskWatchdog' 2>&1 | ForEach-Object { Write-UpdateLog ([string]$_) }
                if ($LASTEXITCODE -eq 5) { return $false }
                $stopRequested = $true
            }
        }
        catch {
            Write-UpdateLog ('Kiosk watchdog graceful stop failed: ' + $_.Exception.Message)
            return $false
        }
        Start-Sleep -Milliseconds 250
    } while ((Get-Date) -lt $deadline)
    Write-UpdateLog 'Kiosk watchdog service did not stop within the allowed time; it will not be force-killed.'
    return $false
}

function Test-KioskWatchdogUpdatePauseActive {
    foreach ($pausePath in @(Get-KioskWatchdogPausePaths)) {
        try {
            $lines = @(Get-Content -LiteralPath $pausePath -TotalCount 2 -ErrorAction Stop)
            if ($lines.Count -lt 2 -or $lines[1] -ne 'kiosk-update-install') { continue }
            # The watchdog caps update pauses at 15 minutes from the file write time.
            if ((Get-Item -LiteralPath $pausePath).LastWriteTimeUtc.AddMinutes(15) -le [System.DateTime]::UtcNow.AddMinutes(1)) { continue }
            $until = [System.DateTimeOffset]::MinValue
            if ([System.DateTimeOffset]::TryParse($lines[0], [System.Globalization.CultureInfo]::InvariantCulture,
                [System.Globalization.DateTimeStyles]::AssumeUniversal, [ref]$until) -and
                $until -gt [System.DateTimeOffset]::UtcNow.AddMinutes(1)) { return $true }
        }
        catch { }
    }
    return $false
}

function Test-KioskWatchdogServiceProcess {
    param($Candidate)

    if ((Get-NormalizedAppId) -ne 'kiosk' -or
        -not [string]::Equals([System.IO.Path]::GetFileNameWithoutExtension([string]$Candidate.Name), 'PcCafeKioskWatchdog', [System.StringComparison]::OrdinalIgnoreCase)) {
        return $false
    }
    try {
        $query = & sc.exe queryex 'PcCafeKioskWatchdog' 2>&1
        if ($LASTEXITCODE -eq 1060) { return $false }
        if ($LASTEXITCODE -eq 0) {
            foreach ($line in @($query)) {
                if ([string]$line -match '^\s*PID\s*:\s*(\d+)\s*$') {
                    return [int]$Candidate.ProcessId -eq [int]$Matches[1]
                }
            }
        }
    }
    catch { }
    # Unknown service ownership must not turn into a force-kill/restart loop.
    return $true
}

function Test-ManualClientUpdate {
    return $NoRelaunch -and ((Get-NormalizedAppId) -eq 'client')
}

function Get-ClientWatchdogCommonPausePath {
    if ((Test-BlankText ($env:ProgramData))) {
        return ''
    }

    return (Join-Path $env:ProgramData 'PcCafePlatform\client-watchdog.pause')
}

function Write-ClientWatchdogPauseForManualUpdate {
    # 수동 업데이트는 끝나도 클라이언트를 띄우지 않는다. 감시 프로그램이 업데이트 도중 클라이언트를 되살리거나 파일을 잡지
    # 않도록, 서비스(SYSTEM)와 사용자 계정으로 뜬 감시 프로그램이 모두 읽는 ProgramData 에 멈춤 파일을 둔다
    # (WatchdogPaths.GetPauseFilePaths, 2026-05-15 첫 판부터). 우리가 쓴 파일이면 부를 때마다 만료를 15분 뒤로 늦춘다.
    # 멈춤이 걸려 있으면 참, 쓰지 못했으면 거짓.
    if (-not (Test-ManualClientUpdate)) {
        return $true
    }

    $pausePath = Get-ClientWatchdogCommonPausePath
    if ((Test-BlankText ($pausePath))) {
        Write-UpdateLog 'Client watchdog pause path is unavailable (ProgramData is not set).'
        return $false
    }

    try {
        $pauseUntil = [System.DateTimeOffset]::UtcNow.AddMinutes(15)
        if (-not $script:clientWatchdogPauseWritten -and (Test-Path -LiteralPath $pausePath)) {
            $existingUntil = [System.DateTimeOffset]::MinValue
            $firstLine = [string](Get-Content -LiteralPath $pausePath -TotalCount 1 -ErrorAction Stop)
            if ([System.DateTimeOffset]::TryParse($firstLine.Trim(), [System.Globalization.CultureInfo]::InvariantCulture, [System.Globalization.DateTimeStyles]::AssumeUniversal, [ref]$existingUntil) -and
                $existingUntil -ge $pauseUntil.AddMinutes(5)) {
                # 더 긴 멈춤(관리자 조작 등)이 이미 걸려 있으면 그대로 두고, 끝나고 지우지도 않는다.
                Write-UpdateLog ('Client watchdog is already paused until ' + $existingUntil.ToString('O') + ': ' + $pausePath)
                return $true
            }
        }

        New-Item -ItemType Directory -Force -Path (Split-Path -Parent $pausePath) | Out-Null
        $contents = $pauseUntil.ToString('O', [System.Globalization.CultureInfo]::InvariantCulture) + [System.Environment]::NewLine + 'client-manual-update' + [System.Environment]::NewLine
        [System.IO.File]::WriteAllText($pausePath, $contents, (New-Object System.Text.UTF8Encoding($false)))
        if (-not $script:clientWatchdogPauseWritten) {
            Write-UpdateLog ('Client watchdog pause written for manual update: ' + $pausePath)
        }

        $script:clientWatchdogPauseWritten = $true
    }
    catch {
        Write-UpdateLog ('Client watchdog pause write failed: ' + $pausePath + ', ' + $_.Exception.Message)
    }

    # 썼다고 믿지 않고 다시 읽어 확인한다: 우리 표식이 있고 만료가 1분 넘게 남아 있어야 멈춤이 걸린 것이다.
    return (Test-ClientWatchdogManualUpdatePauseActive)
}

function Test-ClientWatchdogManualUpdatePauseActive {
    $pausePath = Get-ClientWatchdogCommonPausePath
    try {
        if ((Test-BlankText ($pausePath)) -or -not (Test-Path -LiteralPath $pausePath)) {
            return $false
        }

        $lines = @(Get-Content -LiteralPath $pausePath -TotalCount 2 -ErrorAction Stop)
        $pausedUntil = [System.DateTimeOffset]::MinValue
        if ($lines.Count -lt 1 -or -not [System.DateTimeOffset]::TryParse(([string]$lines[0]).Trim(), [System.Globalization.CultureInfo]::InvariantCulture, [System.Globalization.DateTimeStyles]::AssumeUniversal, [ref]$pausedUntil)) {
            return $false
        }

        return $pausedUntil -gt [System.DateTimeOffset]::UtcNow.AddMinutes(1)
    }
    catch {
        return $false
    }
}

function Get-ClientWatchdogServiceProcessId {
    # 수동 업데이트에서 강제로 끝내면 안 되는 감시 서비스 프로세스.
    # 0 = 수동 업데이트가 아니거나 서비스가 없거나 돌고 있지 않음, -1 = 알 수 없음(조회·해석 실패).
    # 알 수 없을 때 0 으로 답하면 서비스 프로세스를 이름으로 강제 종료하게 되므로 -1 로 막는다.
    if (-not (Test-ManualClientUpdate)) {
        return 0
    }

    try {
        $queryOutput = & sc.exe queryex 'PcCafeClientWatchdog' 2>&1
        if ($LASTEXITCODE -eq 1060) {
            return 0
        }

        if ($LASTEXITCODE -ne 0) {
            return -1
        }

        foreach ($line in @($queryOutput)) {
            $text = [string]$line
            $pidIndex = $text.IndexOf('PID', [System.StringComparison]::OrdinalIgnoreCase)
            $colonIndex = if ($pidIndex -ge 0) { $text.IndexOf(':', $pidIndex) } else { -1 }
            if ($colonIndex -gt 0) {
                $servicePid = 0
                if ([int]::TryParse($text.Substring($colonIndex + 1).Trim(), [ref]$servicePid)) {
                    return $servicePid
                }
            }
        }
    }
    catch {
    }

    return -1
}

function Test-ProtectedWatchdogProcess {
    param($Candidate, [int]$ProtectedServiceProcessId)

    if (Test-KioskWatchdogServiceProcess -Candidate $Candidate) { return $true }

    # Get-ClientWatchdogServiceProcessId 결과로 종료 대상에서 뺄 프로세스인지. -1(알 수 없음)이면 감시 프로그램 전체를 뺀다.
    if ($ProtectedServiceProcessId -gt 0) {
        return [int]$Candidate.ProcessId -eq $ProtectedServiceProcessId
    }

    if ($ProtectedServiceProcessId -lt 0) {
        return [string]::Equals([System.IO.Path]::GetFileNameWithoutExtension([string]$Candidate.Name), 'PcCafeClientWatchdog', [System.StringComparison]::OrdinalIgnoreCase)
    }

    return $false
}

function Test-ClientWatchdogServiceStopped {
    # 설치돼 있지 않거나(1060) STOPPED 면 참. 상태를 알 수 없으면 거짓.
    try {
        $queryOutput = & sc.exe query 'PcCafeClientWatchdog' 2>&1
        if ($LASTEXITCODE -eq 1060) {
            return $true
        }

        if ($LASTEXITCODE -ne 0) {
            return $false
        }

        return (($queryOutput -join ' ').IndexOf('STOPPED', [System.StringComparison]::OrdinalIgnoreCase) -ge 0)
    }
    catch {
        return $false
    }
}

function Stop-ClientWatchdogServiceGracefully {
    param([int]$TimeoutSeconds = 15)

    # 감시 서비스는 강제로 끝내면 SCM 이 곧바로 되살린다(failure actions restart/1000). 그러면 되살아난 감시 프로그램이
    # 클라이언트를 띄워 파일을 다시 잡는다. 수동 업데이트에서는 강제 종료로 넘어가기 전에 정상 정지를 충분히 기다린다.
    if (Test-ClientWatchdogServiceStopped) {
        return $true
    }

    try {
        Write-UpdateLog 'Stopping client watchdog service gracefully for manual update.'
        & sc.exe stop 'PcCafeClientWatchdog' 2>&1 | ForEach-Object { Write-UpdateLog ([string]$_) }
        $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
        while ((Get-Date) -lt $deadline) {
            Start-Sleep -Milliseconds 250
            if (Test-ClientWatchdogServiceStopped) {
                Write-UpdateLog 'Client watchdog service stopped for manual update.'
                return $true
            }
        }
    }
    catch {
        Write-UpdateLog ('Client watchdog service graceful stop failed: ' + $_.Exception.Message)
    }

    # 제한 시간 직후에 멈췄을 수 있다. 멈췄으면 성공으로 보고 계속한다(중단하면서 멈춘 서비스를 남기지 않게).
    if (Test-ClientWatchdogServiceStopped) {
        Write-UpdateLog 'Client watchdog service stopped right after the wait.'
        return $true
    }

    Write-UpdateLog ('Client watchdog service did not stop within ' + $TimeoutSeconds + ' seconds.')
    return $false
}

function Stop-ClientProcessesAfterManualUpdate {
    # 설치가 끝난 뒤 이 폴더의 클라이언트·감시 프로그램이 떠 있다면 누군가 되살린 것이다. 수동 업데이트는 남겨 두지 않는다.
    # 정지하지 못한 감시 서비스 프로세스는 끝내도 SCM 이 되살리므로 건드리지 않는다 — 멈춤 파일이 클라이언트 실행을 막는다.
    $serviceProcessId = Get-ClientWatchdogServiceProcessId
    foreach ($candidate in @(Get-ProcessInventory | Where-Object {
        $baseName = [System.IO.Path]::GetFileNameWithoutExtension([string]$_.Name)
        $_.ProcessId -ne $PID -and -not (Test-ProtectedWatchdogProcess -Candidate $_ -ProtectedServiceProcessId $serviceProcessId) -and
        (Test-InstallPathMatch -PathValue ([string]$_.ExecutablePath)) -and (
            [string]::Equals($baseName, 'PcCafeClient', [System.StringComparison]::OrdinalIgnoreCase) -or
            [string]::Equals($baseName, 'PcCafeClientWatchdog', [System.StringComparison]::OrdinalIgnoreCase))
    })) {
        try {
            Write-UpdateLog ('Stopping client process found after manual update: ' + (Format-UpdateTargetProcess -Candidate $candidate -Detailed))
            Stop-Process -Id $candidate.ProcessId -Force -ErrorAction Stop
        }
        catch {
            Write-UpdateLog ('Client process stop after manual update failed: ' + (Format-UpdateTargetProcess -Candidate $candidate -Detailed) + ', ' + $_.Exception.Message)
        }
    }
}

function Clear-ClientWatchdogManualUpdatePause {
    # -EvenIfServiceRunning: 아무것도 멈추기 전에 중단한 경우. 감시 프로그램이 원래대로 클라이언트를 지키게 멈춤을 걷는다.
    param([switch]$EvenIfServiceRunning)

    if (-not $script:clientWatchdogPauseWritten) {
        return
    }

    # 클라이언트를 멈춘 뒤인데 감시 서비스가 아직 돌고 있으면(정지 실패) 멈춤 파일을 남긴다. 지우면 곧바로 클라이언트를
    # 띄운다. 15분 뒤 저절로 풀리므로 결과 화면에 따로 알린다.
    if (-not $EvenIfServiceRunning -and -not (Test-ClientWatchdogServiceStopped)) {
        Write-UpdateLog 'Client watchdog service is still running; the manual update pause is kept until it expires.'
        return
    }

    $pausePath = Get-ClientWatchdogCommonPausePath
    try {
        if ((Test-BlankText ($pausePath)) -or -not (Test-Path -LiteralPath $pausePath)) {
            return
        }

        $headText = ((Get-Content -LiteralPath $pausePath -TotalCount 2 -ErrorAction Stop) -join ' ')
        if ($headText.IndexOf('client-manual-update', [System.StringComparison]::OrdinalIgnoreCase) -ge 0) {
            Remove-Item -LiteralPath $pausePath -Force -ErrorAction Stop
            Write-UpdateLog ('Client watchdog manual update pause cleared: ' + $pausePath)
        }
    }
    catch {
        Write-UpdateLog ('Client watchdog manual update pause clear failed: ' + $pausePath + ', ' + $_.Exception.Message)
    }
}

function Get-CompanionProcessNames {
    $normalizedAppId = Get-NormalizedAppId
    if ($normalizedAppId -eq 'kiosk') {
        return @('PcCafeKiosk', 'PcCafeKioskWatchdog')
    }

    if ($normalizedAppId -eq 'client') {
        return @('PcCafeClient', 'PcCafeClientWatchdog', 'PcCafeClientManualUpdater')
    }

    return @('PcCafeKioskWatchdog', 'PcCafeClientWatchdog')
}

function Test-CompanionProcessName {
    param([string]$CandidateName)

    if ((Test-BlankText ($CandidateName))) {
        return $false
    }

    $withoutExtension = [System.IO.Path]::GetFileNameWithoutExtension($CandidateName)
    foreach ($companionName in @(Get-CompanionProcessNames)) {
        if ([string]::Equals($withoutExtension, $companionName, [System.StringComparison]::OrdinalIgnoreCase)) {
            return $true
        }
    }

    return $false
}

function Stop-CompanionWatchdogProcesses {
    $stoppedCount = 0
    # 수동 업데이트에서는 감시 서비스 프로세스를 강제로 끝내지 않는다(SCM 이 곧바로 되살린다). 수동 업데이트가 아니면 0.
    $protectedServiceProcessId = Get-ClientWatchdogServiceProcessId
    foreach ($candidate in @(Get-ProcessInventory | Where-Object {
        $_.ProcessId -ne $PID -and -not (Test-ProtectedWatchdogProcess -Candidate $_ -ProtectedServiceProcessId $protectedServiceProcessId) -and
        (Test-CompanionProcessName -CandidateName $_.Name)
    })) {
        try {
            Write-UpdateLog ('Stopping companion process: ' + (Format-UpdateTargetProcess -Candidate $candidate -Detailed))
            Stop-Process -Id $candidate.ProcessId -Force -ErrorAction Stop
            $stoppedCount++
        }
        catch {
            Write-UpdateLog ('Companion process stop failed: ' + (Format-UpdateTargetProcess -Candidate $candidate -Detailed) + ', ' + $_.Exception.Message)
        }
    }

    return $stoppedCount
}

function Test-RestartBlocked {
    return @((Get-Process -Name 'deadlock' -ErrorAction SilentlyContinue)).Count -gt 0
}

function Get-RelaunchedAppProcesses {
    $baseName = [System.IO.Path]::GetFileNameWithoutExtension($ExePath)
    return @(Get-Process -Name $baseName -ErrorAction SilentlyContinue | Where-Object {
        try { [string]::Equals($_.Path, $ExePath, [System.StringComparison]::OrdinalIgnoreCase) } catch { $false }
    })
}

function Start-AppRelaunch {
    param([string[]]$ArgumentList)

    # DB 서버·카운터는 워치독이 없고, 키오스크 워치독은 업데이트 pause 동안 멈춰 있다(구버전은 아예 종료).
    # 재실행 한 번이 실패하면 사람이 볼 때까지 꺼져 있으므로, 띄운 뒤 실제로 살아 있는지 확인하고 몇 번 다시 시도한다.
    # 클라이언트는 자체 워치독과 시작 게이트가 있어 한 번만 띄운다.
    $normalizedAppId = Get-NormalizedAppId
    $verifyRelaunch = ($normalizedAppId -eq 'server') -or ($normalizedAppId -eq 'kiosk') -or ($normalizedAppId -eq 'counter')
    $maxAttempts = if ($verifyRelaunch) { 3 } else { 1 }
    $verifySeconds = if ($normalizedAppId -eq 'server') { 15 } else { 10 }

    for ($attempt = 1; $attempt -le $maxAttempts; $attempt++) {
        $started = $null
        try {
            $started = Start-Process -FilePath $ExePath -WorkingDirectory $InstallDir -ArgumentList $ArgumentList -PassThru
        }
        catch {
            Write-UpdateLog ('Relaunch attempt ' + $attempt + ' failed to start: ' + $_.Exception.Message)
            if ($attempt -ge $maxAttempts) {
                throw
            }

            Start-Sleep -Seconds 3
            continue
        }

        if (-not $verifyRelaunch) {
            return $true
        }

        # Give the new process time to pass its earliest crash window (missing
        # DLLs, locked files) before declaring the relaunch successful. Check the
        # PID we started, not just any process with the same path, so an older
        # instance that is still shutting down cannot masquerade as success.
        Start-Sleep -Seconds $verifySeconds
        $alive = $false
        if ($null -ne $started) {
            try {
                $started.Refresh()
                $alive = -not $started.HasExited
            }
            catch {
                $alive = $null -ne (Get-Process -Id $started.Id -ErrorAction SilentlyContinue)
            }
        }
        else {
            $alive = @(Get-RelaunchedAppProcesses).Count -gt 0
        }

        if ($alive) {
            Write-UpdateLog ($normalizedAppId + ' relaunch verified on attempt ' + $attempt + ' (pid ' + $started.Id + ').')
            return $true
        }

        Write-UpdateLog ($normalizedAppId + ' relaunch attempt ' + $attempt + ' did not stay running.')
        # Do not start a second copy if another instance appeared meanwhile (self-relaunch guard).
        if (@(Get-RelaunchedAppProcesses).Count -gt 0) {
            Write-UpdateLog ('Another ' + $normalizedAppId + ' instance is already running; skipping further relaunch attempts.')
            return $true
        }

        Start-Sleep -Seconds 3
    }

    Write-UpdateLog ($normalizedAppId + ' relaunch could not be verified after all attempts.')
    return $false
}

function Get-KioskWatchdogPausePaths {
    # Write-KioskWatchdogPauseForUpdate 가 쓰는 경로 목록과 같아야 한다.
    $pausePaths = New-Object System.Collections.Generic.List[string]
    if (-not (Test-BlankText ($env:LOCALAPPDATA))) {
        $pausePaths.Add((Join-Path $env:LOCALAPPDATA 'PcCafePlatform\kiosk-watchdog.pause'))
    }

    if (-not (Test-BlankText ($env:ProgramData))) {
        $pausePaths.Add((Join-Path $env:ProgramData 'PcCafePlatform\kiosk-watchdog.pause'))
    }

    if (-not (Test-BlankText ($env:USERPROFILE))) {
        $usersRoot = Split-Path -Parent $env:USERPROFILE
        if (-not (Test-BlankText ($usersRoot)) -and (Test-Path -LiteralPath $usersRoot)) {
            # -Directory 는 PS 3.0+ 전용이라 PSIsContainer 로 거른다. 파이프라인에 값이 새지 않도록 $null 로 받는다.
            $null = Get-ChildItem -LiteralPath $usersRoot -ErrorAction SilentlyContinue | Where-Object { $_.PSIsContainer } | ForEach-Object {
                $null = $pausePaths.Add((Join-Path $_.FullName 'AppData\Local\PcCafePlatform\kiosk-watchdog.pause'))
            }
        }
    }

    return @($pausePaths | Sort-Object -Unique)
}

function Clear-KioskWatchdogUpdatePause {
    # 업데이트용 pause 만 지운다. 관리자 종료 버튼이 쓴 장기 pause(수동 종료)는 건드리지 않는다.
    foreach ($pausePath in @(Get-KioskWatchdogPausePaths)) {
        try {
            if (-not (Test-Path -LiteralPath $pausePath)) {
                continue
            }

            $headText = ((Get-Content -LiteralPath $pausePath -TotalCount 2 -ErrorAction Stop) -join ' ')
            if ($headText -match 'kiosk-update-install|recovery-update-install|manual-central-kiosk-update|kiosk-update') {
                Remove-Item -LiteralPath $pausePath -Force -ErrorAction Stop
                Write-UpdateLog ('Kiosk watchdog update pause cleared: ' + $pausePath)
            }
        }
        catch {
            Write-UpdateLog ('Kiosk watchdog update pause clear failed: ' + $pausePath + ', ' + $_.Exception.Message)
        }
    }
}

function Start-KioskWatchdogAfterUpdate {
    param([bool]$KioskRelaunched)

    if ((Get-NormalizedAppId) -ne 'kiosk') {
        return
    }

    # 워치독은 업데이트 pause 를 보면 멈춘다(구버전은 종료해 버린다). 재실행이 실패했을 때 키오스크를 다시 띄울 주체는
    # 워치독뿐이므로 pause 를 걷고 서비스를 깨운다. 키오스크가 정상 기동했으면 키오스크도 같은 일을 하므로 중복은 무해하다.
    # 서비스 제어 권한이 없으면 워치독 exe 를 사용자 권한으로 직접 띄운다(키오스크의 폴백과 같다).
    Write-UpdateLog ('Restoring kiosk watchdog after update. kioskRelaunched=' + $KioskRelaunched)
    Clear-KioskWatchdogUpdatePause

    $serviceName = 'PcCafeKioskWatchdog'
    try {
        $null = & sc.exe query $serviceName 2>&1
        if ($LASTEXITCODE -eq 0) {
            $startOutput = & sc.exe start $serviceName 2>&1
            $startText = (($startOutput | ForEach-Object { [string]$_ }) -join ' ')
            # 1056 = 이미 실행 중.
            if ($LASTEXITCODE -eq 0 -or $startText.IndexOf('1056', [System.StringComparison]::Ordinal) -ge 0) {
                Write-UpdateLog ('Kiosk watchdog service started after update. ' + $startText.Trim())
                return
            }

            Write-UpdateLog ('Kiosk watchdog service start failed after update (' + $LASTEXITCODE + '): ' + $startText.Trim())
        }
        else {
            Write-UpdateLog 'Kiosk watchdog service is not installed; starting the watchdog process directly.'
        }
    }
    catch {
        Write-UpdateLog ('Kiosk watchdog service start error: ' + $_.Exception.Message)
    }

    try {
        $watchdogPath = Join-Path $InstallDir 'PcCafeKioskWatchdog.exe'
        if (-not (Test-Path -LiteralPath $watchdogPath)) {
            Write-UpdateLog ('Kiosk watchdog executable not found: ' + $watchdogPath)
            return
        }

        if (@(Get-Process -Name 'PcCafeKioskWatchdog' -ErrorAction SilentlyContinue).Count -gt 0) {
            Write-UpdateLog 'Kiosk watchdog process is already running.'
            return
        }

        $watchdogArguments = @('--kiosk-path', ('"' + $ExePath + '"'), '--kiosk-dir', ('"' + $InstallDir + '"'))
        $null = Start-Process -FilePath $watchdogPath -WorkingDirectory $InstallDir -ArgumentList $watchdogArguments -WindowStyle Hidden -PassThru
        Write-UpdateLog 'Kiosk watchdog process started directly after update.'
    }
    catch {
        Write-UpdateLog ('Kiosk watchdog direct start failed: ' + $_.Exception.Message)
    }
}

function Start-ClientWatchdogAfterUpdate {
    if ((Get-NormalizedAppId) -ne 'client') {
        return
    }

    $serviceName = 'PcCafeClientWatchdog'
    try {
        $null = & sc.exe query $serviceName 2>&1
        if ($LASTEXITCODE -eq 0) {
            $startOutput = & sc.exe start $serviceName 2>&1
            $startText = (($startOutput | ForEach-Object { [string]$_ }) -join ' ')
            if ($LASTEXITCODE -eq 0 -or $startText.IndexOf('1056', [System.StringComparison]::Ordinal) -ge 0) {
                Write-UpdateLog ('Client watchdog service started after update. ' + $startText.Trim())
                return
            }

            Write-UpdateLog ('Client watchdog service start failed after update (' + $LASTEXITCODE + '): ' + $startText.Trim())
        }
    }
    catch {
        Write-UpdateLog ('Client watchdog service start error: ' + $_.Exception.Message)
    }
}

function Get-LingeringKioskProcesses {
    # CIM → WMI → Get-Process 순으로 목록을 얻는다(Get-ProcessInventory). 빈 목록 오판을 피하려고 세 단계 모두 시도한다.
    return @(Get-ProcessInventory | Where-Object {
        $_.ProcessId -ne $PID -and
        -not (Test-BlankText ([string]$_.ExecutablePath)) -and
        [string]::Equals([string]$_.ExecutablePath, $ExePath, [System.StringComparison]::OrdinalIgnoreCase)
    })
}

function Test-KioskRelaunchBlocked {
    if ((Get-NormalizedAppId) -ne 'kiosk') {
        return $false
    }

    # 워치독이 업데이트 pause를 보면 유예 10초 뒤 남은 키오스크를 강제 종료한다.
    # 그 시점보다 이 검사가 먼저 돌 수 있고, 예전 키오스크의 종료(.NET 런타임 정리)가 느린 PC 도 있으므로
    # 충분히 기다렸다가 판정한다. 여기서 "막힘"으로 끝나면 새 키오스크는 워치독이 띄워야 한다.
    try {
        $deadline = (Get-Date).AddSeconds(60)
        while ((Get-Date) -lt $deadline) {
            if (@(Get-LingeringKioskProcesses).Count -eq 0) {
                return $false
            }

            Start-Sleep -Milliseconds 1000
        }

        $lingering = @(Get-LingeringKioskProcesses)
        if ($lingering.Count -gt 0) {
            # 강제 종료가 막힌(행업) 기존 키오스크가 남아 있으면 새 인스턴스를 띄우지 않는다.
            # 파일 교체는 move-aside로 이미 끝났으므로 다음 재시작 때 새 버전이 뜬다.
            Write-UpdateLog ('Kiosk relaunch skipped; existing kiosk process still running: ' + (($lingering | ForEach-Object { Format-UpdateTargetProcess -Candidate $_ -Detailed }) -join ', '))
            return $true
        }
    }
    catch {
        Write-UpdateLog ('Kiosk relaunch guard scan failed: ' + $_.Exception.Message)
    }

    return $false
}

function Test-InstallPathMatch {
    param([string]$PathValue)

    if ((Test-BlankText ($PathValue))) {
        return $false
    }

    try {
        $normalizedInstallDir = [System.IO.Path]::GetFullPath($InstallDir).TrimEnd('\', '/')
        $normalizedPath = [System.IO.Path]::GetFullPath($PathValue)
        return $normalizedPath.StartsWith($normalizedInstallDir + [System.IO.Path]::DirectorySeparatorChar, [System.StringComparison]::OrdinalIgnoreCase) -or
            [string]::Equals($normalizedPath.TrimEnd('\', '/'), $normalizedInstallDir, [System.StringComparison]::OrdinalIgnoreCase)
    }
    catch {
        return $false
    }
}

function Get-UpdateTargetProcesses {
    $exeFileName = [System.IO.Path]::GetFileName($ExePath)
    $targetProcessName = if ((Test-BlankText ($ProcessName))) {
        [System.IO.Path]::GetFileNameWithoutExtension($ExePath)
    }
    else {
        $ProcessName
    }

    # 수동 업데이트에서는 감시 서비스 프로세스를 종료·대기 대상에서 뺀다(강제로 끝내면 SCM 이 곧바로 되살린다). 아니면 0.
    $protectedServiceProcessId = Get-ClientWatchdogServiceProcessId

    try {
        return @(Get-ProcessInventory | Where-Object {
            $_.ProcessId -ne $PID -and -not (Test-ProtectedWatchdogProcess -Candidate $_ -ProtectedServiceProcessId $protectedServiceProcessId) -and (
                ([string]::Equals($_.Name, $exeFileName, [System.StringComparison]::OrdinalIgnoreCase)) -or
                ([string]::Equals($_.Name, ($targetProcessName + '.exe'), [System.StringComparison]::OrdinalIgnoreCase)) -or
                (Test-CompanionProcessName -CandidateName $_.Name) -or
                (Test-InstallPathMatch -PathValue $_.ExecutablePath)
            )
        })
    }
    catch {
        Write-UpdateLog ('Target process scan failed: ' + $_.Exception.Message)
        return @()
    }
}

function Format-UpdateTargetProcess {
    param(
        [Parameter(Mandatory = $true)]
        $Candidate,
        [switch]$Detailed
    )

    $name = [string]$Candidate.Name
    if ((Test-BlankText ($name))) {
        $name = 'unknown'
    }

    $pidText = [string]$Candidate.ProcessId
    $summary = $name + '(' + $pidText + ')'
    if ($Detailed -and -not (Test-BlankText ([string]$Candidate.ExecutablePath))) {
        $summary = $summary + ' ' + [string]$Candidate.ExecutablePath
    }

    return $summary
}

function Get-UpdateTargetProcessSummary {
    param(
        [int]$MaxItems = 5,
        [switch]$Detailed
    )

    $targets = @(Get-UpdateTargetProcesses)
    if ($targets.Count -eq 0) {
        return ''
    }

    $items = @($targets | Select-Object -First $MaxItems | ForEach-Object {
        Format-UpdateTargetProcess -Candidate $_ -Detailed:$Detailed
    })
    $summary = $items -join ', '
    if ($targets.Count -gt $MaxItems) {
        $summary = $summary + ', +' + ($targets.Count - $MaxItems) + ' more'
    }

    return $summary
}

function Stop-UpdateTargetProcesses {
    $stoppedCount = 0
    foreach ($candidate in @(Get-UpdateTargetProcesses)) {
        try {
            $summary = Format-UpdateTargetProcess -Candidate $candidate -Detailed
            Write-UpdateLog ('Stopping update target process: ' + $summary)
            Stop-Process -Id $candidate.ProcessId -Force -ErrorAction Stop
            $stoppedCount++
        }
        catch {
            Write-UpdateLog ('Target process stop failed: ' + (Format-UpdateTargetProcess -Candidate $candidate -Detailed) + ', ' + $_.Exception.Message)
        }
    }

    return $stoppedCount
}

function Invoke-ImmediateUpdateProcessCleanup {
    param([int]$Attempts = 4)

    Write-KioskWatchdogPauseForUpdate
    if (-not (Write-ClientWatchdogPauseForManualUpdate)) {
        # 서비스는 이미 멈췄고 사용자 계정 감시 프로그램은 아래에서 끝내므로 계속하되, 멈춤이 풀린 사실은 남긴다.
        Write-UpdateLog 'Client watchdog pause could not be confirmed during manual update cleanup.'
    }
    for ($attempt = 1; $attempt -le $Attempts; $attempt++) {
        Stop-UpdateCompanionServices
        $null = Stop-CompanionWatchdogProcesses
        $null = Stop-UpdateTargetProcesses
        Start-Sleep -Milliseconds 150
        if (@(Get-UpdateTargetProcesses).Count -eq 0) {
            return
        }
    }

    Write-UpdateLog ('Immediate cleanup still sees target processes: ' + (Get-UpdateTargetProcessSummary -Detailed))
}

function Wait-ForUpdateTargetsToExit {
    param([int]$MaxAttempts = 12)

    for ($attempt = 1; $attempt -le $MaxAttempts; $attempt++) {
        $null = Stop-UpdateTargetProcesses
        Start-Sleep -Milliseconds 150

        if (@(Get-UpdateTargetProcesses).Count -eq 0) {
            return
        }

        if ($attempt -eq 1 -or $attempt % 4 -eq 0) {
            Write-UpdateLog ('Waiting for target processes to exit: ' + (Get-UpdateTargetProcessSummary -Detailed))
        }
    }

    Write-UpdateLog ('Some target processes were still visible after waiting. Continuing with copy retries: ' + (Get-UpdateTargetProcessSummary -Detailed))
}

function Wait-ForUpdateProcessToExit {
    param(
        [int]$TargetProcessId,
        [int]$TimeoutSeconds = 5
    )

    if ($TargetProcessId -le 0) {
        return
    }

    $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
    while ((Get-Date) -lt $deadline) {
        $process = Get-Process -Id $TargetProcessId -ErrorAction SilentlyContinue
        if ($null -eq $process) {
            return
        }

        if ($null -ne $script:progressForm) {
            try { [System.Windows.Forms.Application]::DoEvents() } catch {}
        }

        Start-Sleep -Milliseconds 500
    }

    Write-UpdateLog ('Target process did not exit within ' + $TimeoutSeconds + ' seconds. Forcing stop: ' + $TargetProcessId)
    try {
        Stop-Process -Id $TargetProcessId -Force -ErrorAction SilentlyContinue
    }
    catch {
    }
}

function Reset-UpdateFileAccess {
    param(
        [Parameter(Mandatory = $true)]
        [string]$Path
    )

    if ((Test-BlankText ($Path)) -or -not (Test-Path -LiteralPath $Path)) {
        return
    }

    try {
        foreach ($item in @(Get-ChildItem -LiteralPath $Path -Force -Recurse -ErrorAction SilentlyContinue)) {
            try {
                if (-not $item.PSIsContainer) {
                    [System.IO.File]::SetAttributes($item.FullName, [System.IO.FileAttributes]::Normal)
                }
            }
            catch {
            }

            try {
                if (-not $item.PSIsContainer) {
                    if (Get-Command Unblock-File -ErrorAction SilentlyContinue) { Unblock-File -LiteralPath $item.FullName -ErrorAction SilentlyContinue }
                }
            }
            catch {
            }
        }
    }
    catch {
        Write-UpdateLog ('File access reset skipped: ' + $_.Exception.Message)
    }
}

function Get-UpdateTrashRoot {
    return Join-Path $InstallDir '.pccafe-update-trash'
}

function Clear-UpdateTrash {
    $trashRoot = Get-UpdateTrashRoot
    if (Test-Path -LiteralPath $trashRoot) {
        Remove-Item -LiteralPath $trashRoot -Recurse -Force -ErrorAction SilentlyContinue
    }
}

function Move-LockedFileAside {
    param(
        [Parameter(Mandatory = $true)]
        [string]$TargetPath
    )

    $trashRoot = Get-UpdateTrashRoot
    New-Item -ItemType Directory -Force -Path $trashRoot | Out-Null
    $asideName = [System.Guid]::NewGuid().ToString('N') + '-' + [System.IO.Path]::GetFileName($TargetPath)
    $asidePath = Join-Path $trashRoot $asideName
    Move-Item -LiteralPath $TargetPath -Destination $asidePath -Force -ErrorAction Stop
    return $asidePath
}

function Test-InstallDirWritable {
    try {
        $probePath = Join-Path $InstallDir ('.pccafe-write-probe-' + [System.Guid]::NewGuid().ToString('N'))
        [System.IO.File]::WriteAllText($probePath, 'probe')
        Remove-Item -LiteralPath $probePath -Force -ErrorAction SilentlyContinue
        return $true
    }
    catch {
        return $false
    }
}

function Restore-InstallDirWriteAccess {
    param([switch]$Force)

    if (-not $Force -and (Test-InstallDirWritable)) {
        return
    }

    Write-UpdateLog 'Restoring install directory write access with icacls.'
    try {
        # 루트 생성 검사만으로는 하위 파일 ACL 문제를 못 잡으므로 항상 /t로 전체를 복구한다.
        & icacls $InstallDir /grant '*S-1-5-32-545:(OI)(CI)M' /t /c /q 2>&1 | Out-Null
    }
    catch {
        Write-UpdateLog ('icacls write access restore failed: ' + $_.Exception.Message)
    }

    if (-not (Test-InstallDirWritable)) {
        throw ('설치 폴더에 쓰기 권한이 없어 업데이트를 적용할 수 없습니다: ' + $InstallDir)
    }
}

function Set-InstallDirProtectedAcl {
    # ClientRuntimeProtection.ApplyInstallDirectoryProtection(Protected) 와 같은 결과: 상속을 끊고 SYSTEM·Administrators 는
    # 모든 권한, Users 는 읽기·실행만. 폴더 규칙은 하위로 상속되게, 파일 규칙은 그 파일에만 둔다.
    # 재분석 지점(정션·심볼릭 링크)은 건드리지도, 그 안으로 들어가지도 않는다.
    $systemSid = New-Object System.Security.Principal.SecurityIdentifier('S-1-5-18')
    $administratorsSid = New-Object System.Security.Principal.SecurityIdentifier('S-1-5-32-544')
    $usersSid = New-Object System.Security.Principal.SecurityIdentifier('S-1-5-32-545')
    $fullControl = [System.Security.AccessControl.FileSystemRights]::FullControl
    $usersDirectoryRights = [System.Security.AccessControl.FileSystemRights]'ReadAndExecute, ListDirectory, Synchronize'
    $usersFileRights = [System.Security.AccessControl.FileSystemRights]'ReadAndExecute, Read, Synchronize'
    $inherit = [System.Security.AccessControl.InheritanceFlags]'ContainerInherit, ObjectInherit'
    $noInherit = [System.Security.AccessControl.InheritanceFlags]::None
    $noPropagation = [System.Security.AccessControl.PropagationFlags]::None
    $allow = [System.Security.AccessControl.AccessControlType]::Allow
    $reparsePoint = [System.IO.FileAttributes]::ReparsePoint
    $appliedCount = 0
    $failedCount = 0

    $pending = New-Object System.Collections.Stack
    $pending.Push([System.IO.Path]::GetFullPath($InstallDir))
    while ($pending.Count -gt 0) {
        $directory = [string]$pending.Pop()
        try {
            if (([System.IO.File]::GetAttributes($directory) -band $reparsePoint) -ne 0) {
                continue
            }

            $directorySecurity = New-Object System.Security.AccessControl.DirectorySecurity
            $directorySecurity.SetAccessRuleProtection($true, $false)
            $directorySecurity.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($systemSid, $fullControl, $inherit, $noPropagation, $allow)))
            $directorySecurity.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($administratorsSid, $fullControl, $inherit, $noPropagation, $allow)))
            $directorySecurity.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($usersSid, $usersDirectoryRights, $inherit, $noPropagation, $allow)))
            [System.IO.Directory]::SetAccessControl($directory, $directorySecurity)
            $appliedCount++
        }
        catch {
            $failedCount++
            Write-UpdateLog ('Install directory protection failed: ' + $directory + ', ' + $_.Exception.Message)
        }

        $files = @()
        try {
            $files = @([System.IO.Directory]::GetFiles($directory))
        }
        catch {
            $failedCount++
            Write-UpdateLog ('Install file scan failed: ' + $directory + ', ' + $_.Exception.Message)
        }

        foreach ($file in $files) {
            try {
                if (([System.IO.File]::GetAttributes($file) -band $reparsePoint) -ne 0) {
                    continue
                }

                $fileSecurity = New-Object System.Security.AccessControl.FileSecurity
                $fileSecurity.SetAccessRuleProtection($true, $false)
                $fileSecurity.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($systemSid, $fullControl, $noInherit, $noPropagation, $allow)))
                $fileSecurity.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($administratorsSid, $fullControl, $noInherit, $noPropagation, $allow)))
                $fileSecurity.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($usersSid, $usersFileRights, $noInherit, $noPropagation, $allow)))
                [System.IO.File]::SetAccessControl($file, $fileSecurity)
                $appliedCount++
            }
            catch {
                $failedCount++
                Write-UpdateLog ('Install file protection failed: ' + $file + ', ' + $_.Exception.Message)
            }
        }

        try {
            foreach ($child in [System.IO.Directory]::GetDirectories($directory)) {
                $pending.Push($child)
            }
        }
        catch {
            $failedCount++
            Write-UpdateLog ('Install directory scan failed: ' + $directory + ', ' + $_.Exception.Message)
        }
    }

    $script:installProtectionFailedCount = $failedCount
    Write-UpdateLog ('Install directory protection restored (Protected). applied=' + $appliedCount + ', failed=' + $failedCount)
}

function Restore-InstallDirProtection {
    # 앱을 다시 띄우지 못한 채 업데이터가 끝나는 경로에서는 앱 시작 시의 보호 재적용이
    # 없으므로, Update 모드로 풀어 둔 ACL을 Protected 수준으로 직접 되돌린다.
    # Update 모드는 설치 폴더를 Protected 로 지키는 좌석 클라이언트·키오스크에만 건다(C# UsesProtectedInstallDirectory).
    $normalizedAppId = Get-NormalizedAppId
    if ($normalizedAppId -ne 'client' -and $normalizedAppId -ne 'kiosk') {
        # DB서버·카운터 등은 설치 동안 권한을 바꾸지 않았으므로 되돌릴 것이 없다. 예전의 icacls /inheritance:r /grant 는
        # Update 모드의 Users:M 을 못 걷고, 상속만 받던 새 파일은 권한이 전부 지워져 아무도 못 읽게 됐다(2026-09-23 실측).
        Write-UpdateLog ('Install directory ACL left unchanged for ' + $normalizedAppId + '.')
        return
    }

    # C# 보호 모드와 같게 항목마다 새로 쓴다. 실패한 항목이 있으면 한 번 더 돌고, 그래도 남으면
    # installProtectionFailedCount 로 결과에 드러낸다.
    for ($pass = 1; $pass -le 2; $pass++) {
        try {
            Set-InstallDirProtectedAcl
        }
        catch {
            $script:installProtectionFailedCount = [Math]::Max(1, $script:installProtectionFailedCount)
            Write-UpdateLog ('Install directory protection restore failed: ' + $_.Exception.Message)
        }

        if ($script:installProtectionFailedCount -eq 0) {
            break
        }

        Start-Sleep -Milliseconds 500
    }
}

function Get-UpdateFileSha256 {
    param([string]$Path)
    $stream = $null
    $hash = $null
    try {
        $stream = [System.IO.File]::Open($Path, [System.IO.FileMode]::Open, [System.IO.FileAccess]::Read,
            ([System.IO.FileShare]::Read -bor [System.IO.FileShare]::Delete))
        $hash = [System.Security.Cryptography.SHA256]::Create()
        return [System.Convert]::ToBase64String($hash.ComputeHash($stream))
    }
    finally {
        if ($null -ne $hash) { $hash.Dispose() }
        if ($null -ne $stream) { $stream.Dispose() }
    }
}

function Copy-KioskUpdateFile {
    param([string]$SourcePath, [string]$TargetPath, [int]$TimeoutSeconds = 60)

    $expectedHash = Get-UpdateFileSha256 -Path $SourcePath
    try {
        # Unchanged DLLs may be held by a payment helper or an older watchdog.
        # Reading their hash is enough; rewriting them creates an avoidable lock failure.
        if ((Test-Path -LiteralPath $TargetPath) -and (Get-UpdateFileSha256 -Path $TargetPath) -ceq $expectedHash) { return }
    }
    catch { }

    $trashRoot = Get-UpdateTrashRoot
    New-Item -ItemType Directory -Force -Path $trashRoot | Out-Null
    $temporaryPath = Join-Path $trashRoot ([System.Guid]::NewGuid().ToString('N') + '.new')
    $backupPath = Join-Path $trashRoot ([System.Guid]::NewGuid().ToString('N') + '.old')
    try {
        # Stage and verify on the destination volume before touching the installed file.
        # A short write/disk failure must not truncate a working executable or DLL.
        Copy-Item -LiteralPath $SourcePath -Destination $temporaryPath -Force -ErrorAction Stop
        if ((Get-UpdateFileSha256 -Path $temporaryPath) -cne $expectedHash) {
            throw ('Staged update file does not match package: ' + $SourcePath)
        }
        $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
        $attempt = 0
        while ($true) {
            try {
                if (Test-Path -LiteralPath $TargetPath) {
                    [System.IO.File]::Replace($temporaryPath, $TargetPath, $backupPath)
                }
                else {
                    [System.IO.File]::Move($temporaryPath, $TargetPath)
                }
                if ((Get-UpdateFileSha256 -Path $TargetPath) -cne $expectedHash) {
                    throw ('Applied update file does not match package: ' + $TargetPath)
                }
                return
            }
            catch {
                $failure = $_.Exception.GetBaseException()
                $code = $failure.HResult -band 65535
                # Retry sharing/lock violations and access denied, never malformed payloads.
                if (-not (Test-Path -LiteralPath $temporaryPath) -or -not (@(5, 32, 33) -contains $code) -or (Get-Date) -ge $deadline) {
                    throw
                }
                $attempt++
                if ($attempt -eq 1 -or $attempt % 20 -eq 0) {
                    Write-UpdateLog ('Kiosk file lock retry: ' + $TargetPath + ', error=' + $code + ', attempt=' + $attempt)
                    Set-UpdateProgress ('파일 사용 종료 대기 중: ' + [System.IO.Path]::GetFileName($TargetPath)) 68
                }
                Start-Sleep -Milliseconds 250
            }
        }
    }
    finally {
        if (Test-Path -LiteralPath $temporaryPath) { Remove-Item -LiteralPath $temporaryPath -Force -ErrorAction SilentlyContinue }
        if (Test-Path -LiteralPath $backupPath) { Remove-Item -LiteralPath $backupPath -Force -ErrorAction SilentlyContinue }
    }
}

function Copy-UpdateDirectoryContents {
    param(
        [Parameter(Mandatory = $true)]
        [string]$SourceDir,
        [Parameter(Mandatory = $true)]
        [string]$DestinationDir
    )

    $sourceRoot = [System.IO.Path]::GetFullPath($SourceDir).TrimEnd('\', '/')
    $sourcePrefix = $sourceRoot + [System.IO.Path]::DirectorySeparatorChar
    New-Item -ItemType Directory -Force -Path $DestinationDir | Out-Null

    foreach ($directory in @(Get-ChildItem -LiteralPath $SourceDir -Force -Recurse -ErrorAction Stop | Where-Object { $_.PSIsContainer })) {
        $fullSource = [System.IO.Path]::GetFullPath($directory.FullName)
        if ($fullSource.Length -le $sourcePrefix.Length) {
            continue
        }

        $relative = $fullSource.Substring($sourcePrefix.Length)
        New-Item -ItemType Directory -Force -Path (Join-Path $DestinationDir $relative) | Out-Null
    }

    # manifest는 모든 실행 파일 적용이 끝난 뒤 마지막에 기록한다.
    $sourceManifest = Join-Path $sourceRoot 'app-update.local.json'
    $files = @(Get-ChildItem -LiteralPath $SourceDir -Force -Recurse -ErrorAction Stop | Where-Object { -not $_.PSIsContainer } |
        Sort-Object @{ Expression = { if ($_.FullName -ieq $sourceManifest) { 1 } else { 0 } } })
    foreach ($file in $files) {
        $fullSource = [System.IO.Path]::GetFullPath($file.FullName)
        if ($fullSource.Length -le $sourcePrefix.Length) {
            continue
        }

        $relative = $fullSource.Substring($sourcePrefix.Length)
        $targetPath = Join-Path $DestinationDir $relative
        $targetDirectory = Split-Path -Parent $targetPath
        if (-not (Test-BlankText ($targetDirectory))) {
            New-Item -ItemType Directory -Force -Path $targetDirectory | Out-Null
        }

        try {
            [System.IO.File]::SetAttributes($file.FullName, [System.IO.FileAttributes]::Normal)
        }
        catch {
        }

        if (Test-Path -LiteralPath $targetPath) {
            try {
                [System.IO.File]::SetAttributes($targetPath, [System.IO.FileAttributes]::Normal)
            }
            catch {
            }
        }

        if (([string]$AppId).Trim().ToLowerInvariant() -eq 'kiosk') {
            Copy-KioskUpdateFile -SourcePath $file.FullName -TargetPath $targetPath
            continue
        }

        try {
            Copy-Item -LiteralPath $file.FullName -Destination $targetPath -Force -ErrorAction Stop
        }
        catch {
            if (-not (Test-Path -LiteralPath $targetPath)) {
                throw
            }

            # 잠긴 파일도 같은 볼륨 안 이름 변경은 허용된다(실행 중 exe/dll의 이미지 섹션,
            # FileShare.Delete로 열린 잠금 파일 포함). 기존 파일을 옆으로 치운 뒤 새 파일을 쓴다.
            $asidePath = Move-LockedFileAside -TargetPath $targetPath
            Write-UpdateLog ('Locked file moved aside: ' + $targetPath + ' -> ' + $asidePath)
            try {
                Copy-Item -LiteralPath $file.FullName -Destination $targetPath -Force -ErrorAction Stop
            }
            catch {
                # 새 파일 복사까지 실패하면 원본을 제자리로 되돌려 실행 파일 누락 상태를 막는다.
                try {
                    Move-Item -LiteralPath $asidePath -Destination $targetPath -Force -ErrorAction Stop
                    Write-UpdateLog ('Move-aside rolled back after copy failure: ' + $targetPath)
                }
                catch {
                    Write-UpdateLog ('Move-aside rollback failed: ' + $targetPath + ', ' + $_.Exception.Message)
                }

                throw
            }
        }

        # A successful copy call is not enough to commit the version marker.
        # Verify every applied file before proceeding to the manifest (which sorts last).
        $sourceStream = $null
        $targetStream = $null
        $hash = $null
        try {
            $sourceStream = [System.IO.File]::OpenRead($file.FullName)
            $targetStream = [System.IO.File]::OpenRead($targetPath)
            $hash = [System.Security.Cryptography.SHA256]::Create()
            $expectedHash = [System.Convert]::ToBase64String($hash.ComputeHash($sourceStream))
            $hash.Initialize()
            $actualHash = [System.Convert]::ToBase64String($hash.ComputeHash($targetStream))
            if ($actualHash -cne $expectedHash) {
                throw ('Applied update file does not match package: ' + $relative)
            }
        }
        finally {
            if ($null -ne $hash) { $hash.Dispose() }
            if ($null -ne $sourceStream) { $sourceStream.Dispose() }
            if ($null -ne $targetStream) { $targetStream.Dispose() }
        }
    }
}

function Enter-PcCheckUpdateGuard {
    param([int]$TimeoutSeconds = 11400)
    if (Test-BlankText $PcCheckActivityPath) { return }
    $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
    while ($true) {
        try {
            $script:pcCheckUpdateGuard = [System.IO.File]::Open($PcCheckActivityPath,
                [System.IO.FileMode]::Open, [System.IO.FileAccess]::ReadWrite, [System.IO.FileShare]::None)
            return
        }
        catch [System.IO.IOException] {
            if ((Get-Date) -ge $deadline) { throw 'PC check still active. Update deferred without stopping any processes.' }
            Start-Sleep -Milliseconds 250
        }
    }
}

function Copy-StagedFilesWithRetry {
    param(
        [Parameter(Mandatory = $true)]
        [string]$SourceDir,
        [Parameter(Mandatory = $true)]
        [string]$DestinationDir
    )

    $lastError = $null
    # Kiosk replacement already waits up to a minute for each locked file.
    # Allow one ACL repair/retry cycle without turning a permanent lock into a long loop.
    $maxAttempts = if ((Get-NormalizedAppId) -eq 'kiosk') { 2 } else { 16 }
    for ($attempt = 1; $attempt -le $maxAttempts; $attempt++) {
        try {
            Invoke-ImmediateUpdateProcessCleanup -Attempts 2
            Reset-UpdateFileAccess -Path $SourceDir
            Reset-UpdateFileAccess -Path $DestinationDir
            Copy-UpdateDirectoryContents -SourceDir $SourceDir -DestinationDir $DestinationDir
            return
        }
        catch {
            $lastError = $_
            Write-UpdateLog ('Copy attempt ' + $attempt + ' failed: ' + $_.Exception.Message)
            $uiProcessSummary = Get-UpdateTargetProcessSummary -MaxItems 3
            $logProcessSummary = Get-UpdateTargetProcessSummary -Detailed
            if ((Test-BlankText ($uiProcessSummary))) {
                Set-UpdateProgress ('파일 잠금 해제 재시도 중 (' + $attempt + '/' + $maxAttempts + ')') 68
            }
            else {
                Set-UpdateProgress ('프로그램 종료 대기 중: ' + $uiProcessSummary) 68
                Write-UpdateLog ('Copy retry lock holders: ' + $logProcessSummary)
            }

            if ($_.Exception -is [System.UnauthorizedAccessException] -or ($_.Exception.Message -match 'denied|거부')) {
                # 하위 파일 ACL 문제는 루트 쓰기 검사에 안 걸리므로, 접근 거부가 실제로
                # 관측된 시점에 전체 트리 권한 복구를 강제 실행한다.
                try {
                    Restore-InstallDirWriteAccess -Force
                }
                catch {
                    Write-UpdateLog ('Forced write access restore failed: ' + $_.Exception.Message)
                }
            }

            Write-KioskWatchdogPauseForUpdate
            $null = Stop-CompanionWatchdogProcesses
            $null = Stop-UpdateTargetProcesses
            Start-Sleep -Milliseconds ([Math]::Min(200 * $attempt, 2000))
        }
    }

    $finalProcessSummary = Get-UpdateTargetProcessSummary -Detailed
    if (-not (Test-BlankText ($finalProcessSummary))) {
        throw ('업데이트 파일을 계속 사용 중인 프로그램이 있어 적용하지 못했습니다: ' + $finalProcessSummary)
    }

    throw $lastError
}

function Complete-UpdateWithoutRelaunch {
    # -NoRelaunch(클라이언트 수동 업데이트)는 폴더의 파일만 바꾼다. 성공·실패 모두 대상 프로그램도 감시 프로그램도 띄우지 않는다.
    Write-UpdateLog ('Relaunch skipped by request. updateSucceeded=' + $script:updateSucceeded + ', stoppedPrograms=' + $script:manualUpdateStoppedPrograms)
    $isClient = (Get-NormalizedAppId) -eq 'client'
    $watchdogStopped = $true
    if ($isClient -and $script:manualUpdateStoppedPrograms) {
        # 업데이트 도중 되살아난 감시 서비스가 있으면 다시 정상 정지하고, 이 폴더의 클라이언트·감시 프로그램이 떠 있으면 끝낸다.
        $watchdogStopped = Stop-ClientWatchdogServiceGracefully
        Stop-ClientProcessesAfterManualUpdate
    }

    # 프로그램이 다시 뜨지 않으니 Update 모드로 풀어 둔 설치 폴더 권한을 여기서 되돌린다.
    Restore-InstallDirProtection
    Clear-ClientWatchdogManualUpdatePause -EvenIfServiceRunning:(-not $script:manualUpdateStoppedPrograms)

    $programName = if ($isClient) { '클라이언트는' } else { '프로그램은' }
    if ($script:updateSucceeded) {
        $resultText = '업데이트 완료'
        if (-not (Test-BlankText ($TargetVersion))) {
            $resultText = $resultText + ' (' + $TargetVersion + ')'
        }

        $resultText = $resultText + ' - ' + $programName + ' 실행하지 않았습니다.'
    }
    elseif ($script:manualUpdateStoppedPrograms -or -not $isClient) {
        $resultText = '업데이트를 적용하지 못했습니다'
        if (-not (Test-BlankText ($script:updateFailureMessage))) {
            $resultText = $resultText + ': ' + $script:updateFailureMessage
        }

        $resultText = $resultText + ' - ' + $programName + ' 실행하지 않았습니다.'
    }
    else {
        $resultText = '업데이트를 중단했습니다'
        if (-not (Test-BlankText ($script:updateFailureMessage))) {
            $resultText = $resultText + ': ' + $script:updateFailureMessage
        }

        $resultText = $resultText + ' - 실행 중인 프로그램은 그대로 두었습니다.'
    }

    if (-not $watchdogStopped) {
        $resultText = $resultText + ' 감시 서비스를 멈추지 못했습니다(15분 뒤 클라이언트가 실행될 수 있습니다).'
    }

    if ($script:installProtectionFailedCount -gt 0) {
        $resultText = $resultText + ' 설치 폴더 권한 복구 실패 ' + $script:installProtectionFailedCount + '건 - 로그를 확인해 주세요.'
    }

    Set-UpdateProgress $resultText 100
    Start-Sleep -Seconds 5
    if ($null -ne $script:progressForm) {
        $script:progressForm.Close()
    }
}

try {
    Wait-ForUpdaterStartupGate
    Enter-UpdateRunLease
    Enter-PcCheckUpdateGuard
}
catch {
    Write-UpdateLog ('PC check update guard unavailable. Update deferred: ' + $_.Exception.Message)
    if ($NoRelaunch -and $null -ne $script:updateRunLease) {
        # 다시 뜨는 프로그램이 보호를 되돌려 주지 않는다. 앱이 설치 전에 풀어 둔 설치 폴더 권한을 여기서 되돌린다.
        Restore-InstallDirProtection
    }

    Clear-UpdateLock
    return
}

try {
    try {
        Write-UpdateLog ('Updater environment: PowerShell ' + $PSVersionTable.PSVersion.ToString() + ', CLR ' + [System.Environment]::Version.ToString() + ', OS ' + [System.Environment]::OSVersion.VersionString + ', stagingDir=' + $StagingDir)
    }
    catch {
    }
    Initialize-ProgressWindow
    Set-UpdateProgress "프로그램 종료 대기 중" 12
    if (Test-ManualClientUpdate) {
        # 1) 멈춤 파일부터 둔다: 감시 프로그램이 클라이언트를 되살리지 않게 한다. 못 쓰면 아무것도 멈추지 않고 중단한다.
        if (-not (Write-ClientWatchdogPauseForManualUpdate)) {
            throw '감시 프로그램 멈춤 파일을 쓰지 못해 업데이트를 중단했습니다.'
        }

        # 2) 감시 서비스는 정상 정지만 쓴다(강제로 끝내면 SCM 복구 동작이 곧바로 되살린다). 못 멈추면 아무것도 멈추지 않고 중단한다.
        if (-not (Stop-ClientWatchdogServiceGracefully)) {
            throw '클라이언트 감시 서비스를 멈추지 못해 업데이트를 중단했습니다.'
        }

        # 3) 사용자 계정으로 뜬 감시 프로그램도 멈춤 파일을 읽을 틈(1초 주기)을 준 뒤 클라이언트를 끝낸다.
        Start-Sleep -Milliseconds 1500
        $manualUpdateStoppedPrograms = $true
    }
    Invoke-ImmediateUpdateProcessCleanup -Attempts 3
    Wait-ForUpdateProcessToExit -TargetProcessId $ProcessId -TimeoutSeconds 3
    Invoke-ImmediateUpdateProcessCleanup -Attempts 5
    Wait-ForUpdateTargetsToExit -MaxAttempts 8

    Set-UpdateProgress "업데이트 파일 압축 해제 중" 36
    if (-not (Test-BlankText $StagingDir) -and (Test-Path -LiteralPath $StagingDir) -and
        (@(Get-ChildItem -LiteralPath $StagingDir -Force -Recurse -ErrorAction SilentlyContinue).Count -gt 0)) {
        # 앱이 .NET 으로 미리 풀어 둔 폴더. Expand-Archive(PowerShell 5+)가 없는 윈도우7 에서도 여기로 온다.
        $staging = $StagingDir
        Write-UpdateLog ('Using pre-extracted update package: ' + $staging)
    }
    else {
        $staging = Join-Path ([System.IO.Path]::GetTempPath()) ("pccafe-update-" + [System.Guid]::NewGuid().ToString("N"))
        New-Item -ItemType Directory -Force -Path $staging | Out-Null
        Expand-Archive -LiteralPath $ZipPath -DestinationPath $staging -Force
    }
    Reset-UpdateFileAccess -Path $staging

    Set-UpdateProgress "새 버전 파일 적용 중" 68
    Restore-InstallDirWriteAccess
    Begin-UpdateFileReplacement
    Clear-UpdateTrash
    Copy-StagedFilesWithRetry -SourceDir $staging -DestinationDir $InstallDir
    Complete-UpdateFileReplacement
    Clear-UpdateTrash
    Remove-Item -LiteralPath $staging -Recurse -Force -ErrorAction SilentlyContinue

    Set-UpdateProgress "업데이트 파일 적용 완료" 88
    $updateSucceeded = $true
}
catch {
    $updateFailureMessage = $_.Exception.Message
    Write-UpdateLog ("Update failed: " + $_.Exception.ToString())
    Set-UpdateProgress ("업데이트 실패: " + $_.Exception.Message) 100
    Start-Sleep -Seconds 8
}
finally {
    if ($null -ne $script:pcCheckUpdateGuard) { $script:pcCheckUpdateGuard.Dispose(); $script:pcCheckUpdateGuard = $null }
    if (-not (Test-BlankText ($staging)) -and (Test-Path -LiteralPath $staging)) {
        Remove-Item -LiteralPath $staging -Recurse -Force -ErrorAction SilentlyContinue
    }

    if ($updateSucceeded) {
        try {
            if (Test-Path -LiteralPath $ZipPath) {
                Remove-Item -LiteralPath $ZipPath -Force -ErrorAction SilentlyContinue
                Write-UpdateLog 'Update package deleted after successful install.'
            }

            $zipDirectory = Split-Path -Parent $ZipPath
            if (-not (Test-BlankText ($zipDirectory)) -and
                (Test-Path -LiteralPath $zipDirectory) -and
                $null -eq (Get-ChildItem -LiteralPath $zipDirectory -Force | Select-Object -First 1)) {
                Remove-Item -LiteralPath $zipDirectory -Force -ErrorAction SilentlyContinue
            }
        }
        catch {
        }
    }
}

if ($NoRelaunch) {
    try {
        Complete-UpdateWithoutRelaunch
    }
    catch {
        Write-UpdateLog ('Update completion without relaunch failed: ' + $_.Exception.ToString())
    }

    Clear-UpdateTrash
    Clear-UpdateLock
    return
}

try {
    if (Test-RestartBlocked) {
        Write-UpdateLog "deadlock.exe is running. Relaunch skipped."
        Set-UpdateProgress "deadlock.exe 실행 중 - 재시작 중단" 100
        Start-Sleep -Seconds 5
        if ($null -ne $script:progressForm) {
            $script:progressForm.Close()
        }
        Clear-UpdateTrash
        Restore-InstallDirProtection
        Clear-UpdateLock
        return
    }

    if (-not $updateSucceeded) {
        Write-UpdateLog "Update did not complete. Relaunching existing program with auto-update skipped."
        Set-UpdateProgress "기존 프로그램 재시작 중" 96
        $relaunchBlocked = Test-KioskRelaunchBlocked
        $relaunched = $false
        if (-not $relaunchBlocked) {
            $relaunched = Start-AppRelaunch -ArgumentList @('--skip-auto-update')
        }
        Start-KioskWatchdogAfterUpdate -KioskRelaunched ([bool]$relaunched)
        Start-ClientWatchdogAfterUpdate
        Start-Sleep -Seconds 3
        if ($null -ne $script:progressForm) {
            $script:progressForm.Close()
        }
        Clear-UpdateTrash
        Restore-InstallDirProtection
        Clear-UpdateLock
        return
    }

    Set-UpdateProgress "프로그램 재시작 중" 96
    $relaunchBlocked = Test-KioskRelaunchBlocked
    $relaunched = $false
    if (-not $relaunchBlocked) {
        $relaunched = Start-AppRelaunch -ArgumentList @('--skip-auto-update')
    }
    Clear-UpdateTrash
    Restore-InstallDirProtection
    Start-KioskWatchdogAfterUpdate -KioskRelaunched ([bool]$relaunched)
    Start-ClientWatchdogAfterUpdate
    Set-UpdateProgress "업데이트 완료" 100
    Start-Sleep -Seconds 3
    if ($null -ne $script:progressForm) {
        $script:progressForm.Close()
    }
}
catch {
    Write-UpdateLog ("Relaunch failed: " + $_.Exception.ToString())
    Set-UpdateProgress ("재실행 실패: " + $_.Exception.Message) 100
    Clear-UpdateTrash
    Restore-InstallDirProtection
    try {
        # 재실행이 예외로 끝나도 키오스크는 워치독이 다시 띄울 수 있게 한다.
        Start-KioskWatchdogAfterUpdate -KioskRelaunched $false
        Start-ClientWatchdogAfterUpdate
    }
    catch {
        Write-UpdateLog ('Kiosk watchdog restore after relaunch failure failed: ' + $_.Exception.Message)
    }
    Start-Sleep -Seconds 10
}

Clear-UpdateTrash
Clear-UpdateLock
""";
        // Encoding.UTF8 writes a byte-order mark, which Windows PowerShell needs to read the
        // script's Korean text as UTF-8. Main run: a manual client update first writes and
        // verifies a watchdog pause, stops the watchdog service gracefully only, and waits 1.5
        // seconds; then companion services and all matching processes are stopped, the calling PID
        // gets three seconds before a forced stop, the incomplete marker is written, and files are
        // copied with retries (kiosk 2 attempts, others 16) before the marker is removed.
        File.WriteAllText(scriptPath, script, Encoding.UTF8);
        // Copy rules in the script: folders first, then files with app-update.local.json last,
        // each SHA-256 checked after copying. A locked file is moved aside into
        // .pccafe-update-trash and copied again; kiosk files are staged, hash-checked and swapped
        // with File.Replace, retrying lock or access errors for 60 seconds. Afterwards no-relaunch
        // runs restore ACLs and report; others relaunch with the skip argument (the old build too
        // after a failure), verifying up to three tries for server, kiosk and counter, restart
        // watchdogs, and truncate the lease file under their own handle.
        return scriptPath;
    }

    /// <summary>
    /// Extracts the update package to a fresh local directory with .NET.
    /// </summary>
    /// <remarks>
    /// The package is a normal zip, so .NET reads it even where PowerShell 2.0 has no
    /// Expand-Archive (Windows 7). The script then only copies the finished files.
    /// Returns the directory, or an empty string when pre-extraction is not possible
    /// (logged), in which case the script extracts with whatever PowerShell is available
    /// on the updated PC.
    /// </remarks>
    private static string TryPreExtractUpdatePackage(string packagePath, string appId)
    {
        // A new GUID folder per call, so a retry or a concurrent update never extracts into
        // another run's files.
        var destination = Path.Combine(StoragePaths.AppUpdateStagingDirectory, $"extract-{AppUpdateIds.Normalize(appId)}-{Guid.NewGuid():N}");
        Exception? lastFailure = null;
        // Two attempts, 1.5 seconds apart, for I/O failures; the second reuses the same folder,
        // and FileMode.Create overwrites what the first left.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                Directory.CreateDirectory(destination);
                // 엔트리별로 목적지 안에 있는지 직접 확인한다. 정상 서명 패키지는 항상 상대 경로만 담으므로
                // 거부 대상은 악의적이거나 손상된 패키지뿐이다.
                ExtractUpdatePackageSafely(packagePath, destination);
                return destination;
            }
            catch (InvalidDataException)
            {
                // A structurally unsafe package never becomes safer by decompressing it a
                // second time. Remove only this private staging directory and fail closed.
                try
                {
                    if (Directory.Exists(destination))
                    {
                        Directory.Delete(destination, recursive: true);
                    }
                }
                catch
                {
                }
                // Rethrown past the caller, so StartUpdaterScript never starts an installer for a
                // rejected package; the outer update method then reports failure.
                throw;
            }
            catch (Exception exception)
            {
                lastFailure = exception;
                Thread.Sleep(1500);
            }
        }

        // Reached only after two failures that were not structural, so lastFailure is set. The
        // empty return makes the script extract the zip itself, which needs Expand-Archive.
        AppendUpdateLog("Update package pre-extraction failed; the updater script will extract it instead (PowerShell 5+ only): " + lastFailure!.Message);
        try
        {
            // Removes whatever the failed attempts left behind; errors are ignored.
            Directory.Delete(destination, recursive: true);
        }
        catch
        {
        }
        return string.Empty;
    }

    private static void ExtractUpdatePackageSafely(string packagePath, string destinationDirectory)
    {
        // Limits, enforced on the bytes actually read: at most 10,000 entries, 512 MiB per entry
        // and 2 GiB in total. Every entry must resolve under the root-plus-separator prefix; a
        // name such as ../x resolves outside it and throws InvalidDataException before anything is
        // written for that entry.
        var root = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        long totalExtracted = 0;
        using var archive = ZipFile.OpenRead(packagePath);
        // The entry count comes from the archive directory before any extraction starts.
        if (archive.Entries.Count > 10000)
        {
            throw new InvalidDataException($"Update package contains too many entries: {archive.Entries.Count}");
        }

        const int bufferSize = 81920;
        // Update packages are bounded artifacts, not arbitrary archives. Do not use
        // ZipArchiveEntry.Length as a quota for untrusted files.
        const long maxEntrySize = 512L * 1024 * 1024;
        const long maxTotalSize = 2L * 1024 * 1024 * 1024;
        var copyBuffer = new byte[bufferSize];

        foreach (var entry in archive.Entries)
        {
            // Path.Combine returns the entry name alone when it is rooted, so absolute names fail
            // the prefix check as well.
            var target = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
            if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Update package contains an invalid entry path: " + entry.FullName);
            }

            // Entries with an empty Name are directories; they are created and carry no data.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            // Early rejection from declared sizes; the loop below repeats the check on real bytes,
            // since declared sizes can be false.
            if (entry.Length > maxEntrySize || totalExtracted + entry.Length > maxTotalSize)
            {
                throw new InvalidDataException("Update package entry exceeds size limit: " + entry.FullName);
            }
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // ZipArchiveEntry.Length comes from entry metadata. A malicious package can
            // declare 0 KB while streaming far more data, so enforce every limit from the
            // bytes actually read.
            long entryExtracted = 0;
            using var source = entry.Open();
            // FileMode.Create truncates a file left by an earlier attempt.
            using var destination = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
            int read;
            while ((read = source.Read(copyBuffer, 0, copyBuffer.Length)) > 0)
            {
                entryExtracted += read;
                totalExtracted += read;
                // Checked after each 80 KiB read and before the write, so the chunk that crosses a
                // limit is never written.
                if (entryExtracted > maxEntrySize || totalExtracted > maxTotalSize)
                {
                    throw new InvalidDataException("Update package decompressed stream exceeds size limit: " + entry.FullName);
                }
                destination.Write(copyBuffer, 0, read);
            }
        }
    }

    /// <summary>
    /// Resolves Windows PowerShell by its absolute system path.
    /// </summary>
    /// <remarks>
    /// Nothing from PATH, the working directory or the app folder is trusted; a missing
    /// system PowerShell is reported as an error.
    /// </remarks>
    internal static string ResolveInstallerPowerShellPath()
    {
        // If GetFolderPath cannot resolve the system folder it returns an empty string, the
        // combined path is then relative, and IsPathFullyQualified rejects it.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
        {
            throw new FileNotFoundException("Windows 업데이트 설치기를 찾을 수 없습니다. Windows PowerShell 설치 상태를 확인해 주세요.", path);
        }

        return path;
    }

    private static void StartUpdaterScript(
        string scriptPath,
        string installDirectory,
        string packagePath,
        string executablePath,
        string targetProcessName,
        AppUpdateManifestSnapshot manifest,
        AppUpdateStartOptions? options,
        AppUpdateRunLease updateLease)
    {
        // Starts the installer and hands it the lease. In order: hold the PC-check lease for a
        // client, pre-extract the package, start PowerShell with all script parameters, for a
        // client protect the updater process and write the startup gate, then transfer the lease.
        // Any failure after the process starts kills its process tree and removes the gate before
        // rethrowing, so no installer keeps running without the lease.
        var isClient = string.Equals(AppUpdateIds.Normalize(manifest.AppId), "client", StringComparison.OrdinalIgnoreCase);
        // Held only until this method returns; the script is later given
        // PcCheckActivityLease.PathFor of the same root and opens that file exclusively. A null
        // lease counts as an active check.
        using var checkLease = isClient ? PcCheckActivityLease.TryAcquire(PcCheckRuntime.Root, true) : null;
        if (isClient && (checkLease is null || PcCheckRuntime.IsEngineProcessRunning(installDirectory)))
        {
            throw new InvalidOperationException("PC 점검 준비 또는 실행 중입니다. 점검 종료 후 업데이트를 다시 확인합니다.");
        }
        var noRelaunch = options?.SkipRelaunchAfterInstall == true;
        var normalizedAppId = AppUpdateIds.Normalize(manifest.AppId);
        // The DB Server and counter never show the installer progress window.
        var serviceHostedInstaller = normalizedAppId == "counter" || normalizedAppId == "server";
        // A progress window appears only when the caller asks for one and the app is neither
        // counter nor server.
        var showProgressWindow = !serviceHostedInstaller && (options?.ShowInstallerProgressWindow ?? false);
        // The console stays visible only for non-client apps that show the progress window; client
        // updates hide it even when the progress window itself is shown.
        var hideConsoleWindow = isClient || !showProgressWindow;
        // Runs before PowerShell starts; a package that fails the extraction checks throws here
        // and no installer is started. An empty result leaves extraction to the script.
        var preStagedContentDirectory = TryPreExtractUpdatePackage(packagePath, manifest.AppId);
        // Client only: the script refuses to close the client until this file appears, and it is
        // written only after the updater process was protected.
        var startupGatePath = isClient
            ? Path.Combine(StoragePaths.AppUpdateStagingDirectory, $"client-updater-{Guid.NewGuid():N}.ready")
            : string.Empty;
        // UseShellExecute false is required for ArgumentList, which quotes each argument
        // separately so paths with spaces arrive intact.
        var psi = new ProcessStartInfo(ResolveInstallerPowerShellPath())
        {
            UseShellExecute = false,
            CreateNoWindow = hideConsoleWindow,
            WindowStyle = hideConsoleWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
        };
        psi.ArgumentList.Add("-NoProfile");
        // -Sta gives the single-threaded apartment Windows Forms needs for the progress window;
        // Bypass applies to this process only, so the freshly written script can run.
        psi.ArgumentList.Add("-Sta");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        if (hideConsoleWindow)
        {
            psi.ArgumentList.Add("-WindowStyle");
            psi.ArgumentList.Add("Hidden");
        }

        psi.ArgumentList.Add("-File");
        psi.ArgumentList.Add(scriptPath);
        psi.ArgumentList.Add("-ProcessId");
        // The script waits up to three seconds for this PID to exit and then force-stops it.
        psi.ArgumentList.Add(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
        psi.ArgumentList.Add("-InstallDir");
        psi.ArgumentList.Add(installDirectory);
        psi.ArgumentList.Add("-ZipPath");
        psi.ArgumentList.Add(packagePath);
        psi.ArgumentList.Add("-ExePath");
        psi.ArgumentList.Add(executablePath);
        psi.ArgumentList.Add("-LogPath");
        // Same log file as AppendUpdateLog; the script rotates it itself with matching size and
        // archive limits.
        psi.ArgumentList.Add(Path.Combine(StoragePaths.LogsDirectory, "app-update.log"));
        psi.ArgumentList.Add("-DisplayName");
        psi.ArgumentList.Add(string.IsNullOrWhiteSpace(manifest.DisplayName) ? manifest.AppId : manifest.DisplayName);
        psi.ArgumentList.Add("-AppId");
        psi.ArgumentList.Add(AppUpdateIds.Normalize(manifest.AppId));
        psi.ArgumentList.Add("-ProcessName");
        psi.ArgumentList.Add(targetProcessName);
        psi.ArgumentList.Add("-TargetVersion");
        // Shown in the progress subtitle and written into the incomplete-install marker.
        psi.ArgumentList.Add(manifest.Version ?? string.Empty);
        psi.ArgumentList.Add("-ProgressTitle");
        psi.ArgumentList.Add(options?.InstallerTitle ?? string.Empty);
        psi.ArgumentList.Add("-ProgressSubtitle");
        psi.ArgumentList.Add(options?.InstallerSubtitle ?? string.Empty);
        psi.ArgumentList.Add("-UpdateLockPath");
        // The script compares these with the lease file contents and with its own PID and start
        // time before doing anything.
        psi.ArgumentList.Add(updateLease.LockPath);
        psi.ArgumentList.Add("-UpdateLeaseId");
        psi.ArgumentList.Add(updateLease.LeaseId);
        psi.ArgumentList.Add("-StartupGatePath");
        psi.ArgumentList.Add(startupGatePath);
        psi.ArgumentList.Add("-PcCheckActivityPath");
        // Empty for other apps, which turns the script's PC-check guard off.
        psi.ArgumentList.Add(isClient ? PcCheckActivityLease.PathFor(PcCheckRuntime.Root) : string.Empty);
        psi.ArgumentList.Add("-StagingDir");
        // Empty when pre-extraction failed, so the script falls back to Expand-Archive.
        psi.ArgumentList.Add(preStagedContentDirectory);
        if (showProgressWindow)
        {
            psi.ArgumentList.Add("-ShowProgressWindow");
        }
        if (noRelaunch)
        {
            psi.ArgumentList.Add("-NoRelaunch");
        }

        var updater = Process.Start(psi);
        if (updater is null)
        {
            throw new InvalidOperationException("Update installer process could not be started.");
        }

        try
        {
            if (isClient)
            {
                // If the process cannot be protected, the updater is stopped and the client keeps
                // running untouched.
                var protection = ClientRuntimeProtection.ProtectProcessFromStandardUserTermination(updater);
                AppendUpdateLog("Client updater process protection: " + protection.Message + " pid=" + updater.Id.ToString(CultureInfo.InvariantCulture));
                if (!protection.Success)
                {
                    TryTerminateStartedUpdater(updater);
                    throw new InvalidOperationException("Client updater process protection could not be enabled. The client was left running.");
                }

                try
                {
                    // The script only tests that this file exists; the timestamp content is not
                    // read by it.
                    File.WriteAllText(startupGatePath, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    TryTerminateStartedUpdater(updater);
                    TryDeleteFile(startupGatePath);
                    throw;
                }
            }

            // Handoff comes last, after the gate; the script retries opening the lock file for up
            // to 15 seconds while this handoff happens.
            updateLease.TransferToInstaller(updater);
        }
        catch
        {
            TryTerminateStartedUpdater(updater);
            TryDeleteFile(startupGatePath);
            throw;
        }
        finally
        {
            // Releases only this process's handle; the updater keeps running.
            updater.Dispose();
        }
    }

    private static void TryTerminateStartedUpdater(Process process)
    {
        // Kills the whole tree and waits up to five seconds; failures are only logged.
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (Exception exception)
        {
            AppendUpdateLog("Started updater termination failed: " + exception.Message);
        }
    }

    private static string SanitizePathPart(string value)
    {
        // Example: 1.2/3:beta becomes 1.2_3_beta on Windows; an empty value becomes latest.
        var builder = new StringBuilder();
        foreach (var ch in value)
        {
            builder.Append(Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch);
        }

        return builder.Length == 0 ? "latest" : builder.ToString();
    }

    private static void AppendUpdateLog(string message)
    {
        // Local timestamp; passes 16 MiB and 3 to BoundedLogFile, the same figures the installer
        // script uses to rotate this file. Logging failures are swallowed so they never affect an
        // update.
        try
        {
            BoundedLogFile.AppendLine(
                Path.Combine(StoragePaths.LogsDirectory, "app-update.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}",
                Encoding.UTF8,
                16L * 1024 * 1024,
                3);
        }
        catch
        {
        }
    }
}

/*
 * Turns a remote update request into steps that pair a state name with a user-facing message and a
 * retry flag. CheckBeforeAttempt reports done or failed, or returns null to proceed.
 * RecordAttemptOrThrow then writes the attempt through StoreRemoteUpdateAttemptStore before
 * installing, so the same request is refused again until a restart frees it. MapOutcome and
 * MapProgress translate installer results and percentages into steps, and the restart-recovery
 * helpers decide when an attempt left by an earlier process may be resumed.
 */
using System.Globalization;

namespace ElbeDex;

public sealed record StoreRemoteUpdateStep(string State, string Message, bool Retry = false);

public static class StoreRemoteUpdateExecution
{
    public const int MaxTransientRetries = 3;

    /// <summary>
    /// Returns done when the installed manifest already satisfies the package, with the message
    /// chosen by whether the installed version equals the package version or is newer. Returns
    /// failed when this request was attempted and no restart has freed it, and null when
    /// installation may go ahead. An unreadable history makes Find return a placeholder tagged with
    /// the current process, which also leads to failed.
    /// </summary>
    public static StoreRemoteUpdateStep? CheckBeforeAttempt(
        string appId,
        string requestId,
        StoreRemoteUpdatePackage package,
        AppUpdateManifestSnapshot? installed)
    {
        if (AppUpdateManager.IsInstalledAtLeastRequired(installed, package.Version, package.Sha256))
        {
            var exactVersion = string.Equals(
                CentralStoreAppVersions.NormalizeVersion(installed?.Version),
                package.Version,
                StringComparison.OrdinalIgnoreCase);
            return new StoreRemoteUpdateStep(
                "done",
                exactVersion ? "요청한 버전이 설치돼 있습니다." : "요청한 버전보다 새 버전이 설치돼 있습니다.");
        }

        if (StoreRemoteUpdateAttemptStore.Find(appId, requestId) is not null
            && !StoreRemoteUpdateAttemptStore.TryResetAfterRestart(appId, requestId))
        {
            return new StoreRemoteUpdateStep(
                "failed",
                "설치를 시도했지만 버전이 바뀌지 않았습니다. 매장 PC 의 업데이트 로그를 확인한 뒤 다시 요청하세요.");
        }

        return null;
    }

    /// <summary>
    /// Only checks and leaves the entry in place, unlike TryResetAfterRestart; Find may still write
    /// a placeholder over an unreadable file.
    /// </summary>
    public static bool ShouldRetryAfterRestart(string appId, string requestId)
    {
        var attempt = StoreRemoteUpdateAttemptStore.Find(appId, requestId);
        return attempt is not null && StoreRemoteUpdateAttemptStore.CanRetryAfterRestart(attempt);
    }

    /// <summary>
    /// Returns the most recent attempt freed by a restart, but only while the installed app still
    /// falls short of that attempt's version and hash.
    /// </summary>
    public static StoreRemoteUpdateAttempt? FindRestartRecoveryAttempt(string appId, AppUpdateManifestSnapshot? installed)
    {
        var attempt = StoreRemoteUpdateAttemptStore.FindLatestAfterRestart(appId);
        if (attempt is null || AppUpdateManager.IsInstalledAtLeastRequired(installed, attempt.Version, attempt.Sha256))
        {
            return null;
        }

        return attempt;
    }

    /// <summary>
    /// Every condition must hold. The app ID must be counter or kiosk, and the stored target must
    /// have already failed for the same app. The device status must be supported, ask for retry
    /// after restart, name the same request, and report one of the four active states after
    /// NormalizeState.
    /// </summary>
    public static bool CanAcceptDeviceRestartRecovery(
        string appId,
        string requestId,
        StoreRemoteUpdateTargetStatus? existing,
        StoreRemoteUpdateDeviceStatus? status)
    {
        var matches = appId is "counter" or "kiosk"
            && existing?.State == "failed"
            && string.Equals(existing.AppId, appId, StringComparison.Ordinal)
            && status is not null
            && status.Supported
            && status.RetryAfterRestart
            && string.Equals(status.RequestId, requestId, StringComparison.Ordinal);

        return matches
            && StoreRemoteUpdates.NormalizeState(status!.State) is "pending" or "waiting" or "downloading" or "installing";
    }

    /// <summary>
    /// Repeats the guard from CheckBeforeAttempt, then records the package version and hash, the
    /// installed version as FromVersion, and the current process identity. TryRecord also refuses a
    /// duplicate written in between or an unreadable history, and both cases throw to stop the
    /// install.
    /// </summary>
    public static void RecordAttemptOrThrow(
        string appId,
        string requestId,
        StoreRemoteUpdatePackage package,
        AppUpdateManifestSnapshot? installed)
    {
        if (StoreRemoteUpdateAttemptStore.Find(appId, requestId) is not null
            && !StoreRemoteUpdateAttemptStore.TryResetAfterRestart(appId, requestId))
        {
            throw new InvalidOperationException("이 요청으로 이미 설치를 시도했습니다. 다시 하려면 새로 요청해야 합니다.");
        }

        var attempt = new StoreRemoteUpdateAttempt(
            requestId,
            appId,
            package.Version,
            package.Sha256,
            CentralStoreAppVersions.NormalizeVersion(installed?.Version),
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            Environment.ProcessId,
            StoreRemoteUpdateAttemptStore.CurrentProcessStartedAtUtc);

        if (!StoreRemoteUpdateAttemptStore.TryRecord(attempt))
        {
            throw new InvalidOperationException("원격 업데이트 시도 기록을 남기지 못해 설치를 멈췄습니다.");
        }
    }

    /// <summary>
    /// Started, UpToDate, VersionChanged and Skipped map to steps without retry. Deferred, Busy,
    /// Unavailable and any other value map to waiting with Retry set. Deferred uses the caller's
    /// message after NormalizeMessage, or a default when it is blank.
    /// </summary>
    public static StoreRemoteUpdateStep MapOutcome(AppUpdateAttemptOutcome outcome, string deferredMessage = "")
        => outcome switch
        {
            AppUpdateAttemptOutcome.Started => new StoreRemoteUpdateStep(
                "installing", "설치를 시작했습니다. 다시 켜지면 버전을 확인합니다."),
            AppUpdateAttemptOutcome.UpToDate => new StoreRemoteUpdateStep(
                "done", "요청한 버전이 설치돼 있습니다."),
            AppUpdateAttemptOutcome.VersionChanged => new StoreRemoteUpdateStep(
                "skipped", "요청 뒤 중앙에서 다른 버전을 내주고 있어 설치하지 않았습니다. 다시 요청하세요."),
            AppUpdateAttemptOutcome.Skipped => new StoreRemoteUpdateStep(
                "unsupported", "이 PC 는 자동 업데이트가 꺼져 있습니다(PCCAFE_SKIP_AUTO_UPDATE)."),
            AppUpdateAttemptOutcome.Deferred => new StoreRemoteUpdateStep(
                "waiting",
                string.IsNullOrWhiteSpace(deferredMessage)
                    ? "설치 직전 확인에서 미뤘습니다."
                    : StoreRemoteUpdates.NormalizeMessage(deferredMessage),
                true),
            AppUpdateAttemptOutcome.Busy => new StoreRemoteUpdateStep(
                "waiting", "다른 업데이트가 진행 중이라 기다립니다.", true),
            AppUpdateAttemptOutcome.Unavailable => new StoreRemoteUpdateStep(
                "waiting", "중앙서버에서 업데이트 파일을 받지 못했습니다. 다시 시도합니다.", true),
            _ => new StoreRemoteUpdateStep(
                "waiting", "업데이트를 시작하지 못했습니다. 다시 시도합니다.", true),
        };

    /// <summary>
    /// From 18 to below 80 is downloading with a progress figure, from 80 to below 88 is checking
    /// the download, and from 88 to below 95 is preparing to install. Null, NaN or any other value
    /// gives null.
    /// </summary>
    public static StoreRemoteUpdateStep? MapProgress(double? percent)
    {
        if (percent is not { } value || double.IsNaN(value))
        {
            return null;
        }

        if (value >= 18d && value < 80d)
        {
            // Rescales 18–78 onto 0–100 and rounds down to tens. Example: 50 gives (50−18)/60×100
            // ≈ 53.3, so floor(5.33)×10 = 50%; 79 gives about 101.7, clamped to 100%.
            var downloaded = (int)Math.Floor(Math.Clamp((value - 18d) / 60d * 100d, 0d, 100d) / 10d) * 10;
            return new StoreRemoteUpdateStep("downloading", $"업데이트 파일을 내려받는 중입니다({downloaded}%).");
        }

        if (value >= 80d && value < 88d)
        {
            return new StoreRemoteUpdateStep("downloading", "내려받은 파일을 확인하고 있습니다.");
        }

        if (value >= 88d && value < 95d)
        {
            return new StoreRemoteUpdateStep("installing", "설치를 준비하고 있습니다.");
        }

        return null;
    }
}

/*
 * Checks and canonicalises store connection and remote-update data. NormalizeForwardedEndpoint
 * turns a user-entered external address into one canonical HTTPS URI, and AdvertisedPrimary and
 * AdvertisedEndpoints put that address at the front of a profile's advertised endpoints when
 * external access allows it. StoreRemoteUpdates holds the mode and state vocabularies and the
 * limits, and its Normalize methods reduce packages, requests, signals and target reports to
 * canonical values. Input that fails their checks becomes null or an empty string instead of an
 * exception. Timestamps are rewritten into one UTC round-trip format so that IsExpired and other
 * comparisons read a single shape.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;

namespace ElbeDex;

public sealed record StoreDeviceApprovalSnapshot(
    string RequestId,
    string LoginId,
    string Device,
    string ClientAddress,
    DateTime CreatedAtUtc,
    DateTime ExpiresAtUtc);

/// <summary>기기 승인에 쓰는 확인 번호를 받습니다.</summary>
public sealed record StoreDeviceApprovalDecisionRequest(string Number);

/// <summary>기기 승인 여부와 유효 시간(분)을 반환하는 결과입니다.</summary>
public sealed record StoreDeviceApprovalResult(bool Approved, int ValidMinutes);

public static class StoreNetworkEndpoint
{
    /// <summary>
    /// Empty or whitespace input returns an empty string, meaning "not configured", and does not
    /// throw; every other rejection throws ArgumentException with a message meant for the user.
    /// </summary>
    public static string NormalizeForwardedEndpoint(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }
        // Only a bare host and optional port are accepted: user info, query, fragment or any path
        // other than the root fails. With no explicit port, Uri reports 443 for https, so the
        // range check passes.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Port is < 1 or > 65535
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || uri.AbsolutePath != "/"
            || uri.IsLoopback
            || Uri.CheckHostName(uri.DnsSafeHost) == UriHostNameType.Unknown)
        {
            throw new ArgumentException("공인 IP 또는 DDNS와 외부 포트를 HTTPS 주소로 입력해 주세요. 예: https://store.example.net:28778/");
        }
        // The trailing dot is trimmed so "example.net." is classified the same as "example.net";
        // DnsSafeHost gives IPv6 literals without brackets, which lets IPAddress.TryParse read
        // them.
        var host = uri.DnsSafeHost.TrimEnd('.');
        // The conditional binds looser than the || chain, so the whole chain is the branch for
        // names. IP literals must pass IsPublicUnicastAddress. Names must contain a dot and not
        // end in .local or .localhost, so "router" and "nas.local" are refused.
        if ((IPAddress.TryParse(host, out var address)
                ? !LocalNetworkHelper.IsPublicUnicastAddress(address)
                : !host.Contains('.')
                || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("공유기의 공인 IP 또는 공인 IP로 연결되는 DDNS를 입력해 주세요. 사설 IP는 내부 접속 주소로 유지됩니다.");
        }
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// The forwarded endpoint is used only when external access is on and the profile is not
    /// limited to the local network. A stored value that is empty or fails validation falls back
    /// instead of throwing, and a null fallback becomes an empty string.
    /// </summary>
    public static string AdvertisedPrimary(LocalServerConnectionProfile? profile, string fallback)
    {
        if (profile?.ExternalAccessEnabled == true && !profile.LocalNetworkOnly)
        {
            try
            {
                var endpoint = NormalizeForwardedEndpoint(profile.ForwardedEndpoint);
                if (endpoint.Length > 0)
                {
                    return endpoint;
                }
            }
            catch (ArgumentException)
            {
            }
        }
        return fallback ?? string.Empty;
    }

    /// <summary>
    /// The empty fallback makes a zero-length primary mean "no usable forwarded endpoint". Blank
    /// entries are dropped and duplicates removed case-insensitively with the first kept. An
    /// address that is both forwarded and listed therefore appears once, in front. The profile must
    /// not be null.
    /// </summary>
    public static IReadOnlyList<string> AdvertisedEndpoints(LocalServerConnectionProfile profile)
    {
        var primary = AdvertisedPrimary(profile, string.Empty);
        return (primary.Length == 0
            ? profile.Endpoints
            : new[] { primary }.Concat(profile.Endpoints))
            .Where(endpoint => !string.IsNullOrWhiteSpace(endpoint))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

public sealed record StoreRemoteUpdatePackage(string AppId, string Version, string Sha256);

/// <summary>원격 업데이트 즉시는 10대, 대기는 30대로 제한해 서버 순간 부하를 직접 낮춥니다.</summary>
public static class StoreRemoteUpdates
{
    public const string ModeIdle = "idle";
    public const string ModeNow = "now";
    public static readonly IReadOnlyList<string> Modes = [ModeIdle, ModeNow];
    public const string StatePending = "pending";
    public const string StateWaiting = "waiting";
    public const string StateDownloading = "downloading";
    public const string StateInstalling = "installing";
    public const string StateDone = "done";
    public const string StateFailed = "failed";
    public const string StateSkipped = "skipped";
    public const string StateUnsupported = "unsupported";
    public static readonly IReadOnlyList<string> States = [
        StatePending,
        StateWaiting,
        StateDownloading,
        StateInstalling,
        StateDone,
        StateFailed,
        StateSkipped,
        StateUnsupported
    ];
    public const int DefaultConcurrencyIdle = 30;
    public const int DefaultConcurrencyNow = 10;
    public const int MaxConcurrency = 200;
    public const int DefaultFailurePauseThreshold = 3;
    public const int MaxFailurePauseThreshold = 1000;
    public const int MaxTrackedDevicesPerApp = 24;
    /// <summary>
    /// NormalizeTargets stops collecting once this many valid, distinct targets are gathered.
    /// </summary>
    public const int MaxTargetsPerReport = 49;
    public const int MaxMessageLength = 160;
    public const int MaxReportBodyBytes = 128 * 1024;
    public const int MaxStoresPerBatch = 2000;
    public const string AllStoresConfirmText = "전체 매장";
    public static readonly TimeSpan RequestLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan QueueLifetime = TimeSpan.FromDays(3);
    public static readonly TimeSpan MaxStartDelay = TimeSpan.FromDays(7);
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The order of this list decides the order of packages returned by NormalizePackages.
    /// </summary>
    public static IReadOnlyList<string> AppIds => CentralStoreAppVersions.AppIds;

    /// <summary>
    /// Input is trimmed and lowercased before the lookup, so " NOW " gives "now". An unknown value
    /// such as "later" gives an empty string, which ReadModeOrIdle turns into idle.
    /// </summary>
    public static string NormalizeMode(string? mode)
    {
        var value = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return Modes.Contains(value) ? value : string.Empty;
    }

    public static string ReadModeOrIdle(string? mode) => NormalizeMode(mode) is { Length: > 0 } normalized ? normalized : ModeIdle;

    public static string NormalizeState(string? state)
    {
        var value = (state ?? string.Empty).Trim().ToLowerInvariant();
        return States.Contains(value) ? value : string.Empty;
    }

    /// <summary>
    /// An unrecognised state normalises to empty and so counts as not terminal.
    /// </summary>
    public static bool IsTerminalState(string? state)
    {
        var value = NormalizeState(state);
        return value is StateDone or StateFailed or StateSkipped or StateUnsupported;
    }

    /// <summary>
    /// Lowercasing first means uppercase hex is accepted. Anything not exactly 32 hex characters
    /// after trimming yields an empty string.
    /// </summary>
    public static string NormalizeRequestId(string? requestId)
    {
        var value = (requestId ?? string.Empty).Trim().ToLowerInvariant();
        if (value.Length != 32 || !value.All(IsLowerHex))
        {
            return string.Empty;
        }
        return value;
    }

    /// <summary>
    /// Same rule as request ids but with 64 hex characters; a wrong length or any non-hex character
    /// gives an empty string.
    /// </summary>
    public static string NormalizeSha256(string? sha256)
    {
        var value = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
        if (value.Length != 64 || !value.All(IsLowerHex))
        {
            return string.Empty;
        }
        return value;
    }

    public static string NormalizeMessage(string? message)
        => InputSecurity.NormalizePlainText(message, MaxMessageLength, false);

    /// <summary>
    /// All three fields are required; if any one normalises to empty, the whole package is
    /// discarded.
    /// </summary>
    public static StoreRemoteUpdatePackage? NormalizePackage(StoreRemoteUpdatePackage? package)
    {
        if (package is null)
        {
            return null;
        }
        var appId = CentralStoreAppVersions.NormalizeAppId(package.AppId);
        var version = CentralStoreAppVersions.NormalizeVersion(package.Version);
        var sha256 = NormalizeSha256(package.Sha256);
        return appId.Length == 0 || version.Length == 0 || sha256.Length == 0
            ? null
            : new StoreRemoteUpdatePackage(appId, version, sha256);
    }

    /// <summary>
    /// Invalid entries are skipped, the first valid package per app wins through TryAdd, and apps
    /// missing from AppIds are dropped. With AppIds [A, B] and input [B v2, A v1, B v3], the result
    /// is [A v1, B v2].
    /// </summary>
    public static IReadOnlyList<StoreRemoteUpdatePackage> NormalizePackages(
        IEnumerable<StoreRemoteUpdatePackage>? packages)
    {
        var byApp = new Dictionary<string, StoreRemoteUpdatePackage>(StringComparer.Ordinal);
        foreach (var package in packages ?? [])
        {
            var normalized = NormalizePackage(package);
            if (normalized is not null)
            {
                byApp.TryAdd(normalized.AppId, normalized);
            }
        }
        return AppIds.Where(byApp.ContainsKey).Select(appId => byApp[appId]).ToList();
    }

    /// <summary>
    /// A request survives only with a valid id and at least one valid package. Unparseable
    /// timestamps become empty strings rather than rejecting it, and an empty expiry is treated as
    /// already expired by IsExpired.
    /// </summary>
    public static StoreRemoteUpdateRequestSnapshot? NormalizeRequest(StoreRemoteUpdateRequestSnapshot? request)
    {
        if (request is null)
        {
            return null;
        }
        var requestId = NormalizeRequestId(request.RequestId);
        var packages = NormalizePackages(request.Packages);
        return requestId.Length == 0 || packages.Count == 0
            ? null
            : new StoreRemoteUpdateRequestSnapshot(
                requestId,
                ReadModeOrIdle(request.Mode),
                NormalizeTimestamp(request.RequestedAtUtc),
                NormalizeTimestamp(request.ExpiresAtUtc),
                packages,
                NormalizeTargets(request.Targets));
    }

    /// <summary>
    /// Id, version and hash are all required; a missing or unknown mode defaults to idle.
    /// </summary>
    public static StoreRemoteUpdateSignal? NormalizeSignal(StoreRemoteUpdateSignal? signal)
    {
        if (signal is null)
        {
            return null;
        }
        var requestId = NormalizeRequestId(signal.RequestId);
        var version = CentralStoreAppVersions.NormalizeVersion(signal.Version);
        var sha256 = NormalizeSha256(signal.Sha256);
        return requestId.Length == 0 || version.Length == 0 || sha256.Length == 0
            ? null
            : new StoreRemoteUpdateSignal(
                requestId,
                ReadModeOrIdle(signal.Mode),
                version,
                sha256,
                NormalizeTimestamp(signal.ExpiresAtUtc));
    }

    /// <summary>
    /// App id, machine name and state are required. Message, version and timestamp are normalised
    /// but may end up empty without dropping the target.
    /// </summary>
    public static StoreRemoteUpdateTargetStatus? NormalizeTarget(StoreRemoteUpdateTargetStatus? target)
    {
        if (target is null)
        {
            return null;
        }
        var appId = CentralStoreAppVersions.NormalizeAppId(target.AppId);
        var machineName = CentralStoreAppVersions.NormalizeMachineName(target.MachineName);
        var state = NormalizeState(target.State);
        return appId.Length == 0 || machineName.Length == 0 || state.Length == 0
            ? null
            : new StoreRemoteUpdateTargetStatus(
                appId,
                machineName,
                state,
                NormalizeMessage(target.Message),
                CentralStoreAppVersions.NormalizeVersion(target.Version),
                NormalizeTimestamp(target.UpdatedAtUtc));
    }

    /// <summary>
    /// Duplicates are detected on the app id and machine name pair, case-insensitively, and the
    /// first occurrence is kept; invalid targets do not count toward the cap.
    /// </summary>
    public static IReadOnlyList<StoreRemoteUpdateTargetStatus> NormalizeTargets(
        IEnumerable<StoreRemoteUpdateTargetStatus>? targets)
    {
        var normalized = new List<StoreRemoteUpdateTargetStatus>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets ?? [])
        {
            var value = NormalizeTarget(target);
            if (value is null || !seen.Add(value.AppId + "|" + value.MachineName))
            {
                continue;
            }
            normalized.Add(value);
            if (normalized.Count >= MaxTargetsPerReport)
            {
                break;
            }
        }
        return normalized;
    }

    /// <summary>
    /// A non-null status is never rejected: invalid text fields become empty strings and the
    /// boolean flags pass through unchanged.
    /// </summary>
    public static StoreRemoteUpdateDeviceStatus? NormalizeDeviceStatus(StoreRemoteUpdateDeviceStatus? status)
    {
        return status is null ? null : new StoreRemoteUpdateDeviceStatus(
            status.Supported,
            status.Busy,
            NormalizeRequestId(status.RequestId),
            NormalizeState(status.State),
            NormalizeMessage(status.Message),
            CentralStoreAppVersions.NormalizeVersion(status.Version),
            status.RetryAfterRestart);
    }

    /// <summary>
    /// The "O" format of a UTC DateTime gives a round-trip string ending in Z; unparseable input
    /// gives an empty string.
    /// </summary>
    public static string NormalizeTimestamp(string? value)
    {
        return TryParseUtc(value, out var parsed)
            ? parsed.ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// A missing or unparseable expiry counts as expired, and an expiry equal to now also counts as
    /// expired.
    /// </summary>
    public static bool IsExpired(string? expiresAtUtc, DateTime utcNow)
    {
        return !TryParseUtc(expiresAtUtc, out var parsed) || parsed <= utcNow.ToUniversalTime();
    }

    /// <summary>
    /// With AssumeUniversal, text with no offset is read as UTC, while text with an offset is
    /// converted to UTC through UtcDateTime.
    /// </summary>
    public static bool TryParseUtc(string? value, out DateTime utc)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            utc = parsed.UtcDateTime;
            return true;
        }
        utc = default;
        return false;
    }

    /// <summary>
    /// Only lowercase letters are accepted here; callers lowercase their input before checking it.
    /// </summary>
    private static bool IsLowerHex(char character)
    {
        return character is >= '0' and <= '9' or >= 'a' and <= 'f';
    }
}

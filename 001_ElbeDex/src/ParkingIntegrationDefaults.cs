/*
 * Holds limits and helpers that turn parking-site integration settings into a consistent snapshot,
 * validate account fields and decide whether an earlier connection check still applies. Normalize
 * cleans any stored or null snapshot, ToView exposes it without the password itself, and
 * TryApplyUpdate merges an update request over the normalized previous snapshot. That merge
 * validates through TryValidateAccount and keeps the verified key and time only when the rebuilt
 * connection key matches the old one. Provider "iparking" is pinned to a fixed site URL and its
 * lot area must parse as a store and lot pair, while other providers need an https host under an
 * allowed suffix plus a numeric lot code.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>Selectable parking lot pair.</summary>
public sealed record ParkingIntegrationLotChoice(string Value, string Label);

public static class ParkingIntegrationSettingsDefaults
{
    /// <summary>
    /// The user id and password limits count UTF-8 bytes, so a multi-byte character uses several of
    /// the 40 or 128 bytes; the lot-area limit counts characters, which validation restricts to
    /// ASCII digits.
    /// </summary>
    public const int MaxUserIdBytes = 40;
    public const int MaxPasswordBytes = 128;
    public const int MaxLotAreaLength = 12;

    /// <summary>유료권 보상 상한(원).</summary>
    public const int MaxPaidTicketCostWonLimit = 1_000_000;

    /// <summary>
    /// A host passes when it equals an entry or ends with a dot plus the entry, so
    /// sub.parkingweb.kr passes but notparkingweb.kr does not.
    /// </summary>
    public static readonly string[] AllowedHostSuffixes =
    [
        "parkingweb.kr"
    ];

    /// <summary>
    /// The default has provider "none", every text field empty, paid tickets off and a zero cost
    /// cap.
    /// </summary>
    public static ParkingIntegrationSettingsSnapshot CreateDefaultSettings() =>
        new("none", string.Empty, string.Empty, string.Empty, string.Empty,
            AllowPaidTickets: false,
            MaxPaidTicketCostWon: 0,
            VerifiedConnectionKey: string.Empty,
            VerifiedAtUtc: string.Empty,
            UpdatedAtUtc: string.Empty);

    /// <summary>
    /// A null snapshot yields the defaults; otherwise each text field is null-coalesced and trimmed
    /// except Password, which is kept exactly as given, and the cap is clamped to 0..1,000,000, so
    /// -5 becomes 0.
    /// </summary>
    public static ParkingIntegrationSettingsSnapshot Normalize(ParkingIntegrationSettingsSnapshot? settings)
    {
        if (settings is null)
        {
            return CreateDefaultSettings();
        }

        // The provider is normalized first because SiteUrl depends on it: for iparking the fixed
        // address replaces whatever URL was stored.
        var provider = ParkingIntegrationProviders.Normalize(settings.Provider);
        return new ParkingIntegrationSettingsSnapshot(
            Provider: provider,
            SiteUrl: provider == "iparking"
                ? "http://members.iparking.co.kr"
                : NormalizeSiteUrl(settings.SiteUrl),
            UserId: (settings.UserId ?? string.Empty).Trim(),
            Password: settings.Password ?? string.Empty,
            LotArea: (settings.LotArea ?? string.Empty).Trim(),
            AllowPaidTickets: settings.AllowPaidTickets,
            MaxPaidTicketCostWon: Math.Clamp(settings.MaxPaidTicketCostWon, 0, MaxPaidTicketCostWonLimit),
            VerifiedConnectionKey: (settings.VerifiedConnectionKey ?? string.Empty).Trim(),
            VerifiedAtUtc: (settings.VerifiedAtUtc ?? string.Empty).Trim(),
            UpdatedAtUtc: (settings.UpdatedAtUtc ?? string.Empty).Trim());
    }

    /// <summary>
    /// Normalizes again before projecting, and reports only whether a password exists through
    /// HasPassword rather than copying the password into the view.
    /// </summary>
    public static ParkingIntegrationSettingsView ToView(ParkingIntegrationSettingsSnapshot settings)
    {
        var normalized = Normalize(settings);
        return new ParkingIntegrationSettingsView(
            normalized.Provider,
            normalized.SiteUrl,
            normalized.UserId,
            HasPassword: normalized.Password.Length > 0,
            normalized.LotArea,
            normalized.AllowPaidTickets,
            normalized.MaxPaidTicketCostWon,
            normalized.IsVerified,
            normalized.VerifiedAtUtc,
            normalized.UpdatedAtUtc);
    }

    /// <summary>
    /// On failure, updated stays the normalized previous snapshot and error holds a user-facing
    /// message; on success UpdatedAtUtc is utcNow in the round-trip "O" format.
    /// </summary>
    public static bool TryApplyUpdate(
        ParkingIntegrationSettingsSnapshot existing,
        ParkingIntegrationSettingsUpdateRequest? request,
        DateTime utcNow,
        out ParkingIntegrationSettingsSnapshot updated,
        out string error)
    {
        var previous = Normalize(existing);
        updated = previous;
        error = string.Empty;

        if (request is null)
        {
            error = "저장할 연동 설정이 없습니다.";
            return false;
        }

        var provider = ParkingIntegrationProviders.Normalize(request.Provider);
        // Choosing "none" clears every account field and any verification, ignores the rest of the
        // request and always succeeds.
        if (provider == "none")
        {
            updated = new ParkingIntegrationSettingsSnapshot(
                "none",
                string.Empty, string.Empty, string.Empty, string.Empty,
                AllowPaidTickets: false,
                MaxPaidTicketCostWon: 0,
                VerifiedConnectionKey: string.Empty,
                VerifiedAtUtc: string.Empty,
                UpdatedAtUtc: utcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }

        var siteUrl = provider == "iparking"
            ? "http://members.iparking.co.kr"
            : NormalizeSiteUrl(request.SiteUrl);
        var userId = (request.UserId ?? string.Empty).Trim();
        var lotArea = (request.LotArea ?? string.Empty).Trim();
        // An empty or null password in the request keeps the stored one only when provider, site
        // URL and user id are unchanged and previous.HasProvider is true; otherwise the password
        // becomes empty and validation then rejects it.
        string? passwordIn = string.IsNullOrEmpty(request.Password) ? null : request.Password;
        // All three comparisons are ordinal, so changing only the case of the user id counts as an
        // identity change and drops the stored password.
        var identityChanged = !string.Equals(provider, previous.Provider, StringComparison.Ordinal)
            || !string.Equals(siteUrl, previous.SiteUrl, StringComparison.Ordinal)
            || !string.Equals(userId, previous.UserId, StringComparison.Ordinal);

        var password = passwordIn ?? (identityChanged || !previous.HasProvider ? string.Empty : previous.Password);

        if (!TryValidateAccount(provider, siteUrl, userId, password, lotArea, out error))
        {
            return false;
        }

        // Verification is cleared here and restored below only if the connection key is unchanged.
        updated = new ParkingIntegrationSettingsSnapshot(
            provider,
            siteUrl,
            userId,
            password,
            lotArea,
            request.AllowPaidTickets,
            Math.Clamp(request.MaxPaidTicketCostWon, 0, MaxPaidTicketCostWonLimit),
            VerifiedConnectionKey: string.Empty,
            VerifiedAtUtc: string.Empty,
            UpdatedAtUtc: utcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        // When the rebuilt snapshot's ConnectionKey equals the previous one, the earlier
        // verification key and time carry over, so edits that leave that key unchanged need no new
        // connection check.
        if (string.Equals(updated.ConnectionKey, previous.ConnectionKey, StringComparison.Ordinal))
        {
            updated = updated with
            {
                VerifiedConnectionKey = previous.VerifiedConnectionKey,
                VerifiedAtUtc = previous.VerifiedAtUtc
            };
        }
        return true;
    }

    /// <summary>
    /// Providers that do not normalize to "iparking" go to the overload without a provider. For
    /// iparking, the URL must equal the fixed address exactly, credentials follow the shared rules,
    /// and lotArea must parse as a store and lot pair.
    /// </summary>
    public static bool TryValidateAccount(
        string provider,
        string siteUrl,
        string userId,
        string password,
        string lotArea,
        out string error)
    {
        if (ParkingIntegrationProviders.Normalize(provider) != "iparking")
        {
            return TryValidateAccount(siteUrl, userId, password, lotArea, out error);
        }

        error = string.Empty;
        if (!string.Equals(siteUrl, "http://members.iparking.co.kr", StringComparison.Ordinal))
        {
            error = "아이파킹 접속 주소는 바꿀 수 없습니다.";
            return false;
        }

        if (!TryValidateCredentials(userId, password, out error))
        {
            return false;
        }

        if (!IParkingSiteDefaults.TryParseStoreAndLot(lotArea, out _, out _))
        {
            error = "아이파킹 상점·주차장은 연동 확인 결과에서 골라 주세요.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The user id must be non-empty, with no control or whitespace characters and at most 40 UTF-8
    /// bytes; a 14-character Hangul id is 42 bytes and fails. The password may contain spaces but
    /// no control characters and must be 1 to 128 bytes.
    /// </summary>
    private static bool TryValidateCredentials(string userId, string password, out string error)
    {
        error = string.Empty;
        if (userId.Length == 0 ||
            userId.Any(char.IsControl) ||
            userId.Any(char.IsWhiteSpace) ||
            Encoding.UTF8.GetByteCount(userId) > MaxUserIdBytes)
        {
            error = "주차 사이트 아이디를 확인해 주세요(공백 없이 40바이트 이내).";
            return false;
        }

        if (password.Length == 0 ||
            password.Any(char.IsControl) ||
            Encoding.UTF8.GetByteCount(password) > MaxPasswordBytes)
        {
            error = "주차 사이트 비밀번호를 입력해 주세요(128바이트 이내).";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The checks run in order and stop at the first failure: URL shape, host suffix, user id,
    /// password, then lot area.
    /// </summary>
    public static bool TryValidateAccount(
        string siteUrl,
        string userId,
        string password,
        string lotArea,
        out string error)
    {
        error = string.Empty;

        // The URL must be absolute https on the default port, with no user info, query, fragment
        // or path beyond "/", and a DNS host that is not loopback; an IP-address host fails the
        // DNS-type check.
        if (!Uri.TryCreate(siteUrl, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort ||
            uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 ||
            uri.Fragment.Length > 0 ||
            !string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal) ||
            Uri.CheckHostName(uri.Host) != UriHostNameType.Dns ||
            uri.IsLoopback)
        {
            error = "주차장 URL 은 https://호스트 형태(경로·포트·물음표 없이)로 입력해 주세요.";
            return false;
        }

        if (!AllowedHostSuffixes.Any(suffix =>
                uri.Host.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase)))
        {
            error = "주차장 URL 은 parkingweb.kr 도메인만 쓸 수 있습니다.";
            return false;
        }

        if (userId.Length == 0 ||
            userId.Any(char.IsControl) ||
            userId.Any(char.IsWhiteSpace) ||
            Encoding.UTF8.GetByteCount(userId) > MaxUserIdBytes)
        {
            error = "주차 사이트 아이디를 확인해 주세요(공백 없이 40바이트 이내).";
            return false;
        }

        if (password.Length == 0 ||
            password.Any(char.IsControl) ||
            Encoding.UTF8.GetByteCount(password) > MaxPasswordBytes)
        {
            error = "주차 사이트 비밀번호를 입력해 주세요(128바이트 이내).";
            return false;
        }

        // The lot area may be empty, because All is true on an empty string; otherwise it must be
        // at most 12 ASCII digits.
        if (lotArea.Length > MaxLotAreaLength || !lotArea.All(char.IsAsciiDigit))
        {
            error = "주차장 코드는 숫자만(12자리 이내) 입력하거나 비워 두세요.";
            return false;
        }

        return true;
    }

    public static string NormalizeSiteUrl(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim().TrimEnd('/');
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "https://" + trimmed;
        }

        return trimmed.ToLowerInvariant();
    }

    /// <summary>연동 확인 캐시 키.</summary>
    public static string BuildConnectionKey(string siteUrl, string userId, string password, string lotArea) =>
        string.Join("|",
            NormalizeSiteUrl(siteUrl),
            (userId ?? string.Empty).Trim(),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("pk|" + (password ?? string.Empty)))).Substring(0, 16),
            (lotArea ?? string.Empty).Trim());
}

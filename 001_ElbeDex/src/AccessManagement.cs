/*
 * Keeps time-limited monitor access grants in a JSON file, where each grant is a random token
 * bound to a normalized address, or for mobile grants to a device key or to nothing. Reads go
 * through a lazily loaded cache. Each mutation clones the cached data, edits the copy, writes it,
 * and only then replaces the cache, so a failed write leaves the cache as it was. Every public
 * method that touches grants holds one lock. Approve issues tokens and TryValidateToken later
 * matches a presented token against the caller's normalized address.
 */
namespace ElbeDex;

public sealed record MonitorAccessRequestPayload(
    string? RequesterLabel = null,
    string? RequesterAddress = null,
    bool Mobile = false,
    string? DeviceKey = null);

public sealed record MonitorAccessDecisionRequest(
    bool Allow,
    int Days = 7,
    string? Memo = "",
    string? ApprovedBy = "",
    string? Code = "");

public sealed record MonitorAccessGrantSnapshot(
    bool Granted,
    int Days,
    string ApprovedAtUtc,
    string ExpiresAtUtc,
    string ApprovedBy,
    string RequesterLabel,
    string BoundAddress = "",
    bool Mobile = false);

public sealed class MonitorAccessGrantStore
{
    /// <summary>
    /// Clone copies the list and every grant, so edits to the copy stay out of the cache until
    /// SaveFile swaps it in; a null list is treated as empty.
    /// </summary>
    private sealed class GrantFile { public List<GrantState> Grants { get; set; } = new(); public GrantFile Clone() => new() { Grants = (Grants ?? []).Select(grant => grant.Clone()).ToList() }; }
    private sealed class GrantState
    {
        public string Token { get; set; } = string.Empty;
        public string BoundAddress { get; set; } = string.Empty;
        public bool Mobile { get; set; }
        public int Days { get; set; }
        public string ApprovedAtUtc { get; set; } = string.Empty;
        public string ExpiresAtUtc { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        public string RequesterLabel { get; set; } = string.Empty;
        public GrantState Clone() => (GrantState)MemberwiseClone();
    }

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions SerializerOptions = new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    /// <summary>
    /// Stays null until the first successful read or save; once set, the file is never reread by
    /// this instance, so outside edits go unseen.
    /// </summary>
    private GrantFile? _cache;
    private readonly object _sync = new();

    public MonitorAccessGrantStore(string? path = null) => _path = path ?? Path.Combine(StoragePaths.SecurityDirectory, "monitor-access.json");

    /// <summary>
    /// A cached file is returned as is, so read-only callers must not modify it. Without a cache, a
    /// read of a missing file returns an uncached empty set, while a mutation skips the existence
    /// check and gets the same empty set from the not-found catch. Malformed JSON also yields an
    /// empty set, which the next save overwrites. IO or permission errors throw only when mutating,
    /// so nothing is written over a file that could not be read.
    /// </summary>
    private GrantFile LoadFile(bool forMutation = false)
    {
        if (_cache is not null) return _cache;
        if (!forMutation && !File.Exists(_path)) return new GrantFile();
        try
        {
            _cache = System.Text.Json.JsonSerializer.Deserialize<GrantFile>(File.ReadAllText(_path), SerializerOptions) ?? new GrantFile();
            _cache.Grants ??= new List<GrantState>();
        }
        catch (FileNotFoundException) { return new GrantFile(); }
        catch (DirectoryNotFoundException) { return new GrantFile(); }
        catch (System.Text.Json.JsonException) { return new GrantFile(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (forMutation)
            {
                throw new IOException("모니터링 승인 파일을 읽지 못해 바꾸지 않았습니다. 잠시 뒤 다시 시도해 주세요.", ex);
            }
            return new GrantFile();
        }
        return _cache;
    }

    private void SaveFile(GrantFile file)
    {
        // Falls back to the security directory when the path has no directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? StoragePaths.SecurityDirectory);
        SettingsFileStore.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(file, SerializerOptions), false);
        _cache = file;
    }

    /// <summary>
    /// A grant needs a non-blank token and an expiry that parses and lies after now; an unparsable
    /// expiry counts as expired.
    /// </summary>
    private static bool IsActive(GrantState state) => !string.IsNullOrWhiteSpace(state.Token)
        && DateTime.TryParse(state.ExpiresAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var expires)
        && expires.ToUniversalTime() > DateTime.UtcNow;

    private static MonitorAccessGrantSnapshot ToSnapshot(GrantState state, bool active) => new(
        active,
        state.Days,
        state.ApprovedAtUtc,
        state.ExpiresAtUtc,
        state.ApprovedBy,
        state.RequesterLabel,
        state.BoundAddress,
        state.Mobile);

    private static MonitorAccessGrantSnapshot EmptySnapshot(string boundAddress) => new(
        false,
        0,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        boundAddress,
        false);

    /// <summary>
    /// The returned flag is ignored by Approve, which only needs the removal.
    /// </summary>
    private static bool PruneExpired(GrantFile file)
    {
        return file.Grants.RemoveAll(grant => !IsActive(grant)) > 0;
    }

    public MonitorAccessGrantSnapshot LoadSnapshot(string? boundAddress = null)
    {
        var normalized = MonitorAccessDefaults.NormalizeAddress(boundAddress);
        lock (_sync)
        {
            var file = LoadFile();
            GrantState? grant;
            // An empty address matches the first active grant of any kind. For a non-empty
            // address, a fixed-address grant wins over a mobile one. With no match, the snapshot
            // is ungranted and echoes the normalized address.
            if (normalized.Length == 0)
            {
                grant = file.Grants.FirstOrDefault(IsActive);
            }
            else
            {
                // 고정 IP PC의 승인을 유동 IP 기기가 재사용하지 못하도록
                // 정확히 같은 장치 식별자만 일치 grant로 인정합니다.
                grant = file.Grants.FirstOrDefault(candidate => IsActive(candidate)
                    && !candidate.Mobile
                    && string.Equals(candidate.BoundAddress, normalized, StringComparison.Ordinal))
                    ?? file.Grants.FirstOrDefault(candidate => IsActive(candidate)
                        && candidate.Mobile
                        && (candidate.BoundAddress.Length == 0
                            || string.Equals(candidate.BoundAddress, normalized, StringComparison.Ordinal)));
            }
            return grant is null ? EmptySnapshot(normalized) : ToSnapshot(grant, true);
        }
    }

    /// <summary>
    /// Lists only active grants, in stored order; expired entries remain in the file until the next
    /// Approve.
    /// </summary>
    public IReadOnlyList<MonitorAccessGrantSnapshot> LoadSnapshots()
    {
        lock (_sync)
        {
            return LoadFile().Grants
                .Where(IsActive)
                .Select(grant => ToSnapshot(grant, true))
                .ToList();
        }
    }

    public (MonitorAccessGrantSnapshot Snapshot, string Token) Approve(int days, string? requesterLabel, string? approvedBy, string? boundAddress, bool mobile = false)
    {
        lock (_sync)
        {
            var file = LoadFile(forMutation: true).Clone();
            PruneExpired(file);
            var normalized = MonitorAccessDefaults.NormalizeAddress(boundAddress);
            // A mobile approval with a recognized device key gets -1 (unlimited). A mobile
            // approval without one gets 1 day and an empty binding, which TryValidateToken accepts
            // from any address. Non-mobile approvals use NormalizeDays.
            var mobileKey = mobile && MonitorAccessDefaults.IsMobileDeviceKey(normalized);
            var normalizedDays = mobile
                ? (mobileKey ? -1 : 1)
                : MonitorAccessDefaults.NormalizeDays(days);
            if (mobile && !mobileKey)
            {
                normalized = string.Empty;
            }
            var now = DateTime.UtcNow;
            var grant = new GrantState
            {
                Token = CreateToken(),
                BoundAddress = normalized,
                Mobile = mobile,
                Days = normalizedDays,
                ApprovedAtUtc = now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                // -1은 무제한 모바일 기기 식별자를 위한 내부 보관값입니다.
                // 실제 만료일로 계산하면 수천 년 뒤 날짜가 만들어져 검증에 실패합니다.
                ExpiresAtUtc = (normalizedDays == -1
                    ? MonitorAccessDefaults.UnlimitedExpiresAtUtc
                    : now.AddDays(normalizedDays))
                    .ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ApprovedBy = InputSecurity.NormalizePlainText(approvedBy ?? string.Empty, 60, false).Trim(),
                RequesterLabel = InputSecurity.NormalizePlainText(requesterLabel ?? string.Empty, 80, false).Trim(),
            };
            // Removes earlier grants of the same kind with the same binding, so each binding holds
            // one live token; an unbound mobile approval replaces every other unbound mobile
            // grant.
            file.Grants.RemoveAll(existing => mobile
                ? existing.Mobile && string.Equals(existing.BoundAddress, normalized, StringComparison.Ordinal)
                : !existing.Mobile && string.Equals(existing.BoundAddress, normalized, StringComparison.Ordinal));
            file.Grants.Add(grant);
            while (file.Grants.Count > 20) file.Grants.RemoveAt(0);
            SaveFile(file);
            // The token is returned beside the snapshot because the snapshot type has no token
            // field.
            return (ToSnapshot(grant, true), grant.Token);
        }
    }

    public MonitorAccessGrantSnapshot Revoke(string? boundAddress = null)
    {
        var normalized = MonitorAccessDefaults.NormalizeAddress(boundAddress);
        lock (_sync)
        {
            var file = LoadFile(forMutation: true).Clone();
            // The "*mobile*" value drops every mobile grant. Any other non-empty value drops
            // grants of both kinds bound to it, and an empty value clears everything. The file is
            // saved even when nothing matched.
            if (string.Equals(normalized, "*mobile*", StringComparison.Ordinal))
            {
                file.Grants.RemoveAll(grant => grant.Mobile);
            }
            else if (normalized.Length > 0)
            {
                file.Grants.RemoveAll(grant => string.Equals(grant.BoundAddress, normalized, StringComparison.Ordinal));
            }
            else
            {
                file.Grants.Clear();
            }
            SaveFile(file);
            return EmptySnapshot(normalized);
        }
    }

    public bool TryValidateToken(string? token, string? callerAddress)
    {
        var providedToken = (token ?? string.Empty).Trim();
        var callerEndpoint = MonitorAccessDefaults.NormalizeAddress(callerAddress);
        // A blank token or an unresolvable caller address is rejected before the lock is taken.
        if (providedToken.Length == 0 || callerEndpoint.Length == 0) return false;

        lock (_sync)
        {
            var file = LoadFile();
            foreach (var grant in file.Grants)
            {
                // A token match whose binding differs from the caller does not end the loop; the
                // scan continues and returns false only after every grant fails.
                if (!IsActive(grant) || !SecurityTokenComparer.FixedTimeEquals(providedToken, grant.Token)) continue;
                if (grant.Mobile && grant.BoundAddress.Length == 0) return true;
                if (string.Equals(grant.BoundAddress, callerEndpoint, StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters with one '=' pad. Trimming the pad leaves 43,
    /// and '+' and '/' become '-' and '_' for URL-safe use.
    /// </summary>
    private static string CreateToken()
    {
        return Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }
}

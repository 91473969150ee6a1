/*
 * Synchronous client calls to a central server for PUBG session and game-data sync, single
 * marketing game-data refresh, identity and phone verification, member account recovery, paid
 * printer settings and logs, and product order preparation status. Each public method builds a
 * request, passes a delegate to the shared Send helper, sometimes with its own timeout, and blocks
 * on the async HttpClient call with GetAwaiter().GetResult(). A failed status becomes an
 * InvalidOperationException built by CreateServerErrorMessage from the status code and response
 * body, or, in some methods, the exception from EnsureSuccessStatusCode. A success body is
 * deserialized with SerializerOptions or GameSummaryResponseOptions, and when it deserializes to
 * null most methods return a locally built failure or default object instead of null. Paging and
 * limit arguments are clamped before they reach the query string.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Posts the session request with an 8-second timeout. The fallback on a null body reads
    /// request.SessionId, so the request must be non-null on that path, and it reports status
    /// "failed" with an empty fourth field.
    /// </summary>
    public CentralPubgGameSessionSyncResult SubmitPubgGameSession(PubgGameSessionSubmitRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/pubg/sessions", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(8),
            false);
        // The body is read before throwing so the server's own explanation can be folded into the
        // exception message.
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"PUBG 세션 전송이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        // A JSON body of null yields a failed result rather than a null return, so callers can
        // always read Success and the message.
        return response.Content.ReadFromJsonAsync<CentralPubgGameSessionSyncResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralPubgGameSessionSyncResult(false, "DB 서버가 PUBG 세션 전송 결과를 반환하지 않았습니다.", request.SessionId, string.Empty, "failed", null);
    }

    /// <summary>
    /// Same pattern as session submission but with a 10-second timeout. The null fallback echoes
    /// snapshot.DataId and snapshot.SessionId so the caller can tell which record went
    /// unacknowledged.
    /// </summary>
    public PubgGameDataSyncResult SavePubgGameData(PubgGameDataSnapshot snapshot)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/pubg/game-data", snapshot, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"PUBG 게임 데이터 저장이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<PubgGameDataSyncResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new PubgGameDataSyncResult(false, "DB 서버가 PUBG 게임 데이터 저장 결과를 반환하지 않았습니다.", snapshot.DataId, snapshot.SessionId);
    }

    /// <summary>
    /// maxCount is clamped to 1..2000, so 0 becomes 1 and 5000 becomes 2000. The result is parsed
    /// with GameSummaryResponseOptions instead of SerializerOptions, and a null body gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<PubgGameDataSnapshot> LoadPubgGameData(int maxCount = 500, string userName = "")
    {
        var limit = Math.Clamp(maxCount, 1, 2000);
        // The user-name filter is added only when the name is not blank. It is trimmed and
        // percent-escaped, so " a b " is sent as "&userName=a%20b".
        var userNameQuery = string.IsNullOrWhiteSpace(userName)
            ? string.Empty
            : "&userName=" + Uri.EscapeDataString(userName.Trim());
        using var response = Send(client => client.GetAsync($"api/pubg/game-data?maxCount={limit}{userNameQuery}").GetAwaiter().GetResult(), requestTimeout: TimeSpan.FromSeconds(10));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"PUBG 게임 데이터 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<List<PubgGameDataSnapshot>>(GameSummaryResponseOptions).GetAwaiter().GetResult()
            ?? new List<PubgGameDataSnapshot>();
    }

    /// <summary>
    /// page is clamped to 1..100000 and pageSize to 1..200. The response may be either a page
    /// object or a bare JSON array, and both shapes are handled.
    /// </summary>
    public PubgGameDataPageSnapshot LoadPubgGameDataPage(int page = 1, int pageSize = 50, bool includeUnverified = false)
    {
        var normalizedPage = Math.Clamp(page, 1, 100_000);
        var normalizedPageSize = Math.Clamp(pageSize, 1, 200);
        using var response = Send(
            client => client.GetAsync($"api/pubg/game-data?page={normalizedPage}&pageSize={normalizedPageSize}{(includeUnverified ? "&includeUnverified=true" : string.Empty)}").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"PUBG 게임 데이터 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", errorBody));
        }

        // The body is read once as text because two parse attempts are made on it: first as a page
        // object, then as a plain list.
        var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        try
        {
            // A JSON array cannot be read into the page record, so it raises JsonException, which
            // the empty catch swallows. A literal null also falls through, since pageSnapshot is
            // then null.
            var pageSnapshot = JsonSerializer.Deserialize<PubgGameDataPageSnapshot>(body, GameSummaryResponseOptions);
            if (pageSnapshot is not null)
            {
                // A missing Items array is replaced by an empty one so the counting below and
                // callers never see null.
                var items = pageSnapshot.Items ?? Array.Empty<PubgGameDataSnapshot>();
                var fallbackSteamCount = CountPubgShard(items, "steam");
                var fallbackKakaoCount = CountPubgShard(items, "kakao");
                // Every item normalizes to steam, kakao or neither, so the three counts add up to
                // the item count. With 10 items, 6 steam and 3 kakao, this gives 1 unknown.
                var fallbackUnknownCount = items.Count - fallbackSteamCount - fallbackKakaoCount;
                // Server counts are kept only when positive. Zero or negative counts are replaced
                // by counts taken from this page's items alone, not the whole result set.
                // TotalCount is floored at 0, and Page and PageSize are clamped to the same ranges
                // as the request.
                return pageSnapshot with
                {
                    Items = items,
                    TotalCount = Math.Max(0, pageSnapshot.TotalCount),
                    Page = Math.Clamp(pageSnapshot.Page, 1, 100_000),
                    PageSize = Math.Clamp(pageSnapshot.PageSize, 1, 200),
                    SteamCount = pageSnapshot.SteamCount > 0 ? pageSnapshot.SteamCount : fallbackSteamCount,
                    KakaoCount = pageSnapshot.KakaoCount > 0 ? pageSnapshot.KakaoCount : fallbackKakaoCount,
                    UnknownShardCount = pageSnapshot.UnknownShardCount > 0 ? pageSnapshot.UnknownShardCount : Math.Max(0, fallbackUnknownCount)
                };
            }
        }
        catch (JsonException)
        {
        }

        // Reached when the object parse threw or returned null. A JsonException here is not caught
        // and reaches the caller. In this shape, TotalCount is just the list length and Page and
        // PageSize echo the normalized request values.
        var legacy = JsonSerializer.Deserialize<List<PubgGameDataSnapshot>>(body, GameSummaryResponseOptions)
            ?? new List<PubgGameDataSnapshot>();
        return new PubgGameDataPageSnapshot(
            legacy,
            legacy.Count,
            normalizedPage,
            normalizedPageSize,
            CountPubgShard(legacy, "steam"),
            CountPubgShard(legacy, "kakao"),
            legacy.Count - CountPubgShard(legacy, "steam") - CountPubgShard(legacy, "kakao"));
    }

    /// <summary>
    /// The game kind goes through MarketingGameKinds.Normalize, and null ids become empty strings.
    /// The request's fourth field is sent empty. The 20-second timeout is the longest in this file.
    /// The null fallback echoes the normalized kind and both ids with status "failed".
    /// </summary>
    public MarketingGameDataSingleRefreshResult RefreshMarketingGameData(string gameKind, string dataId, string sessionId)
    {
        var request = new MarketingGameDataSingleRefreshRequest(
            MarketingGameKinds.Normalize(gameKind),
            dataId ?? string.Empty,
            sessionId ?? string.Empty,
            "");
        using var response = Send(
            client => client.PostAsJsonAsync("api/marketing/game-data/refresh", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(20),
            false);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"게임 데이터 단건 새로고침이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<MarketingGameDataSingleRefreshResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new MarketingGameDataSingleRefreshResult(
                false,
                "DB 서버가 게임 데이터 단건 새로고침 결과를 반환하지 않았습니다.",
                MarketingGameKinds.Normalize(gameKind),
                dataId ?? string.Empty,
                sessionId ?? string.Empty,
                string.Empty,
                "failed");
    }

    /// <summary>
    /// Only "steam" and "kakao" match recognised shards. Passing an empty string would instead
    /// count the items whose shard is unrecognised.
    /// </summary>
    private static int CountPubgShard(IReadOnlyList<PubgGameDataSnapshot> items, string shard)
        => items.Count(item => NormalizePubgShardForCount(item.Shard) == shard);

    /// <summary>
    /// Trims and lowercases before matching, so " PC-Kakao " becomes "kakao" and a plain "pc"
    /// counts as steam. Null, blank or any other value becomes an empty string, which the page
    /// counting treats as unknown.
    /// </summary>
    private static string NormalizePubgShardForCount(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "kakao" or "pc-kakao" => "kakao",
            "steam" or "pc-steam" or "pc" => "steam",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Starts verification by posting with no body, with a 15-second timeout. The null fallback
    /// carries empty ids, a zero decimal and two nulls.
    /// </summary>
    public CentralIdentityVerificationStartResult StartCentralIdentityVerification()
    {
        using var response = Send(
            client => client.PostAsync("api/central-store/identity-verifications/start", null).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"중앙 본인인증 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<CentralIdentityVerificationStartResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralIdentityVerificationStartResult(false, "DB 서버가 본인인증 시작 결과를 반환하지 않았습니다.", string.Empty, string.Empty, 0m, null, null);
    }

    /// <summary>
    /// The id is trimmed and escaped into a single path segment. A null id becomes empty, so the
    /// request targets the bare "identity-verifications/" path. The null fallback reports status
    /// "failed" and echoes the id as passed, untrimmed, with the remaining string fields empty.
    /// </summary>
    public CentralIdentityVerificationStatusResult LoadCentralIdentityVerificationStatus(string verificationId)
    {
        // Escaping keeps the id inside one segment: " ab/c " is sent as "ab%2Fc" rather than
        // adding a path level.
        var encodedVerificationId = Uri.EscapeDataString((verificationId ?? string.Empty).Trim());
        using var response = Send(
            client => client.GetAsync("api/central-store/identity-verifications/" + encodedVerificationId).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"중앙 본인인증 상태 확인이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<CentralIdentityVerificationStatusResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CentralIdentityVerificationStatusResult(
                false,
                "failed",
                "DB 서버가 본인인증 상태를 반환하지 않았습니다.",
                verificationId ?? string.Empty,
                true,
                false,
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "");
    }

    /// <summary>
    /// A null phone number is sent as an empty string, leaving validation to the server. The null
    /// fallback has empty id and zero decimal fields.
    /// </summary>
    public ClientPhoneVerificationStartResult StartClientPhoneVerification(string phoneNumber)
    {
        var request = new ClientPhoneVerificationStartRequest(phoneNumber ?? string.Empty);
        using var response = Send(
            client => client.PostAsJsonAsync("api/central-store/phone-verifications/start", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"중앙 문자 인증 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<ClientPhoneVerificationStartResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new ClientPhoneVerificationStartResult(false, "DB 서버가 문자 인증 시작 결과를 반환하지 않았습니다.", string.Empty, 0m);
    }

    /// <summary>
    /// All three inputs are coalesced to empty strings before posting, with a 10-second timeout.
    /// The fallback echoes the verification id so the caller can retry the same verification.
    /// </summary>
    public ClientPhoneVerificationConfirmResult ConfirmClientPhoneVerification(string verificationId, string phoneNumber, string code)
    {
        var request = new ClientPhoneVerificationConfirmRequest(verificationId ?? string.Empty, phoneNumber ?? string.Empty, code ?? string.Empty);
        using var response = Send(
            client => client.PostAsJsonAsync("api/central-store/phone-verifications/confirm", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"문자 인증 확인이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<ClientPhoneVerificationConfirmResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new ClientPhoneVerificationConfirmResult(false, "DB 서버가 문자 인증 확인 결과를 반환하지 않았습니다.", verificationId ?? string.Empty, "", "");
    }

    /// <summary>
    /// Looks up accounts tied to a verification id. The null fallback carries an empty account
    /// array, never null, so callers can enumerate it directly.
    /// </summary>
    public ClientMemberAccountRecoveryLookupResult LookupMemberAccountsForRecovery(string verificationId)
    {
        var request = new ClientMemberAccountRecoveryLookupRequest(verificationId ?? string.Empty);
        using var response = Send(
            client => client.PostAsJsonAsync("api/member-account-recovery/lookup", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"회원 계정 찾기가 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<ClientMemberAccountRecoveryLookupResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new ClientMemberAccountRecoveryLookupResult(false, "DB 서버가 회원 계정 찾기 결과를 반환하지 않았습니다.", string.Empty, Array.Empty<ClientMemberAccountRecoveryAccountSnapshot>());
    }

    /// <summary>
    /// Posts the recovery token, member id and new password together. The null fallback echoes only
    /// the member id.
    /// </summary>
    public ClientMemberPasswordRecoveryResetResult ResetRecoveredMemberPassword(string recoveryToken, string memberId, string newPassword)
    {
        var request = new ClientMemberPasswordRecoveryResetRequest(recoveryToken ?? string.Empty, memberId ?? string.Empty, newPassword ?? string.Empty);
        using var response = Send(
            client => client.PostAsJsonAsync("api/member-account-recovery/reset-password", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"회원 비밀번호 재설정이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<ClientMemberPasswordRecoveryResetResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new ClientMemberPasswordRecoveryResetResult(false, "DB 서버가 비밀번호 재설정 결과를 반환하지 않았습니다.", memberId ?? string.Empty);
    }

    /// <summary>
    /// The paid printer and product order calls pass no timeout, so Send's default applies. Errors
    /// from EnsureSuccessStatusCode carry no server body. A null body gives default settings with
    /// an empty log list.
    /// </summary>
    public PaidPrinterStatusSnapshot LoadPaidPrinterStatus()
    {
        using var response = Send(client => client.GetAsync("api/paid-printer").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<PaidPrinterStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new PaidPrinterStatusSnapshot(
                PaidPrinterDefaults.CreateDefaultSettings(),
                Array.Empty<PaidPrinterLogEntrySnapshot>());
    }

    /// <summary>
    /// The deserialized settings, possibly null, go straight into PaidPrinterDefaults.Normalize, so
    /// no separate null fallback is written here.
    /// </summary>
    public PaidPrinterSettingsSnapshot LoadPaidPrinterSettings()
    {
        using var response = Send(client => client.GetAsync("api/paid-printer/settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return PaidPrinterDefaults.Normalize(response.Content.ReadFromJsonAsync<PaidPrinterSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Settings are normalized before sending and the reply is normalized again, so both the server
    /// and the caller see the normalized form. Unlike the load methods, a failure includes the
    /// response body in the message.
    /// </summary>
    public PaidPrinterSettingsSnapshot SavePaidPrinterSettings(PaidPrinterSettingsSnapshot settings)
    {
        var normalizedSettings = PaidPrinterDefaults.Normalize(settings);
        using var response = Send(client => client.PutAsJsonAsync("api/paid-printer/settings", normalizedSettings, SerializerOptions).GetAwaiter().GetResult());
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"유료 프린터 설정 저장이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return PaidPrinterDefaults.Normalize(response.Content.ReadFromJsonAsync<PaidPrinterSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    public IReadOnlyList<PaidPrinterLogEntrySnapshot> LoadPaidPrinterLogs(int limit = 200)
    {
        // limit is clamped to 1..1000, so 5000 requests 1000 entries and 0 requests 1.
        var normalizedLimit = Math.Clamp(limit, 1, 1000);
        using var response = Send(client => client.GetAsync($"api/paid-printer/logs?limit={normalizedLimit}").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var logs = response.Content.ReadFromJsonAsync<List<PaidPrinterLogEntrySnapshot>>(SerializerOptions).GetAwaiter().GetResult();
        // A null list becomes empty, and each entry passes through NormalizeLog before being
        // copied into a new list.
        return (logs ?? new List<PaidPrinterLogEntrySnapshot>())
            .Select(PaidPrinterDefaults.NormalizeLog)
            .ToList();
    }

    /// <summary>
    /// When the server returns null, a log entry is built locally from the request by
    /// PaidPrinterDefaults.CreateLog.
    /// </summary>
    public PaidPrinterLogEntrySnapshot AppendPaidPrinterLog(PaidPrinterLogAppendRequest request)
    {
        using var response = Send(client => client.PostAsJsonAsync("api/paid-printer/logs", request, SerializerOptions).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<PaidPrinterLogEntrySnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? PaidPrinterDefaults.CreateLog(request);
    }

    /// <summary>
    /// The whole history snapshot, possibly null, is handed to
    /// ProductOrderDefaults.NormalizeHistory.
    /// </summary>
    public ProductOrderHistorySnapshot LoadProductOrderHistory()
    {
        using var response = Send(client => client.GetAsync("api/product-orders").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return ProductOrderDefaults.NormalizeHistory(response.Content.ReadFromJsonAsync<ProductOrderHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    public ProductOrderPreparationStatusSnapshot LoadProductOrderPreparationStatus()
    {
        using var response = Send(client => client.GetAsync("api/product-orders/preparation-status").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return ProductOrderPreparationStatusDefaults.Normalize(response.Content.ReadFromJsonAsync<ProductOrderPreparationStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    /// <summary>
    /// The update request is normalized before it is posted, with POST rather than the PUT used for
    /// printer settings. The returned status is normalized the same way as in
    /// LoadProductOrderPreparationStatus.
    /// </summary>
    public ProductOrderPreparationStatusSnapshot SaveProductOrderPreparationStatus(ProductOrderPreparationStatusUpdateRequest request)
    {
        var normalizedRequest = ProductOrderPreparationStatusDefaults.NormalizeUpdateRequest(request);
        using var response = Send(client => client.PostAsJsonAsync("api/product-orders/preparation-status", normalizedRequest, SerializerOptions).GetAwaiter().GetResult());
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"상품 준비 상태 저장이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return ProductOrderPreparationStatusDefaults.Normalize(response.Content.ReadFromJsonAsync<ProductOrderPreparationStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }
}

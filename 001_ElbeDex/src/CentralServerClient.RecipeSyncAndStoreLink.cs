/*
 * Talks to the central server over blocking HTTP calls for two features: importing a store recipe
 * as a sync job, and sending store link requests. An import that succeeds returns a job whose
 * JobId and LeaseToken are the values the photo download and the result report take. Import and
 * report failures come back as Korean messages or flags, not exceptions, while the store link
 * methods throw on failure. TryRead and TryReadError parse response bodies and return null or an
 * empty string on bad JSON, and all instances share the static serializer options and timeouts.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace ElbeDex;

public sealed partial class CentralServerClient
{
	    /// <summary>
	    /// Returns a job only when the server hands back a usable one; otherwise the outcome
	    /// carries a message plus RecipeVanished, Permanent, or a conflict kind with a revision.
	    /// </summary>
	    public MyRecipeImportOutcome ImportMyRecipe(long recipeId, MyRecipeImportRequest request)
    {
        // A null or whitespace-only store id becomes empty, so it counts as having no store.
        var storeId = (_profile.StoreId ?? string.Empty).Trim();
        if (storeId.Length == 0 || !HasCentralAuthenticationToken(null))
        {
            return new MyRecipeImportOutcome(null,
                "중앙서버에 연결된 매장이 없습니다. 카운터를 매장 계정으로 다시 로그인해 주세요.");
        }
        // A recipe id of zero or less is reported as vanished without any network call.
        if (recipeId <= 0)
        {
            return new MyRecipeImportOutcome(null, "레시피 번호가 올바르지 않습니다.", RecipeVanished: true);
        }
        const string path = "api/stores/{0}/my-recipes/{1}/import";
        try
        {
	            // The store id is escaped and the recipe id is formatted invariantly into the
	            // path; the 120-second RecipeRegisterTimeout applies.
	            using var response = Send(client => client.PostAsJsonAsync(
	                    string.Format(CultureInfo.InvariantCulture, path, Uri.EscapeDataString(storeId), recipeId),
	                    request, SerializerOptions).GetAwaiter().GetResult(),
	                RecipeRegisterTimeout);
            // The body is read before the status is checked, so both the success and error
            // branches can parse it.
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                // A missing body, JobId of zero or less, blank LeaseToken, or mismatched RecipeId
                // all yield a retry message; for example, asking for 42 and getting a job for 41
                // is rejected.
                var job = TryRead<MyRecipeSyncJob>(text);
                return job is null || job.JobId <= 0 || string.IsNullOrWhiteSpace(job.LeaseToken)
                    || job.RecipeId != recipeId
                    ? new MyRecipeImportOutcome(null, "중앙서버가 가져오기 작업을 주지 않았습니다. 잠시 후 다시 시도해 주세요.")
                    : new MyRecipeImportOutcome(job, string.Empty);
            }
            // This is empty unless the body is a JSON object with a string "error" property.
            var serverError = TryReadError(text);
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // 목록 조회 후 웹에서 레시피가 바뀌었거나 다른 카운터가 동시에 가져오는 중이다.
                var body = TryRead<MyRecipeImportConflictPayload>(text);
	                // A null body or missing conflict gives an empty string, which falls to the
	                // default arm.
	                var conflict = (body?.Conflict ?? string.Empty).Trim();
                // The match is case-sensitive, and only "revision" carries the server's revision;
                // "busy" and the default arm prefer the server's error text.
                var (message, revision) = conflict switch
                {
                    "revision" => ("목록을 받은 뒤 웹에서 레시피가 바뀌었습니다. 새 내용을 확인한 뒤 다시 가져와 주세요.", body?.Revision ?? 0),
                    "busy" => (serverError.Length > 0 ? serverError : "다른 카운터에서 가져오는 중입니다. 잠시 뒤 다시 시도해 주세요.", 0),
	                    _ => (serverError.Length > 0 ? serverError : "중앙서버가 가져오기를 받지 않았습니다. 잠시 후 다시 시도해 주세요.", 0),
                };
                // A negative revision is clamped, so -3 becomes 0.
                return new MyRecipeImportOutcome(null, message, conflict, Math.Max(0, revision));
            }
            // 400 is always permanent; other statuses are permanent when the payload sets
            // Permanent, except 404, which is excluded so it reaches the vanished branch below;
            // 409 has already returned.
            if (response.StatusCode == HttpStatusCode.BadRequest
                || (response.StatusCode != HttpStatusCode.NotFound
                    && (TryRead<MyRecipeImportConflictPayload>(text)?.Permanent ?? false)))
            {
                return new MyRecipeImportOutcome(null,
                    serverError.Length > 0 ? serverError : "중앙서버가 이 레시피를 가져올 수 없다고 합니다.", Permanent: true);
            }
            return response.StatusCode switch
            {
                HttpStatusCode.NotFound => new MyRecipeImportOutcome(null,
                    "웹에서 이 레시피가 지워졌거나 이 매장에서 더는 볼 수 없습니다. 새로 고침해 주세요.", RecipeVanished: true),
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new MyRecipeImportOutcome(null,
                    "이 매장으로 가져올 권한이 없습니다. 카운터를 매장 계정으로 다시 로그인해 주세요."),
                HttpStatusCode.TooManyRequests => new MyRecipeImportOutcome(null,
                    "잠깐 사이 너무 많이 가져왔습니다. 몇 분 뒤 다시 시도해 주세요."),
                _ => new MyRecipeImportOutcome(null,
                    serverError.Length > 0 ? serverError : $"중앙서버가 가져오기를 받지 못했습니다. ({(int)response.StatusCode})"),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // Only these exception types become a connection message; any other type still
            // propagates.
            return new MyRecipeImportOutcome(null,
                "중앙서버에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
        }
    }

    /// <summary>작업의 사진 원본. 받지 못했거나 JPEG가 아니면 null.</summary>
    public byte[]? DownloadMyRecipeSyncPhoto(long jobId, string leaseToken)
    {
        // With no store, null is returned without a request.
        var storeId = (_profile.StoreId ?? string.Empty).Trim();
        if (storeId.Length == 0)
        {
            return null;
        }
        try
        {
            // The request message is built and disposed inside the delegate, and the lease token
            // is added without header validation.
            using var response = Send(client =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    string.Format(CultureInfo.InvariantCulture, "api/stores/{0}/my-recipes/sync/{1}/photo",
                        Uri.EscapeDataString(storeId), jobId));
                request.Headers.TryAddWithoutValidation(MyRecipeSyncLeaseHeader, leaseToken);
                return client.Send(request);
            }, RecipeRegisterTimeout);
            // A failed status gives null, the same as invalid data, so callers cannot tell the two
            // apart.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            // The whole body is buffered before the check: it needs more than 3 bytes, at most 16
            // MiB (16,777,216 bytes), and must start with FF D8 FF.
            var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // 사진은 JPEG여야 하고, 메모리를 터뜨릴 크기여서는 안 된다. 서버 검증 다음의 클라이언트 검증.
            return bytes.Length > 3 && bytes.Length <= 16 * 1024 * 1024
                && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? bytes : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Network failures also give null.
            return null;
        }
    }

    /// <summary>저장 결과를 보내 작업을 끝낸다. 빈 문자열이면 접수됐다는 뜻.</summary>
    public string ReportMyRecipeSyncResult(long jobId, MyRecipeSyncResult result)
    {
        // This returns a message rather than an empty string, because empty means accepted.
        var storeId = (_profile.StoreId ?? string.Empty).Trim();
        if (storeId.Length == 0)
        {
            return "중앙서버에 연결된 매장이 없습니다.";
        }
        try
        {
            // Uses the 10-second StandardTimeout.
            using var response = Send(client => client.PostAsJsonAsync(
                string.Format(CultureInfo.InvariantCulture, "api/stores/{0}/my-recipes/sync/{1}/result",
                    Uri.EscapeDataString(storeId), jobId),
                result, SerializerOptions).GetAwaiter().GetResult(), StandardTimeout);
            // The body is only read when the status shows failure.
            if (response.IsSuccessStatusCode)
            {
                return string.Empty;
            }
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var error = TryReadError(text);
            // The fallback includes the numeric status, for example "(503)".
            return error.Length > 0 ? error : $"중앙서버가 결과를 받지 못했습니다. ({(int)response.StatusCode})";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return "중앙서버에 결과를 보내지 못했습니다. 인터넷 연결을 확인해 주세요.";
        }
    }

    /// <summary>
    /// Whitespace-only text and invalid JSON both give null, as does the literal JSON null.
    /// </summary>
    private static T? TryRead<T>(string text) where T : class
    {
        try
        {
            return string.IsNullOrWhiteSpace(text)
                ? null
                : JsonSerializer.Deserialize<T>(text, SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Blank text is parsed as "{}" so it yields an empty string, as do non-object roots and
    /// non-string "error" values; a found message goes through InputSecurity.NormalizePlainText
    /// with arguments 300 and false.
    /// </summary>
    private static string TryReadError(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                    ? InputSecurity.NormalizePlainText(error.GetString(), 300, false) : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 연결 신청할 수 있는 매장 카탈로그를 중앙서버에서 받는다.
    /// 매장 API 토큰과 신청의 연결 정보는 비워서 돌려준다.
    /// </summary>
    public CentralStoreLinkCatalogResult LoadStoreLinkCatalog(CentralStoreLinkCatalogRequest request)
    {
        // Null collections become empty arrays; every store's ApiToken is blanked and every
        // request's Connection is set to null.
        var result = SendStoreLinkRequest<CentralStoreLinkCatalogResult>("api/member/store-link-requests/catalog", request);
        return result with
        {
            Stores = (result.Stores ?? [])
            .Select(store => store with { ApiToken = string.Empty }).ToArray(),
            Requests = (result.Requests ?? []).Select(item => item with { Connection = null }).ToArray(),
        };
    }

    public CentralStoreLinkRequestResult RequestStoreLink(CentralStoreLinkRequest request)
    {
        // Because && binds tighter than ||, the last condition fails only when both StoreId and
        // StoreName are blank; the request key must pass IsRequestKey, and the computer name and
        // thumbprint are required.
        ArgumentNullException.ThrowIfNull(request);
        if (!CentralStoreLinkRequestStore.IsRequestKey(request.RequestKey)
            || string.IsNullOrWhiteSpace(request.ComputerName)
            || string.IsNullOrWhiteSpace(request.CertificateThumbprint)
            || string.IsNullOrWhiteSpace(request.StoreId) && string.IsNullOrWhiteSpace(request.StoreName))
        {
            throw new ArgumentException("연결할 매장과 이 DB 서버의 이름·인증서를 확인해 주세요.");
        }
        // Connection is always stripped from the reply to a new request.
        var result = SendStoreLinkRequest<CentralStoreLinkRequestResult>("api/member/store-link-requests", request);
        return result with { Connection = null };
    }

    public CentralStoreLinkRequestResult LoadStoreLinkRequestStatus(string requestId, CentralStoreLinkRequestStatusRequest request)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        if (!CentralStoreLinkRequestStore.IsRequestKey(request.RequestKey))
        {
            throw new ArgumentException("저장된 연결 신청 정보를 확인해 주세요.");
        }
        // The request id is escaped into the path.
        var result = SendStoreLinkRequest<CentralStoreLinkRequestResult>(
            "api/member/store-link-requests/" + Uri.EscapeDataString(requestId) + "/status", request);
        // Connection is kept only when Success is true and the status equals "approved" ignoring
        // case, so "Approved" keeps it and "pending" strips it.
        return result.Success && string.Equals(result.Status, "approved", StringComparison.OrdinalIgnoreCase)
            ? result : result with { Connection = null };
    }

    /// <summary>
    /// Posts without the store headers and passes false as Send's third argument; a failed status
    /// throws with CreateServerErrorMessage text, and a null body throws too.
    /// </summary>
    private T SendStoreLinkRequest<T>(string path, object request)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var response = Send(client =>
        {
            // Removing these from the client's default headers keeps any store token and store id
            // on that client out of member requests.
            client.DefaultRequestHeaders.Remove("X-PcCafe-Central-Token");
            client.DefaultRequestHeaders.Remove("X-PcCafe-Store-Id");
            return client.PostAsJsonAsync(path, request, SerializerOptions).GetAwaiter().GetResult();
        }, StandardTimeout, false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(CreateServerErrorMessage(
                "중앙서버 연결 신청을 처리하지 못했습니다.",
                response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
        }
        return response.Content.ReadFromJsonAsync<T>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("중앙서버의 연결 신청 응답을 확인하지 못했습니다.");
    }

    /// <summary>
    /// Static, so all instances share it; keys are compared ignoring case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> OfflineEndpoints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, for both requests
    /// and responses.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan StandardTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PatchCheckTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SmsTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan IdentityVerificationTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TtsGenerationTimeout = TimeSpan.FromMinutes(16);
    private static readonly TimeSpan TtsDownloadTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CriticalErrorReportTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OfflineCooldown = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan MobileOwnerPairingWaitEndpointRetryDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan BankTransferAlarmWaitEndpointRetryDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ImageNoticeHeaderTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ImageNoticeManifestBodyTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ImageNoticeFileBodyTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Used for both the import post and the photo download.
    /// </summary>
    private static readonly TimeSpan RecipeRegisterTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan MyRecipeListTimeout = TimeSpan.FromSeconds(30);

    /// <summary>한 번에 올릴 좌석별 게임 성능 묶음과 다음 커서, 묶음의 UTF-8 크기.</summary>
    public sealed record GamePerformanceUploadBatch(
        IReadOnlyList<SeatGamePerformance> Seats,
        int NextCursor,
        int Utf8Bytes);

    /// <summary>우리 레시피 목록. 실패 종류가 필요한 카운터는 이어서 고칠 방법을 선택한다.</summary>
    public sealed record MyRecipeListOutcome(IReadOnlyList<MyRecipeStoreListItem>? Items, string Error,
        MyRecipeListErrorKinds ErrorKind = MyRecipeListErrorKinds.None, string ServerError = "",
        int StatusCode = 0, IReadOnlyList<MyRecipeStoreRef>? Stores = null, bool Truncated = false, string Diagnostic = "")
    {
        /// <summary>
        /// Either signal marks failure: ErrorKind None with a non-empty Error still counts as
        /// failed.
        /// </summary>
        public bool Failed => ErrorKind != MyRecipeListErrorKinds.None || Error.Length > 0;
    }
}

/*
 * Wraps the central server's store-facing HTTP endpoints: SMS quoting and sending, staff document
 * upload requests, guest remote sessions, identity verification, and update manifests. Every
 * public method first checks IsEnabled; most throw when integration is off, while the two update
 * loaders return null instead. Requests carry an authentication token resolved from the optional
 * local profile, or the update-channel token for manifests, and blank store id, store name or
 * counter endpoint are filled in from _profile. Each call blocks on Send, turns a non-success
 * status into an InvalidOperationException built by CreateServerErrorMessage from the response
 * body, and otherwise deserializes the JSON result.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CentralServerClient
{
    /// <summary>
    /// Returns an SMS cost estimate. The central server prices the request, but a 401, 403 or 404
    /// makes the method build the estimate locally from default per-message credit costs and the
    /// current store balance.
    /// </summary>
    public CentralSmsQuoteResult QuoteSms(CentralSmsSendRequest request, string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        // A null endpoint becomes empty here so that the request fill-in and the fallback store
        // lookup below both use the same value.
        var normalizedCounterServerEndpoint = counterServerEndpoint ?? string.Empty;
        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        // The with-expression copies the caller's record and replaces only blank store id, store
        // name and endpoint with the profile and argument values; any non-blank values the caller
        // supplied are kept.
        var centralRequest = request with
        {
            StoreId = string.IsNullOrWhiteSpace(request.StoreId) ? _profile.StoreId : request.StoreId,
            StoreName = string.IsNullOrWhiteSpace(request.StoreName) ? _profile.StoreName : request.StoreName,
            CounterServerEndpoint = string.IsNullOrWhiteSpace(request.CounterServerEndpoint)
                ? normalizedCounterServerEndpoint
                : request.CounterServerEndpoint
        };
        using var response = Send(client => client.PostAsJsonAsync("api/sms/quote", centralRequest, SerializerOptions).GetAwaiter().GetResult(), SmsTimeout, true, authenticationToken);

        // These three statuses produce a local estimate instead of an error. Example: an LMS
        // request to "010-1234-5678, 01012345678; 010-9999-0000" counts 2 receivers, so the charge
        // is DefaultLmsCreditCost × 2, and the result compares that against store.CreditBalance.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            var store = LoadCurrentStore(normalizedCounterServerEndpoint, localServerProfile);
            // The type is normalized before the switch, so only the exact strings "LMS" and "MMS"
            // pick those rates; every other value, including SMS, is priced at the SMS rate.
            var fallbackMessageType = CentralSmsMessageTypes.Normalize(centralRequest.MessageType);
            var fallbackReceiverCount = CountSmsReceiversForQuote(centralRequest.Receiver);
            decimal fallbackRate = fallbackMessageType switch
            {
                "LMS" => CentralServerDefaults.DefaultLmsCreditCost,
                "MMS" => CentralServerDefaults.DefaultMmsCreditCost,
                _ => CentralServerDefaults.DefaultSmsCreditCost
            };
            var fallbackCharge = fallbackRate * fallbackReceiverCount;
            // The fallback result reports success, the remaining balance after the estimated
            // charge (this can be negative), whether the balance covers the charge, the loaded
            // store, and a final flag set to true. The message tells the user this is an estimate
            // from the existing fee lookup and that the actual deduction appears in the send
            // result.
            return new CentralSmsQuoteResult(
                true,
                "기존 중앙서버 요금 조회 방식입니다. 기본 문자 요금 기준 예상 비용이며 최종 발송 결과의 실제 차감액을 확인합니다.",
                fallbackMessageType,
                fallbackReceiverCount,
                fallbackRate,
                fallbackCharge,
                store.CreditBalance,
                store.CreditBalance - fallbackCharge,
                store.CreditBalance >= fallbackCharge,
                store,
                true);
        }

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only to put the server's explanation into the exception text.
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage($"중앙 문자 견적 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        // A success status with a null JSON payload is treated as an error, not as an empty quote.
        return response.Content.ReadFromJsonAsync<CentralSmsQuoteResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The central server did not return an SMS quote result.");
    }

    /// <summary>
    /// Sends an SMS through the central server. Blank request fields are filled in the same way as
    /// in QuoteSms, but there is no fallback here: every non-success status throws.
    /// </summary>
    public CentralSmsSendResult SendSms(CentralSmsSendRequest request, string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var centralRequest = request with
        {
            StoreId = string.IsNullOrWhiteSpace(request.StoreId) ? _profile.StoreId : request.StoreId,
            StoreName = string.IsNullOrWhiteSpace(request.StoreName) ? _profile.StoreName : request.StoreName,
            CounterServerEndpoint = string.IsNullOrWhiteSpace(request.CounterServerEndpoint)
                ? counterServerEndpoint ?? string.Empty
                : request.CounterServerEndpoint
        };
        using var response = Send(client => client.PostAsJsonAsync("api/sms/send", centralRequest, SerializerOptions).GetAwaiter().GetResult(), SmsTimeout, true, authenticationToken);

        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage($"중앙 문자 전송이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<CentralSmsSendResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The central server did not return an SMS send result.");
    }

    /// <summary>
    /// Sends an SMS built entirely from the arguments and _profile, so the store identity always
    /// comes from the profile. It also reports refusals as results instead of exceptions. A 400,
    /// 409, 403 or 429 always comes back as a failed result. A 502 comes back as a failed result
    /// only when its body names a definite provider rejection. Every other failure throws.
    /// </summary>
    public CentralSmsSendResult SendSmsReportingRefusals(string receiver, string message, string messageType,
        string sender, string title, string counterServerEndpoint, bool testMode = false,
        LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var centralRequest = new CentralSmsSendRequest(
            _profile.StoreId,
            _profile.StoreName,
            counterServerEndpoint ?? string.Empty,
            receiver,
            message,
            messageType,
            sender,
            title,
            testMode);

        using var response = Send(
            client => client.PostAsJsonAsync("api/sms/send", centralRequest, SerializerOptions).GetAwaiter().GetResult(),
            SmsTimeout, true, authenticationToken);
        if (response.IsSuccessStatusCode)
        {
            return response.Content.ReadFromJsonAsync<CentralSmsSendResult>(SerializerOptions).GetAwaiter().GetResult()
                   ?? throw new InvalidOperationException("The central server did not return an SMS send result.");
        }

        var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // The error message is built before the status is checked, so the refusal results below
        // can reuse it when the server's own message is blank.
        var errorMessage = CreateServerErrorMessage($"중앙 문자 전송이 HTTP {(int)response.StatusCode}로 실패했습니다.", body);

        // Keep provider/component refusals distinguishable from other failures.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict
            or HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
        {
            // When the refusal body cannot be read as a send result, a minimal failure result is
            // made up with zero credits charged, the normalized message type, and empty
            // identifiers.
            var parsed = TryReadSmsSendResult(body);
            // A parsed refusal is still forced to Success = false and ChargedCredits = 0, so the
            // caller never sees a charge for a refused send, even if the body claimed one.
            return parsed is null
                ? new CentralSmsSendResult(
                    false,
                    errorMessage,
                    CentralSmsMessageTypes.Normalize(messageType),
                    0m,
                    null,
                    null,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    0,
                    0)
                : parsed with
                {
                    Success = false,
                    ChargedCredits = 0m,
                    Message = string.IsNullOrWhiteSpace(parsed.Message) ? errorMessage : parsed.Message
                };
        }

        // A 502 whose body does not parse, or whose provider code is not a definite rejection,
        // falls through to the throw below, just like any other status.
        if (response.StatusCode == HttpStatusCode.BadGateway)
        {
            var parsed = TryReadSmsSendResult(body);
            if (parsed is not null && IsDefiniteSmsProviderRejection(parsed.ProviderCode))
            {
                return parsed with
                {
                    Success = false,
                    ChargedCredits = 0m,
                    Message = string.IsNullOrWhiteSpace(parsed.Message) ? errorMessage : parsed.Message
                };
            }
        }

        throw new InvalidOperationException(errorMessage);
    }

    /// <summary>
    /// Returns the parsed send result, or null when the body is blank, is not valid JSON, cannot be
    /// deserialized to this type, or lacks MessageType or Message. Callers treat a null here as "no
    /// usable body".
    /// </summary>
    private static CentralSmsSendResult TryReadSmsSendResult(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            var result = JsonSerializer.Deserialize<CentralSmsSendResult>(body, SerializerOptions);

            return result is not null
                && result.MessageType is not null
                && result.Message is not null
                    ? result
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decides whether a provider code means the send was definitely refused. It returns true for
    /// the listed named codes, for numeric codes of zero or below (for example "-3" and "0" are
    /// true, "200" is false), and for codes shaped exactly like HTTP_4xx.
    /// </summary>
    private static bool IsDefiniteSmsProviderRejection(string providerCode)
    {
        var normalizedProviderCode = (providerCode ?? string.Empty).Trim();
        if (normalizedProviderCode is "DISABLED" or "NOT_CONFIGURED" or "SENDER_REQUIRED"
            or "RECEIVER_REQUIRED" or "MESSAGE_REQUIRED" or "SMS_SEND_LIMIT")
        {
            return true;
        }

        // NumberStyles.Integer accepts a leading sign, so "-1" counts as a rejection. Any other
        // text that is not a number goes on to the HTTP_ check.
        if (int.TryParse(normalizedProviderCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericStatus))
        {
            return numericStatus <= 0;
        }

        // The length check allows exactly three characters after "HTTP_", and NumberStyles.None
        // refuses signs and spaces. Examples: "HTTP_404" is true, "HTTP_4041" fails the length
        // check, and "HTTP_4ab" fails to parse.
        return normalizedProviderCode.StartsWith("HTTP_4", StringComparison.Ordinal) &&
               normalizedProviderCode.Length == "HTTP_4xx".Length &&
               int.TryParse(normalizedProviderCode.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out var status) &&
               status is >= 400 and < 500;
    }

    /// <summary>
    /// Creates a staff document upload request under the store's path. The store id in the URL is
    /// the filled-in request value, escaped, so a caller-supplied StoreId targets that store. No
    /// timeout argument is passed, so Send's default applies.
    /// </summary>
    public CentralStaffUploadRequestCreateResult CreateStaffUploadRequest(CentralStaffUploadRequestCreateRequest request,
        LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var centralRequest = request with
        {
            StoreId = string.IsNullOrWhiteSpace(request.StoreId) ? _profile.StoreId : request.StoreId,
            StoreName = string.IsNullOrWhiteSpace(request.StoreName) ? _profile.StoreName : request.StoreName
        };
        using var response = Send(
            client => client.PostAsJsonAsync($"api/stores/{Uri.EscapeDataString(centralRequest.StoreId)}/staff-upload-requests",
                centralRequest, SerializerOptions).GetAwaiter().GetResult(),
            authenticationTokenOverride: authenticationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"서류 업로드 요청 생성이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }
        return response.Content.ReadFromJsonAsync<CentralStaffUploadRequestCreateResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("중앙서버가 업로드 요청 결과를 반환하지 않았습니다.");
    }

    /// <summary>
    /// Lists upload requests for the profile's store. The staffName filter is added only when it is
    /// non-blank, and it is trimmed and escaped first. Example: " Kim " becomes "?staffName=Kim".
    /// </summary>
    public CentralStaffUploadRequestListResult LoadStaffUploadRequests(string staffName = "",
        LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var query = string.IsNullOrWhiteSpace(staffName) ? string.Empty : "?staffName=" + Uri.EscapeDataString(staffName.Trim());
        using var response = Send(client => client.GetAsync($"api/stores/{Uri.EscapeDataString(_profile.StoreId)}/staff-upload-requests{query}")
            .GetAwaiter().GetResult(),
            authenticationTokenOverride: authenticationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"서류 업로드 요청 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }
        return response.Content.ReadFromJsonAsync<CentralStaffUploadRequestListResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("중앙서버가 업로드 요청 목록을 반환하지 않았습니다.");
    }

    /// <summary>
    /// Deletes one upload request by id, which is escaped into the path.
    /// </summary>
    public CentralStaffUploadRequestDeleteResult DeleteStaffUploadRequest(string requestId,
        LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        using var response = Send(client => client.DeleteAsync(
                $"api/stores/{Uri.EscapeDataString(_profile.StoreId)}/staff-upload-requests/{Uri.EscapeDataString(requestId)}")
            .GetAwaiter().GetResult(),
            authenticationTokenOverride: authenticationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"서류 업로드 요청 삭제가 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }
        // The body is read only after the status check. An empty body, or one that deserializes to
        // null, is reported as success with an empty message.
        var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return (string.IsNullOrWhiteSpace(responseBody) ? null : JsonSerializer.Deserialize<CentralStaffUploadRequestDeleteResult>(responseBody, SerializerOptions))
               ?? new CentralStaffUploadRequestDeleteResult(true, string.Empty);
    }

    /// <summary>
    /// Downloads one submitted document as bytes and returns its file name through the out
    /// parameter. The file name is set only on success, because failures throw first.
    /// </summary>
    public byte[] DownloadStaffUploadFile(string requestId, string documentKind, out string fileName,
        LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        using var response = Send(client => client.GetAsync(
                $"api/stores/{Uri.EscapeDataString(_profile.StoreId)}/staff-upload-requests/{Uri.EscapeDataString(requestId)}/files/{Uri.EscapeDataString(documentKind)}")
            .GetAwaiter().GetResult(),
            authenticationTokenOverride: authenticationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"제출 서류 다운로드가 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }
        // The RFC 5987 filename* value is preferred. Otherwise the plain filename is used with its
        // surrounding quotes removed. With no Content-Disposition header at all, the name is
        // empty.
        fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? string.Empty;
        // The whole file is buffered in memory before it is returned.
        return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Counts distinct receivers for the local estimate. It splits on commas, semicolons and line
    /// breaks, keeps only the digits of each entry, drops entries with no digits, and removes
    /// duplicates, so differently formatted copies of one number count once. A null or empty
    /// receiver gives 0.
    /// </summary>
    private static int CountSmsReceiversForQuote(string receiver)
    {
        return (receiver ?? string.Empty)
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => new string(value.Where(char.IsDigit).ToArray()))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .Count();
    }

    /// <summary>
    /// Opens a guest remote session with a fixed 8-second timeout. Blank store fields are filled in
    /// as in the SMS calls.
    /// </summary>
    public GuestRemoteSessionCreateResult CreateGuestRemoteSession(GuestRemoteSessionCreateRequest request,
        string counterServerEndpoint, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);

        var centralRequest = request with
        {
            StoreId = string.IsNullOrWhiteSpace(request.StoreId) ? _profile.StoreId : request.StoreId,
            StoreName = string.IsNullOrWhiteSpace(request.StoreName) ? _profile.StoreName : request.StoreName,
            CounterServerEndpoint = string.IsNullOrWhiteSpace(request.CounterServerEndpoint)
                ? counterServerEndpoint ?? string.Empty
                : request.CounterServerEndpoint
        };

        using var response = Send(client => client
            .PostAsJsonAsync("api/guest-remote/sessions", centralRequest, SerializerOptions)
            .GetAwaiter()
            .GetResult(),
            TimeSpan.FromSeconds(8), true, authenticationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"Guest remote session creation failed with HTTP {(int)response.StatusCode}.", body));
        }

        // Unlike the other calls, a null payload returns a failure result with code
        // "empty-response" instead of throwing.
        return response.Content.ReadFromJsonAsync<GuestRemoteSessionCreateResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? new GuestRemoteSessionCreateResult(false, "empty-response",
                   "The central server did not return a guest remote session result.",
                   string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Starts a NICE identity verification for the profile's store. The purpose defaults to
    /// "member-signup", and a null endpoint is sent as empty.
    /// </summary>
    public CentralIdentityVerificationStartResult StartIdentityVerification(string counterServerEndpoint, string purpose = "member-signup", LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);
        var request = new CentralIdentityVerificationStartRequest(_profile.StoreId, _profile.StoreName, counterServerEndpoint ?? string.Empty, purpose);
        using var response = Send(client => client.PostAsJsonAsync("api/identity-verifications/start", request, SerializerOptions).GetAwaiter().GetResult(), IdentityVerificationTimeout, true, authenticationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"중앙 NICE 본인인증 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<CentralIdentityVerificationStartResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The central server did not return an identity verification start result.");
    }

    public CentralIdentityVerificationStatusResult LoadIdentityVerificationStatus(string verificationId, LocalServerConnectionProfile? localServerProfile = null)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        // The id is trimmed and then escaped. A null or whitespace-only id becomes empty and
        // throws before any request is made.
        var normalizedVerificationId = Uri.EscapeDataString((verificationId ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(normalizedVerificationId))
        {
            throw new InvalidOperationException("Identity verification id is required.");
        }

        var authenticationToken = ResolveStoreAuthenticationToken(localServerProfile);

        using var response = Send(client => client.GetAsync($"api/identity-verifications/{normalizedVerificationId}").GetAwaiter().GetResult(), IdentityVerificationTimeout, true, authenticationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage($"중앙 NICE 본인인증 상태 확인이 HTTP {(int)response.StatusCode}로 실패했습니다.", body));
        }

        return response.Content.ReadFromJsonAsync<CentralIdentityVerificationStatusResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The central server did not return an identity verification status result.");
    }

    /// <summary>
    /// Asks the central server for a server patch manifest and returns null when integration is off
    /// or when the server answers 204 or 404. The query starts with manual=true when requested,
    /// followed by whatever AddQueryPart appends for the local version, build stamp and hash.
    /// </summary>
    public CentralServerPatchCheckResult? LoadServerPatchManifest(bool includeManualDeployment, AppUpdateManifestSnapshot? localManifest = null)
    {
        if (!IsEnabled)
        {
            return null;
        }

        var queryParts = new List<string>();
        if (includeManualDeployment)
        {
            queryParts.Add("manual=true");
        }

        if (localManifest is not null)
        {
            AddQueryPart(queryParts, "currentVersion", localManifest.Version);
            AddQueryPart(queryParts, "currentBuildStampUtc", localManifest.BuildStampUtc);
            AddQueryPart(queryParts, "currentSha256", localManifest.Sha256);
        }

        var path = queryParts.Count == 0
            ? "api/patches/server/manifest"
            : "api/patches/server/manifest?" + string.Join("&", queryParts);
        // This call uses the update-channel token rather than the store token that the other
        // methods use.
        using var response = Send(client => client.GetAsync(path).GetAwaiter().GetResult(), PatchCheckTimeout, true, ResolveUpdateChannelAuthenticationToken());
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
        {
            return null;
        }

        // Any other non-success status throws there: a 503 as an InvalidOperationException,
        // everything else through EnsureSuccessStatusCode.
        EnsureServerPatchManifestSuccess(response);

        // The deserialized manifest may itself be null, which matches the nullable return type.
        return response.Content.ReadFromJsonAsync<CentralServerPatchCheckResult>(SerializerOptions).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Throws for any non-2xx status. Statuses other than 503 go through EnsureSuccessStatusCode. A
    /// 503 always throws InvalidOperationException with a default Korean message. That message is
    /// replaced by the server's details only when the body is a small JSON object whose "code" is
    /// NAS_SERVER_PACKAGE_NOT_READY.
    /// </summary>
    internal static void EnsureServerPatchManifestSuccess(HttpResponseMessage response)
    {
        if (response.StatusCode != HttpStatusCode.ServiceUnavailable)
        {
            response.EnsureSuccessStatusCode();
            return;
        }

        const string DefaultMessage =
            "NAS와 중앙서버에서 해당 버전의 DB 서버 업데이트 파일을 받을 수 없습니다. 파일 등록 및 연결 상태를 확인한 뒤 60초 후 다시 시도해 주세요. (HTTP 503)";
        var message = DefaultMessage;
        try
        {
            // The body is inspected only when Content-Length is missing or at most 8192 bytes; a
            // larger declared body keeps the default message.
            if (response.Content.Headers.ContentLength is null or <= 8192)
            {
                // Reading the body is limited to PatchCheckTimeout, so a stalled stream cancels
                // and the default message is kept.
                using var cancellationSource = new CancellationTokenSource(PatchCheckTimeout);
                using var stream = response.Content.ReadAsStreamAsync(cancellationSource.Token).GetAwaiter().GetResult();
                // One byte more than the limit is requested. If all 8193 bytes arrive, the body is
                // oversized even though the header was missing or smaller, and it is ignored.
                var buffer = new byte[8193];
                // With throwOnEndOfStream false, a shorter body just returns its real length
                // instead of throwing.
                var length = stream.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationSource.Token)
                    .GetAwaiter().GetResult();
                if (length <= 8192)
                {
                    // MaxDepth 16 refuses deeply nested JSON, which leads to the catch and the
                    // default message.
                    using var document = JsonDocument.Parse(buffer.AsMemory(0, length), new JsonDocumentOptions
                    {
                        MaxDepth = 16
                    });
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty("code", out var codeElement) &&
                        codeElement.ValueKind == JsonValueKind.String &&
                        codeElement.GetString() == "NAS_SERVER_PACKAGE_NOT_READY")
                    {
                        var serverMessage = CreateServerErrorMessage(
                            DefaultMessage,
                            Encoding.UTF8.GetString(buffer, 0, length));
                        // The combined server message is passed through
                        // InputSecurity.NormalizePlainText with a 1000-character limit, and the
                        // default message is used again if the result is blank.
                        message = InputSecurity.NormalizePlainText(serverMessage, 1000);
                        if (string.IsNullOrWhiteSpace(message))
                        {
                            message = DefaultMessage;
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or HttpRequestException
                                              or OperationCanceledException or InvalidOperationException)
        {
        }

        // Reached for every 503. Parse, read, cancellation and invalid-operation failures above
        // are swallowed, so they only change which message is thrown.
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Returns the update manifest for one app. It returns null when integration is off, when the
    /// normalized app id is blank (no request is made), on 204 or 404, or when no package matches.
    /// </summary>
    public AppUpdateManifestSnapshot? LoadLatestAppUpdateManifest(string appId)
    {
        if (!IsEnabled)
        {
            return null;
        }

        var normalizedAppId = AppUpdateIds.Normalize(appId);
        if (string.IsNullOrWhiteSpace(normalizedAppId))
        {
            return null;
        }

        // The endpoint returns the latest packages for all apps, and the filtering to this app
        // happens on the client.
        using var response = Send(
            client => client.GetAsync("api/downloads/latest").GetAwaiter().GetResult(),
            PatchCheckTimeout, true, ResolveUpdateChannelAuthenticationToken());
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
        {
            return null;
        }

        // Other failures throw HttpRequestException here.
        response.EnsureSuccessStatusCode();
        // The null-coalesce collapses an absent or null-bodied payload into an *empty* typed
        // collection, so the following FirstOrDefault can never dereference null.
        var package = (response.Content.ReadFromJsonAsync<List<CentralPatchPackageSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
                       ?? new List<CentralPatchPackageSnapshot>())
            .FirstOrDefault(item => string.Equals(AppUpdateIds.Normalize(item.AppId), normalizedAppId, StringComparison.OrdinalIgnoreCase));
        // The first package whose normalized AppId matches case-insensitively is converted. Any
        // later duplicates are ignored.
        return package is null ? null : CreateAppUpdateManifest(package);
    }
}

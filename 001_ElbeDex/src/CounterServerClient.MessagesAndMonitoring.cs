/*
 * Adds the part of the counter's HTTP client that handles customer push requests, game missions,
 * image notices, kiosk device settings, kiosk reward coupons, member remaining time, message
 * schedules, auto-replies and macros, staff monitoring, and owner bank-transfer refunds. Each
 * public method builds a request and hands it to the shared Send helper as a lambda. The calls
 * block on the async HttpClient APIs with GetAwaiter().GetResult(). Each method then checks the
 * status code, either throwing or returning a fallback result object. The JSON body is read with
 * the shared SerializerOptions. Several private helpers (SendKioskRewardRequest,
 * SendCounterMonitoring, SendImageNoticeGet) hold the header and error handling that related
 * endpoints share.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Runs a caller-built push request with a 150-second timeout. A failure throws the server's
    /// error message, or a fixed fallback text if the server gives none. A missing or null JSON
    /// body also throws, so callers always get a non-null object.
    /// </summary>
    private JsonObject SendCustomerPushRequest(Func<HttpClient, HttpResponseMessage> send)
    {
        using var response = Send(send, TimeSpan.FromSeconds(150), allowAlternateEndpoints: false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadApiErrorMessageAndCode(response).Message
                ?? "알림 요청을 처리하지 못했습니다. DB 서버와 중앙서버 연결을 확인해 주세요.");
        }

        return response.Content.ReadFromJsonAsync<JsonObject>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("알림 응답이 비어 있습니다.");
    }

    public JsonObject LoadGameMissionCapabilities()
    {
        using var response = Send(client => client.GetAsync("api/marketing/game-missions/capabilities").GetAwaiter().GetResult(), allowAlternateEndpoints: false);
        // A 404 is treated as "feature absent" rather than an error: callers get an object whose
        // schemaVersion is 0 instead of an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new JsonObject { ["schemaVersion"] = 0 };
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadApiErrorMessageAndCode(response).Message ?? "게임 미션 지원 정보를 확인하지 못했습니다.");
        }

        return response.Content.ReadFromJsonAsync<JsonObject>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("게임 미션 지원 정보가 비어 있습니다.");
    }

    public JsonObject LoadGameMissionStandings(string gameKind, string eventId, string periodKey = "")
    {
        // Only these three game kinds are accepted; any other value, including differences in
        // case, throws before a request is made.
        if (gameKind is not ("league-of-legends" or "valorant" or "pubg-battlegrounds"))
        {
            throw new ArgumentException("지원하지 않는 게임입니다.", nameof(gameKind));
        }
        // eventId must be non-blank and at most 100 characters. periodKey may be empty, but it may
        // not exceed 80 characters.
        if (string.IsNullOrWhiteSpace(eventId) || eventId.Length > 100
            || periodKey.Length > 80)
        {
            throw new ArgumentException("미션 조회 정보가 올바르지 않습니다.");
        }

        // Each value is percent-escaped. For example, gameKind "valorant", eventId "a b" and
        // periodKey "w1" give "gameKind=valorant&eventId=a%20b&periodKey=w1". A blank periodKey
        // leaves its parameter out entirely.
        var query = $"gameKind={Uri.EscapeDataString(gameKind)}&"
            + $"eventId={Uri.EscapeDataString(eventId)}";
        if (!string.IsNullOrWhiteSpace(periodKey))
        {
            query += $"&periodKey={Uri.EscapeDataString(periodKey)}";
        }
        return SendRewardMarketing(client => client.GetAsync(
            $"api/marketing/game-missions?{query}").GetAwaiter().GetResult());
    }

    public string? TryLoadImageNoticeManifestJson(TimeSpan timeout)
    {
        // The token starts counting here, before the send. The same timeout therefore bounds the
        // whole exchange, including reading the streamed body below.
        using var timeoutSource = new CancellationTokenSource(timeout);
        using var response = SendImageNoticeGet("api/image-notice", timeout);
        // 401, 403 and 404 all mean "no manifest available" and return null. Any other status that
        // is not exactly 200 throws, including other 2xx codes.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw ImageNoticeTransport.StatusFailure(response.StatusCode,
                "DB서버 이미지 공지 매니페스트");
        }

        // The 256 KiB cap (262,144 bytes) is checked twice: first against the declared
        // Content-Length, then again while reading. This catches responses that omit or understate
        // the header.
        ImageNoticeTransport.EnsureDeclaredLengthWithin(
            response.Content.Headers.ContentLength,
            256L * 1024);
        using var stream = response.Content.ReadAsStream(timeoutSource.Token);
        return ImageNoticeTransport.DecodeManifest(ImageNoticeTransport.ReadBounded(
            stream, 256L * 1024, timeoutSource.Token));
    }

    public byte[] DownloadImageNoticeFile(ImageNoticeItem item, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The file name is inserted into the request path without escaping, so it must pass this
        // validation first.
        if (!ImageNoticeFileNames.IsValid(item.File))
        {
            throw new ArgumentException("이미지 공지 파일 이름이 올바르지 않습니다.", nameof(item));
        }

        using var timeoutSource = new CancellationTokenSource(timeout);
        using var response = SendImageNoticeGet(
            $"api/image-notice/files/{item.File}", timeout);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw ImageNoticeTransport.StatusFailure(response.StatusCode,
                "DB서버 이미지 공지 파일");
        }

        // The read cap follows the size the manifest declares, kept within 1 byte to 10 MiB. A
        // Size of 0 or less becomes 1, and a Size of 50,000,000 becomes 10,485,760.
        var maximumBytes = Math.Clamp(
            item.Size, 1L, 10L * 1024 * 1024);
        ImageNoticeTransport.EnsureDeclaredLengthWithin(
            response.Content.Headers.ContentLength, maximumBytes);
        using var stream = response.Content.ReadAsStream(timeoutSource.Token);
        return ImageNoticeTransport.ReadBounded(
            stream, maximumBytes, timeoutSource.Token);
    }

    /// <summary>
    /// Uses ResponseHeadersRead, so Send returns once the headers arrive and the callers stream the
    /// body under their own bounded reads. Transport failures here are passed to Send with
    /// countTransportFailureAsUnhealthy false.
    /// </summary>
    private HttpResponseMessage SendImageNoticeGet(string path, TimeSpan timeout)
        => Send(client =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            return client.Send(
                request, HttpCompletionOption.ResponseHeadersRead);
        }, timeout, countTransportFailureAsUnhealthy: false, allowAlternateEndpoints: false);

    public IReadOnlyList<KioskManagedDeviceSnapshot> LoadKioskDeviceSettings()
    {
        // A non-success status throws HttpRequestException through EnsureSuccessStatusCode. A null
        // JSON body becomes an empty list.
        using var response = Send(client => client.GetAsync("api/kiosk-device-settings").GetAwaiter().GetResult(), allowAlternateEndpoints: false);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<KioskManagedDeviceSnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? [];
    }

    public KioskDeviceSettingsCommand SaveKioskDeviceSettings(string kioskId, KioskDeviceSettingsSaveRequest request)
    {
        using var response = Send(client => client.PutAsJsonAsync($"api/kiosk-device-settings/{Uri.EscapeDataString(kioskId)}", request, SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: false);
        // 409 is checked before EnsureSuccessStatusCode so that a concurrent edit from another
        // counter produces a readable message rather than a generic HTTP exception.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new InvalidOperationException("다른 카운터에서 설정을 변경했습니다. 새로고침 후 수정 취소를 눌러 최신 설정을 불러와 주세요.");
        }
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<KioskDeviceSettingsCommand>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("기기 설정 저장 응답이 비어 있습니다.");
    }

    /// <summary>
    /// Posts the body as JSON with the kiosk instance header on every call. The reward proof header
    /// is added only when a proof is supplied, so an empty string sends no header. Any failure
    /// throws with the raw response text folded in through CreateServerErrorMessage.
    /// </summary>
    private T SendKioskRewardRequest<T>(
        string path,
        object body,
        string instance,
        string proof = "")
    {
        using var response = Send(client =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = JsonContent.Create(body, options: SerializerOptions)
            };
            request.Headers.Add("X-PcCafe-Kiosk-Instance", instance);
            if (proof.Length > 0)
            {
                request.Headers.Add("X-PcCafe-Kiosk-Reward-Proof", proof);
            }
            return client.Send(request);
        }, allowAlternateEndpoints: false);
        if (!response.IsSuccessStatusCode)
        {
            var serverMessage = response.Content.ReadAsStringAsync()
                .GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                "쿠폰 본인 확인을 다시 진행해 주세요.", serverMessage));
        }
        return response.Content
            .ReadFromJsonAsync<T>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("쿠폰 확인 응답을 받지 못했습니다.");
    }

    /// <summary>
    /// This call sends no proof header; only the instance identifies the kiosk alongside the member
    /// credentials.
    /// </summary>
    public KioskRewardCouponSession AuthenticateKioskRewardCoupons(
        string memberId,
        string password,
        string instance) => SendKioskRewardRequest<KioskRewardCouponSession>(
            "api/kiosk/reward-coupons/authenticate",
            new KioskRewardCouponAuthentication(memberId, password),
            instance);

    public KioskRewardCouponPreparedOrder PrepareKioskRewardCouponOrder(
        string token,
        ProductOrderRecordSnapshot order,
        string instance) => SendKioskRewardRequest<KioskRewardCouponPreparedOrder>(
            "api/kiosk/reward-coupons/prepare",
            new KioskRewardCouponPreparation(token, order),
            instance);

    /// <summary>
    /// Reuses KioskRewardCouponPreparation, placing the proof in the field that the prepare call
    /// fills with the session token.
    /// </summary>
    public KioskRewardCouponPreparedOrder RevalidateKioskRewardCouponOrder(
        string proof,
        ProductOrderRecordSnapshot order,
        string instance) => SendKioskRewardRequest<KioskRewardCouponPreparedOrder>(
            "api/kiosk/reward-coupons/revalidate",
            new KioskRewardCouponPreparation(proof, order),
            instance);

    /// <summary>
    /// Unlike the other three reward calls, the order goes to the product-orders endpoint and the
    /// proof travels in the header, not in the body.
    /// </summary>
    public ProductOrderRecordSnapshot SubmitKioskRewardCouponOrder(
        ProductOrderRecordSnapshot order,
        string proof,
        string instance) => SendKioskRewardRequest<ProductOrderRecordSnapshot>(
            "api/product-orders?customerOrderMenu=true",
            order,
            instance,
            proof);

    /// <summary>
    /// Members are always queried with the cache bypassed. When the server already included current
    /// remaining time, or the list is empty, the result is returned unchanged and no further calls
    /// are made.
    /// </summary>
    public MemberProfileQueryResult QueryMembersWithCurrentRemainingTime(MemberProfileQueryRequest request)
    {
        var result = QueryMembers(request with { BypassCache = true });
        if (result.CurrentRemainingTimeIncluded || result.Members.Count == 0)
        {
            return result;
        }

        // Remaining time is computed against the DB server's clock, not the local one. The server
        // string is parsed with the invariant culture, and a value that fails to parse aborts the
        // whole query.
        var serverTime = LoadServerTime().LocalNow;
        if (!DateTime.TryParse(serverTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var now))
        {
            throw new InvalidOperationException("DB 서버 시각을 확인하지 못했습니다. 회원 목록을 다시 조회해 주세요.");
        }

        var coupons = new List<TimeCouponSnapshot>();
        // Member ids are de-duplicated case-insensitively, so "Kim01" and "kim01" load coupons
        // only once. Completed coupons are included as well, and the combined list is applied to
        // all members together.
        foreach (var memberId in result.Members.Select(m => m.MemberId!).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            coupons.AddRange(LoadTimeCouponsForOwner("Member", memberId, includeCompleted: true));
        }

        return result with
        {
            Members = MemberRemainingTime.Apply(result.Members, coupons, now),
            CurrentRemainingTimeIncluded = true
        };
    }

    public MemberProfileSnapshot UpdateMemberUsageSummary(string memberId, MemberUsageSummaryUpdateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The id is normalized before use, and a result that is blank after normalization is
        // rejected before any request is sent.
        var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, maxLength: 100);
        if (string.IsNullOrWhiteSpace(normalizedMemberId))
        {
            throw new ArgumentException("Member id is required.", nameof(memberId));
        }

        using var response = Send(client => client.PostAsJsonAsync(
            $"api/members/{Uri.EscapeDataString(normalizedMemberId)}/settlement-summary",
            request,
            SerializerOptions).GetAwaiter().GetResult(), allowAlternateEndpoints: false);
        if (!response.IsSuccessStatusCode)
        {
            var responseDetail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A 409 whose body names a renamedTo id becomes MemberRenamedException, so callers can
            // retry under the new id. A 409 without that property falls through to the generic
            // error.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                var renamedTo = ExtractServerResponseProperty(responseDetail, "renamedTo");
                if (!string.IsNullOrWhiteSpace(renamedTo))
                {
                    throw new MemberRenamedException(normalizedMemberId, renamedTo);
                }
            }

            // 404 and 405 get a message asking for a server update and a check that the member
            // still exists. Other failures quote the numeric status, for example "(HTTP 500)".
            throw new InvalidOperationException(CreateServerErrorMessage(
                response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
                    ? "회원 정산 집계를 저장하지 못했습니다. DB 서버를 최신 버전으로 업데이트하고 회원이 삭제되지 않았는지 확인해 주세요."
                    : $"회원 정산 집계 저장에 실패했습니다. (HTTP {(int)response.StatusCode})",
                responseDetail));
        }

        return response.Content.ReadFromJsonAsync<MemberProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버에서 갱신된 회원 정산 집계를 받지 못했습니다.");
    }

    public PcMessageScheduleDocument GetMessageSchedules()
    {
        using var response = Send(
            client => client.GetAsync("api/message-schedules").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(6));
        response.EnsureSuccessStatusCode();
        var document = response.Content.ReadFromJsonAsync<PcMessageScheduleDocument>(
            SerializerOptions).GetAwaiter().GetResult();
        // Only a document that passes the schedule rules is returned. An invalid body throws
        // rather than reaching the caller.
        if (!PcMessageScheduleRules.Validate(document, null, false))
        {
            throw new InvalidOperationException("Invalid schedules response.");
        }

        return document!;
    }

    public PcMessageScheduleSaveResult SaveMessageSchedules(
        PcMessageScheduleDocument document)
    {
        // Only the revision and items are sent. The revision lets the server report a conflicting
        // concurrent save as 409.
        var request = new
        {
            revision = document.Revision,
            items = document.Items
        };
        using var response = Send(
            client => client.PutAsJsonAsync(
                "api/message-schedules", request, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10));
        // Statuses other than 200 and 409 do not throw; they return the caller's unsaved document
        // with reason "unsupported" for 404 and "unavailable" otherwise.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new PcMessageScheduleSaveResult(
                false, false, document, "unsupported");
        }
        if (response.StatusCode is not HttpStatusCode.OK
            and not HttpStatusCode.Conflict)
        {
            return new PcMessageScheduleSaveResult(
                false, false, document, "unavailable");
        }

        // Both 200 and 409 carry a document that is parsed and validated. The flags record success
        // and conflict, so a 409 yields saved false, conflict true.
        var savedDocument = response.Content.ReadFromJsonAsync<PcMessageScheduleDocument>(
            SerializerOptions).GetAwaiter().GetResult();
        if (!PcMessageScheduleRules.Validate(savedDocument, null, false))
        {
            throw new InvalidOperationException(
                "Invalid schedules save response.");
        }

        return new PcMessageScheduleSaveResult(
            response.IsSuccessStatusCode,
            response.StatusCode == HttpStatusCode.Conflict,
            savedDocument!);
    }

    public PcMessageAutoReplySettings GetMessageAutoReply()
    {
        using var response = Send(
            client => client.GetAsync("api/message-auto-reply").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(6));
        response.EnsureSuccessStatusCode();
        var settings = response.Content.ReadFromJsonAsync<PcMessageAutoReplySettings>(
            SerializerOptions).GetAwaiter().GetResult();
        if (!PcMessageAutoReplyRules.Validate(settings))
        {
            throw new InvalidOperationException("Invalid auto reply response.");
        }
        return settings!;
    }

    public PcMessageAutoReplySaveResult SaveMessageAutoReply(
        PcMessageAutoReplySettings document)
    {
        // The whole settings object is sent as is. Status handling matches the schedule save: 404
        // means unsupported, other statuses besides 200 and 409 mean unavailable, and both 200 and
        // 409 return the validated body.
        using var response = Send(
            client => client.PutAsJsonAsync(
                "api/message-auto-reply", document, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new PcMessageAutoReplySaveResult(
                false, false, document, "unsupported");
        }
        if (response.StatusCode is not HttpStatusCode.OK
            and not HttpStatusCode.Conflict)
        {
            return new PcMessageAutoReplySaveResult(
                false, false, document, "unavailable");
        }
        var savedDocument =
            response.Content.ReadFromJsonAsync<PcMessageAutoReplySettings>(
                SerializerOptions).GetAwaiter().GetResult();
        if (!PcMessageAutoReplyRules.Validate(savedDocument))
        {
            throw new InvalidOperationException(
                "Invalid auto reply save response.");
        }
        return new PcMessageAutoReplySaveResult(
            response.IsSuccessStatusCode,
            response.StatusCode == HttpStatusCode.Conflict,
            savedDocument!);
    }

    public PcMessageMacroDocument GetMessageMacros()
    {
        using var response = Send(
            client => client.GetAsync("api/message-macros").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(6));
        response.EnsureSuccessStatusCode();
        var document = response.Content.ReadFromJsonAsync<PcMessageMacroDocument>(
            SerializerOptions).GetAwaiter().GetResult();
        if (!PcMessageMacroRules.Validate(document, out _))
        {
            throw new InvalidOperationException("Invalid message macro response.");
        }
        return document!;
    }

    public PcMessageMacroSaveResult SaveMessageMacros(
        PcMessageMacroDocument document)
    {
        using var response = Send(
            client => client.PutAsJsonAsync(
                "api/message-macros", document, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new PcMessageMacroSaveResult(
                false, false, document, "unsupported");
        }
        // A conflict returns the server's current macros, validated, with saved false and conflict
        // true, so the caller can show or merge them.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var current =
                response.Content.ReadFromJsonAsync<PcMessageMacroDocument>(
                    SerializerOptions).GetAwaiter().GetResult();
            if (!PcMessageMacroRules.Validate(current, out _))
            {
                throw new InvalidOperationException(
                    "Invalid message macro conflict response.");
            }
            return new PcMessageMacroSaveResult(false, true, current!);
        }
        // Any non-success status other than 404 and 409 lands here: 400 is reported as "invalid"
        // and everything else as "unavailable". Any 2xx status continues to the parse below.
        if (!response.IsSuccessStatusCode)
        {
            return new PcMessageMacroSaveResult(
                false, false, document,
                response.StatusCode == HttpStatusCode.BadRequest
                    ? "invalid" : "unavailable");
        }
        var saved =
            response.Content.ReadFromJsonAsync<PcMessageMacroDocument>(
                SerializerOptions).GetAwaiter().GetResult();
        if (!PcMessageMacroRules.Validate(saved, out _))
        {
            throw new InvalidOperationException(
                "Invalid message macro save response.");
        }
        return new PcMessageMacroSaveResult(true, false, saved!);
    }

    public CounterMonitoringSession AuthenticateMonitoringStaff(string staffName, string password)
    {
        // Sending a non-null body makes SendCounterMonitoring issue a POST to the session
        // operation.
        var body = new StaffPasswordValidationRequest(staffName, password, false);
        var node = SendCounterMonitoring("session", body);
        return JsonSerializer.Deserialize<CounterMonitoringSession>(node, SerializerOptions)
            ?? throw new InvalidOperationException("근무자 확인 응답이 비어 있습니다.");
    }
    /// <summary>
    /// The range is escaped and appended as a query string, giving "hardware?range=30d" by default.
    /// </summary>
    public JsonObject LoadMonitoringHardware(string range = "30d") => SendCounterMonitoring("hardware?range=" + Uri.EscapeDataString(range));
    public JsonObject LoadMonitoringBattery() => SendCounterMonitoring("battery");
    public JsonObject LoadMonitoringGames() => SendCounterMonitoring("games");
    public JsonObject ExecuteMonitoringCommand(string operation, object body, string proof)
    {
        // Only these five operations are allowed, because the operation string is appended to the
        // request path without escaping. The proof goes in the monitoring-staff header.
        if (operation is not ("hardware/confirm" or "battery/collection" or "battery/settings" or "battery/service" or "games/requests"))
        {
            throw new ArgumentException("지원하지 않는 모니터링 작업입니다.");
        }
        return SendCounterMonitoring(operation, body, proof);
    }
    /// <summary>
    /// Sends a GET when body is null and a POST with a JSON body otherwise, with Cache-Control
    /// no-store and a 45-second timeout. A failure throws CounterMonitoringException carrying the
    /// numeric status, the server's error code (or an empty string) and a message. When the server
    /// gives no message, a 404 gets an update hint and other statuses get a generic text.
    /// </summary>
    private JsonObject SendCounterMonitoring(string operation, object? body = null, string? proof = null)
    {
        using var response = Send(client =>
        {
            using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "api/counter-monitoring/" + operation);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
            // TryAddWithoutValidation lets the proof value through even if it does not fit the
            // strict header format checks that Headers.Add applies.
            if (proof is not null) request.Headers.TryAddWithoutValidation("X-PcCafe-Monitoring-Staff", proof);
            if (body is not null) request.Content = JsonContent.Create(body, options: SerializerOptions);
            return client.Send(request);
        }, requestTimeout: TimeSpan.FromSeconds(45), allowAlternateEndpoints: false);
        if (!response.IsSuccessStatusCode)
        {
            var (message, code) = ReadApiErrorMessageAndCode(response);
            throw new CounterMonitoringException(
                (int)response.StatusCode,
                code ?? string.Empty,
                message ?? (response.StatusCode == HttpStatusCode.NotFound ? "이 기능을 사용하려면 DB 서버를 최신 버전으로 업데이트해 주세요." : "모니터링 요청을 처리하지 못했습니다."));
        }
        return response.Content.ReadFromJsonAsync<JsonObject>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("모니터링 응답이 비어 있습니다.");
    }
    /// <summary>
    /// Numbers are formatted with the invariant culture, and a null status becomes an empty value.
    /// With the defaults the suffix is "?status=approved&amp;days=90&amp;skip=0&amp;take=50".
    /// </summary>
    public OwnerBankTransferRefundListSnapshot LoadOwnerBankTransferRefundRequests(
        string deviceToken,
        string status = "approved",
        int days = 90,
        int skip = 0,
        int take = 50,
        TimeSpan? timeout = null)
        => SendOwnerBankTransferRefund<OwnerBankTransferRefundListSnapshot>(
            HttpMethod.Get,
            $"?status={Uri.EscapeDataString(status ?? string.Empty)}&days={days.ToString(System.Globalization.CultureInfo.InvariantCulture)}&skip={skip.ToString(System.Globalization.CultureInfo.InvariantCulture)}&take={take.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            deviceToken,
            null,
            timeout);

    /// <summary>
    /// The request id is escaped into a "/{id}" suffix, with no body for this GET.
    /// </summary>
    public OwnerBankTransferRefundSnapshot LoadOwnerBankTransferRefundRequest(
        string requestId,
        string deviceToken,
        TimeSpan? timeout = null)
        => SendOwnerBankTransferRefund<OwnerBankTransferRefundSnapshot>(
            HttpMethod.Get,
            $"/{Uri.EscapeDataString(requestId)}",
            deviceToken,
            null,
            timeout);

    /// <summary>
    /// Posts the completion request to "/{id}/complete". This is the only refund call in this file
    /// that sends a body.
    /// </summary>
    public OwnerBankTransferRefundSnapshot CompleteOwnerBankTransferRefundRequest(
        string requestId,
        string deviceToken,
        OwnerBankTransferRefundCompleteRequest request,
        TimeSpan? timeout = null)
        => SendOwnerBankTransferRefund<OwnerBankTransferRefundSnapshot>(
            HttpMethod.Post,
            $"/{Uri.EscapeDataString(requestId)}/complete",
            deviceToken,
            request,
            timeout);
}

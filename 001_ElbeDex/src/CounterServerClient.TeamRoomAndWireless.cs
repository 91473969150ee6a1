/*
 * Wraps the DB server's HTTP endpoints for team-room seat announcements and payments, SMS pricing,
 * unused guests, wireless order payment locks, the wireless receipt print queue, and one
 * unused-looking Dranedor counter helper. The async calls go through SendAsync with a timeout and
 * a caller token. The blocking calls go through Send and wait on each task with
 * GetAwaiter().GetResult(). The two private helpers, SendDranedorCounterAsync and
 * SendTeamRoomPaymentAsync, each prefix a fixed route, may add a staff header and a JSON body, and
 * turn failing status codes into fixed user messages. The wireless payment-lock calls identify
 * this counter by Environment.MachineName, so acquire, release and recovery from one machine all
 * send the same deviceId.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Generic request for the "api/dranedor/counter/" routes that returns the JSON body
    /// deserialized as T. Failures surface only as HttpRequestException (status errors) or
    /// InvalidOperationException (null or unreadable body).
    /// </summary>
    private async Task<T> SendDranedorCounterAsync<T>(
        HttpMethod method,
        string relativePath,
        object? payload,
        string? staffToken,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(async (client, token) =>
        {
            // The request is built inside the lambda, so every attempt Send/SendAsync makes gets a
            // new HttpRequestMessage with its own header and content.
            using var request = new HttpRequestMessage(method, "api/dranedor/counter/" + relativePath);
            // A null or empty token adds no staff header, unlike the team-room helper, where only
            // null skips it.
            if (!string.IsNullOrEmpty(staffToken)) request.Headers.Add("X-PcCafe-Dranedor-Staff", staffToken);
            if (payload is not null) request.Content = JsonContent.Create(payload, options: SerializerOptions);
            return await client.SendAsync(request, token).ConfigureAwait(false);
        }, DefaultRequestTimeout, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Each status maps to one fixed message; any status not listed, such as 500, falls to
            // the general connection message.
            var message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    "복도 결제 태블릿 관리 권한을 다시 확인해 주세요.",
                HttpStatusCode.Conflict =>
                    "서버의 설정이 바뀌었거나 결제 기록이 있어 처리할 수 없습니다. 새로고침 후 다시 확인해 주세요.",
                HttpStatusCode.TooManyRequests =>
                    "확인 시도가 너무 많습니다. 잠시 후 다시 시도해 주세요.",
                HttpStatusCode.NotFound =>
                    "DB 서버가 복도 결제 태블릿 기능을 지원하지 않습니다.",
                _ => "복도 결제 태블릿 설정을 처리하지 못했습니다. DB 서버 연결을 확인해 주세요."
            };
            // The status code is passed to the exception, so callers can still branch on it after
            // the message has been replaced.
            throw new HttpRequestException(message, null, response.StatusCode);
        }
        try
        {
            // A JSON literal null deserializes to null, and the ?? turns it into an
            // InvalidOperationException. That exception is outside the JsonException catch below,
            // so it passes through unchanged.
            return await response.Content.ReadFromJsonAsync<T>(SerializerOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("DB 서버가 복도 결제 태블릿 설정을 반환하지 않았습니다.");
        }
        catch (JsonException)
        {
            // Malformed JSON is rethrown as InvalidOperationException, so callers of this helper
            // never see a JsonException.
            throw new InvalidOperationException("DB 서버의 복도 결제 태블릿 응답을 읽지 못했습니다.");
        }
    }

    /// <summary>
    /// Blocking load of the announcement list. A 404 means the server has no such route, and gives
    /// an empty list rather than an error.
    /// </summary>
    public List<TeamRoomSeatAnnouncement> LoadTeamRoomSeatAnnouncements()
    {
        using var response = Send(client => client.GetAsync("api/team-room/seat-announcements").GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return [];
        }
        // Any other non-success status throws HttpRequestException from EnsureSuccessStatusCode.
        response.EnsureSuccessStatusCode();
        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // A body of JSON null also yields an empty list, so callers never get null.
        return JsonSerializer.Deserialize<List<TeamRoomSeatAnnouncement>>(text, SerializerOptions) ?? [];
    }

    /// <summary>
    /// Downloads the audio for one announcement and its hash header. It returns bytes only when
    /// TtsAudioCacheKey.IsValidHash accepts the hash and LooksLikeWav accepts the body; otherwise
    /// it returns null.
    /// </summary>
    public byte[]? TryLoadTeamRoomSeatAnnouncementAudio(string id, out string hash)
    {
        // The out parameter is set first because C# requires it assigned on every return path,
        // including the early null returns below.
        hash = "";
        // Uses a 90-second timeout instead of the default one, since this call downloads the audio
        // file itself.
        using var response = Send(
            client => client.GetAsync("api/team-room/seat-announcements/" + Uri.EscapeDataString(id) + "/audio")
                .GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(90));
        // 404 and 503 are both treated as "no audio available" and return null; other failures
        // throw.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        // Only the first value of the header is used. If the header is missing, hash stays "" and
        // the validity check below decides whether the audio is returned.
        if (response.Headers.TryGetValues("X-Tts-Audio-Hash", out var values))
        {
            hash = values.FirstOrDefault() ?? "";
        }
        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        return TtsAudioCacheKey.IsValidHash(hash) && LooksLikeWav(bytes)
            ? bytes
            : null;
    }

    /// <summary>
    /// Lists team-room payments via GET "api/team-room/payments", with no body and no staff header.
    /// </summary>
    public Task<TeamRoomRefundList> LoadTeamRoomRefundsAsync(
        CancellationToken cancellationToken = default) =>
        SendTeamRoomPaymentAsync<TeamRoomRefundList>(HttpMethod.Get, "payments", null, null, cancellationToken);

    /// <summary>
    /// Sends the same POST as EnterTeamRoomAsync but with Preview forced to true. The record `with`
    /// expression builds a copy, so the caller's request object keeps its own Preview value.
    /// </summary>
    public Task<TeamRoomEnterPreview> PreviewTeamRoomEntryAsync(
        string entryId,
        DranedorTeamRoomEnterRequest request,
        CancellationToken cancellationToken = default) =>
        SendTeamRoomPaymentAsync<TeamRoomEnterPreview>(
            HttpMethod.Post,
            "queue/" + Uri.EscapeDataString(entryId) + "/enter",
            request with { Preview = true },
            null,
            cancellationToken);

    /// <summary>
    /// The response is returned as a raw JsonElement, not a typed model. The entry id is escaped,
    /// so an id like "a/b" becomes "queue/a%2Fb/enter".
    /// </summary>
    public Task<System.Text.Json.JsonElement> EnterTeamRoomAsync(
        string entryId,
        DranedorTeamRoomEnterRequest request,
        CancellationToken cancellationToken = default) =>
        SendTeamRoomPaymentAsync<System.Text.Json.JsonElement>(
            HttpMethod.Post,
            "queue/" + Uri.EscapeDataString(entryId) + "/enter",
            request,
            null,
            cancellationToken);

    /// <summary>
    /// GET form of the grant-recovery route, with no staff token. RecoverTeamRoomGrantsAsync posts
    /// to the same path with a token and returns the same preview type.
    /// </summary>
    public Task<TeamRoomGrantRecoveryPreview> PreviewTeamRoomGrantRecoveryAsync(
        string intentId,
        CancellationToken cancellationToken = default) =>
        SendTeamRoomPaymentAsync<TeamRoomGrantRecoveryPreview>(
            HttpMethod.Get,
            "payments/" + Uri.EscapeDataString(intentId) + "/grant-recovery",
            null,
            null,
            cancellationToken);

    public Task<TeamRoomGrantRecoveryPreview> RecoverTeamRoomGrantsAsync(
        string intentId,
        TeamRoomGrantRecoveryCommand request,
        string staffToken,
        CancellationToken cancellationToken = default) =>
        SendTeamRoomPaymentAsync<TeamRoomGrantRecoveryPreview>(
            HttpMethod.Post,
            "payments/" + Uri.EscapeDataString(intentId) + "/grant-recovery",
            request,
            staffToken,
            cancellationToken);

    /// <summary>
    /// Runs one refund action on a payment intent. The action string becomes the last path segment,
    /// e.g. intentId "p1" and action "recall" post to "api/team-room/payments/p1/recall".
    /// </summary>
    public Task<System.Text.Json.JsonElement> ManageTeamRoomRefundAsync(
        string intentId,
        string action,
        TeamRoomRefundCommand request,
        string staffToken,
        CancellationToken cancellationToken = default)
    {
        // Only these four actions are allowed, because the action goes into the URL unescaped;
        // anything else throws before any request is sent.
        if (action is not ("send" or "recall" or "keep" or "manual"))
        {
            throw new ArgumentException("환불 동작을 확인해 주세요.");
        }
        return SendTeamRoomPaymentAsync<System.Text.Json.JsonElement>(
            HttpMethod.Post,
            "payments/" + Uri.EscapeDataString(intentId) + "/" + action,
            request,
            staffToken,
            cancellationToken);
    }

    /// <summary>
    /// Generic request for the "api/team-room/" routes, following the same shape as the Dranedor
    /// helper with its own status messages.
    /// </summary>
    private async Task<T> SendTeamRoomPaymentAsync<T>(
        HttpMethod method,
        string path,
        object? payload,
        string? staffToken,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(async (client, token) =>
        {
            using var request = new HttpRequestMessage(method, "api/team-room/" + path);
            // Only null skips the header here, so an empty token is still sent as an empty header
            // value.
            if (staffToken is not null) request.Headers.Add("X-PcCafe-Dranedor-Staff", staffToken);
            if (payload is not null) request.Content = JsonContent.Create(payload, options: SerializerOptions);
            return await client.SendAsync(request, token).ConfigureAwait(false);
        }, DefaultRequestTimeout, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // 404 is read as an outdated server; 401 and 403 mean the admin credentials were
            // rejected; 409 means the seat owner or payment state changed.
            var message = response.StatusCode switch
            {
                HttpStatusCode.NotFound => "DB서버 업데이트가 필요해요",
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "관리자 인증을 다시 확인해 주세요.",
                HttpStatusCode.Conflict => "좌석 소유자나 결제 상태가 바뀌었습니다. 새로고침 후 다시 확인해 주세요.",
                _ => "팀룸 결제를 처리하지 못했습니다. 입력과 서버 연결을 확인해 주세요."
            };
            throw new HttpRequestException(message, null, response.StatusCode);
        }
        // There is no JsonException catch here, so a malformed body reaches the caller as
        // JsonException; a JSON null becomes InvalidOperationException.
        return await response.Content.ReadFromJsonAsync<T>(SerializerOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("팀룸 결제 응답을 확인하지 못했습니다.");
    }

    /// <summary>
    /// Uses a 20-second timeout. Every non-success status gives one message about the server
    /// version and connection, and the status code is dropped.
    /// </summary>
    public async Task<TeamRoomSmsOverview> LoadTeamRoomSmsOverviewAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(
            (client, token) => client.GetAsync("api/team-room/sms", token),
            TimeSpan.FromSeconds(20),
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("문자 요금을 조회하지 못했습니다. DB서버 버전과 연결을 확인해 주세요.");
        }
        return await response.Content.ReadFromJsonAsync<TeamRoomSmsOverview>(SerializerOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("문자 요금 응답을 확인하지 못했습니다.");
    }

    /// <summary>
    /// Blocking call that sets allowAlternateEndpoints. A null body becomes an empty list, while
    /// HTTP errors throw from EnsureSuccessStatusCode.
    /// </summary>
    public IReadOnlyList<UnusedGuestSnapshot> LoadUnusedGuests()
    {
        using var response = Send(
            client => client.GetAsync("api/unused-guests").GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<List<UnusedGuestSnapshot>>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? [];
    }

    /// <summary>
    /// Unlike LoadUnusedGuests, a null result is treated as an error, because the caller needs the
    /// outcome of the expiry it asked for.
    /// </summary>
    public UnusedGuestExpirationResult ExpireUnusedGuests(UnusedGuestExpirationRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync(
                "api/unused-guests/expire",
                request,
                SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<UnusedGuestExpirationResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
               ?? throw new InvalidOperationException(
                   "사용만료 처리 결과를 확인할 수 없습니다.");
    }

    /// <summary>
    /// Lists the payment locks visible to this counter, filtered by the machine name sent as
    /// counterDeviceId.
    /// </summary>
    public IReadOnlyList<WirelessCounterPaymentLockSnapshot> GetWirelessProductPaymentLocks()
    {
        var machineName = Environment.MachineName;
        using var response = Send(
            client => client.GetAsync(
                    "api/counter/wireless/payment-locks?counterDeviceId="
                    + Uri.EscapeDataString(machineName))
                .GetAwaiter()
                .GetResult(),
            allowAlternateEndpoints: true);
        // This check runs before the body is read, so a 404 or any error payload becomes
        // InvalidOperationException instead of a deserialization failure.
        EnsureWirelessCounterRecoveryResponse(response);
        return response.Content
            .ReadFromJsonAsync<List<WirelessCounterPaymentLockSnapshot>>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
               ?? throw new InvalidOperationException("결제 대기 목록을 읽을 수 없습니다.");
    }

    /// <summary>
    /// Asks the server to clear a stuck lock after staff have confirmed that no charge went
    /// through. It returns normally only when the server replies with "released": true.
    /// </summary>
    public void RecoverWirelessProductPaymentLockAfterVerifiedNoCharge(
        WirelessCounterPaymentLockSnapshot snapshot,
        bool terminalVerified,
        bool counterVerified)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Builds the request from this machine's name, the snapshot's identity, revision and
        // amount, and the two staff confirmations.
        var request = new WirelessCounterPaymentLockRecoveryRequest(
            Environment.MachineName,
            snapshot.DeviceKind,
            snapshot.DeviceId,
            snapshot.OperationId,
            snapshot.Revision,
            snapshot.Amount,
            terminalVerified,
            counterVerified);
        // The snapshot's own block is checked first, and its RecoveryBlockedReason becomes the
        // message. Otherwise the policy rejected the request, and the message asks staff to
        // confirm both the terminal and the counter.
        if (!snapshot.CanRecover || !WirelessCounterPaymentLockRecoveryPolicy.IsValidRequest(request))
        {
            throw new InvalidOperationException(
                snapshot.CanRecover
                    ? "단말기와 카운터의 미승인 여부를 모두 확인해 주세요."
                    : snapshot.RecoveryBlockedReason);
        }
        using var response = Send(
            client => client.PostAsJsonAsync(
                    "api/counter/wireless/orders/"
                    + Uri.EscapeDataString(snapshot.OrderId)
                    + "/payment-lock/recover",
                    request,
                    SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            allowAlternateEndpoints: true);
        EnsureWirelessCounterRecoveryResponse(response);
        // A successful status alone is not enough: the body must be an object with released set to
        // JSON true.
        try
        {
            using var document = JsonDocument.Parse(
                response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("released", out var released) &&
                released.ValueKind == JsonValueKind.True)
            {
                return;
            }
        }
        catch (JsonException)
        {
        }
        // Reached when released is missing, false or not a boolean, or when the body is not valid
        // JSON, because the JsonException catch above falls through to this throw.
        throw new InvalidOperationException(
            "서버의 잠금 해제 완료 응답을 확인할 수 없습니다. "
            + "목록을 새로고침하고 승인 기록을 확인해 주세요.");
    }

    /// <summary>
    /// Shared status check for the counter lock-list and lock-recovery calls. 404 gets its own
    /// refresh-and-update message; other failures use the server's "error" text.
    /// </summary>
    private static void EnsureWirelessCounterRecoveryResponse(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(
                "결제 대기 정보를 찾을 수 없습니다. "
                + "목록을 새로고침하고 DB 서버가 최신 버전인지 확인해 주세요.");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                ReadWirelessPaymentError(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
        }
    }

    /// <summary>
    /// Takes the payment lock for an order in two steps: a GET reads the current lock state and
    /// revision, then a POST claims the lock. It returns false only when the GET answers 404, and
    /// throws WirelessPaymentLockRejectedException when the order is already locked or the server
    /// refuses.
    /// </summary>
    public bool AcquireWirelessProductPaymentLock(
        string orderId,
        int approvalAmount,
        string expectedPaymentBasis,
        string operationId,
        Action beforeAcquire)
    {
        var path = "api/wireless/orders/" + Uri.EscapeDataString(orderId) + "/payment-lock";
        // The GET carries the counter's identity in the query string, while the POST below sends
        // the same values in its JSON body.
        var identity = "?deviceKind=counter&deviceId=" + Uri.EscapeDataString(Environment.MachineName);
        using var currentResponse = Send(
            client => client.GetAsync(path + identity).GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        if (currentResponse.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        // The body is read before the status check, so the server's error text can go into the
        // exception.
        var currentText = currentResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!currentResponse.IsSuccessStatusCode)
        {
            throw new WirelessPaymentLockRejectedException(ReadWirelessPaymentError(currentText));
        }
        using var currentDocument = JsonDocument.Parse(currentText);
        var root = currentDocument.RootElement;
        // GetBoolean throws InvalidOperationException if "locked" is present but not a JSON
        // boolean; a missing "locked" counts as unlocked.
        if (root.TryGetProperty("locked", out var locked) && locked.GetBoolean())
        {
            // Uses the server's "error" string when present; a JSON null there falls back to the
            // short in-progress message.
            var message = root.TryGetProperty("error", out var error)
                ? error.GetString() ?? "결제 중인 주문입니다."
                : "다른 기기에서 결제 중인 주문입니다.";
            throw new WirelessPaymentLockRejectedException(message);
        }
        // GetProperty throws KeyNotFoundException when "revision" is missing; a JSON null revision
        // is sent on as "".
        var revision = root.GetProperty("revision").GetString() ?? "";
        // The callback runs only after the lock check has passed and before the POST. If it
        // throws, no lock request is sent.
        beforeAcquire();
        // The POST sends the revision read by the GET as expectedRevision, along with the amount
        // and payment basis, tying the claim to the state the GET observed.
        using var response = Send(
            client => client.PostAsJsonAsync(
                path,
                new
                {
                    deviceKind = "counter",
                    deviceId = Environment.MachineName,
                    operationId,
                    expectedRevision = revision,
                    approvalAmount,
                    expectedPaymentBasis
                },
                SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            throw new WirelessPaymentLockRejectedException(
                ReadWirelessPaymentError(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
        }
        return true;
    }

    /// <summary>
    /// Releases a lock with verification "confirmed-no-charge". Any non-success status throws with
    /// the server's error text, and the response body is not inspected.
    /// </summary>
    public void ReleaseWirelessProductPaymentLockAfterVerifiedNoCharge(
        string orderId,
        string operationId)
    {
        using var response = Send(
            client => client.PostAsJsonAsync(
                    "api/wireless/orders/" + Uri.EscapeDataString(orderId) + "/payment-lock/release",
                    new
                    {
                        deviceKind = "counter",
                        deviceId = Environment.MachineName,
                        operationId,
                        verification = "confirmed-no-charge"
                    },
                    SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                ReadWirelessPaymentError(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
        }
    }

    /// <summary>
    /// Releases a lock with verification "payment-failed". It throws on an HTTP error, but returns
    /// false when the body is unreadable or lacks "released": true.
    /// </summary>
    public bool TryReleaseFailedWirelessProductPaymentLock(
        string orderId,
        string operationId)
    {
        using var response = Send(
            client => client.PostAsJsonAsync(
                    "api/wireless/orders/" + Uri.EscapeDataString(orderId) + "/payment-lock/release",
                    new
                    {
                        deviceKind = "counter",
                        deviceId = Environment.MachineName,
                        operationId,
                        verification = "payment-failed"
                    },
                    SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                ReadWirelessPaymentError(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
        }
        try
        {
            using var document = JsonDocument.Parse(
                response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("released", out var released)
                && released.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Throws if the order still has a payment lock. A 404 is treated as "no lock" and returns
    /// quietly.
    /// </summary>
    public void AssertWirelessProductPaymentUnlocked(string orderId)
    {
        using var response = Send(
            client => client.GetAsync(
                    "api/wireless/order-payment-lock?orderId=" + Uri.EscapeDataString(orderId))
                .GetAwaiter()
                .GetResult(),
            allowAlternateEndpoints: true);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return;
        }
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        // Here the lock flag must be present and boolean, and the thrown text comes from
        // "message", not the "error" property that the other lock calls read.
        if (document.RootElement.GetProperty("locked").GetBoolean())
        {
            throw new InvalidOperationException(
                document.RootElement.GetProperty("message").GetString());
        }
    }

    /// <summary>
    /// Turns an error body into a message. It returns the "error" string, or a fixed fallback when
    /// the body is not JSON, is not an object, lacks "error", or holds a non-string there.
    /// </summary>
    private static string ReadWirelessPaymentError(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.GetProperty("error").GetString()
                ?? "결제 잠금을 확인할 수 없습니다.";
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // Empty text ends up here too, because JsonDocument.Parse throws JsonException on it.
            return "결제 잠금을 확인할 수 없습니다. 서버 연결을 확인해 주세요.";
        }
    }

    /// <summary>
    /// Registers this counter for wireless receipts with a 10-second timeout, throwing on any
    /// non-success status.
    /// </summary>
    public async Task RegisterWirelessReceiptCounterAsync(
        WirelessReceiptCounterRegistration registration,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            (client, token) => client.PostAsJsonAsync(
                "api/wireless-receipts/counters/register",
                registration,
                SerializerOptions,
                token),
            TimeSpan.FromSeconds(10),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Claims the next receipt print job. Non-success statuses throw first, then 204 No Content
    /// returns null to mean there is no job right now.
    /// </summary>
    public async Task<WirelessReceiptPrintPayload?> ClaimWirelessReceiptPrintAsync(
        WirelessReceiptWorkerRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            (client, token) => client.PostAsJsonAsync(
                "api/wireless-receipts/jobs/claim",
                request,
                SerializerOptions,
                token),
            TimeSpan.FromSeconds(10),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return response.StatusCode == HttpStatusCode.NoContent
            ? null
            : await response.Content.ReadFromJsonAsync<WirelessReceiptPrintPayload>(
                SerializerOptions,
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Acknowledges a claimed job by escaped jobId, with a 10-second timeout, throwing on any
    /// non-success status.
    /// </summary>
    public async Task AcknowledgeWirelessReceiptPrintAsync(
        string jobId,
        WirelessReceiptPrintAck ack,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            (client, token) => client.PostAsJsonAsync(
                "api/wireless-receipts/jobs/" + Uri.EscapeDataString(jobId) + "/ack",
                ack,
                SerializerOptions,
                token),
            TimeSpan.FromSeconds(10),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }
}

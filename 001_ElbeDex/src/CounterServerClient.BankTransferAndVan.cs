/*
 * Synchronous HTTP wrappers for the counter server's bank-transfer alarm, kiosk board, product
 * order, bank-transfer refund, counter payment and VAN transaction endpoints. Each public method
 * builds a relative path, passes a lambda to the shared Send helper (sometimes with a timeout),
 * blocks on the async HttpClient call with GetAwaiter().GetResult(), checks the status and
 * deserializes JSON with the shared SerializerOptions. Failures are handled in three ways. The
 * alarm endpoints map 404 and 204 to dedicated exceptions. Several methods read the error body
 * into an InvalidOperationException through CreateServerErrorMessage. The rest rely on
 * EnsureSuccessStatusCode alone. Order ids and records are passed through InputSecurity or the
 * *Defaults normalizers before they reach a URL or request body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Loads the current alarm snapshot with a GET. The 404 and 204 checks must come before
    /// EnsureSuccessStatusCode: a 404 would otherwise surface as a generic HttpRequestException,
    /// and a 204 counts as success, so it would reach the JSON reader with no body.
    /// </summary>
    public BankTransferAlarmSnapshot LoadBankTransferAlarmSnapshot()
    {
        // The response is disposed when the method returns, after its content has been read.
        using var response = Send(client => client.GetAsync("api/bank-transfer-alarm").GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw CreateBankTransferAlarmEndpointNotFoundException();
        }

        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            throw CreateBankTransferAlarmEmptyResponseException();
        }

        response.EnsureSuccessStatusCode();
        // Uses the same snapshot reader as SyncBankTransferAlarm and
        // MarkBankTransferDepositToastsRead, so all three return the same shape.
        return ReadBankTransferAlarmSnapshotOrDefault(response.Content);
    }

    /// <summary>
    /// Same status handling as LoadBankTransferAlarmSnapshot, but triggers the server-side sync
    /// with a bodiless POST and returns the snapshot the server sends back.
    /// </summary>
    public BankTransferAlarmSnapshot SyncBankTransferAlarm()
    {
        using var response = Send(client => client.PostAsync("api/bank-transfer-alarm/sync", content: null)
            .GetAwaiter()
            .GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw CreateBankTransferAlarmEndpointNotFoundException();
        }

        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            throw CreateBankTransferAlarmEmptyResponseException();
        }

        response.EnsureSuccessStatusCode();
        return ReadBankTransferAlarmSnapshotOrDefault(response.Content);
    }

    /// <summary>
    /// Builds the HttpRequestMessage by hand because this call needs a per-request token header,
    /// which the Get/PostAsJson shortcuts cannot attach. Unlike the other alarm methods, it has no
    /// 404/204 mapping, so any non-success status throws from EnsureSuccessStatusCode.
    /// </summary>
    public BankTransferAlarmSubmitResult SubmitBankTransferAlarmNotification(
        string deviceToken,
        BankTransferAlarmNotificationSubmitRequest request,
        TimeSpan? timeout = null)
    {
        using var response = Send(client =>
        {
            // The message is disposed when the lambda returns. The response returned by
            // client.Send is what the outer using disposes.
            using var message = new HttpRequestMessage(HttpMethod.Post, "api/mobile-owner/bank-transfer-alarm/notifications");
            // A null token becomes an empty string, so the header is still added.
            // TryAddWithoutValidation skips header-value format checks.
            message.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            message.Content = JsonContent.Create(request, options: SerializerOptions);
            return client.Send(message);
        }, timeout ?? TimeSpan.FromSeconds(12));
        response.EnsureSuccessStatusCode();
        return ReadBankTransferAlarmSubmitResultOrDefault(response.Content);
    }

    /// <summary>
    /// Posts the read-marking request as JSON, then applies the same 404/204/EnsureSuccess sequence
    /// as the other alarm calls and returns the updated snapshot.
    /// </summary>
    public BankTransferAlarmSnapshot MarkBankTransferDepositToastsRead(BankTransferDepositReadRequest request)
    {
        using var response = Send(client => client.PostAsJsonAsync(
                "api/bank-transfer-alarm/deposits/read",
                request,
                SerializerOptions)
            .GetAwaiter()
            .GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw CreateBankTransferAlarmEndpointNotFoundException();
        }

        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            throw CreateBankTransferAlarmEmptyResponseException();
        }

        response.EnsureSuccessStatusCode();
        return ReadBankTransferAlarmSnapshotOrDefault(response.Content);
    }

    /// <summary>
    /// A 404 gets its own exception. Any other failure reads the response body and folds it, with
    /// the numeric status code, into the InvalidOperationException message.
    /// </summary>
    public KioskBoardSnapshot LoadKioskBoard()
    {
        using var response = Send(client => client.GetAsync("api/kiosk-board").GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw CreateKioskBoardEndpointNotFoundException();
        }

        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"장비대여 목록 조회가 HTTP {(int)response.StatusCode}로 실패했습니다.",
                body));
        }

        // A JSON null body deserializes to null here. The value goes to
        // KioskBoardDefaults.Normalize before MaterializeKioskBoardImages sees it.
        var snapshot = response.Content
            .ReadFromJsonAsync<KioskBoardSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
        return MaterializeKioskBoardImages(KioskBoardDefaults.Normalize(snapshot));
    }

    /// <summary>
    /// The order is normalized before sending, so the server receives the normalized record rather
    /// than the caller's raw object. Setting customerOrderMenu only appends the
    /// customerOrderMenu=true query flag.
    /// </summary>
    public ProductOrderRecordSnapshot SubmitProductOrder(ProductOrderRecordSnapshot order, bool customerOrderMenu = false)
    {
        var normalizedOrder = ProductOrderDefaults.NormalizeRecord(order);
        var requestPath = customerOrderMenu ? "api/product-orders?customerOrderMenu=true" : "api/product-orders";
        using var response = Send(client => client.PostAsJsonAsync(
                requestPath,
                normalizedOrder,
                SerializerOptions)
            .GetAwaiter()
            .GetResult());
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"상품 주문 저장 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                body));
        }

        // A success response whose body deserializes to null is treated as an error instead of
        // being returned.
        return response.Content
            .ReadFromJsonAsync<ProductOrderRecordSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? throw new InvalidOperationException("The server did not return a product order result.");
    }

    /// <summary>
    /// Mirrors SubmitProductOrder step for step, including normalization, the query flag and error
    /// wrapping. The differences are that it targets the preflight path and returns a
    /// ProductOrderPreflightResult.
    /// </summary>
    public ProductOrderPreflightResult ValidateProductOrder(ProductOrderRecordSnapshot order, bool customerOrderMenu = false)
    {
        var normalizedOrder = ProductOrderDefaults.NormalizeRecord(order);
        var requestPath = customerOrderMenu ? "api/product-orders/preflight?customerOrderMenu=true" : "api/product-orders/preflight";
        using var response = Send(client => client.PostAsJsonAsync(
                requestPath,
                normalizedOrder,
                SerializerOptions)
            .GetAwaiter()
            .GetResult());
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"상품 주문 사전 확인 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                body));
        }

        return response.Content
            .ReadFromJsonAsync<ProductOrderPreflightResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? throw new InvalidOperationException("The server did not return a product order validation result.");
    }

    /// <summary>
    /// Uses a 10-second timeout. A JSON null body yields an empty list, so callers never get null.
    /// </summary>
    public IReadOnlyList<BankTransferRefundCandidateSnapshot> LoadBankTransferRefundCandidates()
    {
        using var response = Send(
            client => client.GetAsync("api/bank-transfer/refund-candidates").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10));
        response.EnsureSuccessStatusCode();
        return response.Content
                   .ReadFromJsonAsync<List<BankTransferRefundCandidateSnapshot>>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? [];
    }

    /// <summary>
    /// Uses a 15-second timeout. On failure the server's body is included in the message, and a
    /// null result on success also throws.
    /// </summary>
    public BankTransferRefundRequestSnapshot SubmitBankTransferRefundRequest(BankTransferRefundRequestSubmission submission)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/bank-transfer/refund-requests", submission, SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(15));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"환불 신청을 접수하지 못했습니다. (HTTP {(int)response.StatusCode})",
                body));
        }

        return response.Content
                   .ReadFromJsonAsync<BankTransferRefundRequestSnapshot>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? throw new InvalidOperationException("서버가 접수 결과를 돌려주지 않았습니다.");
    }

    /// <summary>
    /// Both bounds go through ToUniversalTime before formatting. A Utc-kind value is unchanged,
    /// while a Local or Unspecified one is converted from local time. They are then written in
    /// round-trip "O" format with the invariant culture.
    /// </summary>
    public int LoadCompletedBankTransferRefundAmount(DateTime startUtc, DateTime endUtc)
    {
        var startText = startUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        var endText = endUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        // EscapeDataString percent-encodes the colons and any offset sign of the round-trip format
        // so they survive as query values.
        var requestPath = "api/bank-transfer/refund-requests/completed-amount?"
                          + "startUtc=" + Uri.EscapeDataString(startText) + "&endUtc=" + Uri.EscapeDataString(endText);
        using var response = Send(
            client => client.GetAsync(requestPath).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(12));
        response.EnsureSuccessStatusCode();
        var snapshot = response.Content
            .ReadFromJsonAsync<CompletedBankTransferRefundAmountResponse>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
        // A missing body, a null Amount or a negative amount all come back as 0. For example, a
        // reported -500 returns 0 and 1200 returns 1200.
        return Math.Max(0, snapshot?.Amount ?? 0);
    }

    public BankTransferRefundRequestListSnapshot LoadBankTransferRefundRequests(
        string? statusFilter = null,
        int days = 0,
        int skip = 0,
        int take = 50)
    {
        // Only meaningful filters become parameters. A blank status filter or days of 0 or less
        // adds nothing.
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(statusFilter))
        {
            query.Add("status=" + Uri.EscapeDataString(statusFilter.Trim()));
        }

        if (days > 0)
        {
            query.Add("days=" + days.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // skip is floored at 0 and take is clamped to 1..200. For example, skip -3, take 0 sends
        // skip=0&take=1, and take 500 sends take=200. Both are always present, so the "?" is never
        // left dangling.
        query.Add("skip=" + Math.Max(0, skip).ToString(System.Globalization.CultureInfo.InvariantCulture));
        query.Add("take=" + Math.Clamp(take, 1, 200).ToString(System.Globalization.CultureInfo.InvariantCulture));

        var requestPath = "api/bank-transfer/refund-requests?" + string.Join("&", query);
        using var response = Send(
            client => client.GetAsync(requestPath).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(12));
        response.EnsureSuccessStatusCode();
        // A null body becomes an empty list with a total of 0.
        return response.Content
                   .ReadFromJsonAsync<BankTransferRefundRequestListSnapshot>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? new BankTransferRefundRequestListSnapshot(Array.Empty<BankTransferRefundRequestSnapshot>(), 0);
    }

    /// <summary>
    /// Both identifiers are normalized (with limits 80 and 20) and the action is lower-cased before
    /// use. A blank result after normalization throws before any request is sent.
    /// </summary>
    public BankTransferRefundRequestSnapshot ProcessBankTransferRefundRequest(
        string requestId,
        string action,
        BankTransferRefundRequestProcessRequest request)
    {
        var normalizedRequestId = InputSecurity.NormalizeIdentifier(requestId, 80);
        var normalizedAction = InputSecurity.NormalizeIdentifier(action, 20).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalizedRequestId) || string.IsNullOrWhiteSpace(normalizedAction))
        {
            throw new InvalidOperationException("환불 신청 번호와 처리 종류가 필요합니다.");
        }

        // The timeout depends on the action: "approve" gets 40 seconds, "reject" 30 and anything
        // else 15. Because of the ToLowerInvariant above, "Approve" also gets 40.
        var timeout = normalizedAction == "approve"
            ? TimeSpan.FromSeconds(40)
            : normalizedAction == "reject"
                ? TimeSpan.FromSeconds(30)
                : TimeSpan.FromSeconds(15);
        using var response = Send(
            client => client.PostAsJsonAsync(
                    "api/bank-transfer/refund-requests/" + Uri.EscapeDataString(normalizedRequestId) + "/" + normalizedAction,
                    request,
                    SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            timeout);
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"환불 신청을 처리하지 못했습니다. (HTTP {(int)response.StatusCode})",
                body));
        }

        return response.Content
                   .ReadFromJsonAsync<BankTransferRefundRequestSnapshot>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? throw new InvalidOperationException("서버가 처리 결과를 돌려주지 않았습니다.");
    }

    /// <summary>
    /// The order id is normalized and must be non-blank before a bodiless cancel POST is sent with
    /// a 15-second timeout.
    /// </summary>
    public ProductOrderRecordSnapshot CancelPendingBankTransferOrder(string orderId)
    {
        var normalizedOrderId = InputSecurity.NormalizeIdentifier(orderId, 80);
        if (string.IsNullOrWhiteSpace(normalizedOrderId))
        {
            throw new InvalidOperationException("주문 번호가 없어 신청을 취소할 수 없습니다.");
        }

        using var response = Send(
            client => client.PostAsync("api/product-orders/" + Uri.EscapeDataString(normalizedOrderId) + "/bank-transfer/cancel", null)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(15));
        if (!response.IsSuccessStatusCode)
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"계좌이체 신청을 취소하지 못했습니다. (HTTP {(int)response.StatusCode})",
                body));
        }

        return response.Content
                   .ReadFromJsonAsync<ProductOrderRecordSnapshot>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? throw new InvalidOperationException("서버가 취소된 주문을 돌려주지 않았습니다.");
    }

    /// <summary>
    /// A negative amount is sent as 0. This call passes allowAlternateEndpoints: false to Send,
    /// while the other methods leave that parameter at its default.
    /// </summary>
    public BankTransferDuplicateCheckResult? CheckBankTransferDuplicate(int transferAmount)
    {
        var requestPath = "api/bank-transfer/duplicate-check?transferAmount="
                          + Math.Max(0, transferAmount).ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var response = Send(
            client => client.GetAsync(requestPath).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: false);

        // 403, 404 and 405 return null instead of throwing, so null here can mean the check was
        // not available. A JSON null body on success also yields null.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content
            .ReadFromJsonAsync<BankTransferDuplicateCheckResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Unlike the cancel call, failures here surface only through EnsureSuccessStatusCode, without
    /// the server body in the message.
    /// </summary>
    public ProductOrderRecordSnapshot ChangeBankTransferDepositorName(
        string orderId,
        BankTransferDepositorNameChangeRequest request)
    {
        var normalizedOrderId = InputSecurity.NormalizeIdentifier(orderId, 80);
        if (string.IsNullOrWhiteSpace(normalizedOrderId))
        {
            throw new InvalidOperationException("주문 번호가 없어 입금자명을 바꿀 수 없습니다.");
        }

        using var response = Send(
            client => client.PostAsJsonAsync(
                    $"api/product-orders/{Uri.EscapeDataString(normalizedOrderId)}/bank-transfer/depositor",
                    request,
                    SerializerOptions)
                .GetAwaiter()
                .GetResult(),
            TimeSpan.FromSeconds(15));
        response.EnsureSuccessStatusCode();
        return response.Content
                   .ReadFromJsonAsync<ProductOrderRecordSnapshot>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? throw new InvalidOperationException("서버가 변경된 주문을 돌려주지 않았습니다.");
    }

    public ProductOrderRecordSnapshot UpdateProductOrderStatus(string orderId, ProductOrderStatusUpdateRequest request)
    {
        var normalizedOrderId = InputSecurity.NormalizeIdentifier(orderId, 80);
        if (string.IsNullOrWhiteSpace(normalizedOrderId))
        {
            throw new InvalidOperationException("상태를 변경할 상품 주문번호가 없습니다.");
        }

        // The with-expression builds a new request. Each status-like field is normalized with
        // limit 40, and the nested UpdatedOrder is normalized only when it is present.
        var normalizedRequest = request with
        {
            Status = InputSecurity.NormalizeIdentifier(request.Status, 40),
            CancellationType = InputSecurity.NormalizeIdentifier(request.CancellationType, 40),
            UpdatedOrder = request.UpdatedOrder is null ? null : ProductOrderDefaults.NormalizeRecord(request.UpdatedOrder),
            ExpectedStatus = InputSecurity.NormalizeIdentifier(request.ExpectedStatus, 40)
        };
        var requestPath = "api/product-orders/" + Uri.EscapeDataString(normalizedOrderId) + "/status";
        using var response = Send(client => client.PostAsJsonAsync(
                requestPath,
                normalizedRequest,
                SerializerOptions)
            .GetAwaiter()
            .GetResult());
        if (!response.IsSuccessStatusCode)
        {
            // The body is read once before branching so that both the conflict check and the
            // generic error message can use it.
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Only a 409 whose body TryReadConditionalSaveConflict recognizes under
            // "product-order-status-changed" becomes ProductOrderStatusChangedException, which
            // carries the server's current status for the caller to reconcile. Any other 409 falls
            // through to the generic error.
            if (response.StatusCode == HttpStatusCode.Conflict &&
                TryReadConditionalSaveConflict(body, "product-order-status-changed", out var currentStatus))
            {
                throw new ProductOrderStatusChangedException(
                    currentStatus,
                    "다른 곳에서 먼저 주문 상태가 바뀌어 저장하지 않았습니다. 주문 상태를 다시 확인해 주세요.");
            }

            throw new InvalidOperationException(CreateServerErrorMessage(
                $"상품 주문 상태 변경 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                body));
        }

        return response.Content
            .ReadFromJsonAsync<ProductOrderRecordSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult() ?? throw new InvalidOperationException("The server did not return a product order status update result.");
    }

    /// <summary>
    /// completedSinceUtc defaults to null, so by default no time filter is sent. The deserialized
    /// result, which may be null, goes through VanPaymentDefaults.NormalizeHistory before it is
    /// returned.
    /// </summary>
    public VanPaymentTransactionHistorySnapshot LoadVanTransactionHistory(
        IEnumerable<string>? orderIds = null,
        IEnumerable<string>? actions = null,
        DateTime? completedSinceUtc = default,
        int limit = 0,
        bool newestFirst = false)
    {
        var requestUri = BuildVanTransactionHistoryRequestUri(orderIds, actions, completedSinceUtc, limit, newestFirst);
        using var response = Send(client => client.GetAsync(requestUri).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var snapshot = response.Content
            .ReadFromJsonAsync<VanPaymentTransactionHistorySnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
        return VanPaymentDefaults.NormalizeHistory(snapshot);
    }

    /// <summary>
    /// Wraps a single id with a default of 50 newest-first entries. A blank orderId is dropped by
    /// the query builder, leaving no order filter: passing "" requests
    /// api/van-transactions?limit=50&amp;newestFirst=true.
    /// </summary>
    public VanPaymentTransactionHistorySnapshot LoadVanTransactionHistoryForOrder(
        string orderId,
        int limit = 50,
        bool newestFirst = true)
    {
        return LoadVanTransactionHistory(new[] { orderId }, limit: limit, newestFirst: newestFirst);
    }

    /// <summary>
    /// Builds the query with repeated orderId and action parameters. Values are trimmed, blanks are
    /// dropped and duplicates are removed case-insensitively, keeping the first spelling. For
    /// example, ["A1", " a1 ", "B2"] produces orderId=A1&amp;orderId=B2.
    /// </summary>
    private static string BuildVanTransactionHistoryRequestUri(
        IEnumerable<string>? orderIds,
        IEnumerable<string>? actions,
        DateTime? completedSinceUtc,
        int limit,
        bool newestFirst)
    {
        var query = new List<string>();

        if (orderIds is not null)
        {
            foreach (var orderId in orderIds
                         .Select(orderId => (orderId ?? string.Empty).Trim())
                         .Where(orderId => !string.IsNullOrWhiteSpace(orderId))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                query.Add("orderId=" + Uri.EscapeDataString(orderId));
            }
        }

        if (actions is not null)
        {
            foreach (var action in actions
                         .Select(action => (action ?? string.Empty).Trim())
                         .Where(action => !string.IsNullOrWhiteSpace(action))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                query.Add("action=" + Uri.EscapeDataString(action));
            }
        }

        if (completedSinceUtc is not null)
        {
            query.Add("completedSinceUtc=" + FormatUtcQueryValue(completedSinceUtc.Value));
        }

        // limit is sent only when positive, so 0 or less leaves the server's default in effect.
        if (limit > 0)
        {
            query.Add("limit=" + Math.Max(0, limit).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        if (newestFirst)
        {
            query.Add("newestFirst=true");
        }

        // With no filters at all, the bare path is returned without a trailing "?".
        return query.Count == 0
            ? "api/van-transactions"
            : "api/van-transactions?" + string.Join("&", query);
    }

    public CounterPaymentQueryResult QueryCounterPayments(CounterPaymentQueryRequest request)
    {
        // A null request is replaced by the fixed default shown, and that same object is passed to
        // CounterPaymentQueryResult.Empty when the response body is null.
        var normalizedRequest = request ?? new CounterPaymentQueryRequest(
            "recent-24h",
            "",
            "",
            "",
            1,
            15);
        using var response = Send(client => client.PostAsJsonAsync(
                "api/counter-payments/query",
                normalizedRequest,
                SerializerOptions)
            .GetAwaiter()
            .GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content
                   .ReadFromJsonAsync<CounterPaymentQueryResult>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? CounterPaymentQueryResult.Empty(normalizedRequest);
    }

    /// <summary>
    /// The transaction is normalized before posting. A success response that deserializes to null
    /// is treated as an error.
    /// </summary>
    public VanPaymentTransactionSnapshot SubmitVanTransaction(VanPaymentTransactionSnapshot transaction)
    {
        var normalizedTransaction = VanPaymentDefaults.NormalizeTransaction(transaction);
        using var response = Send(client => client.PostAsJsonAsync(
                "api/van-transactions",
                normalizedTransaction,
                SerializerOptions)
            .GetAwaiter()
            .GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content
                   .ReadFromJsonAsync<VanPaymentTransactionSnapshot>(SerializerOptions)
                   .GetAwaiter()
                   .GetResult()
               ?? throw new InvalidOperationException("The server did not return a VAN transaction result.");
    }
}

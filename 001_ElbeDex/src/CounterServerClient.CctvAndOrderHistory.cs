/*
 * Wraps the counter server's HTTP API for product order history, product click stats, order
 * reviews, lock-screen CCTV settings and streaming, CCTV integration settings and status, alarm
 * events with their media, and order-linked CCTV clips. Every call goes through the shared Send
 * helper with a lambda that runs one blocking HttpClient request, sometimes with an explicit
 * timeout. Identifiers are normalized through InputSecurity before they go into a path or query.
 * Most response bodies are then passed through a Defaults normalizer before they reach callers.
 * CCTV endpoints check the response with EnsureCctvApiSuccess, which turns a 404 into one of two
 * readable messages; the other endpoints use EnsureSuccessStatusCode.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// Loads orders placed since orderedSinceUtc, optionally up to orderedUntilUtc. A limit of 0 or
    /// less is clamped to 0, and then no limit parameter is sent at all, so the server decides the
    /// cap. Larger values are capped at 5000, so 9000 is sent as 5000.
    /// </summary>
    public ProductOrderHistorySnapshot LoadProductOrderHistorySince(DateTime orderedSinceUtc, int limit = 0, bool newestFirst = true, DateTime? orderedUntilUtc = null)
    {
        // The lower bound here is 0, not 1 as in the other history loaders, because 0 means "no
        // limit parameter".
        var boundedLimit = Math.Clamp(limit, 0, 5000);
        // Boolean.ToString gives "True" or "False", so it is lowercased to produce true or false
        // in the query.
        var requestUri = "api/product-orders?"
            + "orderedSinceUtc=" + FormatUtcQueryValue(orderedSinceUtc)
            + "&newestFirst=" + newestFirst.ToString().ToLowerInvariant();
        if (orderedUntilUtc.HasValue)
        {
            requestUri += "&orderedUntilUtc=" + FormatUtcQueryValue(orderedUntilUtc.Value);
        }
        if (boundedLimit > 0)
        {
            requestUri += "&limit=" + boundedLimit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        using var response = Send(httpClient => httpClient.GetAsync(requestUri).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return ProductOrderDefaults.NormalizeHistory(
            response.Content.ReadFromJsonAsync<ProductOrderHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Looks up one order without filtering by order kind.
    /// </summary>
    public ProductOrderRecordSnapshot? LoadProductOrderById(string orderId)
        => LoadProductOrderById(orderId, null);

    /// <summary>
    /// Returns null without any request when the id is blank after normalization. Also returns null
    /// when the server sends no order whose id matches.
    /// </summary>
    public ProductOrderRecordSnapshot? LoadProductOrderById(string orderId, string? orderKind)
    {
        var normalizedOrderId = InputSecurity.NormalizeIdentifier(orderId);
        if (string.IsNullOrWhiteSpace(normalizedOrderId))
        {
            return null;
        }

        // The server is asked for at most one order matching this id; orderKind, when given, is
        // trimmed and added as a further filter.
        var requestPath = $"api/product-orders?orderId={Uri.EscapeDataString(normalizedOrderId)}&limit=1";
        if (!string.IsNullOrWhiteSpace(orderKind))
        {
            requestPath += "&orderKind=" + Uri.EscapeDataString(orderKind.Trim());
        }

        using var response = Send(httpClient => httpClient.GetAsync(requestPath).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var history = response.Content.ReadFromJsonAsync<ProductOrderHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult();
        // The returned order is checked again against the normalized id, ignoring case, so a
        // server that ignores the orderId filter cannot yield some other order.
        return ProductOrderDefaults.NormalizeHistory(history)
            .Orders
            .FirstOrDefault(order => string.Equals(order.OrderId, normalizedOrderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Loads the newest orders first. limit is clamped to 1..5000, so 0 becomes 1 and 10000 becomes
    /// 5000.
    /// </summary>
    public ProductOrderHistorySnapshot LoadRecentProductOrderHistory(int limit = 1000, DateTime? orderedSinceUtc = null)
    {
        var boundedLimit = Math.Clamp(limit, 1, 5000);
        var requestUri = $"api/product-orders?newestFirst=true&limit={boundedLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        if (orderedSinceUtc.HasValue)
        {
            requestUri += "&orderedSinceUtc=" + FormatUtcQueryValue(orderedSinceUtc.Value);
        }

        using var response = Send(httpClient => httpClient.GetAsync(requestUri).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return ProductOrderDefaults.NormalizeHistory(
            response.Content.ReadFromJsonAsync<ProductOrderHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Like LoadRecentProductOrderHistory, but it adds status=active and caps limit at 1000 instead
    /// of 5000.
    /// </summary>
    public ProductOrderHistorySnapshot LoadActiveProductOrderHistory(int limit = 1000, DateTime? orderedSinceUtc = null)
    {
        var boundedLimit = Math.Clamp(limit, 1, 1000);
        var requestUri = $"api/product-orders?status=active&newestFirst=true&limit={boundedLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        if (orderedSinceUtc.HasValue)
        {
            requestUri += "&orderedSinceUtc=" + FormatUtcQueryValue(orderedSinceUtc.Value);
        }

        using var response = Send(httpClient => httpClient.GetAsync(requestUri).GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return ProductOrderDefaults.NormalizeHistory(
            response.Content.ReadFromJsonAsync<ProductOrderHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Converts to UTC, then formats in the round-trip "O" pattern with the invariant culture. A
    /// Kind of Local or Unspecified is treated as local time by ToUniversalTime. Escaping turns the
    /// colons and any '+' into percent codes, so the value survives the query string.
    /// </summary>
    private static string FormatUtcQueryValue(DateTime utc)
    {
        return Uri.EscapeDataString(utc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reports one click for a product. Returns false without sending when the id is blank after
    /// normalization. Otherwise it returns whether the status code was a success rather than
    /// throwing on an error status.
    /// </summary>
    public bool RecordProductClick(string productId)
    {
        var normalizedProductId = InputSecurity.NormalizeIdentifier(productId);
        if (string.IsNullOrWhiteSpace(normalizedProductId))
        {
            return false;
        }

        // This call passes a five-second timeout and false as the third Send argument, unlike the
        // default form of Send used by the order loaders.
        using var response = Send(
            httpClient => httpClient.PostAsJsonAsync("api/product-catalog/stats/click", new ProductClickRequest(normalizedProductId), SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(5),
            false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Saves a review for an order and returns the order history snapshot the server sends back,
    /// after normalizing it.
    /// </summary>
    public ProductOrderHistorySnapshot SaveProductReview(string orderId, ProductReviewSaveRequest request)
    {
        var normalizedOrderId = InputSecurity.NormalizeIdentifier(orderId);
        if (string.IsNullOrWhiteSpace(normalizedOrderId))
        {
            // A blank order id is a caller error and throws before any request is made.
            throw new InvalidOperationException("리뷰를 저장할 주문번호가 없습니다.");
        }

        // Each field is rebuilt through its normalizer before sending. The product name and author
        // name are limited to 120 characters. The rich-text body is allowed up to 6 * 1024 * 1024
        // = 6,291,456 characters. The rating is clamped to 1..5, so 0 is sent as 1 and 7 as 5.
        var normalizedRequest = new ProductReviewSaveRequest(
            InputSecurity.NormalizeIdentifier(request.ProductId),
            InputSecurity.NormalizePlainText(request.ProductName, 120),
            InputSecurity.NormalizePlainText(request.AuthorName, 120),
            InputSecurity.NormalizeRichTextPayload(request.Body, maxCharacters: 6 * 1024 * 1024),
            Math.Clamp(request.Rating, 1, 5));
        var requestPath = $"api/product-orders/{Uri.EscapeDataString(normalizedOrderId)}/reviews";
        using var response = Send(httpClient => httpClient.PostAsJsonAsync(requestPath, normalizedRequest, SerializerOptions).GetAwaiter().GetResult());
        if (!response.IsSuccessStatusCode)
        {
            // On failure the response body is read and passed to CreateServerErrorMessage together
            // with the numeric status, so the thrown message can carry the server's own error
            // text.
            var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(
                CreateServerErrorMessage(
                    $"리뷰 저장 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                    errorText));
        }

        var saved = response.Content.ReadFromJsonAsync<ProductOrderHistorySnapshot>(SerializerOptions).GetAwaiter().GetResult();
        return ProductOrderDefaults.NormalizeHistory(saved);
    }

    /// <summary>
    /// Returns the live response without disposing it, so the caller owns it and must dispose it to
    /// close the stream. ResponseHeadersRead makes the call return once headers arrive, and the
    /// body is then read as it streams.
    /// </summary>
    public HttpResponseMessage OpenLockCctvStream(CancellationToken cancellationToken)
    {
        return Send(httpClient =>
        {
            // The request message is disposed when the lambda returns; the response it produced
            // stays open.
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/cctv/lock-screen-camera/stream");
            return httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).GetAwaiter().GetResult();
        }, TimeSpan.FromSeconds(10), false);
    }

    /// <summary>
    /// If the server returns an empty JSON body (null), a fallback snapshot is built with its flag
    /// false, empty strings, and 1 and 80 as its numeric fields.
    /// </summary>
    public CounterLockCctvSettingsSnapshot LoadCounterLockCctvSettings()
    {
        using var response = Send(httpClient => httpClient.GetAsync("api/cctv/lock-screen-camera").GetAwaiter().GetResult(), TimeSpan.FromSeconds(15));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CounterLockCctvSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new CounterLockCctvSettingsSnapshot(false, string.Empty, 1, 80, string.Empty, string.Empty);
    }

    /// <summary>
    /// Sends the settings with PUT and returns the server's version, or the input unchanged if the
    /// body deserializes to null.
    /// </summary>
    public CounterLockCctvSettingsSnapshot SaveCounterLockCctvSettings(CounterLockCctvSettingsSnapshot settings)
    {
        using var response = Send(httpClient => httpClient.PutAsJsonAsync("api/cctv/lock-screen-camera", settings, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromSeconds(15));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CounterLockCctvSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? settings;
    }

    public CctvIntegrationSettingsSnapshot LoadCctvIntegrationSettings()
    {
        using var response = Send(httpClient => httpClient.GetAsync("api/cctv/settings").GetAwaiter().GetResult(), TimeSpan.FromSeconds(10));
        EnsureCctvApiSuccess(response);
        return CctvIntegrationDefaults.Normalize(response.Content.ReadFromJsonAsync<CctvIntegrationSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Normalizes before sending so the server gets cleaned values. It normalizes the reply again,
    /// so callers get normalized settings whatever the server returns.
    /// </summary>
    public CctvIntegrationSettingsSnapshot SaveCctvIntegrationSettings(CctvIntegrationSettingsSnapshot settings)
    {
        var normalized = CctvIntegrationDefaults.Normalize(settings);
        using var response = Send(httpClient => httpClient.PutAsJsonAsync("api/cctv/settings", normalized, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromSeconds(15));
        EnsureCctvApiSuccess(response);
        return CctvIntegrationDefaults.Normalize(response.Content.ReadFromJsonAsync<CctvIntegrationSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult());
    }

    /// <summary>
    /// A null body maps to CctvIntegrationStatusSnapshot.Offline rather than null.
    /// </summary>
    public CctvIntegrationStatusSnapshot LoadCctvIntegrationStatus()
    {
        using var response = Send(httpClient => httpClient.GetAsync("api/cctv/integration/status").GetAwaiter().GetResult(), TimeSpan.FromSeconds(8));
        EnsureCctvApiSuccess(response);
        return response.Content.ReadFromJsonAsync<CctvIntegrationStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? CctvIntegrationStatusSnapshot.Offline;
    }

    /// <summary>
    /// Posts this client's integration status and returns the server's echo, or the posted status
    /// when the body is null.
    /// </summary>
    public CctvIntegrationStatusSnapshot ReportCctvIntegrationStatus(CctvIntegrationStatusSnapshot status)
    {
        using var response = Send(httpClient => httpClient.PostAsJsonAsync("api/cctv/integration/status", status, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromSeconds(8));
        EnsureCctvApiSuccess(response);
        return response.Content.ReadFromJsonAsync<CctvIntegrationStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? status;
    }

    public IReadOnlyList<CctvAlarmEventSnapshot> LoadCctvAlarmEvents(CctvAlarmEventQuery? query = null)
    {
        // Without a query, every filter is empty, take is 100 and the acknowledged filter is
        // empty.
        var requestQuery = query ?? new CctvAlarmEventQuery(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 100, string.Empty);
        // Every parameter is always sent, even when empty; null filters become empty values. take
        // is clamped to 1..5000, and the acknowledged value goes through
        // CctvAcknowledgeFilters.Normalize first.
        var requestUri = $"api/cctv/events?fromUtc={Uri.EscapeDataString(requestQuery.FromUtc ?? string.Empty)}&toUtc={Uri.EscapeDataString(requestQuery.ToUtc ?? string.Empty)}&deviceId={Uri.EscapeDataString(requestQuery.DeviceId ?? string.Empty)}&alarmKind={Uri.EscapeDataString(requestQuery.AlarmKind ?? string.Empty)}&triggerKind={Uri.EscapeDataString(requestQuery.TriggerKind ?? string.Empty)}&take={Math.Clamp(requestQuery.Take, 1, 5000).ToString(System.Globalization.CultureInfo.InvariantCulture)}&acknowledged={Uri.EscapeDataString(CctvAcknowledgeFilters.Normalize(requestQuery.Acknowledged))}";
        using var response = Send(httpClient => httpClient.GetAsync(requestUri).GetAwaiter().GetResult(), TimeSpan.FromSeconds(15));
        EnsureCctvApiSuccess(response);
        // A null body becomes an empty list, and each event goes through NormalizeEvent.
        return (response.Content.ReadFromJsonAsync<List<CctvAlarmEventSnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? [])
            .Select(CctvIntegrationDefaults.NormalizeEvent)
            .ToList();
    }

    /// <summary>
    /// Normalizes the event before posting, and returns the server's copy or, if that is null, the
    /// normalized input.
    /// </summary>
    public CctvAlarmEventSnapshot CreateCctvAlarmEvent(CctvAlarmEventSnapshot item)
    {
        var normalized = CctvIntegrationDefaults.NormalizeEvent(item);
        using var response = Send(httpClient => httpClient.PostAsJsonAsync("api/cctv/events", normalized, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromSeconds(12));
        EnsureCctvApiSuccess(response);
        return response.Content.ReadFromJsonAsync<CctvAlarmEventSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? normalized;
    }

    /// <summary>
    /// Uploads an event's thumbnail and/or video as multipart form data. The errorMessage field is
    /// always included, and null becomes empty. A path that is blank or does not exist is skipped
    /// silently, so a call with neither file still sends only errorMessage.
    /// </summary>
    public CctvAlarmEventSnapshot UploadCctvAlarmEventMedia(string eventId, string thumbnailPath, string videoPath, string errorMessage = "")
    {
        var normalizedEventId = InputSecurity.NormalizeIdentifier(eventId, 120);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(errorMessage ?? string.Empty), "errorMessage");
        if (!string.IsNullOrWhiteSpace(thumbnailPath) && File.Exists(thumbnailPath))
        {
            // The file stream is handed to StreamContent, which is added to the form; disposing
            // the form at the end of the method releases the files.
            var content = new StreamContent(new FileStream(thumbnailPath, FileMode.Open, FileAccess.Read, FileShare.Read));
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            form.Add(content, "thumbnail", "thumbnail.jpg");
        }

        if (!string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath))
        {
            var content = new StreamContent(new FileStream(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read));
            content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
            form.Add(content, "video", "clip.mp4");
        }

        // The five-minute timeout allows for large video uploads.
        using var response = Send(
            httpClient => httpClient.PutAsync($"api/cctv/events/{Uri.EscapeDataString(normalizedEventId)}/media", form).GetAwaiter().GetResult(),
            TimeSpan.FromMinutes(5));
        EnsureCctvApiSuccess(response);
        // Unlike the create call, an empty reply here throws, since there is no local event to
        // fall back on.
        return response.Content.ReadFromJsonAsync<CctvAlarmEventSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB server returned an empty CCTV media response.");
    }

    /// <summary>
    /// Marks the event as failed on the server. The reply is returned as is, without
    /// NormalizeEvent, and a null reply throws.
    /// </summary>
    public CctvAlarmEventSnapshot MarkCctvAlarmEventFailed(string eventId, string errorMessage)
    {
        var normalizedEventId = InputSecurity.NormalizeIdentifier(eventId, 120);
        using var response = Send(
            httpClient => httpClient.PostAsJsonAsync($"api/cctv/events/{Uri.EscapeDataString(normalizedEventId)}/failed", new { ErrorMessage = errorMessage ?? string.Empty }, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(12));
        EnsureCctvApiSuccess(response);
        return response.Content.ReadFromJsonAsync<CctvAlarmEventSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB server returned an empty CCTV failure response.");
    }

    /// <summary>
    /// Sets or clears the acknowledged flag and returns the normalized event; a null reply throws.
    /// </summary>
    public CctvAlarmEventSnapshot AcknowledgeCctvAlarmEvent(string eventId, bool isAcknowledged)
    {
        var normalizedEventId = InputSecurity.NormalizeIdentifier(eventId, 120);
        using var response = Send(
            httpClient => httpClient.PostAsJsonAsync($"api/cctv/events/{Uri.EscapeDataString(normalizedEventId)}/acknowledge", new { IsAcknowledged = isAcknowledged }, SerializerOptions).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(12));
        EnsureCctvApiSuccess(response);
        return CctvIntegrationDefaults.NormalizeEvent(
            response.Content.ReadFromJsonAsync<CctvAlarmEventSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB server returned an empty CCTV acknowledge response."));
    }

    /// <summary>
    /// Downloads with a 30-second timeout; the video download gets five minutes.
    /// </summary>
    public void DownloadCctvAlarmEventThumbnail(string eventId, string destinationPath)
    {
        DownloadCctvAlarmEventMedia(eventId, "thumbnail", destinationPath, TimeSpan.FromSeconds(30));
    }

    public void DownloadCctvAlarmEventVideo(string eventId, string destinationPath)
    {
        DownloadCctvAlarmEventMedia(eventId, "video", destinationPath, TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// mediaName becomes the last path segment, such as thumbnail or video. The body is streamed to
    /// disk rather than buffered in memory.
    /// </summary>
    private void DownloadCctvAlarmEventMedia(string eventId, string mediaName, string destinationPath, TimeSpan timeout)
    {
        var normalizedEventId = InputSecurity.NormalizeIdentifier(eventId, 120);
        var requestUri = $"api/cctv/events/{Uri.EscapeDataString(normalizedEventId)}/{mediaName}";
        using var response = Send(
            httpClient => httpClient.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult(),
            timeout);
        EnsureCctvApiSuccess(response);

        // Creates missing parent folders. A bare file name has no directory part, and then nothing
        // is created.
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing to a side file and moving it into place only when the copy finishes means a
        // failed download never leaves a truncated file at destinationPath.
        var temporaryPath = destinationPath + ".download";
        try
        {
            using (var source = response.Content.ReadAsStream())
            using (var target = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
            {
                source.CopyTo(target, 128 * 1024);
                // Flush(true) asks the OS to write the data to disk before the move, not just to
                // drain the stream's buffer.
                target.Flush(true);
            }
            // Overwrites any existing file at the destination.
            File.Move(temporaryPath, destinationPath, true);
        }
        finally
        {
            // Runs on success and on failure; after a successful move the temporary path no longer
            // exists.
            TryDeletePartialCctvClip(temporaryPath);
        }
    }

    /// <summary>
    /// Turns a 404 into an InvalidOperationException with one of two messages, and lets
    /// EnsureSuccessStatusCode handle every other status.
    /// </summary>
    private static void EnsureCctvApiSuccess(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            var body = string.Empty;
            try
            {
                // Failures while reading the body are swallowed so that the 404 handling below
                // still throws its own message.
                body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? string.Empty;
            }
            catch
            {
            }

            // A body that contains an "error" key gives a message that the requested CCTV record
            // was not found and may have been removed after its retention period. Any other 404
            // body gives CctvServerUpgradeRequiredMessage.
            throw new InvalidOperationException(
                body.Contains("\"error\"", StringComparison.OrdinalIgnoreCase)
                    ? "요청한 CCTV 기록을 찾을 수 없습니다. 보존 기간이 지나 정리되었을 수 있습니다."
                    : CctvServerUpgradeRequiredMessage);
        }

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Fetches clips for several orders in one request. A null sequence is treated as empty. Ids
    /// are normalized, blanks are dropped and duplicates are removed ignoring case, so ["A1", "a1",
    /// " "] yields the single id "A1".
    /// </summary>
    public IReadOnlyList<CctvClipSnapshot> LoadCctvClips(IEnumerable<string> orderIds)
    {
        var normalizedOrderIds = (orderIds ?? Array.Empty<string>())
            .Select(orderId => InputSecurity.NormalizeIdentifier(orderId, 120))
            .Where(orderId => !string.IsNullOrWhiteSpace(orderId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Returns an empty list without contacting the server when no usable id remains.
        if (normalizedOrderIds.Count == 0)
        {
            return Array.Empty<CctvClipSnapshot>();
        }

        // Ids are joined with commas and the whole list is escaped, so the commas go out as %2C.
        var query = Uri.EscapeDataString(string.Join(",", normalizedOrderIds));
        using var response = Send(httpClient => httpClient.GetAsync($"api/cctv/clips?orderIds={query}").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        var clips = response.Content.ReadFromJsonAsync<List<CctvClipSnapshot>>(SerializerOptions).GetAwaiter().GetResult();
        // Clips whose ClipId is blank after NormalizeClip are discarded.
        return (clips ?? [])
            .Select(CctvClipDefaults.NormalizeClip)
            .Where(clip => !string.IsNullOrWhiteSpace(clip.ClipId))
            .ToList();
    }

    /// <summary>
    /// Blocking wrapper over DownloadCctvClipAsync. progressChanged is passed through unchanged;
    /// its second argument is a nullable long.
    /// </summary>
    public void DownloadCctvClip(string clipId, string destinationPath, Action<long, long?>? progressChanged = null)
    {
        DownloadCctvClipAsync(clipId, destinationPath, progressChanged).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Downloads by the snapshot's ClipId; the rest of the snapshot is not used.
    /// </summary>
    public void DownloadCctvClip(CctvClipSnapshot clip, string destinationPath, Action<long, long?>? progressChanged = null)
    {
        DownloadCctvClip(clip.ClipId, destinationPath, progressChanged);
    }
}

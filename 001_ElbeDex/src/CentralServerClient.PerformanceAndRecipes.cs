/*
 * Splits per-seat game performance counters into size-limited upload batches, and talks to the
 * central server over HTTP for game performance, image notices and store recipes. Most calls run
 * synchronously by blocking on async HttpClient calls. Store calls take the store ID from the
 * client's own profile. Image notice requests walk the endpoint list themselves, skipping
 * endpoints that are cooling down and marking each as available or unavailable, while the other
 * calls go through the shared Send helper. Recipe and thumbnail methods turn HTTP statuses, and
 * the exception types they catch, into outcome records that carry a user-facing message or status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ElbeDex;

/// <summary>
/// 매장 로컬 서버에서 중앙서버로 데이터를 보내고 받는 클라이언트입니다.
/// </summary>
public sealed partial class CentralServerClient
{
    /// <summary>
    /// 좌석별 코어 카운터를 커서 위치부터 돌아가며 골라, 바이트 예산과 512개 한도 안에 드는 한 배치를 만듭니다.
    /// </summary>
    public static GamePerformanceUploadBatch PrepareGamePerformanceUpload(
        IReadOnlyList<SeatGamePerformance> seats,
        int cursor)
    {
        // Flattens at most 1000 seats and 64 counters per seat into one list of (PC number,
        // counter) pairs, and the cursor indexes into this flattened list.
        var all = seats
            .Take(1000)
            .SelectMany(s => s.Counters.Take(64).Select(c => (PcNumber: s.PcNumber, Counter: c)))
            .ToArray();
        if (all.Length == 0)
            return new GamePerformanceUploadBatch([], 0, 2);
        // Normalizes any cursor, including negative or past-the-end values, into 0..Length-1. With
        // 10 items, cursor 25 gives 5 and cursor -3 gives (-3 + 10) % 10 = 7.
        var offset = (int)(((long)cursor % all.Length) + all.Length) % all.Length;
        var count = 0;
        var itemsInBatch = 0;
        // encodedBytes tracks the estimated UTF-8 size of the batch and starts at 2, the same
        // value the empty batch reports.
        var encodedBytes = 2;
        var byPc = new Dictionary<string, List<GamePerformanceCounter>>(StringComparer.Ordinal);
        // count walks the window from offset and is capped at the list length, so no pair is
        // visited twice in one batch. itemsInBatch counts only accepted counters, and both limits
        // stop at 512.
        while (count < Math.Min(512, all.Length) && itemsInBatch < 512)
        {
            var candidate = all[(offset + count) % all.Length];
            var counterBytes = JsonSerializer.SerializeToUtf8Bytes(candidate.Counter, SerializerOptions).Length;
            var pcKnown = byPc.TryGetValue(candidate.PcNumber, out var pcCounters);
            // A counter for a PC already in the batch costs its own JSON size plus 1 separator
            // byte. The first counter of a new PC also pays for serializing an empty
            // SeatGamePerformance for that PC, plus 1 separator byte when other PCs are already
            // present.
            var increment = counterBytes + (pcKnown ? 1 :
                JsonSerializer.SerializeToUtf8Bytes(
                    new SeatGamePerformance(candidate.PcNumber, Array.Empty<GamePerformanceCounter>()),
                    SerializerOptions).Length + (byPc.Count > 0 ? 1 : 0));
            // When the increment does not fit in the remaining budget, a non-empty batch ends here
            // and the next batch starts with this pair. If nothing has been accepted yet, the pair
            // could not fit even as the first item of any batch, so it is skipped by advancing
            // count without adding it.
            if (increment > GamePerformanceUploadByteBudget - encodedBytes)
            {
                if (itemsInBatch > 0) break;
                count++;
                continue;
            }
            if (!pcKnown)
            {
                pcCounters = [];
                byPc.Add(candidate.PcNumber, pcCounters);
            }
            pcCounters!.Add(candidate.Counter);
            encodedBytes += increment;
            count++;
            itemsInBatch++;
        }
        // The returned cursor is where the next call resumes. With 10 pairs, offset 7 and 4 pairs
        // visited, it is (7 + 4) % 10 = 1. When the whole list fits, count equals the length and
        // the cursor returns to the offset.
        return new GamePerformanceUploadBatch(
            byPc.Select(pair => new SeatGamePerformance(pair.Key, pair.Value)).ToArray(),
            (offset + count) % all.Length,
            encodedBytes);
    }

    /// <summary>
    /// Posts the seat list as JSON under the store ID from this client's own profile; the profile
    /// argument is only used to resolve the authentication token. A non-success status throws
    /// HttpRequestException through EnsureSuccessStatusCode.
    /// </summary>
    public void SendGamePerformance(IReadOnlyList<SeatGamePerformance> seats, LocalServerConnectionProfile profile)
    {
        var storeId = _profile.StoreId;
        using var response = Send(client =>
        {
            // Removing the store header before adding it keeps a single value on the client's
            // default headers, since Add appends rather than replaces.
            client.DefaultRequestHeaders.Remove("X-PcCafe-Store-Id");
            client.DefaultRequestHeaders.Add("X-PcCafe-Store-Id", storeId);
            return client.PostAsJsonAsync($"api/stores/{Uri.EscapeDataString(storeId)}/game-performance", seats, SerializerOptions).GetAwaiter().GetResult();
        }, StandardTimeout, true, ResolveStoreAuthenticationToken(profile));
        response.EnsureSuccessStatusCode();
    }

    public ImageNoticeManifestFetch LoadImageNoticeManifest(LocalServerConnectionProfile localServerProfile, string knownVersion)
    {
        var storeAuth = ResolveStoreAuthenticationToken(localServerProfile);
        // Without an enabled connection, a store ID or a token, the result is NotConfigured and no
        // request is sent.
        if (!IsEnabled || string.IsNullOrWhiteSpace(_profile.StoreId) || string.IsNullOrWhiteSpace(storeAuth))
        {
            return new ImageNoticeManifestFetch(ImageNoticeFetchKind.NotConfigured, string.Empty, string.Empty);
        }

        var path = $"api/stores/{Uri.EscapeDataString(_profile.StoreId)}/image-notice";
        // A known version becomes an If-None-Match value so the server can answer 304. The
        // manifest body is limited to 262144 bytes.
        var ifNoneMatch = string.IsNullOrWhiteSpace(knownVersion) ? null : ImageNoticeTransport.FormatETag(knownVersion.Trim());
        var (status, body, eTag) = SendImageNoticeRequest(
            path,
            ifNoneMatch,
            storeAuth,
            262144L,
            ImageNoticeManifestBodyTimeout);

        // 200 decodes the manifest and keeps the ETag, and 304 keeps only the ETag. 404 maps to
        // NotSupported, 401 and 403 map to NotAllowed, and every other status throws.
        return status switch
        {
            System.Net.HttpStatusCode.OK => new ImageNoticeManifestFetch(
                ImageNoticeFetchKind.Manifest,
                ImageNoticeTransport.DecodeManifest(body),
                eTag),
            System.Net.HttpStatusCode.NotModified => new ImageNoticeManifestFetch(ImageNoticeFetchKind.NotModified, string.Empty, eTag),
            System.Net.HttpStatusCode.NotFound => new ImageNoticeManifestFetch(ImageNoticeFetchKind.NotSupported, string.Empty, string.Empty),
            System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => new ImageNoticeManifestFetch(ImageNoticeFetchKind.NotAllowed, string.Empty, string.Empty),
            _ => throw ImageNoticeTransport.StatusFailure(status, "중앙서버 이미지 공지 매니페스트"),
        };
    }

    public byte[] DownloadImageNoticeFile(LocalServerConnectionProfile localServerProfile, ImageNoticeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The file name is placed in the URL path without escaping, so it has to pass
        // ImageNoticeFileNames.IsValid first.
        if (!ImageNoticeFileNames.IsValid(item.File))
        {
            throw new ArgumentException("이미지 공지 파일 이름이 올바르지 않습니다.", nameof(item));
        }

        var storeAuth = ResolveStoreAuthenticationToken(localServerProfile);
        if (!IsEnabled || string.IsNullOrWhiteSpace(_profile.StoreId) || string.IsNullOrWhiteSpace(storeAuth))
        {
            throw new InvalidOperationException("중앙서버 연동이 꺼져 있어 이미지 공지 파일을 받을 수 없습니다.");
        }

        var path = $"api/stores/{Uri.EscapeDataString(_profile.StoreId)}/image-notice/files/{item.File}";
        // The declared size, clamped to 1..10485760, becomes the body limit: a size of 0 allows 1
        // byte, and a 50 MB size allows 10485760 bytes. No If-None-Match is sent, so any status
        // other than 200 throws below.
        var (status, body, _) = SendImageNoticeRequest(
            path,
            null,
            storeAuth,
            Math.Clamp(item.Size, 1L, 10485760L),
            ImageNoticeFileBodyTimeout);
        if (status != System.Net.HttpStatusCode.OK)
        {
            throw ImageNoticeTransport.StatusFailure(status, "중앙서버 이미지 공지 파일");
        }

        return body;
    }

    /// <summary>
    /// Tries each endpoint that is not cooling down, in BuildEndpointList order, and returns the
    /// first response received. Only connection failures move on to the next endpoint; any other
    /// exception leaves the method.
    /// </summary>
    private (System.Net.HttpStatusCode Status, byte[] Body, string ETag) SendImageNoticeRequest(
        string path,
        string? ifNoneMatch,
        string storeToken,
        long maxBodyBytes,
        TimeSpan bodyTimeout)
    {
        Exception? lastConnectionFailure = null;
        foreach (var endpoint in BuildEndpointList().Where(candidate => !IsEndpointCoolingDown(candidate)))
        {
            using var client = CreateHttpClient(endpoint, ImageNoticeHeaderTimeout, storeToken);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, path);
                if (ifNoneMatch is not null)
                    request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
                // Reading only the headers first lets the status and ETag come back under the
                // header timeout. The body is then read separately under its own timeout and byte
                // limit.
                using var response = client.Send(request, HttpCompletionOption.ResponseHeadersRead);
                // An endpoint counts as available once it sends any response, including an error
                // status.
                MarkEndpointAvailable(endpoint);
                var eTag = response.Headers.ETag?.ToString() ?? string.Empty;
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    return (response.StatusCode, Array.Empty<byte>(), eTag);
                }

                // A declared Content-Length above the limit is rejected before any of the body is
                // read. ReadBounded then receives the same limit and the body timeout token.
                ImageNoticeTransport.EnsureDeclaredLengthWithin(response.Content.Headers.ContentLength, maxBodyBytes);
                // The body timeout starts here, after the headers have arrived.
                using var readCts = new CancellationTokenSource(bodyTimeout);
                using var body = response.Content.ReadAsStream(readCts.Token);
                return (System.Net.HttpStatusCode.OK, ImageNoticeTransport.ReadBounded(body, maxBodyBytes, readCts.Token), eTag);
            }
            catch (Exception ex) when (IsConnectionFailure(ex))
            {
                lastConnectionFailure = ex;
                MarkEndpointUnavailable(endpoint);
                continue;
            }
        }

        // Reached when every tried endpoint failed to connect. When no endpoint was tried at all,
        // the inner exception is null.
        throw new InvalidOperationException("중앙서버에 연결할 수 없습니다. 중앙서버가 꺼져 있어도 매장 운영은 계속 가능합니다.", lastConnectionFailure);
    }

    /// <summary>
    /// Returns one of three outcomes: a registered result, a conflict naming the existing recipe,
    /// or a message. The message is empty in the first two cases.
    /// </summary>
    public CounterRecipeRegisterOutcome RegisterMyRecipe(CounterRecipeRegisterRequest request)
    {
        var storeId = (_profile.StoreId ?? string.Empty).Trim();
        if (storeId.Length == 0 || !HasCentralAuthenticationToken(null))
        {
            return new CounterRecipeRegisterOutcome(null, null,
                "중앙서버에 연결된 매장이 없습니다. 카운터를 매장 계정으로 다시 로그인해 주세요.");
        }

        try
        {
            using var response = Send(client =>
                client.PostAsJsonAsync(
                    $"api/stores/{Uri.EscapeDataString(storeId)}/my-recipes/from-counter",
                    request, SerializerOptions).GetAwaiter().GetResult(),
                RecipeRegisterTimeout, true, null);
            if (response.IsSuccessStatusCode)
            {
                var registered = response.Content.ReadFromJsonAsync<CounterRecipeRegisterResult>(SerializerOptions).GetAwaiter().GetResult();
                return registered is null
                    ? new CounterRecipeRegisterOutcome(null, null, "중앙서버가 결과를 주지 않았습니다. 잠시 후 다시 시도해 주세요.")
                    : new CounterRecipeRegisterOutcome(registered, null, string.Empty);
            }

            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // 같은 카운터 항목이 이미 이 매장 레시피로 등록되어 있으면 기존 레시피를 알려 줍니다.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // A 409 whose body has no positive RecipeId falls through to the generic message
                // below.
                var conflict = TryRead<CounterRecipeConflict>(body);
                if (conflict is not null && conflict.RecipeId > 0)
                    return new CounterRecipeRegisterOutcome(null, conflict, string.Empty);
            }

            var detail = TryReadError(body);
            // 401 and 403 ask for a new store login, and 413 asks for fewer or smaller photos.
            // Other statuses use the server's error text, or the numeric status when that text is
            // empty.
            var message = response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden =>
                    "이 매장으로 등록할 권한이 없습니다. 카운터를 매장 계정으로 다시 로그인해 주세요.",
                System.Net.HttpStatusCode.RequestEntityTooLarge =>
                    "사진이 너무 많거나 큽니다. 레시피 사진을 줄여 주세요.",
                _ => detail.Length > 0 ? detail : $"중앙서버가 등록을 받지 못했습니다. ({(int)response.StatusCode})",
            };
            return new CounterRecipeRegisterOutcome(null, null, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // Caught transport, timeout and JSON failures, including an unreadable success body,
            // all yield the same connection message.
            return new CounterRecipeRegisterOutcome(null, null, "중앙서버에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
        }
    }

    /// <summary>
    /// Fetches the store's recipe list with linked=1. On success it returns items, linked stores
    /// and a truncation flag; otherwise it returns an error kind, a message and a diagnostic string
    /// as the last argument.
    /// </summary>
    public MyRecipeListOutcome LoadMyRecipes()
    {
        var storeId = (_profile.StoreId ?? string.Empty).Trim();
        if (storeId.Length == 0 || !HasCentralAuthenticationToken(null))
        {
            return new MyRecipeListOutcome(
                Array.Empty<MyRecipeStoreListItem>(),
                "중앙서버에 연결된 매장이 없습니다. 카운터를 매장 계정으로 다시 로그인해 주세요.",
                MyRecipeListErrorKinds.Unauthorized, string.Empty, 0, null, false,
                $"store={storeId}; profile=missing-store-or-token");
        }

        // status stays 0 when an exception is thrown before any response arrives, and both the
        // error message and the diagnostic report that 0.
        var status = 0;
        try
        {
            using var response = Send(client =>
                client.GetAsync(
                    $"api/stores/{Uri.EscapeDataString(storeId)}/my-recipes?linked=1")
                    .GetAwaiter().GetResult(),
                MyRecipeListTimeout, true, null);
            status = (int)response.StatusCode;
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                // An empty body, or a body without Items, is reported as Invalid rather than as an
                // empty list.
                var parsed = string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<MyRecipeStoreList>(body, SerializerOptions);
                if (parsed?.Items is null)
                {
                    return new MyRecipeListOutcome(
                        Array.Empty<MyRecipeStoreListItem>(),
                        MyRecipeListErrors.Message(MyRecipeListErrorKinds.Invalid, status, string.Empty),
                        MyRecipeListErrorKinds.Invalid, string.Empty, status, null, false,
                        $"store={storeId}; status={status}; body={(parsed is null ? "empty" : "no-items")}");
                }
                // Items that are null or have a RecipeId of 0 or less are dropped.
                var items = parsed.Items.Where(item => item is not null && item.RecipeId > 0L).ToList();
                // Linked stores are deduplicated by trimmed ID, ignoring case, and the first entry
                // wins: " S1" followed by "s1" becomes one store with ID "S1" and a trimmed name.
                // The list is then cut to MyRecipeMaxLinkedStores.
                var stores = (parsed.Stores ?? Array.Empty<MyRecipeStoreRef>())
                    .Where(store => store is not null && !string.IsNullOrWhiteSpace(store.StoreId))
                    .GroupBy(store => store.StoreId.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First() with
                    {
                        StoreId = group.Key,
                        StoreName = (group.First().StoreName ?? string.Empty).Trim(),
                    })
                    .Take(MyRecipeMaxLinkedStores)
                    .ToList();
                return new MyRecipeListOutcome(items, string.Empty, MyRecipeListErrorKinds.None, string.Empty, status, stores, parsed.Truncated, string.Empty);
            }

            var kind = MyRecipeListErrors.FromStatus(response.StatusCode);
            var detail = TryReadError(body);
            return new MyRecipeListOutcome(
                Array.Empty<MyRecipeStoreListItem>(),
                MyRecipeListErrors.Message(kind, status, detail),
                kind, detail, status, null, false,
                $"store={storeId}; status={status}; kind={kind}; error={detail}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException or NotSupportedException)
        {
            // The exception picks the error kind. The diagnostic adds its type and message, plus
            // the inner exception when there is one.
            var kind = MyRecipeListErrors.FromException(ex);
            return new MyRecipeListOutcome(
                Array.Empty<MyRecipeStoreListItem>(),
                MyRecipeListErrors.Message(kind, status, string.Empty),
                kind, string.Empty, status, null, false,
                $"store={storeId}; status={status}; kind={kind}; type={ex.GetType().Name}; message={ex.Message}" +
                (ex.InnerException is null ? string.Empty : $"; inner={ex.InnerException.GetType().Name}: {ex.InnerException.Message}"));
        }
    }

    /// <summary>
    /// Returns null for every outcome other than Ok, which drops the status and any retry delay.
    /// </summary>
    public byte[]? DownloadMyRecipeThumbnail(long recipeId) => LoadMyRecipeThumbnail(recipeId).Bytes;

    public MyRecipeThumbnailOutcome LoadMyRecipeThumbnail(long recipeId)
    {
        var storeId = (_profile.StoreId ?? string.Empty).Trim();
        // A missing store ID or a non-positive recipe ID is reported as Missing without sending a
        // request.
        if (storeId.Length == 0 || recipeId <= 0) return new MyRecipeThumbnailOutcome(null, MyRecipeThumbnailStatus.Missing, default);
        try
        {
            using var response = Send(client =>
                client.GetAsync($"api/stores/{Uri.EscapeDataString(storeId)}/my-recipes/{recipeId}/thumbnail").GetAwaiter().GetResult(), StandardTimeout, true, null);
            // Failed statuses map through ThumbnailFailureStatus. Only 429 carries a Retry-After
            // delay; other failures get zero.
            if (!response.IsSuccessStatusCode)
                return new MyRecipeThumbnailOutcome(null, ThumbnailFailureStatus(response.StatusCode),
                    response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? RetryAfterOf(response) : TimeSpan.Zero);
            // A body of 3 bytes or less, one above MyRecipeThumbnailMaxBytes, or one not starting
            // with FF D8 FF is reported as Missing.
            var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // JPEG 시작 표식과 크기 한도를 확인합니다.
            return bytes.Length > 3 && bytes.Length <= MyRecipeThumbnailMaxBytes
                   && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF
                    ? new MyRecipeThumbnailOutcome(bytes, MyRecipeThumbnailStatus.Ok, default)
                    : new MyRecipeThumbnailOutcome(null, MyRecipeThumbnailStatus.Missing, default);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            // Transport, timeout and read failures are all reported as Retry.
            return new MyRecipeThumbnailOutcome(null, MyRecipeThumbnailStatus.Retry, default);
        }
    }

    /// <summary>
    /// 408 and any status of 500 or above mean Retry, 429 means RateLimited, and 2xx means Ok.
    /// Anything else, such as 404 or 403, means Missing.
    /// </summary>
    public static MyRecipeThumbnailStatus ThumbnailFailureStatus(System.Net.HttpStatusCode status) =>
        status switch
        {
            System.Net.HttpStatusCode.RequestTimeout => MyRecipeThumbnailStatus.Retry,
            System.Net.HttpStatusCode.TooManyRequests => MyRecipeThumbnailStatus.RateLimited,
            var s when (int)s >= 500 => MyRecipeThumbnailStatus.Retry,
            var s when (int)s >= 200 && (int)s < 300 => MyRecipeThumbnailStatus.Ok,
            _ => MyRecipeThumbnailStatus.Missing,
        };

    /// <summary>
    /// Reads Retry-After either as a delay or as a date. A negative delay, a past date or a missing
    /// header gives zero, and a date 30 seconds ahead gives 30 seconds.
    /// </summary>
    private static TimeSpan RetryAfterOf(HttpResponseMessage response)
    {
        var value = response.Headers.RetryAfter;
        if (value?.Delta is { } delta) return delta > TimeSpan.Zero ? delta : TimeSpan.Zero;
        if (value?.Date is { } assignment)
        {
            var elapsed = assignment - DateTimeOffset.UtcNow;
            return elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero;
        }
        return TimeSpan.Zero;
    }
}

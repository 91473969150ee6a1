/*
 * Client-side helpers for the DB server. Menu layouts and catalogue products are rebuilt as new
 * records whose images were uploaded or resolved to local files. Reward-marketing and owner
 * bank-transfer refund calls go through Send, turn a non-success status into an
 * InvalidOperationException and read JSON on success. Bank-transfer alarm readers substitute empty
 * defaults for a JSON null body. CCTV clips stream into a temporary sibling file that replaces the
 * destination only after the byte count has been checked.
 */
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    /// <summary>
    /// The suffix is appended by plain string concatenation, so the caller supplies any separating
    /// slash.
    /// </summary>
    private const string OwnerBankTransferRefundsPath = "api/mobile-owner/bank-transfer-refunds";

    /// <summary>
    /// Applies transform to every non-null layout; null input yields null.
    /// </summary>
    private static IReadOnlyList<ProductMenuLayoutSnapshot>? TransformMenuLayouts(
        IEnumerable<ProductMenuLayoutSnapshot>? layouts,
        Func<ProductMenuLayoutSnapshot, ProductMenuLayoutSnapshot> transform)
        => layouts?.Where(layout => layout is not null).Select(transform).ToArray();

    /// <summary>
    /// Uploads a layout's background, slide-product, tile and banner images so the saved layout
    /// holds server references.
    /// </summary>
    private ProductMenuLayoutSnapshot UploadMenuLayoutImages(ProductMenuLayoutSnapshot layout)
        => layout with
        {
            BackgroundImages = UploadThemeImages(layout.BackgroundImages),
            SlideProducts = UploadSlideProductImages(layout.SlideProducts),
            Tiles = TransformMenuTileImages(layout.Tiles, images => UploadThemeImages(images) ?? [])
        };

    /// <summary>
    /// Download-side counterpart of UploadMenuLayoutImages.
    /// </summary>
    private ProductMenuLayoutSnapshot MaterializeMenuLayoutImages(ProductMenuLayoutSnapshot layout)
        => layout with
        {
            BackgroundImages = MaterializeThemeImages(layout.BackgroundImages),
            SlideProducts = MaterializeSlideProductImages(layout.SlideProducts),
            Tiles = TransformMenuTileImages(layout.Tiles, images => MaterializeThemeImages(images) ?? [])
        };

    /// <summary>
    /// Resolves every image of the catalogue (product, recipe, theme, best and layout images) to a
    /// local file; an image that cannot be resolved keeps its stored fields.
    /// </summary>
    private ProductCatalogSnapshot MaterializeProductCatalogImages(ProductCatalogSnapshot catalog)
        => catalog with
        {
            Products = (catalog.Products ?? []).Select(product =>
            {
                // A null product stays null at its position rather than being dropped, unlike
                // TransformMenuLayouts, which filters null layouts out.
                if (product is null)
                {
                    return product!;
                }

                // The main image is always passed to TryMaterializeProductImage, under the
                // "product-image" label.
                var image = TryMaterializeProductImage(product.ImagePath, product.ImageFileName, product.ImageBase64, null, false, "product-image");
                // The recipe image is optional: when both its path and its base64 are blank, no
                // materialization is attempted and its stored fields are kept, with nulls turned
                // into empty strings.
                var recipe = string.IsNullOrWhiteSpace(product.RecipeImagePath) && string.IsNullOrWhiteSpace(product.RecipeImageBase64)
                    ? new ImageTransferFields(product.RecipeImagePath ?? string.Empty, product.RecipeImageFileName ?? string.Empty, product.RecipeImageBase64 ?? string.Empty, string.Empty)
                    : TryMaterializeProductImage(product.RecipeImagePath, product.RecipeImageFileName, product.RecipeImageBase64, null, false, "recipe-image");
                // The with expression builds a new record, so the catalogue passed in keeps its
                // original image fields.
                return product with
                {
                    ImagePath = image.ImagePath,
                    ImageFileName = image.ImageFileName,
                    ImageBase64 = image.ImageBase64,
                    RecipeImagePath = recipe.ImagePath,
                    RecipeImageFileName = recipe.ImageFileName,
                    RecipeImageBase64 = recipe.ImageBase64,
                    ThemeImages = MaterializeThemeImages(product.ThemeImages),
                    BestImages = MaterializeThemeImages(product.BestImages)
                };
            }).ToArray(),
            ProductMenuLayouts = TransformMenuLayouts(catalog.ProductMenuLayouts, MaterializeMenuLayoutImages),
            UnmannedProductMenuLayouts = TransformMenuLayouts(catalog.UnmannedProductMenuLayouts, MaterializeMenuLayoutImages)
        };

    /// <summary>
    /// Reward-marketing reads answer a JSON object; a failure carries the server's error text.
    /// </summary>
    private JsonObject SendRewardMarketing(Func<HttpClient, HttpResponseMessage> send)
    {
        // Sent synchronously with a 20-second timeout; the using disposes the response once the
        // body has been read or the exception thrown.
        using var response = Send(send, TimeSpan.FromSeconds(20));
        if (!response.IsSuccessStatusCode)
        {
            // A message from the server's error body wins. Without one, a 404 gets its own message
            // and every other status a message that carries the numeric code.
            throw new InvalidOperationException(ReadApiErrorMessageAndCode(response).Message
                ?? (response.StatusCode == HttpStatusCode.NotFound
                    ? "이 기능을 사용하려면 DB 서버를 최신 버전으로 업데이트해 주세요."
                    : $"게임 미션 정보를 불러오지 못했습니다. (HTTP {(int)response.StatusCode})"));
        }

        // A body that deserializes to null, such as the JSON literal null, is treated as an error
        // rather than returned.
        return response.Content.ReadFromJsonAsync<JsonObject>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("게임 미션 응답이 비어 있습니다.");
    }

    /// <summary>
    /// Owner bank-transfer refund calls go to OwnerBankTransferRefundsPath + pathSuffix with the
    /// mobile-owner device token header (12 s unless given); the body, when given, is JSON.
    /// </summary>
    private T SendOwnerBankTransferRefund<T>(
        HttpMethod method,
        string pathSuffix,
        string deviceToken,
        object? body,
        TimeSpan? timeout)
    {
        // The request message is built inside the delegate, so each endpoint that Send tries gets
        // a fresh HttpRequestMessage; one message cannot be sent twice.
        using var response = Send(client =>
        {
            using var message = new HttpRequestMessage(method, OwnerBankTransferRefundsPath + pathSuffix);
            // A null token is sent as an empty header value, so the header is always present.
            message.Headers.TryAddWithoutValidation("X-PcCafe-Mobile-Owner-Token", deviceToken ?? string.Empty);
            if (body is not null)
            {
                // A null body sends no content at all, not a JSON null.
                message.Content = JsonContent.Create(body, options: SerializerOptions);
            }

            return client.Send(message);
        }, timeout ?? TimeSpan.FromSeconds(12));
        if (!response.IsSuccessStatusCode)
        {
            // The raw error body is read as text and handed to CreateServerErrorMessage together
            // with the fallback text that carries the status code.
            var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"계좌이체 환불 요청을 처리하지 못했습니다. (HTTP {(int)response.StatusCode})",
                detail));
        }

        // As in SendRewardMarketing, a null deserialization result becomes an exception, so
        // callers never receive a null T.
        return response.Content.ReadFromJsonAsync<T>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("서버가 계좌이체 환불 정보를 돌려주지 않았습니다.");
    }

    /// <summary>
    /// These factories return the exception instead of throwing it, so callers write throw with
    /// them and the compiler sees the throw.
    /// </summary>
    private static InvalidOperationException CreateBankTransferAlarmEndpointNotFoundException()
    {
        return new InvalidOperationException(
            "현재 실행 중인 디비서버가 계좌이체 알림 API(/api/bank-transfer-alarm)를 지원하지 않습니다. 디비서버를 최신 버전으로 업데이트해 주세요.");
    }

    private static InvalidOperationException CreateBankTransferAlarmEmptyResponseException()
    {
        return new InvalidOperationException("디비서버가 계좌이체 알림 상태를 돌려주지 않았습니다.");
    }

    /// <summary>
    /// A JSON null body becomes an empty, disconnected snapshot.
    /// </summary>
    private static BankTransferAlarmSnapshot ReadBankTransferAlarmSnapshotOrDefault(HttpContent content)
    {
        // The fallback status has every flag false, empty strings, a null value and zero counts,
        // and all three lists are empty, so callers need no null checks.
        return content.ReadFromJsonAsync<BankTransferAlarmSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new BankTransferAlarmSnapshot(
                new BankTransferAlarmStatusSnapshot(false, false, false, string.Empty, string.Empty, null, 0, 0),
                Array.Empty<BankTransferAlarmNotificationSnapshot>(),
                Array.Empty<BankTransferDepositSnapshot>(),
                Array.Empty<BankTransferDepositUsageSnapshot>());
    }

    private static BankTransferAlarmSubmitResult ReadBankTransferAlarmSubmitResultOrDefault(HttpContent content)
    {
        // The fallback carries false as its first field and a message saying no result came back,
        // instead of throwing.
        return content.ReadFromJsonAsync<BankTransferAlarmSubmitResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? new BankTransferAlarmSubmitResult(false, "디비서버가 계좌이체 알림 처리 결과를 돌려주지 않았습니다.", null);
    }

    /// <summary>
    /// Streams the clip to a ".download" sibling in 128 KB chunks, reporting bytes so far and the
    /// advertised length, then moves it over destinationPath.
    /// </summary>
    private async Task DownloadCctvClipAsync(string clipId, string destinationPath, Action<long, long?>? progressChanged)
    {
        var normalizedClipId = InputSecurity.NormalizeIdentifier(clipId, 120);
        // An id that is blank after normalization is rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(normalizedClipId))
        {
            throw new ArgumentException("CCTV clip id is required.", nameof(clipId));
        }

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered in memory. The 30-minute limit covers the whole transfer, and the
        // id is URL-escaped.
        using var response = await SendAsync(
            (client, token) => client.GetAsync(
                $"api/cctv/clips/{Uri.EscapeDataString(normalizedClipId)}",
                HttpCompletionOption.ResponseHeadersRead,
                token),
            TimeSpan.FromMinutes(30)).ConfigureAwait(false);
        // The status is checked before any directory or file is created, so a failed request
        // leaves nothing on disk.
        EnsureCctvApiSuccess(response);

        var directory = Path.GetDirectoryName(destinationPath);
        // A bare file name has an empty directory part, and in that case no directory is created.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ContentLength is null when the server sends no length; progress then receives a null
        // total and the length check below is skipped.
        var expectedLength = response.Content.Headers.ContentLength;
        // Writing to a sibling path means an interrupted download never leaves a truncated file at
        // destinationPath.
        var temporaryPath = destinationPath + ".download";
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var target = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // Reads may return fewer bytes than the 131,072-byte buffer holds, so progress
                // advances by whatever each read delivered.
                var buffer = new byte[128 * 1024];
                long totalRead = 0;
                int read;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    totalRead += read;
                    // Reported after every non-empty read, with the running total; for a
                    // 300,000-byte clip the last call is (300000, 300000).
                    progressChanged?.Invoke(totalRead, expectedLength);
                }

                // Example: advertised 1,000,000 bytes but the stream ends at 600,000, so an
                // IOException is thrown and the finally block removes the partial file. A length
                // of 0 skips the check.
                if (expectedLength is > 0 && totalRead != expectedLength.Value)
                {
                    throw new IOException($"CCTV clip download ended early. Expected {expectedLength.Value:N0} bytes, got {totalRead:N0} bytes.");
                }

                // Flush(true) pushes the data to disk before the move, so the renamed file holds
                // the whole clip.
                target.Flush(true);
            }

            // Overwrite is true, so an existing file at destinationPath is replaced.
            File.Move(temporaryPath, destinationPath, true);
        }
        finally
        {
            // This also runs after a successful move; the temporary path no longer exists then, so
            // nothing is deleted.
            TryDeletePartialCctvClip(temporaryPath);
        }
    }

    /// <summary>
    /// Only IO and permission errors are swallowed, so a cleanup failure in the finally block does
    /// not replace the exception that caused it.
    /// </summary>
    private static void TryDeletePartialCctvClip(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

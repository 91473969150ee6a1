using System.Net;

namespace ElbeDex;

/// <summary>
/// Streams an update package from the central server to a file. The central server either sends
/// the package itself or redirects to the store's NAS copy; the NAS copy is fetched with the
/// header-free download client, and when that transfer fails the central copy is asked for
/// (by default the same address with source=central) after centralFallbackStarted is raised.
/// </summary>
internal static class AppUpdatePackageDownload
{
    private static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromSeconds(45);

    /// <param name="readTimeout">Longest wait for one read before the transfer counts as stalled; null = 45 s.</param>
    /// <param name="centralCopyUri">Where the central copy is asked for after a NAS failure; null = requestUri plus source=central.</param>
    /// <param name="retryAfterUnauthorized">Called on a central 401; true sends the request once more.</param>
    public static async Task DownloadAsync(
        HttpClient centralClient,
        HttpClient downloadClient,
        Uri requestUri,
        string destinationPath,
        Action<long, long?>? progressChanged,
        Action? centralFallbackStarted,
        CancellationToken cancellationToken,
        TimeSpan? readTimeout,
        Uri? centralCopyUri,
        Func<bool>? retryAfterUnauthorized)
    {
        var stallTimeout = readTimeout ?? DefaultReadTimeout;
        using (var response = await SendCentralAsync(centralClient, requestUri, retryAfterUnauthorized, cancellationToken).ConfigureAwait(false))
        {
            var nasLocation = (int)response.StatusCode is >= 300 and < 400 ? response.Headers.Location : null;
            if (nasLocation is null)
            {
                CentralServerClient.EnsurePackageDownloadSuccess(response);
                await CopyToFileAsync(response.Content, destinationPath, progressChanged, stallTimeout, cancellationToken).ConfigureAwait(false);
                return;
            }

            try
            {
                using var nasResponse = await downloadClient.GetAsync(
                    new Uri(requestUri, nasLocation), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                nasResponse.EnsureSuccessStatusCode();
                await CopyToFileAsync(nasResponse.Content, destinationPath, progressChanged, stallTimeout, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested
                && exception is HttpRequestException or IOException or TimeoutException or OperationCanceledException)
            {
                // Any NAS failure falls through to the central copy below.
            }
        }

        centralFallbackStarted?.Invoke();
        var fallbackUri = centralCopyUri ?? new Uri(requestUri.AbsoluteUri + (string.IsNullOrEmpty(requestUri.Query) ? "?" : "&") + "source=central");
        using var centralResponse = await SendCentralAsync(centralClient, fallbackUri, retryAfterUnauthorized, cancellationToken).ConfigureAwait(false);
        CentralServerClient.EnsurePackageDownloadSuccess(centralResponse);
        await CopyToFileAsync(centralResponse.Content, destinationPath, progressChanged, stallTimeout, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<HttpResponseMessage> SendCentralAsync(
        HttpClient client, Uri uri, Func<bool>? retryAfterUnauthorized, CancellationToken cancellationToken)
    {
        var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized && retryAfterUnauthorized?.Invoke() == true)
        {
            response.Dispose();
            response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }

        return response;
    }

    private static async Task CopyToFileAsync(
        HttpContent content, string destinationPath, Action<long, long?>? progressChanged, TimeSpan readTimeout, CancellationToken cancellationToken)
    {
        var expectedLength = content.Headers.ContentLength;
        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // FileMode.Create truncates what an earlier (NAS) attempt left behind.
        await using var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan);
        var buffer = new byte[81920];
        long totalRead = 0;
        while (true)
        {
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readCancellation.CancelAfter(readTimeout);
            int read;
            try
            {
                read = await source.ReadAsync(buffer.AsMemory(), readCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("App update download stalled. Please try again.", exception);
            }

            if (read <= 0)
            {
                break;
            }

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            totalRead += read;
            progressChanged?.Invoke(totalRead, expectedLength);
        }

        if (expectedLength is > 0 && totalRead != expectedLength.Value)
        {
            throw new IOException($"App update download ended early. Expected {expectedLength.Value:N0} bytes, got {totalRead:N0} bytes.");
        }
    }
}

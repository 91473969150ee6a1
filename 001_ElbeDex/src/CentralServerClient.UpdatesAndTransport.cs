/*
 * Downloads update packages and carries every other central-server request through shared
 * transport helpers. The two public download methods build a relative path, with optional version
 * and hash query parts, and hand it to DownloadUpdatePackage. That method tries each endpoint that
 * is not cooling down with a fresh pair of HTTP clients and allows one token refresh. Send and
 * SendAsync wrap a caller-supplied request delegate in the same endpoint loop, record endpoints as
 * available or offline in the static OfflineEndpoints map, and retry once on 401 after re-reading
 * the token from disk. Headers are built from the shared _profile under a lock, and the remaining
 * helpers pick tokens and turn server error bodies into messages.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class CentralServerClient
{
    /// <summary>
    /// Blocks until the package is written to destinationPath, because DownloadUpdatePackage waits
    /// synchronously on the async download. It throws before any network call if integration is
    /// disabled or the id normalizes to blank.
    /// </summary>
    public void DownloadLatestAppUpdatePackage(
        string appId,
        string destinationPath,
        Action<long, long?>? progressChanged = null,
        string? expectedVersion = null,
        string? expectedSha256 = null,
        Action? centralFallbackStarted = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var normalizedAppId = AppUpdateIds.Normalize(appId);
        if (string.IsNullOrWhiteSpace(normalizedAppId))
        {
            throw new ArgumentException("Unknown app update id.", nameof(appId));
        }

        // The target folder is created first. A bare file name gives an empty directory name, so
        // no folder is created and the relative path resolves against the current directory.
        var directoryPath = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        var encodedAppId = Uri.EscapeDataString(normalizedAppId);
        var queryParts = new List<string>();
        // AddQueryPart drops a blank version or hash, so with neither given the path has no '?' at
        // all. For example, version 1.2 alone gives downloads/{id}/latest?version=1.2.
        AddQueryPart(queryParts, "version", expectedVersion ?? string.Empty);
        AddQueryPart(queryParts, "sha256", expectedSha256 ?? string.Empty);
        var downloadPath = queryParts.Count == 0
            ? $"downloads/{encodedAppId}/latest"
            : $"downloads/{encodedAppId}/latest?{string.Join("&", queryParts)}";
        DownloadUpdatePackage(downloadPath, destinationPath, progressChanged, centralFallbackStarted, cancellationToken);
    }

    /// <summary>
    /// Unlike the app path, both query parameters are always sent, with empty values when the
    /// manifest lacks them, e.g. version=&amp;sha256=.
    /// </summary>
    public void DownloadServerPatchPackage(
        AppUpdateManifestSnapshot manifest,
        string destinationPath,
        Action<long, long?>? progressChanged = null,
        Action? centralFallbackStarted = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Central server integration is disabled.");
        }

        var directoryPath = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        var query = $"version={Uri.EscapeDataString(manifest.Version ?? string.Empty)}&sha256={Uri.EscapeDataString(manifest.Sha256 ?? string.Empty)}";
        DownloadUpdatePackage($"api/patches/server/package?{query}", destinationPath, progressChanged, centralFallbackStarted, cancellationToken);
    }

    /// <summary>
    /// Maps 503 and 429 to localized messages the user can act on. Any other non-success status
    /// reaches EnsureSuccessStatusCode, which throws HttpRequestException.
    /// </summary>
    internal static void EnsurePackageDownloadSuccess(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            throw new InvalidOperationException("NAS와 중앙서버에서 해당 버전의 업데이트 파일을 받을 수 없습니다. 파일 등록 및 연결 상태를 확인한 뒤 다시 시도해 주세요. (HTTP 503)");
        }

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new InvalidOperationException("업데이트 다운로드 요청이 많습니다. 잠시 후 다시 시도해 주세요. (HTTP 429)");
        }

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Copies the fields one-to-one, except that the package's upload time becomes the manifest's
    /// creation time.
    /// </summary>
    private static AppUpdateManifestSnapshot CreateAppUpdateManifest(CentralPatchPackageSnapshot package)
    {
        return new AppUpdateManifestSnapshot
        {
            AppId = package.AppId,
            DisplayName = package.DisplayName,
            Version = package.Version,
            BuildStampUtc = package.BuildStampUtc,
            PackageFileName = package.PackageFileName,
            PackageSizeBytes = package.PackageSizeBytes,
            Sha256 = package.Sha256,
            EntryFileName = package.EntryFileName,
            CreatedAtUtc = package.UploadedAtUtc,
            Signature = package.Signature
        };
    }

    /// <summary>
    /// Tries each endpoint not under cooldown in order and returns after the first successful
    /// download. Only a connection-level failure (an HttpRequestException without a status code
    /// while not cancelled) moves on to the next endpoint; HTTP errors and other exceptions
    /// propagate at once.
    /// </summary>
    private void DownloadUpdatePackage(
        string downloadPath,
        string destinationPath,
        Action<long, long?>? progressChanged,
        Action? centralFallbackStarted,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        Exception? lastConnectionException = null;
        // Declared outside the loop, so the token refresh is attempted at most once per call, not
        // once per endpoint.
        bool retriedAuthentication = false;
        foreach (var endpoint in BuildEndpointList().Where(endpoint => !IsEndpointCoolingDown(endpoint)))
        {
            // Resolved per endpoint. When it yields a token, the refresh callback below always
            // declines, because an override token cannot be refreshed.
            var authenticationOverride = ResolveUpdateChannelAuthenticationToken();
            using var centralClient = CreateHttpClient(endpoint, TimeSpan.FromMinutes(20), authenticationOverride);
            // A second client with no default headers, handed to the download helper next to the
            // authenticated client. Both allow 20 minutes, and redirects stay disabled on both.
            using var downloadHandler = new SocketsHttpHandler
            {
                ConnectTimeout = ConnectTimeout,
                AllowAutoRedirect = false
            };
            using var downloadClient = new HttpClient(downloadHandler)
            {
                Timeout = TimeSpan.FromMinutes(20)
            };

            try
            {
                var centralBase = new Uri(endpoint, UriKind.Absolute);
                var requestUri = new Uri(centralBase, downloadPath);
                AppUpdatePackageDownload.DownloadAsync(
                    centralClient,
                    downloadClient,
                    requestUri,
                    destinationPath,
                    progressChanged,
                    centralFallbackStarted,
                    cancellationToken,
                    null,
                    null,
                    () =>
                    {
                        // Refresh callback for the download helper. It returns true only the first
                        // time, only without an override, and only when a different token was read
                        // from disk; it then swaps the token header on the authenticated client so
                        // the helper can retry.
                        if (retriedAuthentication ||
                            !string.IsNullOrWhiteSpace(authenticationOverride) ||
                            !TryRefreshApiTokenFromConfiguredSource())
                        {
                            return false;
                        }

                        retriedAuthentication = true;
                        // The header is removed first because Add would append a second value to
                        // the existing header rather than replace it.
                        centralClient.DefaultRequestHeaders.Remove("X-PcCafe-Central-Token");
                        centralClient.DefaultRequestHeaders.Add("X-PcCafe-Central-Token", _profile.ApiToken);
                        return true;
                    }).GetAwaiter().GetResult();
                MarkEndpointAvailable(endpoint);
                return;
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null && !cancellationToken.IsCancellationRequested)
            {
                // Only the latest connection error is kept; it becomes the inner exception if
                // every endpoint fails.
                lastConnectionException = ex;
                MarkEndpointUnavailable(endpoint);
            }
        }

        // If the loop ended because of cancellation, that is surfaced instead of the generic
        // failure. When no endpoint was tried at all, the thrown error has a null inner exception.
        cancellationToken.ThrowIfCancellationRequested();
        throw new InvalidOperationException(
            "업데이트 파일을 다운로드하지 못했습니다. NAS와 중앙서버 연결 상태를 확인한 뒤 다시 시도해 주세요.",
            lastConnectionException);
    }

    /// <summary>
    /// Both name and value are percent-escaped, so a value such as 'a b&amp;c' becomes 'a%20b%26c'
    /// and cannot split the query.
    /// </summary>
    private static void AddQueryPart(List<string> queryParts, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        queryParts.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
    }

    /// <summary>
    /// Returns the first response obtained from any endpoint, whatever its status; only thrown
    /// exceptions move on to the next endpoint. The caller owns the returned response and must
    /// dispose it. Connection failures put the endpoint into cooldown, and other exceptions are
    /// only collected.
    /// </summary>
    private HttpResponseMessage Send(
        Func<HttpClient, HttpResponseMessage> sender,
        TimeSpan? timeout = null,
        bool retryWithLatestTokenOnUnauthorized = true,
        string? authenticationTokenOverride = null)
    {
        var endpoints = BuildEndpointList();
        var candidateEndpoints = endpoints.Where(endpoint => !IsEndpointCoolingDown(endpoint)).ToList();
        var exceptions = new List<Exception>();
        var retriedWithLatestToken = false;

        // When every endpoint is cooling down, this fails fast with the same message and sends no
        // request.
        if (endpoints.Count == 0 || candidateEndpoints.Count == 0)
        {
            throw new InvalidOperationException("중앙서버에 연결할 수 없습니다. 중앙서버가 꺼져 있어도 매장 운영은 계속 가능합니다.");
        }

        foreach (var endpoint in candidateEndpoints)
        {
            using var client = CreateHttpClient(endpoint, timeout, authenticationTokenOverride);
            try
            {
                var response = sender(client);
                // Allows one retry on 401, and only when retry is enabled, no fixed override token
                // is set, no retry has happened yet in this call, and the disk token differs from
                // the current one. The retry uses a new client so its headers pick up the
                // refreshed _profile.ApiToken.
                if (response.StatusCode == HttpStatusCode.Unauthorized &&
                    retryWithLatestTokenOnUnauthorized &&
                    string.IsNullOrWhiteSpace(authenticationTokenOverride) &&
                    !retriedWithLatestToken &&
                    TryRefreshApiTokenFromConfiguredSource())
                {
                    retriedWithLatestToken = true;
                    // The first response is disposed before retrying, since only the retry
                    // response is returned.
                    response.Dispose();
                    using var retryClient = CreateHttpClient(endpoint, timeout, authenticationTokenOverride);
                    response = sender(retryClient);
                }

                // The endpoint is marked available even for error statuses, because the server did
                // answer.
                MarkEndpointAvailable(endpoint);
                return response;
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
                if (IsConnectionFailure(ex))
                {
                    MarkEndpointUnavailable(endpoint);
                }
            }
        }

        // Only the first collected exception becomes the inner exception.
        throw new InvalidOperationException("중앙서버에 연결할 수 없습니다. 중앙서버가 꺼져 있어도 매장 운영은 계속 가능합니다.", exceptions.FirstOrDefault());
    }

    /// <summary>
    /// Runs the same loop as Send but awaits the delegate. A cancellation requested through the
    /// caller's token is rethrown at once rather than collected, so it stops the loop instead of
    /// trying the next endpoint.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpClient, Task<HttpResponseMessage>> sender,
        TimeSpan? timeout = null,
        bool retryWithLatestTokenOnUnauthorized = true,
        string? authenticationTokenOverride = null,
        CancellationToken cancellationToken = default)
    {
        var endpoints = BuildEndpointList();
        var candidateEndpoints = endpoints.Where(endpoint => !IsEndpointCoolingDown(endpoint)).ToList();
        var exceptions = new List<Exception>();
        var retriedWithLatestToken = false;

        if (endpoints.Count == 0 || candidateEndpoints.Count == 0)
        {
            throw new InvalidOperationException("중앙서버에 연결할 수 없습니다. 중앙서버가 꺼져 있어도 매장 운영은 계속 가능합니다.");
        }

        foreach (var endpoint in candidateEndpoints)
        {
            using var client = CreateHttpClient(endpoint, timeout, authenticationTokenOverride);
            try
            {
                var response = await sender(client).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Unauthorized &&
                    retryWithLatestTokenOnUnauthorized &&
                    string.IsNullOrWhiteSpace(authenticationTokenOverride) &&
                    !retriedWithLatestToken &&
                    TryRefreshApiTokenFromConfiguredSource())
                {
                    retriedWithLatestToken = true;
                    response.Dispose();
                    using var retryClient = CreateHttpClient(endpoint, timeout, authenticationTokenOverride);
                    response = await sender(retryClient).ConfigureAwait(false);
                }

                MarkEndpointAvailable(endpoint);
                return response;
            }
            catch (Exception ex)
            {
                // An HttpClient timeout also surfaces as an OperationCanceledException. Without
                // the caller's token set, it counts as a connection failure and the next endpoint
                // is tried.
                if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                exceptions.Add(ex);
                if (IsConnectionFailure(ex))
                {
                    MarkEndpointUnavailable(endpoint);
                }
            }
        }

        throw new InvalidOperationException("중앙서버에 연결할 수 없습니다. 중앙서버가 꺼져 있어도 매장 운영은 계속 가능합니다.", exceptions.FirstOrDefault());
    }

    /// <summary>
    /// Builds a fresh client per attempt, with redirects disabled and the handler disposed along
    /// with the client. Token precedence is the store token, else the override, else the profile
    /// API token. For example, with a store token set, the override passed by CustomerPushRequest
    /// is not sent.
    /// </summary>
    private HttpClient CreateHttpClient(string endpoint, TimeSpan? timeout = null, string? authenticationTokenOverride = null)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = ConnectTimeout,
            AllowAutoRedirect = false
        };

        var client = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri(endpoint, UriKind.Absolute),
            Timeout = timeout ?? DefaultTimeout
        };
        // The profile fields are read under _memberStoreRegistrationSync, so the store id and
        // token come from one state of the profile.
        lock (_memberStoreRegistrationSync)
        {
            client.DefaultRequestHeaders.Add("X-PcCafe-Store-Id", _profile.StoreId);
            var storeAuthenticationToken = string.IsNullOrWhiteSpace(_profile.StoreApiToken)
                ? (string.IsNullOrWhiteSpace(authenticationTokenOverride) ? _profile.ApiToken?.Trim() ?? string.Empty : authenticationTokenOverride.Trim())
                : _profile.StoreApiToken.Trim();
            // With no token at all the header is left out rather than sent empty.
            if (!string.IsNullOrWhiteSpace(storeAuthenticationToken))
            {
                client.DefaultRequestHeaders.Add("X-PcCafe-Central-Token", storeAuthenticationToken);
            }
        }

        return client;
    }

    /// <summary>
    /// The default central endpoint is exempt and never cools down. For any other endpoint, an
    /// entry whose retry time has passed is removed here, and the endpoint becomes usable again.
    /// </summary>
    private static bool IsEndpointCoolingDown(string endpoint)
    {
        if (string.Equals(NormalizeEndpoint(endpoint), NormalizeEndpoint("https://central.example/"), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!OfflineEndpoints.TryGetValue(endpoint, out var retryAfterUtc))
        {
            return false;
        }

        if (retryAfterUtc > DateTimeOffset.UtcNow)
        {
            return true;
        }

        OfflineEndpoints.TryRemove(endpoint, out _);
        return false;
    }

    private static void MarkEndpointUnavailable(string endpoint)
    {
        if (string.Equals(NormalizeEndpoint(endpoint), NormalizeEndpoint("https://central.example/"), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Overwrites any earlier entry, so each new failure restarts the full cooldown from now.
        OfflineEndpoints[endpoint] = DateTimeOffset.UtcNow.Add(OfflineCooldown);
        TrimOfflineEndpointCache();
    }

    private static void MarkEndpointAvailable(string endpoint)
    {
        OfflineEndpoints.TryRemove(endpoint, out _);
    }

    /// <summary>
    /// Drops expired entries first. If the map is still above MaxOfflineEndpointEntries, it removes
    /// the entries with the earliest retry times; e.g. with a limit of 2 and three live entries,
    /// the one due soonest is evicted.
    /// </summary>
    private static void TrimOfflineEndpointCache()
    {
        var now = DateTimeOffset.UtcNow;
        // ToList takes a snapshot of the matches before any removal starts.
        foreach (var expiredPair in OfflineEndpoints.Where(pair => pair.Value <= now).ToList())
        {
            OfflineEndpoints.TryRemove(expiredPair.Key, out _);
        }

        var excessCount = OfflineEndpoints.Count - MaxOfflineEndpointEntries;
        if (excessCount <= 0)
        {
            return;
        }

        foreach (var staleEntry in OfflineEndpoints
                     .OrderBy(pair => pair.Value)
                     .Take(excessCount)
                     .ToList())
        {
            OfflineEndpoints.TryRemove(staleEntry.Key, out _);
        }
    }

    /// <summary>
    /// Walks the InnerException chain and, for aggregates, each flattened inner exception. It
    /// returns true when any level is a cancellation, a timeout, an I/O error, or an
    /// HttpRequestException without a status code, meaning no HTTP status was received.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is TaskCanceledException or TimeoutException ||
                current is HttpRequestException { StatusCode: null } or IOException)
            {
                return true;
            }

            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    if (IsConnectionFailure(inner))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true only when a new, different API token was read from the configured source; it
    /// then updates _profile and saves it if a store is attached. With a store token set it always
    /// returns false, because CreateHttpClient would send the store token anyway.
    /// </summary>
    private bool TryRefreshApiTokenFromConfiguredSource()
    {
        if (!string.IsNullOrWhiteSpace(_profile.StoreApiToken))
        {
            return false;
        }

        var tokenFromDisk = CentralServerConnectionProfileStore.TryReadConfiguredApiToken();
        if (string.IsNullOrWhiteSpace(tokenFromDisk))
        {
            return false;
        }

        tokenFromDisk = tokenFromDisk.Trim();
        // Both sides are compared ordinally after trimming, so a token that differs only in
        // surrounding spaces does not count as new.
        if (string.Equals(_profile.ApiToken?.Trim(), tokenFromDisk, StringComparison.Ordinal))
        {
            return false;
        }

        _profile.ApiToken = tokenFromDisk;
        _profileStore?.Save(_profile);
        return true;
    }

    /// <summary>
    /// Uses the store token first. Otherwise it returns null when neither the local profile file
    /// nor its backup exists, so LoadOrCreate is skipped; else it returns the local server
    /// profile's token. Any exception while loading yields null, which leaves CreateHttpClient with
    /// no override.
    /// </summary>
    private string? ResolveUpdateChannelAuthenticationToken()
    {
        if (!string.IsNullOrWhiteSpace(_profile.StoreApiToken))
        {
            return _profile.StoreApiToken.Trim();
        }

        // Fleet-wide patch sync is linked from the server management PC. A member store may share Central URL and
        // local NAS media sources, but must not borrow the server's personal API token for that channel.
        try
        {
            if (!File.Exists(_localProfileStore.ProfilePath) &&
                !File.Exists(SettingsFileStore.GetBackupPath(_localProfileStore.ProfilePath)))
            {
                return null;
            }

            return ResolveStoreAuthenticationToken(_localProfileStore.LoadOrCreate());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null rather than a blank string when the local profile is null or its token is
    /// blank.
    /// </summary>
    private string? ResolveStoreAuthenticationToken(LocalServerConnectionProfile? localServerProfile)
    {
        // Central stores must use their own store-scoped token. Falling back to the administrator API token
        // would accidentally upload gameplay/sales data under the central server identity.
        if (!string.IsNullOrWhiteSpace(_profile.StoreApiToken))
        {
            return _profile.StoreApiToken.Trim();
        }

        return string.IsNullOrWhiteSpace(localServerProfile?.ApiToken) ? null : localServerProfile.ApiToken.Trim();
    }

    /// <summary>
    /// Builds a failure result with empty text fields, zero counts and amounts, a single 1.0 value,
    /// and the current UTC time in round-trip "O" format.
    /// </summary>
    private static CentralTtsGenerationResult CreateFailedTtsGenerationResult(string message)
    {
        return new CentralTtsGenerationResult(
            false,
            message ?? string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0L,
            string.Empty,
            string.Empty,
            string.Empty,
            1.0d,
            false,
            string.Empty,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            0,
            0m,
            0m,
            null,
            null);
    }

    /// <summary>
    /// Falls back to the saved profile, using a new store object when none was supplied.
    /// </summary>
    private string ResolveConfiguredStoreId()
    {
        if (!string.IsNullOrWhiteSpace(_profile.StoreId))
        {
            return _profile.StoreId;
        }

        return (_profileStore ?? new CentralServerConnectionProfileStore()).LoadOrCreate().StoreId;
    }

    /// <summary>
    /// True when any one of the three tokens is non-blank.
    /// </summary>
    private bool HasCentralAuthenticationToken(string? storeAuthenticationToken = null)
    {
        return !string.IsNullOrWhiteSpace(_profile.StoreApiToken) ||
               !string.IsNullOrWhiteSpace(_profile.ApiToken) ||
               !string.IsNullOrWhiteSpace(storeAuthenticationToken);
    }

    /// <summary>
    /// Integration is always reported as enabled. Store id, name and balance come from the server
    /// snapshot when present; otherwise they come from _profile, with a zero balance.
    /// </summary>
    private CentralServerConnectionStatusSnapshot CreateConnectionStatus(
        bool centralServerReachable,
        bool centralTokenConfigured,
        bool centralTokenAccepted,
        bool storeRegistered,
        bool tokenRefreshed,
        bool requiresRelogin,
        CentralStoreSnapshot? store,
        string message,
        string checkedAtUtc)
    {
        return new CentralServerConnectionStatusSnapshot(
            true,
            centralServerReachable,
            centralTokenConfigured,
            centralTokenAccepted,
            storeRegistered,
            tokenRefreshed,
            requiresRelogin,
            store?.StoreId ?? _profile.StoreId,
            store?.StoreName ?? _profile.StoreName,
            store is not null,
            store?.CreditBalance ?? 0m,
            message,
            checkedAtUtc,
            "https://central.example/");
    }

    /// <summary>
    /// Trims the message and cuts it to 180 characters plus an ellipsis. A 200-character message
    /// becomes its first 180 characters followed by '...'.
    /// </summary>
    private static string CreateShortExceptionMessage(Exception ex)
    {
        var message = (ex.Message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        return message.Length <= 180 ? message : message[..180] + "...";
    }

    internal string? EndpointOverrideForTests { get; set; }

    /// <summary>
    /// Always returns a single normalized endpoint: the test override when set, otherwise the
    /// default.
    /// </summary>
    private List<string> BuildEndpointList()
    {
        return [NormalizeEndpoint(string.IsNullOrWhiteSpace(EndpointOverrideForTests) ? "https://central.example/" : EndpointOverrideForTests)];
    }

    /// <summary>
    /// Appends a trailing slash so that relative paths combine under the base. Without it, new
    /// Uri(base, "downloads/...") would replace the last path segment.
    /// </summary>
    private static string NormalizeEndpoint(string endpoint)
    {
        var normalized = (endpoint ?? string.Empty).Trim();
        return normalized.EndsWith("/", StringComparison.Ordinal) ? normalized : normalized + "/";
    }

    private static string CreateServerErrorMessage(string fallbackMessage, string responseBody)
    {
        var serverMessage = ExtractServerErrorMessage(responseBody);
        return string.IsNullOrWhiteSpace(serverMessage) ? fallbackMessage : serverMessage;
    }

    /// <summary>
    /// Non-JSON bodies come back as plain text capped at 1000 characters. When the extracted
    /// message is itself JSON carrying a message, the inner one is returned, e.g. a detail whose
    /// text is a JSON object with an error field. Valid JSON with no message yields an empty
    /// string.
    /// </summary>
    private static string ExtractServerErrorMessage(string responseBody)
    {
        var body = (responseBody ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }


        try
        {
            using var document = JsonDocument.Parse(body);
            var message = ExtractServerErrorMessage(document.RootElement);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return ExtractServerErrorMessage(message) is { Length: > 0 } nestedMessage ? nestedMessage : message;
            }
        }
        catch (JsonException)
        {
            return body.Length > 1000 ? body[..1000] : body;
        }

        return string.Empty;
    }

    /// <summary>
    /// Checks detail, error, message and title in that order and returns the first non-blank
    /// string, descending into object-valued properties. For example,
    /// {"error":{"message":"m"},"title":"t"} returns m.
    /// </summary>
    private static string ExtractServerErrorMessage(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
        {
            return element.GetString() ?? string.Empty;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        foreach (var propertyName in new[] { "detail", "error", "message", "title" })
        {
            if (!element.TryGetProperty(propertyName, out var property))
            {
                continue;
            }

            if (property.ValueKind == JsonValueKind.String)
            {
                var message = property.GetString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    return message;
                }
            }

            if (property.ValueKind == JsonValueKind.Object)
            {
                var nestedMessage = ExtractServerErrorMessage(property);
                if (!string.IsNullOrWhiteSpace(nestedMessage))
                {
                    return nestedMessage;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The copy is always enabled and pinned to the default endpoint, whatever the source's flag
    /// and endpoint list.
    /// </summary>
    private static CentralServerConnectionProfile CloneProfile(CentralServerConnectionProfile profile)
    {
        return new CentralServerConnectionProfile
        {
            IsEnabled = true,
            StoreId = profile.StoreId,
            StoreName = profile.StoreName,
            ApiToken = profile.ApiToken,
            StoreApiToken = profile.StoreApiToken,
            ConfirmedLinkStoreId = profile.ConfirmedLinkStoreId,
            Endpoints = ["https://central.example/"]
        };
    }

    public JsonObject LoadCustomerPushRecipients(LocalServerConnectionProfile localServerProfile, TimeSpan? timeout = null)
    {
        return CustomerPushRequest(localServerProfile, null, timeout);
    }

    public JsonObject SendCustomerPush(JsonObject request, LocalServerConnectionProfile localServerProfile)
    {
        return CustomerPushRequest(localServerProfile, request, null);
    }

    /// <summary>
    /// A null body reads the recipient list with GET, and a body is POSTed to the send route. It
    /// requires integration on, a trimmed store id of 1 to 100 characters, and a local server
    /// token. That token is passed as the override with 401 retry off, and the default timeout is
    /// 145 seconds.
    /// </summary>
    private JsonObject CustomerPushRequest(LocalServerConnectionProfile local, JsonObject? body, TimeSpan? timeout = null)
    {
        var storeId = (_profile.StoreId ?? string.Empty).Trim();
        if (!IsEnabled || storeId.Length is < 1 or > 100 || string.IsNullOrWhiteSpace(local.ApiToken))
        {
            throw new InvalidOperationException("중앙서버 매장 연결을 확인해 주세요.");
        }

        var route = $"api/stores/{Uri.EscapeDataString(storeId)}/customer-push/{(body is null ? "recipients" : "send")}";
        using var response = Send(
            client => body is null
                ? client.GetAsync(route).GetAwaiter().GetResult()
                : client.PostAsJsonAsync(route, body, SerializerOptions).GetAwaiter().GetResult(),
            timeout ?? TimeSpan.FromSeconds(145),
            retryWithLatestTokenOnUnauthorized: false,
            authenticationTokenOverride: local.ApiToken);
        // A non-success response throws with the server's message when one can be extracted,
        // otherwise with the fallback text.
        if (!response.IsSuccessStatusCode)
        {
            var failure = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage("연결 회원 또는 푸시 발송 상태를 확인하지 못했습니다.", failure));
        }

        return response.Content.ReadFromJsonAsync<JsonObject>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("알림 응답이 비어 있습니다.");
    }

    /// <summary>
    /// Sends the profile API token as the override with no 401 retry; a JSON null body becomes an
    /// empty list.
    /// </summary>
    public IReadOnlyList<StoreDeviceApprovalSnapshot> LoadStoreDeviceApprovals()
    {
        using var response = Send(
            client => client.GetAsync($"api/stores/{Uri.EscapeDataString(_profile.StoreId)}/device-approvals").GetAwaiter().GetResult(),
            retryWithLatestTokenOnUnauthorized: false,
            authenticationTokenOverride: _profile.ApiToken);
        EnsureDeviceApprovalSuccess(response);
        return response.Content.ReadFromJsonAsync<List<StoreDeviceApprovalSnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? new();
    }

    /// <summary>
    /// Both ids are escaped into the route, and the number travels in the JSON body. A null result
    /// throws rather than returning nothing.
    /// </summary>
    public StoreDeviceApprovalResult ApproveStoreDevice(string requestId, string number)
    {
        using var response = Send(
            client => client.PostAsJsonAsync(
                $"api/stores/{Uri.EscapeDataString(_profile.StoreId)}/device-approvals/{Uri.EscapeDataString(requestId)}/approve",
                new StoreDeviceApprovalDecisionRequest(number), SerializerOptions).GetAwaiter().GetResult(),
            retryWithLatestTokenOnUnauthorized: false,
            authenticationTokenOverride: _profile.ApiToken);
        EnsureDeviceApprovalSuccess(response);
        return response.Content.ReadFromJsonAsync<StoreDeviceApprovalResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("중앙서버가 기기 승인 결과를 반환하지 않았습니다.");
    }

    /// <summary>
    /// A 404 gets a message about the server lacking device-approval support, and other failures
    /// get a general one. A message extracted from the server's response still takes precedence
    /// over either.
    /// </summary>
    private static void EnsureDeviceApprovalSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        throw new InvalidOperationException(CreateServerErrorMessage(response.StatusCode == HttpStatusCode.NotFound
            ? "기기 승인 요청을 찾지 못했습니다. 중앙서버가 기기 연동 기능을 지원하는 최신 버전인지 확인해 주세요."
            : "기기 승인을 처리하지 못했습니다. 매장 연결 상태를 확인해 주세요.", detail));
    }

}

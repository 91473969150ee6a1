/*
 * Wraps a DB server's HTTP API in blocking calls for the counter app. Each public method builds a
 * request path or JSON body and passes a lambda to Send, along with an optional timeout and
 * endpoint options. It then checks the status code and deserializes the body with
 * SerializerOptions. An empty body either throws or returns a fixed fallback snapshot. Instances
 * hold a copied connection profile, plus cached snapshots with entity tags and lock objects. The
 * endpoint backoff table is static, so every instance shares it through ClearEndpointBackoff.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    private const string CctvServerUpgradeRequiredMessage = "현재 DB 서버 버전은 CCTV 연동 기능을 지원하지 않습니다. DB 서버를 최신 버전으로 업데이트한 뒤 다시 시도해 주세요.";
    private const int MaxHttpClientCacheEntries = 64;
    private const int MaxEndpointBackoffEntries = 128;
    private const int MaxSeatShortTextLength = 160;
    private const int MaxSeatRuntimeTextLength = 4096;
    private const int MaxSeatPaidGameHistoryLength = 8192;
    private const int MaxSeatRunningProcessesLength = 8192;
    private const int MaxUploadedProductImageCacheEntries = 512;
    /// <summary>
    /// Set once in a constructor and never reassigned. The tunnel starters pass it to
    /// VncRemoteControlTunnelController along with BuildEndpointList().
    /// </summary>
    private readonly LocalServerConnectionProfile _profile;
    /// <summary>
    /// Each cached snapshot below pairs with an entity-tag string field and a gate object declared
    /// further down.
    /// </summary>
    private ClientOperationSettingsSnapshot? _cachedClientOperationSettings;
    private IReadOnlyList<TimeCouponSnapshot>? _cachedTimeCoupons;
    private ProductCatalogSnapshot? _cachedProductCatalog;
    private ProductCatalogSnapshot? _cachedCustomerOrderProductCatalog;
    private string? _activeEndpoint;
    /// <summary>
    /// Posts with Send's default options. On a non-success status it prefers the server's JSON
    /// "error" text and falls back to the fixed Korean message. A successful response whose body
    /// deserializes to null also throws.
    /// </summary>
    public ClientLoungeMessageSnapshot SendClientLoungeMessage(ClientLoungeMessageRequest request)
    {
        using var response = Send(client => client.PostAsJsonAsync("api/marketing/lounge/messages", request, SerializerOptions).GetAwaiter().GetResult());
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            // Any failure here is swallowed so the fallback message is used. That covers a
            // non-JSON body, a missing "error" property, or an "error" value that is not a string.
            // A JSON null "error" gives a null string and also reaches the fallback.
            try
            {
                var document = response.Content.ReadFromJsonAsync<JsonElement>().GetAwaiter().GetResult();
                error = document.GetProperty("error").GetString();
            }
            catch
            {
            }

            throw new InvalidOperationException(error
                ?? "응원 메시지를 전송하지 못했습니다. 연결 상태와 개인정보 동의를 확인해 주세요.");
        }

        return response.Content.ReadFromJsonAsync<ClientLoungeMessageSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("응원 메시지의 저장 결과를 확인하지 못했습니다.");
    }

    /// <summary>
    /// Thin wrapper over SendCounterBankTransferRefundCommand. It sends the target as the JSON body
    /// of the context path.
    /// </summary>
    public CounterBankTransferRefundContext LoadCounterBankTransferRefundContext(
        CounterBankTransferRefundTarget target)
    {
        return SendCounterBankTransferRefundCommand<CounterBankTransferRefundTarget, CounterBankTransferRefundContext>(
            "api/bank-transfer/counter-refunds/context",
            target);
    }

    public BankTransferRefundRequestSnapshot PrepareCounterBankTransferRefund(
        CounterBankTransferRefundPrepareRequest request)
    {
        return SendCounterBankTransferRefundCommand<CounterBankTransferRefundPrepareRequest, BankTransferRefundRequestSnapshot>(
            "api/bank-transfer/counter-refunds/prepare",
            request);
    }

    /// <summary>
    /// Shared by both refund calls. It uses a 25-second timeout and allows alternate endpoints. On
    /// failure the raw body text goes to CreateServerErrorMessage with a headline carrying the
    /// numeric status, for example "(HTTP 409)" for Conflict.
    /// </summary>
    private TResponse SendCounterBankTransferRefundCommand<TRequest, TResponse>(
        string path,
        TRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync(path, request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(25),
            allowAlternateEndpoints: true);
        if (!response.IsSuccessStatusCode)
        {
            string detail = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new InvalidOperationException(CreateServerErrorMessage(
                $"계좌이체 환불을 처리하지 못했습니다. (HTTP {(int)response.StatusCode})",
                detail));
        }

        TResponse? result = response.Content.ReadFromJsonAsync<TResponse>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
        // A body that deserializes to null, such as the JSON literal null, is reported as an error
        // instead of being returned.
        return result ?? throw new InvalidOperationException("서버가 환불 처리 결과를 돌려주지 않았습니다.");
    }

    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so local keys that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, ImageTransferFields> _uploadedProductImagesByLocalKey =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _uploadedProductImageCacheGate = new();
    private readonly object _timeCouponCacheGate = new();
    private readonly object _clientOperationSettingsCacheGate = new();
    private string _cachedClientOperationSettingsEntityTag = string.Empty;
    private readonly object _productCatalogCacheGate = new();
    private readonly object _pcMessageCacheGate = new();
    /// <summary>
    /// One cache slot per scope key, compared case-insensitively. Each slot stores the message list
    /// together with the entity tag it was fetched under.
    /// </summary>
    private readonly Dictionary<string, (IReadOnlyList<PcMessageSnapshot> Items, string EntityTag)> _pcMessageCacheByScope =
        new(StringComparer.OrdinalIgnoreCase);
    private string _cachedTimeCouponsEntityTag = string.Empty;
    private string _cachedProductCatalogEntityTag = string.Empty;
    private string _cachedCustomerOrderProductCatalogEntityTag = string.Empty;

    /// <summary>
    /// With no store given, a new default LocalServerConnectionProfileStore is created and its
    /// LoadOrCreate result is kept.
    /// </summary>
    public CounterServerClient(LocalServerConnectionProfileStore? profileStore = null)
    {
        _profile = (profileStore ?? new LocalServerConnectionProfileStore()).LoadOrCreate();
    }

    public CounterServerClient(LocalServerConnectionProfile profile)
    {
        // Copies each field into a new profile. ToList gives this client its own list objects, so
        // later adds or removes on the caller's lists do not reach it.
        _profile = new LocalServerConnectionProfile
        {
            Port = profile.Port,
            ApiToken = profile.ApiToken,
            CertificateThumbprint = profile.CertificateThumbprint,
            LocalNetworkOnly = profile.LocalNetworkOnly,
            ExternalAccessEnabled = profile.ExternalAccessEnabled,
            AllowedExternalIpAddresses = profile.AllowedExternalIpAddresses.ToList(),
            Endpoints = profile.Endpoints.ToList(),
            PublicApiKey = profile.PublicApiKey,
            RequirePublicEndpointAddresses = profile.RequirePublicEndpointAddresses
        };
    }

    /// <summary>
    /// Returns the result of CloneProfile rather than the _profile field itself.
    /// </summary>
    public LocalServerConnectionProfile ConnectionProfile => CloneProfile(_profile);

    public static void ClearEndpointBackoff(IEnumerable<string>? endpoints)
    {
        if (endpoints is null)
        {
            return;
        }

        lock (EndpointBackoffGate)
        {
            // Read once inside the lock, so every endpoint cleared in this call gets the same
            // mark.
            long now = Stopwatch.GetTimestamp();
            foreach (string endpoint in endpoints)
            {
                if (!string.IsNullOrWhiteSpace(endpoint) &&
                    EndpointBackoffs.TryGetValue(endpoint.Trim(), out EndpointBackoffState? state))
                {
                    state.FailureCount = 0;
                    state.RetryAfterTimestamp = 0;

                    // Emergency reconnects must start from a clean endpoint state.
                    // Otherwise concurrent background traffic can record a fresh
                    // transient-looking transport failure while waiting for the
                    // gate, leaving the new request stuck behind the backoff
                    // timestamp that discovery has just cleared.
                    state.LastCountedFailureTimestamp = Math.Max(state.LastCountedFailureTimestamp, now);
                }
            }
        }
    }

    /// <summary>
    /// Any exception, including a timeout or connection failure, yields false rather than
    /// propagating.
    /// </summary>
    public bool IsAvailable()
    {
        try
        {
            using var response = Send(client => client.GetAsync("api/health").GetAwaiter().GetResult());
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tri-state result. For example, {"rfOccupancyAutomation":"Server"} gives true because the
    /// comparison ignores case, and {} gives false. A value of "client", a number, or a non-object
    /// root gives null. A failed request, an unreadable body, or any thrown exception also gives
    /// null.
    /// </summary>
    public bool? GetServerManagedRfOccupancyAutomation()
    {
        try
        {
            using var response = Send(client => client.GetAsync("api/health").GetAwaiter().GetResult());
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!document.RootElement.TryGetProperty("rfOccupancyAutomation", out JsonElement value))
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.String &&
                string.Equals(value.GetString(), "server", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    public CounterWeatherForecastSnapshot LoadCounterWidgetWeatherForecast(
        string locationName,
        int nx,
        int ny,
        bool force = false,
        string locationId = "",
        string sido = "",
        string sigungu = "",
        string eupmyeon = "")
    {
        // Each text argument is null-coalesced, trimmed and escaped, so a null locationId is sent
        // as "locationId=". Invariant-culture formatting keeps nx and ny as plain digits, for
        // example nx=60. bool.ToString gives "True", which is lowercased to "true".
        string requestUri =
            $"api/counter-widgets/weather?locationName={Uri.EscapeDataString((locationName ?? string.Empty).Trim())}&locationId={Uri.EscapeDataString((locationId ?? string.Empty).Trim())}&sido={Uri.EscapeDataString((sido ?? string.Empty).Trim())}&sigungu={Uri.EscapeDataString((sigungu ?? string.Empty).Trim())}&eupmyeon={Uri.EscapeDataString((eupmyeon ?? string.Empty).Trim())}&nx={nx.ToString(CultureInfo.InvariantCulture)}&ny={ny.ToString(CultureInfo.InvariantCulture)}&force={force.ToString().ToLowerInvariant()}";
        using var response = Send(
            client => client.GetAsync(requestUri).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(30));
        // A non-success status throws HttpRequestException here. A body that deserializes to null
        // throws InvalidOperationException below.
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CounterWeatherForecastSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? throw new InvalidOperationException("DB server returned an empty counter weather response.");
    }

    /// <summary>
    /// Same pattern as the weather call, with a 30-second timeout and no query string.
    /// </summary>
    public CounterWidgetDashboardSnapshot LoadCounterWidgetDashboard()
    {
        using var response = Send(
            client => client.GetAsync("api/counter-widgets/dashboard").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(30));
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CounterWidgetDashboardSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? throw new InvalidOperationException("DB server returned an empty counter widget dashboard response.");
    }

    /// <summary>
    /// True only for ClientSessionProbeState.Valid. Rejected, Unhealthy and Transient results all
    /// map to false.
    /// </summary>
    public bool IsClientSessionAvailable()
    {
        return ProbeClientSession().IsValid;
    }

/// <summary>
/// Authenticated API-only probe.
/// Do not use /api/health here: the server intentionally serves health checks
/// without a client token, so that endpoint cannot prove that the current client
/// session is still accepted by DB Server.
/// </summary>
public ClientSessionProbeResult ProbeClientSession()
{
    try
    {
        // Uses a 5-second timeout with allowAlternateEndpoints false and
        // countTransportFailureAsUnhealthy true, unlike the other calls shown here.
        using var response = Send(
            client => client.GetAsync("api/client-operation-settings").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(5),
            allowAlternateEndpoints: false,
            countTransportFailureAsUnhealthy: true);

        if (response.IsSuccessStatusCode)
        {
            return new ClientSessionProbeResult(ClientSessionProbeState.Valid, (int)response.StatusCode, string.Empty);
        }

        // Only 401 and 403 count as rejection. For example, a 500 becomes Unhealthy with the
        // message "Client session probe returned HTTP 500 (Internal Server Error)." When
        // ReasonPhrase is null, "unknown" is printed instead.
        var state = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? ClientSessionProbeState.Rejected
            : ClientSessionProbeState.Unhealthy;

        return new ClientSessionProbeResult(
            state,
            (int)response.StatusCode,
            $"Client session probe returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase ?? "unknown"}).");
    }
    catch (Exception ex)
    {
        // Any exception, including a timeout, is classed as Transient. It carries status 0, which
        // no HTTP response uses, so no reply was received.
        return new ClientSessionProbeResult(
            ClientSessionProbeState.Transient,
            0,
            "Client session probe failed. " + ex.Message);
    }
}

/// <summary>
/// Unlike most loaders, a null body does not throw. It yields a snapshot with two empty strings.
/// </summary>
public ServerTimeSnapshot LoadServerTime()
    {
        using var response = Send(
            client => client.GetAsync("api/server-time").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(5),
            allowAlternateEndpoints: false);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<ServerTimeSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? new ServerTimeSnapshot(string.Empty, string.Empty);
    }

    public RemoteControlServerSnapshot LoadRemoteControlServer()
    {
        using var response = Send(
            client => client.GetAsync("api/remote-control/server").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(5),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // A null body yields a fixed fallback snapshot, whose only non-empty text is
        // "server-empty".
        return response.Content.ReadFromJsonAsync<RemoteControlServerSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? new RemoteControlServerSnapshot(
                false,
                false,
                false,
                true,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                "server-empty",
                string.Empty,
                string.Empty);
    }

    public RemoteControlClientSnapshot? LoadRemoteControlClient(string pcNumber)
    {
        // Delegates with a fixed default provider string. That string is normalized like any
        // caller-supplied provider.
        return LoadRemoteControlClient(pcNumber, "rustdesk");
    }

    public RemoteControlClientSnapshot? LoadRemoteControlClient(string pcNumber, string provider)
    {
        // A null pcNumber becomes an empty path segment.
        var encodedPcNumber = Uri.EscapeDataString(pcNumber ?? string.Empty);
        var encodedProvider = Uri.EscapeDataString(RemoteControlProviders.Normalize(provider));
        using var response = Send(
            client => client.GetAsync($"api/remote-control/clients/{encodedPcNumber}?provider={encodedProvider}").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(5),
            allowAlternateEndpoints: true);
        // A 404 means no registration and returns null. The success path can also return null when
        // the body is the JSON literal null.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<RemoteControlClientSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Uses an 8-second timeout and allows alternate endpoints. A null body throws, because callers
    /// need the returned snapshot.
    /// </summary>
    public RemoteControlClientSnapshot RegisterRemoteControlClient(RemoteControlClientRegistrationRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/remote-control/client", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(8),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<RemoteControlClientSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? throw new InvalidOperationException("Remote control registration did not return a client snapshot.");
    }

    public VncRemoteControlOpenResult OpenSeatVncRemoteControl(string pcNumber, string? mode = null)
    {
        // The PC number is trimmed so the fallback result below reports the same value that was
        // put in the path.
        var normalizedPcNumber = (pcNumber ?? string.Empty).Trim();
        var encodedPcNumber = Uri.EscapeDataString(normalizedPcNumber);
        var adapterIpAddresses = LocalNetworkHelper.GetActiveLocalIpAddresses();
        // A blank mode becomes "control". The request carries the first active local adapter
        // address, or an empty string when there is none, plus the full address list.
        var request = new VncRemoteControlOpenRequest(
            string.IsNullOrWhiteSpace(mode) ? "control" : mode.Trim(),
            adapterIpAddresses.FirstOrDefault() ?? string.Empty,
            adapterIpAddresses);
        using var response = Send(
            client => client.PostAsJsonAsync($"api/seats/{encodedPcNumber}/remote-control/vnc", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(45),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        // A null body becomes a failed result with code "empty-response" and the configured
        // default VNC port. Both timestamps are the current UTC time in round-trip "O" format.
        return response.Content.ReadFromJsonAsync<VncRemoteControlOpenResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? new VncRemoteControlOpenResult(
                false,
                false,
                normalizedPcNumber,
                "control",
                "vnc",
                "empty-response",
                "VNC 원격제어 응답이 비어 있습니다.",
                string.Empty,
                string.Empty,
                RemoteControlVncSettingsDefaults.DefaultPort,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                string.Empty,
                false,
                string.Empty);
    }

    public VncRemoteControlOpenResult OpenKioskVncRemoteControl(string kioskId, string? mode = null)
    {
        // The kiosk id is normalized through InputSecurity.NormalizeIdentifier with a limit of 80
        // and an empty fallback before it is escaped into the path.
        var normalizedKioskId = InputSecurity.NormalizeIdentifier(kioskId, 80, string.Empty);
        var encodedKioskId = Uri.EscapeDataString(normalizedKioskId);
        var adapterIpAddresses = LocalNetworkHelper.GetActiveLocalIpAddresses();
        var request = new VncRemoteControlOpenRequest(
            string.IsNullOrWhiteSpace(mode) ? "control" : mode.Trim(),
            adapterIpAddresses.FirstOrDefault() ?? string.Empty,
            adapterIpAddresses);
        // The timeout is 85 seconds here, against 45 for seats. Otherwise the request and fallback
        // mirror OpenSeatVncRemoteControl.
        using var response = Send(
            client => client.PostAsJsonAsync($"api/kiosks/{encodedKioskId}/remote-control/vnc", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(85),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<VncRemoteControlOpenResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? new VncRemoteControlOpenResult(
                false,
                false,
                normalizedKioskId,
                "control",
                "vnc",
                "empty-response",
                "VNC 원격제어 응답이 비어 있습니다.",
                string.Empty,
                string.Empty,
                RemoteControlVncSettingsDefaults.DefaultPort,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                string.Empty,
                false,
                string.Empty);
    }

    public VncRemoteControlTunnelStartResult StartSeatVncRemoteControlTunnel(string pcNumber, string tunnelPath)
    {
        // Seat and kiosk tunnels share the same TryStart call, with the identifier as the third
        // argument. Both also share Stop by session id.
        return VncRemoteControlTunnelController.TryStart(BuildEndpointList(), _profile, pcNumber, tunnelPath);
    }

    public void StopSeatVncRemoteControlTunnel(string sessionId)
    {
        VncRemoteControlTunnelController.Stop(sessionId);
    }

    public VncRemoteControlTunnelStartResult StartKioskVncRemoteControlTunnel(string kioskId, string tunnelPath)
    {
        return VncRemoteControlTunnelController.TryStart(BuildEndpointList(), _profile, kioskId, tunnelPath);
    }

    public void StopKioskVncRemoteControlTunnel(string sessionId)
    {
        VncRemoteControlTunnelController.Stop(sessionId);
    }

    /// <summary>
    /// Uses a 10-second timeout and allows alternate endpoints. A null body becomes a result with
    /// zero counts and an empty target list.
    /// </summary>
    public WakeSeatResult WakeSeats(WakeSeatRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/seats/wake", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<WakeSeatResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? new WakeSeatResult(0, 0, Array.Empty<WakeSeatTargetResult>());
    }

    public AppUpdateManifestSnapshot? LoadAppUpdateManifest(string appId)
    {
        // An id that normalizes to blank returns null without any network request.
        var normalized = AppUpdateIds.Normalize(appId);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        var encodedAppId = Uri.EscapeDataString(normalized);
        using var response = Send(client => client.GetAsync($"api/app-updates/{encodedAppId}/manifest").GetAwaiter().GetResult());
        // 404 means no manifest is published for this id and returns null. Other failure statuses
        // throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<AppUpdateManifestSnapshot>(SerializerOptions)
            .GetAwaiter()
            .GetResult();
    }

    public void DownloadAppUpdatePackage(string appId, string destinationPath)
    {
        DownloadAppUpdatePackage(appId, destinationPath, null);
    }

    /// <summary>
    /// An unknown id throws before any file system or network work. A bare file name such as
    /// "pkg.zip" has no directory part, so nothing is created. ResponseHeadersRead lets the body be
    /// streamed straight to disk, under a 10-minute overall timeout.
    /// </summary>
    public void DownloadAppUpdatePackage(string appId, string destinationPath, Action<long, long?>? progressChanged)
    {
        var normalized = AppUpdateIds.Normalize(appId);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new ArgumentException("Unknown app update id.", nameof(appId));
        }

        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        var encodedAppId = Uri.EscapeDataString(normalized);
        using var response = Send(
            client => client.GetAsync($"api/app-updates/{encodedAppId}/package", HttpCompletionOption.ResponseHeadersRead)
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromMinutes(10));
        response.EnsureSuccessStatusCode();
        CopyResponseContentToFile(response.Content, destinationPath, progressChanged);
    }

    /// <summary>
    /// Streams the body in 81,920-byte chunks. FileMode.Create truncates an existing file at the
    /// destination. After each chunk the callback gets the running total and the Content-Length
    /// header, which is null when the header is absent.
    /// </summary>
    private static void CopyResponseContentToFile(HttpContent content, string destinationPath, Action<long, long?>? progressChanged)
    {
        long? expectedLength = content.Headers.ContentLength;
        using var source = content.ReadAsStreamAsync().GetAwaiter().GetResult();
        using var target = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.SequentialScan);

        var buffer = new byte[81920];
        long totalRead = 0;
        while (true)
        {
            // A new token per read means PackageDownloadReadTimeout limits each single read, not
            // the whole download. It is disposed at the end of each loop pass.
            using var readCancellation = new CancellationTokenSource();
            readCancellation.CancelAfter(PackageDownloadReadTimeout);
            int read;
            try
            {
                read = source.ReadAsync(buffer.AsMemory(0, buffer.Length), readCancellation.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException ex) when (readCancellation.IsCancellationRequested)
            {
                throw new TimeoutException("App update download stalled. Please try again.", ex);
            }

            if (read <= 0)
            {
                break;
            }

            target.Write(buffer, 0, read);
            totalRead += read;
            progressChanged?.Invoke(totalRead, expectedLength);
        }

        // Checked only when a positive Content-Length was sent. For example, expected 1,048,576
        // with only 524,288 read throws IOException. Without the header, any length is accepted.
        if (expectedLength is > 0 && totalRead != expectedLength.Value)
        {
            throw new IOException($"App update download ended early. Expected {expectedLength.Value:N0} bytes, got {totalRead:N0} bytes.");
        }
    }



    public IReadOnlyList<SeatLayoutSnapshot> LoadSeatLayouts()
    {
        return LoadSeatLayouts(null);
    }

    /// <summary>
    /// A null timeout is passed through to Send as is. The parameterless overload uses exactly
    /// this.
    /// </summary>
    public IReadOnlyList<SeatLayoutSnapshot> LoadSeatLayouts(TimeSpan? timeout)
    {
        using var response = Send(
            client => client.GetAsync("api/seats").GetAwaiter().GetResult(),
            requestTimeout: timeout,
            allowAlternateEndpoints: true);
        response.EnsureSuccessStatusCode();
        var seats = response.Content.ReadFromJsonAsync<List<SeatLayoutSnapshot>>(SerializerOptions)
            .GetAwaiter()
            .GetResult()
            ?? new List<SeatLayoutSnapshot>();

        // Every successful load also registers each seat's PcNumber with RemoteControlDefaults
        // before the list is returned.
        RemoteControlDefaults.RegisterConfiguredSeats(seats.Select(seat => seat.PcNumber));
        return seats;
    }
}

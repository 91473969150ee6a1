/*
 * Shared static state for the partial CounterServerClient class: web-default JSON options, lock
 * objects, per-profile HttpClient caches with last-used times, per-endpoint backoff records and
 * fixed timeouts. A tracking handler reads an AsyncLocal slot and, whenever the current logical
 * flow holds an attempt object, flags it once a request with a method that IsSafeHttpMethod
 * rejects goes out. Each flow sees only its own attempt object.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Same web defaults as SerializerOptions, but type metadata comes from the resolver built by
    /// GameDetailSummaryStorage.
    /// </summary>
    private static readonly JsonSerializerOptions GameSummaryResponseOptions = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = GameDetailSummaryStorage.CreateResolver()
    };

    private static readonly object ProductImageDownloadGate = new();
    private static readonly object ProductImageThumbnailDownloadGate = new();
    private static readonly object HttpClientCacheGate = new();
    private static readonly object EndpointBackoffGate = new();
    /// <summary>
    /// All three dictionaries compare keys case-insensitively, so keys differing only in letter
    /// case map to one entry.
    /// </summary>
    private static readonly Dictionary<string, HttpClient> HttpClientsByProfile = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, DateTime> HttpClientLastUsedAtUtc = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, EndpointBackoffState> EndpointBackoffs = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ClientHeartbeatRequestTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SmartThingsDeviceStatusTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan EndpointBackoffBase = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan EndpointBackoffMax = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan PackageDownloadReadTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan HttpClientCacheEvictionIdleAge = TimeSpan.FromMinutes(5);
    /// <summary>
    /// AsyncLocal carries the value along the async execution context, so concurrent operations
    /// each see their own attempt, and flows that never set it see null.
    /// </summary>
    private static readonly AsyncLocal<EndpointSendAttempt?> CurrentEndpointSendAttempt = new();

    private sealed class EndpointBackoffState
    {
        public int FailureCount { get; set; }
        public long RetryAfterTimestamp { get; set; }
        public long LastCountedFailureTimestamp { get; set; }
        public long LastSuccessTimestamp { get; set; }
    }

    private sealed class EndpointSendAttempt
    {
        /// <summary>
        /// The tracking handler only ever sets this to true and never clears it, so one unsafe
        /// request marks the whole attempt.
        /// </summary>
        public bool SentUnsafeMethod { get; set; }
    }

    private sealed class EndpointSendAttemptTrackingHandler : DelegatingHandler
    {
        public EndpointSendAttemptTrackingHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Recording happens before forwarding, so the flag is already set even if the inner
            // handler throws.
            Record(request);
            return base.Send(request, cancellationToken);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Record(request);
            return base.SendAsync(request, cancellationToken);
        }

        private static void Record(HttpRequestMessage request)
        {
            var attempt = CurrentEndpointSendAttempt.Value;
            // With no attempt in the current flow, the request passes through unrecorded.
            if (attempt is not null && !IsSafeHttpMethod(request.Method))
            {
                attempt.SentUnsafeMethod = true;
            }
        }
    }

    private sealed record ImageTransferFields(
        string ImagePath,
        string ImageFileName,
        string ImageBase64,
        string ContentType);

    private sealed record KioskCashEventSubmitResult(int SavedCount);

    private sealed record CompletedBankTransferRefundAmountResponse(int Amount);
}

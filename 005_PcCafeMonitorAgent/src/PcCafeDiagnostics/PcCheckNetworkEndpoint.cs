/*
 * Serves a ticket-guarded endpoint for measuring network throughput. Issue creates a random
 * 64-hex-character ticket with a limited lifetime and returns the target URL with it. Map routes
 * the path and rejects anything that is not HTTPS, lacks a live ticket in the X-PcCheck-Ticket
 * header, or exceeds four uses. GET streams a fixed 8 MiB random payload, and POST must upload
 * exactly 8 MiB. Both sides share the static ticket dictionary.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ElbeDex;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace PcCafeDiagnostics;

internal static class PcCheckNetworkEndpoint
{
    public const string Path = "/pc-check-network";
    public const int Bytes = 8 * 1024 * 1024;
    private static readonly ConcurrentDictionary<string, Ticket> Tickets = new(StringComparer.Ordinal);
    /// <summary>
    /// The payload is generated once when the type initializes and is reused for every download.
    /// </summary>
    private static readonly byte[] Payload = RandomNumberGenerator.GetBytes(Bytes);
    private sealed class Ticket
    {
        public DateTimeOffset End;
        /// <summary>
        /// Expiry uses the clock that was given to Issue, not the system clock.
        /// </summary>
        public bool Expired => End <= Clock.GetUtcNow();
        public TimeProvider Clock = TimeProvider.System;
        public int Requests;
    }
    public static PcCheckNetworkTarget Issue(
        string baseUrl,
        string thumbprint = "",
        TimeSpan? lifetime = null,
        TimeProvider? clock = null,
        string serverLabel = "")
    {
        // Expired tickets are swept before counting, so the 1,000 cap counts only live tickets.
        // ConcurrentDictionary allows removal during enumeration.
        foreach (var entry in Tickets)
            if (entry.Value.Expired)
                Tickets.TryRemove(entry.Key, out _);
        if (Tickets.Count >= 1_000)
            throw new InvalidOperationException("네트워크 점검 요청이 너무 많습니다.");
        // 32 random bytes give 64 hex characters, matching the length check in Map.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var time = lifetime ?? TimeSpan.FromMinutes(9);
        if (time <= TimeSpan.Zero || time > PcCheckPolicy.MaximumRunTime) throw new ArgumentOutOfRangeException(nameof(lifetime));
        var ticketClock = clock ?? TimeProvider.System;
        // Example: with the default lifetime issued at time T, the ticket expires at T plus 9
        // minutes.
        Tickets[secret] = new Ticket { End = ticketClock.GetUtcNow() + time, Clock = ticketClock };
        return new PcCheckNetworkTarget(
            baseUrl.TrimEnd('/') + Path,
            secret,
            thumbprint,
            serverLabel);
    }
    public static void Map(WebApplication app) =>
        app.MapWhen(
            c => c.Request.Path == Path,
            branch => branch.Run(async context =>
            {
                context.Response.Headers.CacheControl = "no-store, no-transform";
                var secret = context.Request.Headers["X-PcCheck-Ticket"]
                    .ToString();
                if (!context.Request.IsHttps ||
                    secret.Length != 64 ||
                    !Tickets.TryGetValue(secret, out var ticket) ||
                    ticket.Expired || Interlocked.Increment(ref ticket.Requests) > 4)
                {
                    context.Response.StatusCode = 403;
                    return;
                }

                // Each transfer gets 20 seconds, linked to client abort. On cancellation the
                // connection is aborted rather than given a status code.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
                limit.CancelAfter(TimeSpan.FromSeconds(20));
                // The body limit is raised to 8 MiB only where the server lets this request change
                // it.
                var limits = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (limits is { IsReadOnly: false })
                    limits.MaxRequestBodySize = Bytes;
                try
                {
                    if (HttpMethods.IsGet(context.Request.Method))
                    {
                        context.Response.ContentType = "application/octet-stream";
                        context.Response.ContentLength = Bytes;
                        await context.Response.Body.WriteAsync(Payload, limit.Token);
                        return;
                    }
                    // The declared length must equal 8 MiB exactly, so a request without
                    // Content-Length gets 400.
                    if (HttpMethods.IsPost(context.Request.Method) &&
                        context.Request.ContentLength == Bytes)
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        var total = 0;
                        // Each read is capped at the bytes still missing, so no more than 8 MiB is
                        // consumed. Only the count is checked, not the content.
                        while (total < Bytes &&
                               (read = await context.Request.Body.ReadAsync(
                                   buffer.AsMemory(0, Math.Min(buffer.Length, Bytes - total)),
                                   limit.Token)) > 0)
                            total += read;
                        context.Response.StatusCode = total == Bytes ? 204 : 400;
                        return;
                    }
                    context.Response.StatusCode = 400;
                }
                catch (OperationCanceledException)
                {
                    context.Abort();
                }
            }));
}

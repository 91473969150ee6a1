/*
 * Runs the agent's seat server. StartAsync builds an HTTPS Kestrel host on the LAN port for seat
 * WebSockets and PC-check traffic and, if asked, a second host on the download port for package
 * files. Each accepted socket is tracked in _streams and served by ServeAsync, which reads a hello
 * frame, admits or refuses the seat through AdmitAsync, then hands every later frame to Handle
 * until the seat leaves, a reconnect replaces it, or the agent shuts down. Sessions live in the
 * shared SeatRegistry keyed by client id and are recorded in the profile, and outbound frames pass
 * through each session's send gate. SendMessageAsync, RequestAsync and RunPcCheckAsync reach
 * seats, while RecentDisconnects and RecentRefusals feed diagnostics.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElbeDex;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PcCafeDiagnostics;
using PcCafeNetworking;

namespace PcCafeMonitorAgent;

/// <summary>
/// The seat server. Seats connect by WebSocket over TLS (the agent certificate) to <c>/seat</c> on
/// the LAN port, where <see cref="PcCheckNetworkEndpoint"/> also answers; the client package is
/// served on the download port as <c>/{DownloadToken}/{file}</c>.
/// One JSON text frame per message, web (camelCase) names:
/// <list type="bullet">
/// <item>seat, first frame: <c>{"type":"hello","key":ClientKey,"clientId","secret","computerName","macAddress","localIp","version","previousDisconnect"}</c>;
/// a seat without a known id and matching secret is enrolled through <see cref="SeatEnrollmentLimiter"/>.</item>
/// <item>hub: <c>{"type":"welcome","clientId","secret","pcNumber"}</c> (secret only for a new seat), or a close
/// whose description is the refusal reason.</item>
/// <item>seat: <c>{"type":"heartbeat"}</c>, <c>{"type":"telemetry","seat":{…}}</c>, <c>{"type":"message","body"}</c>, and
/// <see cref="ClientProcessRealtimeEnvelope"/> replies carrying the requestId of a hub request.</item>
/// <item>hub: <c>{"type":"message","message":SeatMessage}</c> and <see cref="ClientProcessRealtimeEnvelope"/> requests.</item>
/// </list>
/// </summary>
internal sealed class ClientHub : IAsyncDisposable
{
    internal const string SeatPath = "/seat";
    /// <summary>
    /// Cap on one reassembled message, 16 MiB; ReceiveAsync throws past it, which ends that seat's
    /// connection.
    /// </summary>
    private const int MaxFrameBytes = 16 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AgentProfile _profile;
    private readonly SeatRegistry _registry;
    private readonly X509Certificate2 _certificate;
    private readonly AgentLog _log;
    /// <summary>
    /// The value is null between accept and admission and the session afterwards, so DisposeAsync
    /// can close admitted seats and simply dispose the rest.
    /// </summary>
    private readonly ConcurrentDictionary<ClientStream, SeatSession?> _streams = new();
    /// <summary>
    /// Bounded history of disconnects, trimmed to 50 in Disconnected; refusals below are trimmed to
    /// 100 in RefuseAsync.
    /// </summary>
    private readonly ConcurrentQueue<(DateTime AtUtc, string PcNumber, string Reason)> _disconnects = new();
    private readonly ConcurrentQueue<(DateTime AtUtc, string Reason)> _refusals = new();
    private WebApplication? _lan;
    private WebApplication? _download;

    public ClientHub(AgentProfile profile, SeatRegistry registry, X509Certificate2 certificate, AgentLog log)
    {
        _profile = profile;
        _registry = registry;
        _certificate = certificate;
        _log = log;
    }

    public CommandJournal? Journal { get; set; }
    /// <summary>The address both ports listen on; every interface unless set.</summary>
    internal IPAddress BindAddress { get; init; } = IPAddress.Any;
    internal SeatEnrollmentLimiter Limiter { get; init; } = new();

    public async Task StartAsync(CancellationToken cancellationToken, bool serveDownloads)
    {
        _lan = Build(_profile.LanPort);
        // WebSocket keep-alive pings go out every 20 seconds. The middleware is added before /seat
        // is mapped, so upgrade requests are recognized there.
        _lan.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        PcCheckNetworkEndpoint.Map(_lan);
        _lan.Map(SeatPath, AcceptAsync);
        await _lan.StartAsync(cancellationToken).ConfigureAwait(false);
        // The download host exists only when the caller asks for it; otherwise _download stays
        // null.
        if (!serveDownloads) return;
        _download = Build(_profile.DownloadPort);
        _download.MapGet("/{token}/{file}", DownloadAsync);
        await _download.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    private WebApplication Build(int port)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        // Both ports use TLS with the agent certificate on BindAddress.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(BindAddress, port, listen => listen.UseHttps(_certificate)));
        return builder.Build();
    }

    private async Task DownloadAsync(HttpContext context, string token, string file)
    {
        // GetFileName strips directories. The later check that it equals file rejects any input
        // carrying a path: "..\\x.exe" yields "x.exe", which differs, so the request gets 404.
        var path = Path.Combine(AgentProfile.PackageDirectory, Path.GetFileName(file));
        // Constant-time token comparison. A wrong token, a path in the name and a missing file all
        // get the same 404.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(_profile.DownloadToken)) ||
            Path.GetFileName(file) != file || !File.Exists(path))
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.ContentType = "application/octet-stream";
        await context.Response.SendFileAsync(path, context.RequestAborted).ConfigureAwait(false);
    }

    private async Task AcceptAsync(HttpContext context)
    {
        // Plain HTTP requests to /seat get 400.
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        // The request stays open until the stream ends: the seat leaves or DisposeAsync releases it.
        using var stream = new ClientStream(socket);
        // Registered with no session until AdmitAsync succeeds.
        _streams[stream] = null;
        // ServeAsync runs detached. This handler waits on the stream's Completion task so the
        // socket is not disposed while ServeAsync still uses it.
        _ = ServeAsync(stream, context.Connection.RemoteIpAddress, context.RequestAborted);
        await stream.Completion.Task.ConfigureAwait(false);
        _streams.TryRemove(stream, out _);
    }

    private async Task ServeAsync(ClientStream stream, IPAddress? remote, CancellationToken aborted)
    {
        SeatSession? session = null;
        try
        {
            // The hello must arrive within 15 seconds. A timeout surfaces as
            // OperationCanceledException, caught below with no session, so nothing is recorded for
            // it.
            using var first = CancellationTokenSource.CreateLinkedTokenSource(aborted);
            first.CancelAfter(TimeSpan.FromSeconds(15));
            using var hello = await ReceiveAsync(stream.Socket, first.Token).ConfigureAwait(false);
            if (hello is null) return;
            // Admission runs on the request token alone; the 15-second limit covers only the first
            // frame.
            session = await AdmitAsync(stream.Socket, hello.RootElement, remote, aborted).ConfigureAwait(false);
            if (session is null) return;
            _streams[stream] = session;
            // The loop also ends when session.Closed is cancelled, which happens when a reconnect
            // replaces this session.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(aborted, session.Closed.Token);
            while (true)
            {
                using var frame = await ReceiveAsync(stream.Socket, linked.Token).ConfigureAwait(false);
                // A close frame returns null and ends the loop normally.
                if (frame is null) break;
                Handle(session, frame.RootElement);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException or IOException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
        {
            // The listed errors end the connection quietly; the message is kept as the transport
            // cause for Disconnected.
            if (session is not null) session.TransportCause = ex.Message;
        }
        finally
        {
            // Only admitted sessions are recorded as disconnected, and the stream is disposed on
            // every path.
            if (session is not null) Disconnected(session);
            stream.Dispose();
        }
    }

    private async Task<SeatSession?> AdmitAsync(WebSocket socket, JsonElement hello, IPAddress? remote, CancellationToken ct)
    {
        // The first frame must be a hello carrying the shared client key, compared in constant
        // time.
        if (Text(hello, "type") != "hello" ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Text(hello, "key")), Encoding.UTF8.GetBytes(_profile.ClientKey)))
            return await RefuseAsync(socket, "접속 키가 맞지 않습니다.", ct).ConfigureAwait(false);
        var clientId = Text(hello, "clientId");
        var secret = Text(hello, "secret");
        var known = clientId.Length > 0 ? _profile.FindClient(clientId) : null;
        // Issued is true when the id is unknown, has no stored hash, or the hash of the presented
        // secret differs from the stored one; both hashes are compared in constant time.
        var issued = known is null || known.SecretHash.Length == 0 ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(AgentProfile.Hash(secret)), Encoding.ASCII.GetBytes(known.SecretHash));
        if (issued)
        {
            // An unknown seat, or one whose secret does not match, enrols anew under a fresh id.
            var reason = Limiter.TryAdmit(remote);
            // Enrollment first passes the per-address limiter. The profile is then asked to make
            // room, given a predicate that tells which client ids have a connected session; if it
            // cannot, the seat is refused.
            if (reason is null && !_profile.MakeRoomForNewClient(DateTime.UtcNow, id => _registry.Sessions.TryGetValue(id, out var s) && s.Connected, []))
                reason = "등록 좌석 수가 한도에 이르렀습니다.";
            if (reason is not null) return await RefuseAsync(socket, reason, ct).ConfigureAwait(false);
            // A fresh id as 32 hex digits (format "N") and a new secret from NewSecret(32).
            clientId = Guid.NewGuid().ToString("N");
            secret = AgentProfile.NewSecret(32);
        }
        var now = DateTime.UtcNow;
        var computerName = Text(hello, "computerName");
        var remoteIp = remote is null ? string.Empty : (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
        var pcNumber = _registry.AssignPcNumber(clientId, computerName, remoteIp);
        var mac = Text(hello, "macAddress");
        var stamp = now.ToString("O", CultureInfo.InvariantCulture);
        // Written before the welcome frame. The secret hash is replaced only when a new secret is
        // issued, so a known seat keeps its own.
        await _profile.UpdateClientAsync(clientId, client =>
        {
            if (issued) client.SecretHash = AgentProfile.Hash(secret);
            client.ComputerName = computerName;
            client.PcNumber = pcNumber;
            client.MacAddress = mac;
            client.LastIp = remoteIp;
            client.LastSeenAtUtc = stamp;
        }, true, ct).ConfigureAwait(false);
        var session = new SeatSession
        {
            ClientId = clientId, PcNumber = pcNumber, ComputerName = computerName, RemoteIp = remoteIp,
            LocalIp = Text(hello, "localIp"), MacAddress = mac, Version = Text(hello, "version"), Socket = socket,
            ConnectedAtUtc = now, LastHeartbeatAtUtc = now, IssuedSecret = issued,
            ClientReportsPrevious = hello.TryGetProperty("previousDisconnect", out _),
            ClientPreviousDisconnect = Text(hello, "previousDisconnect"),
        };
        // A reconnect replaces the seat's earlier session, whose connection is cut.
        if (_registry.Sessions.TryGetValue(clientId, out var old) && old.Socket is not null)
        {
            // The reason is set before cancelling so the old session's Disconnected logs it rather
            // than a transport cause.
            old.DisconnectReason = "다른 연결로 교체";
            old.Closed.Cancel();
        }
        _registry.Sessions[clientId] = session;
        _registry.PruneReplacedSeats(clientId, computerName, now);
        // The secret travels only once, when it is issued. Welcomed is set after this send so
        // SendMessageAsync and RequestAsync never write to a seat before its welcome.
        await SendAsync(session, new { type = "welcome", clientId, secret = issued ? secret : string.Empty, pcNumber }, ct).ConfigureAwait(false);
        session.Welcomed = true;
        // Right after the welcome, the seat receives the current battery collection control.
        await SendAsync(session, new ClientProcessRealtimeEnvelope(ClientProcessRealtimeTypes.BatteryCollection,
            PcNumber: pcNumber, BatteryControl: _registry.BatteryHistory.Control), ct).ConfigureAwait(false);
        _log.Write("좌석 연결: " + pcNumber + " (" + computerName + ", " + remoteIp + ")" + (issued ? " 새 등록" : string.Empty));
        _registry.NotifyChanged();
        return session;
    }

    private async Task<SeatSession?> RefuseAsync(WebSocket socket, string reason, CancellationToken ct)
    {
        _refusals.Enqueue((DateTime.UtcNow, reason));
        while (_refusals.Count > 100) _refusals.TryDequeue(out _);
        _log.Write("좌석 연결 거부: " + reason);
        // The close handshake gets at most 5 seconds. The null return tells callers the seat was
        // refused.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, timeout.Token).ConfigureAwait(false);
        return null;
    }

    private void Handle(SeatSession session, JsonElement frame)
    {
        // Any frame, not only a heartbeat, refreshes the seat's liveness time.
        session.LastHeartbeatAtUtc = DateTime.UtcNow;
        // A frame answering one of the hub's requests goes to its waiter whatever its type.
        if (Text(frame, "requestId") is { Length: > 0 } requestId && session.Pending.TryRemove(requestId, out var waiter))
        {
            // Cloned because the frame's JsonDocument is disposed as soon as Handle returns.
            waiter.TrySetResult(frame.Clone());
            return;
        }
        // Unknown types, including heartbeat, do nothing beyond the timestamp update above.
        switch (Text(frame, "type"))
        {
            case "telemetry":
                // A telemetry frame without "seat" throws KeyNotFoundException, which ServeAsync
                // catches, ending the connection.
                if (JsonNode.Parse(frame.GetProperty("seat").GetRawText()) is JsonObject seat) _registry.UpdateTelemetry(session, seat);
                break;
            case "message":
                // Stored under the session's own PC number and computer name, not values from the
                // frame.
                _registry.AddMessage(session.PcNumber, "seat", session.ComputerName, Text(frame, "body"));
                _registry.NotifyChanged();
                break;
        }
    }

    private void Disconnected(SeatSession session)
    {
        var now = DateTime.UtcNow;
        session.DisconnectedAtUtc = now;
        // The transport error replaces the reason only while it still holds the plain closing
        // value, so reasons set earlier, such as replacement or agent exit, are kept.
        if (session.TransportCause.Length > 0 && session.DisconnectReason == "연결 종료") session.DisconnectReason = session.TransportCause;
        session.Closed.Cancel();
        // Outstanding RequestAsync callers are woken with cancellation instead of waiting for
        // their timeout.
        foreach (var waiter in session.Pending.Values) waiter.TrySetCanceled();
        _profile.NoteClientSeen(session.ClientId, now);
        _disconnects.Enqueue((now, session.PcNumber, session.DisconnectReason));
        while (_disconnects.Count > 50) _disconnects.TryDequeue(out _);
        _log.Write("좌석 연결 끊김: " + session.PcNumber + " (" + session.DisconnectReason + ")");
        _registry.NotifyChanged();
    }

    private static async Task<JsonDocument?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        // Each read fills up to 64 KiB, and fragments accumulate in the MemoryStream until
        // EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (message.Length > MaxFrameBytes) throw new InvalidDataException("좌석 메시지가 너무 큽니다.");
            // Parsed only once the message is complete.
            if (result.EndOfMessage) return JsonDocument.Parse(message.ToArray());
        }
    }

    /// <summary>
    /// A missing property, a non-object element or a non-string value all read as empty, so a
    /// numeric "type" counts as no type.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : string.Empty;

    /// <summary>
    /// Serialized by runtime type; the session's send gate and Closed token go to the frame writer
    /// with each send.
    /// </summary>
    private static Task SendAsync(SeatSession session, object message, CancellationToken ct) =>
        MonitorFrameWriter.SendAsync(session.Socket!, JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Json),
            session.SendGate, ct, session.Closed.Token);

    /// <summary>Stores the message for the seat and delivers it when the seat is connected.</summary>
    public async Task<(SeatMessage Message, bool Delivered)> SendMessageAsync(string pcNumber, string senderKind,
        string senderName, string body, CancellationToken ct, string broadcastId = "")
    {
        // The message is stored first, whether or not the seat is online.
        var message = _registry.AddMessage(pcNumber, senderKind, senderName, body, broadcastId);
        var session = _registry.FindByPcNumber(pcNumber);
        // A seat must be connected and already welcomed; otherwise the message waits in storage.
        if (session is not { Connected: true, Welcomed: true }) return (message, false);
        await SendAsync(session, new { type = "message", message }, ct).ConfigureAwait(false);
        return (message, true);
    }

    /// <summary>Sends a request envelope built around a fresh request id and waits for the seat's reply.</summary>
    public async Task<JsonElement> RequestAsync(string pcNumber, Func<string, ClientProcessRealtimeEnvelope> request,
        TimeSpan timeout, CancellationToken ct)
    {
        var session = _registry.FindByPcNumber(pcNumber);
        if (session is not { Connected: true, Welcomed: true }) throw new InvalidOperationException("좌석 " + pcNumber + " 이(가) 연결되어 있지 않습니다.");
        var id = session.NextRequestId();
        // Continuations run asynchronously, so completing the waiter from Handle does not run the
        // caller's code inside the receive loop.
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.Pending[id] = waiter;
        try
        {
            // RequestId and PcNumber are forced onto the envelope, overriding whatever the builder
            // set.
            await SendAsync(session, request(id) with { RequestId = id, PcNumber = session.PcNumber }, ct).ConfigureAwait(false);
            // A timeout throws TimeoutException, and a disconnect faults the wait through
            // TrySetCanceled in Disconnected.
            return await waiter.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            // Removed on every path, so a late reply finds no waiter and falls through to ordinary
            // type handling.
            session.Pending.TryRemove(id, out _);
        }
    }

    /// <summary>Starts a PC check on a seat, with a network ticket on this hub at <paramref name="host"/>.</summary>
    public async Task<PcCheckReply> RunPcCheckAsync(string pcNumber, PcCheckRequest check, string host, CancellationToken ct)
    {
        // The ticket names this hub's LAN URL, the certificate thumbprint and the agent name as
        // label.
        var target = PcCheckNetworkEndpoint.Issue("https://" + host + ":" + _profile.LanPort.ToString(CultureInfo.InvariantCulture),
            _certificate.Thumbprint, serverLabel: _profile.Name);
        var reply = await RequestAsync(pcNumber, id => new ClientProcessRealtimeEnvelope(ClientProcessRealtimeTypes.PcCheckRequest,
            PcCheckRequest: new PcCheckWireRequest(id, pcNumber, check with { PcNumber = pcNumber, InternalTarget = target })),
            TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        // With no reply in the envelope, the envelope's error text, or a default message, is
        // thrown instead.
        return reply.Deserialize<ClientProcessRealtimeEnvelope>(Json)?.PcCheckReply?.Reply
            ?? throw new InvalidDataException(reply.Deserialize<ClientProcessRealtimeEnvelope>(Json)?.Error ?? "PC 점검 응답이 없습니다.");
    }

    /// <summary>Disconnects of the last hour, newest first.</summary>
    public JsonArray RecentDisconnects()
    {
        var cutoff = DateTime.UtcNow.AddHours(-1);
        // Reversed so the newest disconnect comes first. Because the queue keeps at most 50
        // entries, fewer than an hour's disconnects may appear.
        return new JsonArray(_disconnects.Where(d => d.AtUtc >= cutoff).Reverse().Select(d => (JsonNode)new JsonObject
        {
            ["pcNumber"] = d.PcNumber, ["atUtc"] = d.AtUtc.ToString("O", CultureInfo.InvariantCulture), ["reason"] = d.Reason
        }).ToArray());
    }

    /// <summary>Refusals within the limiter's window and the latest reason.</summary>
    public (int Refused, string Reason) RecentRefusals()
    {
        // Counts refusals inside the limiter's window; the latest reason is the last one queued.
        var recent = _refusals.Where(r => r.AtUtc >= DateTime.UtcNow - SeatEnrollmentLimiter.Window).ToList();
        return (recent.Count, recent.Count == 0 ? string.Empty : recent[^1].Reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Each admitted seat is marked with the agent-exit reason, then its output is closed with
        // EndpointUnavailable. Close errors are ignored so every stream still gets disposed.
        foreach (var (stream, session) in _streams)
        {
            if (session is not null)
            {
                session.DisconnectReason = "에이전트 종료";
                try { await MonitorFrameWriter.CloseOutputAsync(stream.Socket, session.SendGate, WebSocketCloseStatus.EndpointUnavailable, "agent-exit", CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
            }
            stream.Dispose();
        }
        // Both hosts are disposed only after the seats are closed, and FlushPending on the profile
        // runs last.
        if (_lan is not null) await _lan.DisposeAsync().ConfigureAwait(false);
        if (_download is not null) await _download.DisposeAsync().ConfigureAwait(false);
        _profile.FlushPending();
    }
}

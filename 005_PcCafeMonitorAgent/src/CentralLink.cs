/*
 * Keeps the agent in touch with the central server. RunAsync loops, and while the profile is
 * registered HeartbeatAsync posts seats, host metrics and version strings, raises StatusReceived
 * with the returned status, then runs each returned command through ExecuteAsync, journals it and
 * posts its result back. Every request is built by the static Request helper, which resolves the
 * path under api/monitor-agent/ and adds the agent id and token headers. Commands that need other
 * parts of the agent reach them through delegate properties the host assigns; a command whose
 * delegate is null gets the unsupported reply. Other methods fetch the Util manifest, a sync slot
 * and image notices, or report progress, over the same HttpClient.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElbeDex;

namespace PcCafeMonitorAgent;

/// <summary>Progress of a long job (client source, Util sync, self-update) reported to the central server.</summary>
internal sealed record AgentProgress(string Job, string Phase, int Percent, string Message);

/// <summary>
/// The agent's link to the central server (<see cref="AgentProfile.CentralEndpoint"/>), over HTTPS
/// under <c>api/monitor-agent/</c> with the agent id and token headers. Every 15 seconds a heartbeat
/// posts the seats and the host; the answer carries the store status (raised as
/// <see cref="StatusReceived"/>) and pending commands, whose results are posted back.
/// </summary>
internal sealed class CentralLink : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; used both for
    /// request bodies and for parsing answers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Base heartbeat period. After a failure the loop waits twice this, 30 seconds, until a
    /// heartbeat succeeds again.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private readonly AgentProfile _profile;
    private readonly SeatRegistry _registry;
    private readonly ClientHub _clients;
    private readonly AgentLog _log;
    /// <summary>
    /// One client serves every call, and each call is capped at 30 seconds. An expired call
    /// surfaces as TaskCanceledException while the caller's token is still live, which RunAsync
    /// treats as a connection failure.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Started in the background by RunAsync and used for the game-list and game-control commands.
    /// </summary>
    private readonly PatchGameReader _games = new();
    /// <summary>
    /// Set by a failed heartbeat and cleared by the next success. Only the change into or out of
    /// failure is logged, and while it is set the delay doubles.
    /// </summary>
    private bool _failing;

    public CentralLink(AgentProfile profile, SeatRegistry registry, ClientHub clients, AgentLog log)
    {
        _profile = profile;
        _registry = registry;
        _clients = clients;
        _log = log;
    }

    /// <summary>
    /// Informational version with any '+' build suffix removed, e.g. "1.4.2+abc123" becomes
    /// "1.4.2"; "0.0.0" when the attribute is absent.
    /// </summary>
    public static string Version { get; } =
        typeof(CentralLink).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public CommandJournal? Journal { get; set; }
    public event Action<JsonObject>? StatusReceived;
    /// <summary>
    /// The value providers are read on every heartbeat. The nullable command hooks below decide
    /// which command types ExecuteAsync accepts, because their case labels require a non-null hook.
    /// </summary>
    public Func<string> CurrentCompanyId { get; set; } = () => string.Empty;
    public Func<string> UtilVersionProvider { get; set; } = () => string.Empty;
    public Func<string> ClientVersionProvider { get; set; } = () => string.Empty;
    public Func<JsonObject?> SeatDiagnosticsProvider { get; set; } = () => null;
    public Func<string, NetworkReport>? NetworkReportProvider { get; set; }
    public Func<string, CancellationToken, Task<NetworkReport>>? NetworkScanRequested { get; set; }
    public Func<string, (bool Accepted, string Message)>? UtilSyncRequested { get; set; }
    public Func<JsonObject>? UtilSyncRequestedStatus { get; set; }
    public Func<string, (bool Accepted, string Message)>? ClientUpdateRequested { get; set; }

    private HttpRequestMessage Request(HttpMethod method, string path, object? body = null) => Request(_profile, method, path, body);

    internal static HttpRequestMessage Request(AgentProfile profile, HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, new Uri(new Uri(profile.CentralEndpoint), "api/monitor-agent/" + path));
        request.Headers.Add(CentralServerDefaults.StoreIdHeaderName, profile.AgentId);
        request.Headers.Add(CentralServerDefaults.TokenHeaderName, profile.Token);
        // Serialized by runtime type, so anonymous objects, records and JsonObject bodies keep all
        // of their members.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return request;
    }

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = Request(method, path, body);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which RunAsync counts as a connection
        // failure. An empty body yields null instead of a parse error.
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// <summary>Heartbeats until cancelled; an unregistered agent waits until it is registered.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // The game reader runs for the life of ct and its task is not awaited.
        _ = _games.RunAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // An unregistered agent sends nothing, but the pass still counts as a success and
                // clears the failure state.
                if (_profile.IsRegistered) await HeartbeatAsync(ct).ConfigureAwait(false);
                if (_failing) _log.Write("중앙 서버 연결이 복구되었습니다.");
                _failing = false;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation of the run's own token ends the loop quietly.
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or UriFormatException
                || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Only the first failure of a run is logged, so an unreachable server does not
                // flood the log.
                if (!_failing) _log.Write("중앙 서버에 연결하지 못했습니다: " + ex.Message);
                _failing = true;
            }
            // 15 seconds normally, 30 while failing; cancellation during the wait ends the run.
            try { await Task.Delay(_failing ? HeartbeatInterval * 2 : HeartbeatInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task HeartbeatAsync(CancellationToken ct)
    {
        var seats = _registry.BuildSnapshot(false);
        // The providers are called afresh on each heartbeat, so a changed company id or version
        // goes out in the next post.
        var answer = await SendAsync(HttpMethod.Post, "heartbeat", new JsonObject
        {
            ["agentId"] = _profile.AgentId, ["name"] = _profile.Name, ["version"] = Version,
            ["clientVersion"] = ClientVersionProvider(), ["utilVersion"] = UtilVersionProvider(),
            ["companyId"] = CurrentCompanyId(), ["host"] = HostMetrics.Build(_registry.OnlineCount, _registry.Sessions.Count),
            ["seats"] = seats, ["diagnostics"] = SeatDiagnosticsProvider(), ["machineKey"] = MachineIdentity.MachineKey(),
        }, ct).ConfigureAwait(false);
        // The status is raised before any command runs.
        if (answer?["status"] is JsonObject status) StatusReceived?.Invoke(status);
        if (answer?["commands"] is not JsonArray commands) return;
        // Commands run one at a time in the server's order, so a slow command delays later ones
        // and the next heartbeat.
        foreach (var command in commands.OfType<JsonObject>())
        {
            // A missing id or type becomes empty; an empty type falls to the unsupported reply.
            var id = command["id"]?.GetValue<string>() ?? string.Empty;
            var type = command["type"]?.GetValue<string>() ?? string.Empty;
            var started = DateTime.UtcNow;
            (bool Ok, string Message, object? Data) result;
            // Any failure, including a timeout not caused by ct, becomes a failed result carrying
            // the exception message, so one bad command does not stop the rest. Only cancellation
            // of ct propagates.
            try { result = await ExecuteAsync(type, command, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                result = (false, ex.Message, null);
            }
            // Every command is journaled, even one without an id, with its duration measured from
            // just before execution.
            Journal?.Record(new CommandLogEntry
            {
                Type = "result", Rid = id, Kind = type, Category = "central", Action = type, Via = "central",
                PcNumber = command["pcNumber"]?.GetValue<string>() ?? string.Empty, ActorKind = "central",
                Result = result.Ok ? "ok" : "failed", DurationMs = (long)(DateTime.UtcNow - started).TotalMilliseconds,
                Detail = MonitorCommandLogRules.CleanDetail(new KeyValuePair<string, string>("message", result.Message)),
            });
            // Without an id the result cannot be addressed, so it is only journaled. If this post
            // fails, the exception ends HeartbeatAsync and the remaining commands in this answer
            // do not run.
            if (id.Length > 0)
                await SendAsync(HttpMethod.Post, "commands/" + Uri.EscapeDataString(id) + "/result",
                    new { ok = result.Ok, message = result.Message, data = result.Data }, ct).ConfigureAwait(false);
        }
    }

    private async Task<(bool Ok, string Message, object? Data)> ExecuteAsync(string type, JsonObject command, CancellationToken ct)
    {
        // A missing field reads as empty. A non-string value throws, and HeartbeatAsync turns that
        // into a failed result.
        string Text(string name) => command[name]?.GetValue<string>() ?? string.Empty;
        switch (type)
        {
            case "seat-message":
                var (message, delivered) = await _clients.SendMessageAsync(Text("pcNumber"), "central", Text("senderName"), Text("body"), ct, Text("broadcastId")).ConfigureAwait(false);
                // Not delivered means the message was stored for the seat rather than lost; the
                // stored message is returned as data either way.
                return (delivered, delivered ? "전달했습니다." : "좌석이 연결되어 있지 않아 보관했습니다.", message);
            case "pc-check":
                var check = command["request"].Deserialize<PcCheckRequest>(Json) ?? throw new InvalidDataException("점검 요청이 없습니다.");
                // The address the seat should reach back to: the first seat address from the agent
                // certificate, otherwise the machine name.
                var host = AgentCertificate.SeatAddresses().FirstOrDefault()?.ToString() ?? Environment.MachineName;
                var reply = await _clients.RunPcCheckAsync(Text("pcNumber"), check, host, ct).ConfigureAwait(false);
                return (reply.Success, reply.Message, reply);
            case "util-sync" when UtilSyncRequested is not null:
                var util = UtilSyncRequested(Text("reason"));
                // The sync status snapshot is attached when that provider is set.
                return (util.Accepted, util.Message, UtilSyncRequestedStatus?.Invoke());
            case "client-update" when ClientUpdateRequested is not null:
                var update = ClientUpdateRequested(Text("reason"));
                return (update.Accepted, update.Message, null);
            case "network-report" when NetworkReportProvider is not null:
                return (true, string.Empty, NetworkReportProvider(Text("range")));
            case "network-scan" when NetworkScanRequested is not null:
                return (true, string.Empty, await NetworkScanRequested(Text("range"), ct).ConfigureAwait(false));
            case "temperature-report":
                // Temperature history takes a range; the battery history below takes none.
                return (true, string.Empty, _registry.TemperatureHistory.Read(Text("range")));
            case "battery-report":
                return (true, string.Empty, _registry.BatteryHistory.Read());
            case "agent-update":
                // The download URL, expected SHA-256 and version come straight from the command.
                var self = await AgentSelfUpdater.UpdateAsync(Text("url"), Text("sha256"), Text("version"), ct).ConfigureAwait(false);
                return (self.Ok, self.Message, null);
            case "messages":
                return (true, string.Empty, _registry.ListMessages(Text("pcNumber")));
            case "game-list":
                return (true, string.Empty, await _games.ReadAsync(Text("user"), Text("password"), ct).ConfigureAwait(false));
            case "game-control":
                // The continue predicate turns false once ct is cancelled.
                var game = await _games.ControlAsync(Text("source"), Text("gameId"), Text("action"), Text("expectedPath"),
                    () => !ct.IsCancellationRequested, ct, Text("user"), Text("password")).ConfigureAwait(false);
                return (game.Success, game.Message, game);
            default:
                return (false, "지원하지 않는 명령입니다: " + type, null);
        }
    }

    /// <summary>
    /// The reason is escaped into the query string.
    /// </summary>
    public async Task<UtilManifest?> FetchUtilManifestAsync(string reason, CancellationToken ct) =>
        (await SendAsync(HttpMethod.Get, "util-manifest?reason=" + Uri.EscapeDataString(reason), null, ct).ConfigureAwait(false))
            .Deserialize<UtilManifest>(Json);

    /// <summary>
    /// A null deserialization result is treated as UtilSyncSlot.Allowed.
    /// </summary>
    public async Task<UtilSyncSlot> RequestUtilSyncSlotAsync(string reason, CancellationToken ct) =>
        (await SendAsync(HttpMethod.Post, "util-sync-slot", new { reason }, ct).ConfigureAwait(false)).Deserialize<UtilSyncSlot>(Json)
            ?? UtilSyncSlot.Allowed;

    public async Task ReportProgressAsync(AgentProgress progress)
    {
        // Best effort: progress is sent with no cancellation, so only the 30-second client timeout
        // bounds it, and the listed errors are swallowed so a reporting failure does not break the
        // job.
        try { await SendAsync(HttpMethod.Post, "progress", progress, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException) { }
    }

    /// <summary>NotModified when the server still has the version named by <paramref name="etag"/>;
    /// NotSupported when the server has no image notices.</summary>
    public async Task<ImageNoticeManifestReply> FetchImageNoticeManifestAsync(string etag, CancellationToken ct)
    {
        // Sent directly rather than through SendAsync, so 304 and 404 can be mapped before
        // EnsureSuccessStatusCode throws.
        using var request = Request(HttpMethod.Get, "image-notice");
        // An empty etag sends an unconditional request. The value is added without validation, so
        // quoted or weak tags pass exactly as stored.
        if (etag.Length > 0) request.Headers.TryAddWithoutValidation("If-None-Match", etag);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotModified) return ImageNoticeManifestReply.NotModified;
        if (response.StatusCode == HttpStatusCode.NotFound) return ImageNoticeManifestReply.NotSupported;
        response.EnsureSuccessStatusCode();
        // The manifest is returned as raw text, unparsed.
        return new(ImageNoticeReplyKind.Manifest, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    public async Task<byte[]> DownloadImageNoticeAsync(string file, CancellationToken ct)
    {
        // Escaping keeps any slash in the name inside one path segment.
        using var request = Request(HttpMethod.Get, "image-notice/" + Uri.EscapeDataString(file));
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}

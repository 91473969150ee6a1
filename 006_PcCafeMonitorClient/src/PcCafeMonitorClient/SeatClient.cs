using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ElbeDex;
using PcCafeClient;
using PcCafeMonitorAgent;
using PcCafeNetworking;

namespace PcCafeMonitorClient;

/// <summary>
/// The seat client's settings, kept as JSON beside the program: where the agent is, the key it
/// admits seats with, and the identity and certificate the agent handed out on first contact.
/// </summary>
internal sealed class ClientSettings
{
    /// <summary>
    /// Web defaults give camelCase names. Indenting keeps the file readable when it is edited by
    /// hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "PcCafeMonitorClient.json");

    /// <summary>Agent addresses or names tried together; the first to answer wins.</summary>
    public List<string> AgentHosts { get; set; } = new() { "127.0.0.1" };
    public int AgentPort { get; set; } = 18790;
    public string Key { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Secret { get; set; } = "";
    /// <summary>The agent certificate's thumbprint; empty until the first connection records it.</summary>
    public string CertificateThumbprint { get; set; } = "";

    /// <summary>
    /// Never written to the JSON. Load sets it from the path it read.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FilePath { get; private set; } = "";

    public static ClientSettings Load(string path)
    {
        ClientSettings? settings = null;
        try
        {
            // A missing file, or JSON that deserializes to null, leaves settings null and falls to
            // defaults below.
            if (File.Exists(path)) settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ClientLog.Write("설정을 읽지 못해 기본값을 씁니다: " + ex.Message);
        }
        settings ??= new ClientSettings();
        settings.FilePath = path;
        return settings;
    }

    public void Save()
    {
        // A failure is only logged, and the in-memory values stay in use for this run.
        if (!NoticeStateFile.TryWrite(FilePath, JsonSerializer.Serialize(this, Json)))
            ClientLog.Write("설정을 저장하지 못했습니다: " + FilePath);
    }
}

/// <summary>
/// One seat's link to the agent's ClientHub: connects with <see cref="AgentEndpointSelector"/>,
/// says hello, then answers what the hub sends (messages, battery control, PC-check requests)
/// and reports heartbeats and telemetry until the connection ends, then connects again.
/// </summary>
internal sealed class SeatClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan TelemetryInterval = TimeSpan.FromSeconds(30);

    private readonly ClientSettings _settings;
    private readonly AgentEndpointSelector _selector = new();
    private readonly MessageForm _form;
    /// <summary>
    /// One permit is shared by every send, since sends come from the receive loop, ReportAsync, the
    /// form and PC-check tasks.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set by ServeAsync for each connection. Sends made before the first connection are dropped.
    /// </summary>
    private ClientWebSocket? _socket;
    private CancellationToken _connection;
    /// <summary>
    /// The host that answered last, passed to the selector as preferred on the next round.
    /// </summary>
    private string _preferred = "";
    private string _pcNumber = "";
    /// <summary>
    /// Why the last connection ended, reported in the next hello. It is empty before the first
    /// connection.
    /// </summary>
    private string _previousDisconnect = "";

    private SeatClient(ClientSettings settings)
    {
        _settings = settings;
        // The form's send is not awaited, because SendAsync logs its own failures.
        _form = new MessageForm(text => _ = SendAsync(new { type = "message", body = text }));
        // The handle is made now so network threads can post to the form before it is first shown.
        _ = _form.Handle;
    }

    public static int Run(ClientSettings settings)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var client = new SeatClient(settings);
        using var stop = new CancellationTokenSource();
        _ = Task.Run(() => client.RunAsync(stop.Token));
        // Both loops run off the UI thread, which Application.Run below keeps until the message
        // loop exits.
        _ = Task.Run(() => StartNotice(stop.Token));
        ClientLog.Write("좌석 클라이언트 시작: 에이전트 " + string.Join(", ", settings.AgentHosts) + ":" + settings.AgentPort);
        Application.Run();
        stop.Cancel();
        return 0;
    }

    /// <summary>Shows the installed image notice once per logon, by starting this program with --notice.</summary>
    private static Task StartNotice(CancellationToken ct)
    {
        // Used only under mono, where this file is the host that relaunches the assembly.
        var self = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        var exe = Application.ExecutablePath;
        var directory = NoticeNames.FindStartupDirectory(AppContext.BaseDirectory);
        var marker = NoticeNames.MarkerPath();
        var launcher = new NoticeLauncher(new NoticeLauncherEnvironment
        {
            NoticeDirectory = directory,
            MarkerPath = marker,
            AttemptsPath = NoticeNames.AttemptsPath(),
            BootId = () => NoticeBootId.Current(),
            IsNoticeRunning = () =>
            {
                // An openable per-user mutex means a viewer is already running. The handle is only
                // probed, never held.
                if (!Mutex.TryOpenExisting(NoticeNames.MutexName(Environment.UserName), out var mutex)) return false;
                mutex.Dispose();
                return true;
            },
            // Under mono the program is an assembly run by the mono host, so the host starts it again.
            StartNoticeProcess = () => Type.GetType("Mono.Runtime") is null
                ? NoticeChildProcess.Start(exe, NoticeArgs(directory, marker), AppContext.BaseDirectory)
                : NoticeChildProcess.Start(self, new[] { exe }.Concat(NoticeArgs(directory, marker)).ToList(), AppContext.BaseDirectory),
        });
        return launcher.RunAsync(ct);
    }

    private static List<string> NoticeArgs(string directory, string? marker)
    {
        // Gives the form in Main's summary: --notice --dir D, plus --marker M when a marker path
        // is known.
        var args = new List<string> { NoticeArguments.NoticeSwitch, NoticeArguments.DirectorySwitch, directory };
        if (marker is not null) args.AddRange(new[] { NoticeArguments.MarkerSwitch, marker });
        return args;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var reasons = new List<string>();
            var found = await _selector.ConnectAsync(_settings.AgentHosts, _preferred, LocalNetworks(), ConnectAsync, reasons, ct)
                .ConfigureAwait(false);
            // Retries every 5 seconds until a host answers. A cancelled delay throws out of
            // RunAsync.
            if (found.Socket is null)
            {
                ClientLog.Write("에이전트에 연결하지 못했습니다: " + string.Join(" / ", reasons));
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                continue;
            }
            _preferred = found.Host;
            try
            {
                await ServeAsync(found.Socket, ct).ConfigureAwait(false);
                _previousDisconnect = "연결 종료";
            }
            catch (Exception ex) when (ex is WebSocketException or JsonException or IOException or InvalidDataException
                or OperationCanceledException or TimeoutException or KeyNotFoundException or InvalidOperationException)
            {
                _previousDisconnect = ex.Message;
                ClientLog.Write("에이전트 연결 끊김: " + ex.Message);
            }
            finally
            {
                // Disposed on every path, whether ServeAsync returned, threw a listed exception or
                // threw anything else.
                found.Socket.Dispose();
            }
            if (!ct.IsCancellationRequested) await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Opens wss://host:port/seat, accepting only the recorded agent certificate once one is recorded.</summary>
    private async Task<AgentEndpointSelector.Result> ConnectAsync(string host, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        socket.Options.RemoteCertificateValidationCallback = CheckCertificate;
        // IPv6 literals need brackets in a URI, so fe80::1 becomes [fe80::1].
        var address = IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + host + "]" : host;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each host attempt is capped at 10 seconds, and the outer token can still cancel it
            // sooner.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(new Uri($"wss://{address}:{_settings.AgentPort}/seat"), timeout.Token).ConfigureAwait(false);
            return new(host, socket);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or ArgumentException)
        {
            // A failed socket is disposed here. Only a connected one is handed back in the result.
            socket.Dispose();
            return new(host, null, ex.Message);
        }
    }

    private bool CheckCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (certificate is null) return false;
        var thumbprint = new X509Certificate2(certificate).Thumbprint;
        // The agent's certificate is its own (self-signed); the first one seen is kept and later ones must match it.
        if (_settings.CertificateThumbprint.Length == 0)
        {
            // Saved before the handshake finishes, so every later connection is held to this
            // thumbprint.
            _settings.CertificateThumbprint = thumbprint;
            _settings.Save();
            return true;
        }
        return string.Equals(_settings.CertificateThumbprint, thumbprint, StringComparison.OrdinalIgnoreCase);
    }

    private async Task ServeAsync(ClientWebSocket socket, CancellationToken ct)
    {
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Set before the hello so SendAsync uses this socket and stops when this connection is
        // cancelled.
        _socket = socket;
        _connection = connection.Token;
        var (localIp, mac) = LocalIdentity();
        await SendAsync(new
        {
            type = "hello", key = _settings.Key, clientId = _settings.ClientId, secret = _settings.Secret,
            computerName = Environment.MachineName, macAddress = mac, localIp,
            version = typeof(SeatClient).Assembly.GetName().Version?.ToString() ?? "",
            previousDisconnect = _previousDisconnect
        }).ConfigureAwait(false);

        // The first frame must be a welcome. Anything else, or a close, ends this connection with
        // InvalidDataException.
        using (var welcome = await ReceiveAsync(socket, connection.Token).ConfigureAwait(false))
        {
            if (welcome is null || Text(welcome.RootElement, "type") != "welcome")
                throw new InvalidDataException("에이전트가 접속을 받지 않았습니다: " + socket.CloseStatusDescription);
            _pcNumber = Text(welcome.RootElement, "pcNumber");
            var secret = Text(welcome.RootElement, "secret");
            // A secret comes only with a new enrolment; it and the new id are kept for the next connection.
            if (secret.Length > 0)
            {
                _settings.ClientId = Text(welcome.RootElement, "clientId");
                _settings.Secret = secret;
                _settings.Save();
            }
        }
        ClientLog.Write("에이전트 연결됨: 좌석 " + _pcNumber);

        // Started only after the welcome, so no heartbeat can come before it.
        var reports = ReportAsync(connection.Token);
        try
        {
            while (true)
            {
                using var frame = await ReceiveAsync(socket, connection.Token).ConfigureAwait(false);
                if (frame is null) return;
                // Cloned so the element stays valid after the frame's document is disposed at the
                // end of this iteration.
                Handle(frame.RootElement.Clone());
            }
        }
        finally
        {
            // Cancelling stops ReportAsync. Its exceptions, the cancellation included, are
            // swallowed so the receive loop's outcome is what propagates.
            connection.Cancel();
            try { await reports.ConfigureAwait(false); } catch (Exception) { }
        }
    }

    private void Handle(JsonElement frame)
    {
        var type = Text(frame, "type");
        if (type == "message")
        {
            // A frame without a message property throws KeyNotFoundException, which RunAsync
            // treats as a lost connection.
            var message = frame.GetProperty("message").Deserialize<SeatMessage>(Json);
            if (message is null) return;
            // BeginInvoke is needed because this runs on the receive thread, not the form's.
            _form.BeginInvoke(new Action(() =>
            {
                _form.Append(message.SenderName, message.Body);
                _form.Show();
                _form.Activate();
            }));
            return;
        }

        var envelope = frame.Deserialize<ClientProcessRealtimeEnvelope>(Json);
        if (envelope is null) return;
        switch (type)
        {
            case ClientProcessRealtimeTypes.BatteryCollection:
                ClientBatterySnapshotProvider.Configure(envelope.BatteryControl);
                break;
            // A request without a PcCheckRequest body falls to default and gets an error reply if
            // it has a request id.
            case ClientProcessRealtimeTypes.PcCheckRequest when envelope.PcCheckRequest is { } request:
                // Handle starts the check program (004) and may block, so it runs off the receive loop.
                _ = Task.Run(async () =>
                {
                    var reply = PcCheckRuntime.Handle(request.Check);
                    // The reply carries both the envelope's request id and the check's own request
                    // id.
                    await SendAsync(new ClientProcessRealtimeEnvelope(ClientProcessRealtimeTypes.PcCheckReply,
                        envelope.RequestId, _pcNumber, PcCheckReply: new PcCheckWireReply(request.RequestId, _pcNumber, reply))).ConfigureAwait(false);
                });
                break;
            default:
                // A request this client has no handler for is answered at once, so the hub does not wait it out.
                if (!string.IsNullOrEmpty(envelope.RequestId))
                    _ = SendAsync(new ClientProcessRealtimeEnvelope(ClientProcessRealtimeTypes.Error, envelope.RequestId, _pcNumber,
                        Error: "이 좌석 클라이언트가 처리하지 않는 요청입니다: " + type));
                break;
        }
    }

    /// <summary>Heartbeats, and telemetry carrying the battery and game-performance records.</summary>
    private async Task ReportAsync(CancellationToken ct)
    {
        // Starts out due, so the first report after connecting is telemetry.
        var nextTelemetry = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            if (DateTime.UtcNow >= nextTelemetry)
            {
                // Set before collecting, so a failing collector still waits a full 30 seconds
                // before the next try.
                nextTelemetry = DateTime.UtcNow + TelemetryInterval;
                JsonObject? seat = null;
                try
                {
                    seat = new JsonObject
                    {
                        ["battery"] = JsonSerializer.SerializeToNode(ClientBatterySnapshotProvider.Capture(), Json),
                        ["gamePerformance"] = JsonSerializer.SerializeToNode(ClientGamePerformance.Report(), Json)
                    };
                }
                catch (Exception ex)
                {
                    // A collector that cannot run costs its telemetry, not the heartbeats.
                    ClientLog.Write("상태 보고를 만들지 못했습니다: " + ex.GetType().Name + " " + ex.Message);
                }
                await SendAsync(seat is null ? new { type = "heartbeat" } : new { type = "telemetry", seat }).ConfigureAwait(false);
            }
            else
            {
                await SendAsync(new { type = "heartbeat" }).ConfigureAwait(false);
            }
            // One report goes out every 15 seconds. With telemetry due every 30 seconds, about
            // every second report is telemetry.
            await Task.Delay(HeartbeatInterval, ct).ConfigureAwait(false);
        }
    }

    private async Task SendAsync(object message)
    {
        // Read once so the whole send uses one socket even if a reconnect replaces it.
        var socket = _socket;
        if (socket is null) return;
        try
        {
            await MonitorFrameWriter.SendAsync(socket, JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Json),
                _gate, CancellationToken.None, _connection).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or TimeoutException or ObjectDisposedException or InvalidOperationException)
        {
            ClientLog.Write("에이전트로 보내지 못했습니다: " + ex.Message);
        }
    }

    private static async Task<JsonDocument?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A close frame yields null, which ServeAsync treats as the end of the connection.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            // Checked after each 64 KiB read, so a message is refused once it passes 16 MiB
            // (16,777,216 bytes).
            if (message.Length > 16 * 1024 * 1024) throw new InvalidDataException("에이전트 메시지가 너무 큽니다.");
            if (result.EndOfMessage) return JsonDocument.Parse(message.ToArray());
        }
    }

    /// <summary>
    /// Missing, non-string or non-object input gives an empty string, never null.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : string.Empty;

    private static IEnumerable<UnicastIPAddressInformation> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork);

    private static IReadOnlyList<(IPAddress local, IPAddress mask)> LocalNetworks()
    {
        // Only IPv4 addresses with a mask are kept. If the interfaces cannot be listed, the result
        // is an empty list.
        try { return LocalAddresses().Where(a => a.IPv4Mask is not null).Select(a => (a.Address, a.IPv4Mask)).ToList(); }
        catch (NetworkInformationException) { return Array.Empty<(IPAddress, IPAddress)>(); }
    }

    private static (string LocalIp, string Mac) LocalIdentity()
    {
        try
        {
            // Takes the first interface that is up, not loopback, and has an IPv4 address. With
            // several, the enumeration order decides.
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
            if (nic is null) return ("", "");
            var ip = nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
            // For example, bytes 00 1A 2B 3C 4D 5E give 00-1A-2B-3C-4D-5E.
            var mac = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            return (ip.ToString(), mac);
        }
        catch (NetworkInformationException) { return ("", ""); }
    }
}

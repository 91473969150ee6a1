using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Web;
using ElbeDex;

namespace PcCafeGuestRemote;

// Opened through pccafe-guest-remote://connect|vnc|crm and pccafe-crm-remote://crm links. A link's
// query carries relay (wss), token and password for VNC, or host, port, password, provider (rdp or
// vnc) and preferences (CrmRemotePreferences as JSON) for CRM.
internal static class Launcher
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            Run(args);
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "PC Cafe 원격", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    private static void Run(string[] args)
    {
        if (args.Length == 0 || !Uri.TryCreate(args[0], UriKind.Absolute, out Uri? link) ||
            !GuestRemoteLaunchRouting.TryGetKind(link, out GuestRemoteLaunchKind kind))
            throw new ArgumentException("원격 연결 링크를 확인해 주세요.");
        var query = HttpUtility.ParseQueryString(link.Query);
        CrmRemotePreferences? settings = string.IsNullOrEmpty(query["preferences"]) ? null
            : JsonSerializer.Deserialize<CrmRemotePreferences>(query["preferences"]!, JsonSerializerOptions.Web)!.Validate();
        if (kind != GuestRemoteLaunchKind.Crm)
        {
            Uri relayUri = new(query["relay"] ?? throw new ArgumentException("원격 연결 링크를 확인해 주세요."));
            // Guest sessions run long, so they go through the relay that resumes a dropped connection.
            using ResumableVncRelay? relay = kind == GuestRemoteLaunchKind.Guest ? ResumableVncRelay.Connect(relayUri,
                query["token"] ?? "", query["password"] ?? "", new ResumableVncRelayOptions { Lifetime = GuestRemoteDefaults.SessionLifetime }) : null;
            using CentralVncTunnel? tunnel = relay is not null ? null : CentralVncTunnel.Connect(relayUri, query["token"] ?? "");
            VncViewerStartResult viewer = VncViewerController.TryStartRemoteSession(
                IPAddress.Loopback.ToString(), relay?.LocalPort ?? tunnel!.LocalPort, relay?.ViewerPassword ?? query["password"]);
            if (!viewer.Success) throw new InvalidOperationException(viewer.Message);
            CrmViewerWindowLayout.ApplyWhenConnected(viewer.ProcessId, settings);
            // The tunnel lives in this process: it stays until the viewer or the relay ends.
            (relay?.Completion ?? tunnel!.Completion).GetAwaiter().GetResult();
            return;
        }
        settings ??= new CrmRemotePreferences();
        string host = query["host"] ?? "";
        int port = int.TryParse(query["port"], out int given) ? given : 0;
        int? processId;
        if (query["provider"] == "rdp")
        {
            Screen screen = settings.Monitor == "primary" && Screen.PrimaryScreen is not null
                ? Screen.PrimaryScreen : Screen.FromPoint(Cursor.Position);
            string file = Path.Combine(Path.GetTempPath(), "PcCafeCrmRemote.rdp");
            File.WriteAllText(file, CrmRdpFile.Build(host, port == 0 ? 3389 : port, settings, screen.Bounds, screen.WorkingArea));
            using Process mstsc = Process.Start(new ProcessStartInfo("mstsc.exe") { ArgumentList = { file } })!;
            processId = mstsc.Id;
        }
        else
        {
            VncViewerStartResult viewer = VncViewerController.TryStartCrmSession(host, port, query["password"] ?? "", settings);
            if (!viewer.Success) throw new InvalidOperationException(viewer.Message);
            processId = viewer.ProcessId;
        }
        CrmViewerWindowLayout.ApplyWhenConnected(processId, settings);
        // Placement and scaling run in the background, so the launcher stays until the viewer closes.
        if (processId is int id) try { using Process running = Process.GetProcessById(id); running.WaitForExit(); } catch (ArgumentException) { }
    }
}

/*
 * Builds the agent's window in code and keeps its texts current. The constructor lays out the
 * controls and subscribes to the seat registry and the patch server. Each update is marshalled to
 * the UI thread with Dispatcher.BeginInvoke, and each source is asked to raise its event once so
 * the window starts filled. Closing the window hides it unless CloseForExit has set _exiting
 * first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PcCafeMonitorAgent;

/// <summary>
/// The agent's window: seat count and list, patch, client-source and image-notice state, firewall state (with
/// its retry button) and the log. Closing it only hides it (the agent keeps running in the background); the
/// exit button ends the agent.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly AgentProfile _profile;
    private readonly TextBlock _seats = new() { Margin = new Thickness(8) };
    private readonly TextBlock _firewall = new() { Margin = new Thickness(8) };
    private readonly TextBlock _patch = new() { Margin = new Thickness(8) };
    private readonly DataGrid _seatRows = new() { IsReadOnly = true };
    /// <summary>
    /// Set only by CloseForExit; while it is false, OnClosing cancels every close.
    /// </summary>
    private bool _exiting;

    public MainWindow(AgentProfile profile, SeatRegistry registry, ClientHub clients, CentralLink central,
        PatchServerIntegration patchServer, AgentLog log, Action exit)
    {
        _profile = profile;
        Title = "모니터링 서버 - " + profile.Name;
        Width = 760;
        Height = 480;
        var exitButton = new Button { Content = "종료", Margin = new Thickness(8), Padding = new Thickness(12, 2, 12, 2) };
        exitButton.Click += (_, _) => exit();
        var firewallButton = new Button { Content = "방화벽 규칙 추가", Margin = new Thickness(8), Padding = new Thickness(12, 2, 12, 2) };
        // Ensure runs off the UI thread, and only the text update goes back through the
        // dispatcher.
        firewallButton.Click += (_, _) => Task.Run(() =>
        {
            var (ok, _, message) = FirewallRules.Ensure(profile, true);
            Dispatcher.BeginInvoke(() => SetFirewallState(ok, message));
        });
        var top = new DockPanel();
        // Children docked Right are placed from the edge inward in the order they are added. The
        // exit button therefore sits rightmost with the firewall button to its left, and the
        // status stack takes the remaining width.
        DockPanel.SetDock(exitButton, Dock.Right);
        top.Children.Add(exitButton);
        DockPanel.SetDock(firewallButton, Dock.Right);
        top.Children.Add(firewallButton);
        top.Children.Add(new StackPanel { Children = { _seats, _patch, _firewall } });
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        // Two equal rows: the seat grid above the log list.
        root.Children.Add(new UniformGrid { Rows = 2, Children = { _seatRows, new ListBox { ItemsSource = log.Lines } } });
        Content = root;
        registry.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            _seats.Text = "좌석 " + registry.OnlineCount + " / " + registry.Sessions.Count + " 온라인 · 포트 " + profile.LanPort;
            // Ordinal ordering sorts PC numbers as text, so "10" comes before "2".
            _seatRows.ItemsSource = registry.Sessions.Values.OrderBy(session => session.PcNumber, StringComparer.Ordinal).Select(SeatRow.From).ToList();
        });
        // Raised once by hand so the seat text and grid are filled before the first registry
        // change.
        registry.NotifyChanged();
        // A missing client source or image notice state shows as empty text after its label.
        patchServer.StateChanged += () => Dispatcher.BeginInvoke(() => _patch.Text = "패치 서버: " + patchServer.State +
            " · 클라이언트 원본: " + patchServer.ClientSource?.State + " · 이미지 공지: " + patchServer.ImageNoticeState?.Invoke()?.Message);
        patchServer.NotifyStateChanged();
    }

    /// <summary>Asks for the agent id and token the central server issued, once the window is up.</summary>
    public void ShowLinkSetup() => Dispatcher.BeginInvoke(() =>
    {
        var id = new TextBox { Text = _profile.AgentId, Margin = new Thickness(8) };
        var token = new PasswordBox { Margin = new Thickness(8) };
        var ok = new Button { Content = "연결", IsDefault = true, Margin = new Thickness(8) };
        // While the window is hidden in the tray, the dialog gets no owner.
        var dialog = new Window
        {
            Title = "중앙 서버 연결", Width = 360, SizeToContent = SizeToContent.Height, Owner = IsVisible ? this : null,
            Content = new StackPanel { Children = { new TextBlock { Text = "에이전트 ID", Margin = new Thickness(8, 8, 8, 0) }, id,
                new TextBlock { Text = "연결 토큰", Margin = new Thickness(8, 8, 8, 0) }, token, ok } }
        };
        ok.Click += (_, _) => dialog.DialogResult = true;
        // Cancelling, or leaving the id or the token empty, keeps the profile unchanged. The token
        // is stored as typed, and the id is trimmed.
        if (dialog.ShowDialog() != true || id.Text.Trim().Length == 0 || token.Password.Length == 0) return;
        _profile.AgentId = id.Text.Trim();
        _profile.Token = token.Password;
        _profile.Save();
    });

    public void StartInTray() => Hide();

    public void RestoreFromTray()
    {
        Show();
        // Also undoes a minimize, and Activate brings the window to the front.
        WindowState = WindowState.Normal;
        Activate();
    }

    public void SetFirewallState(bool ok, string message) =>
        _firewall.Text = (ok ? "방화벽: " : "방화벽 확인 필요: ") + message;

    public void CloseForExit()
    {
        _exiting = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}

/*
 * A topmost chat window near the bottom-right of the primary screen shows incoming messages and
 * lets the user reply. Append adds lines from the other side; Send trims the reply, passes it to
 * the callback given at construction and echoes it locally. A user close only hides the window, so
 * the same instance can keep receiving messages.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PcCafeMonitorClient;

internal sealed class MessageForm : Form
{
    private readonly TextBox _log;
    private readonly TextBox _reply;
    private readonly Action<string> _send;

    public MessageForm(Action<string> send)
    {
        _send = send;
        Text = "관리자 메시지";
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(420, 320);
        // With no primary screen a 1280x720 area is assumed; on a 1920x1040 working area the form
        // lands at (1484, 704), 16 px from both edges.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Malgun Gothic", 10.5f) };
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(6) };
        _reply = new TextBox { Dock = DockStyle.Fill, Font = new Font("Malgun Gothic", 10) };
        _reply.PlaceholderText = "답장을 적고 Enter";
        var button = new Button { Text = "보내기", Dock = DockStyle.Right, Width = 72 };
        button.Click += (_, _) => Send();
        // Enter sends instead of being handled as an ordinary keystroke.
        _reply.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Send(); } };
        panel.Controls.Add(_reply);
        panel.Controls.Add(button);
        Controls.Add(_log);
        Controls.Add(panel);
    }

    public void Append(string sender, string body)
    {
        // An empty sender is shown as "관리자".
        var line = $"[{DateTime.Now:HH:mm}] {(sender.Length > 0 ? sender : "관리자")}: {body}";
        // A newline goes only between lines, so the log never starts with a blank line.
        _log.AppendText((_log.TextLength > 0 ? Environment.NewLine : string.Empty) + line);
    }

    private void Send()
    {
        var text = _reply.Text.Trim();
        // Blank or whitespace-only replies are neither sent nor echoed.
        if (text.Length == 0) return;
        _send(text);
        _log.AppendText(Environment.NewLine + $"[{DateTime.Now:HH:mm}] 나: {text}");
        _reply.Clear();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Other close reasons, such as app shutdown, fall through and really close the form.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace PcCafeMonitorClient;

/// <summary>
/// The borderless window that covers the primary screen and shows one notice image at a time
/// on black, advancing on an accepted left click and closing after the last one.
/// </summary>
internal sealed class ImageNoticeForm : Form
{
    private readonly NoticeController _controller;
    private readonly NoticeImagePresenter _presenter;
    private bool _revealed;

    public ImageNoticeForm(NoticeController controller, NoticeImagePresenter presenter, Rectangle bounds)
    {
        _controller = controller;
        _presenter = presenter;
        Text = "공지";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.Black;
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>Raised once, after the first image has been drawn on a visible window.</summary>
    public event Action? FirstRevealed;

    /// <summary>True when some image could not be drawn and was skipped.</summary>
    public bool DrawingFailed { get; private set; }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        _controller.NoteVisible(Visible);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _presenter.Invalidate();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(Color.Black);
        var box = ClientSize;
        if (_controller.Finished || box.Width <= 0 || box.Height <= 0) return;
        try
        {
            var image = _controller.Current;
            var bitmap = _presenter.GetFitted(image, box);
            var place = NoticeLayout.Fit(image.Width, image.Height, box.Width, box.Height);
            graphics.DrawImageUnscaled(bitmap, place.X, place.Y);
            if (_controller.ShowHint) DrawHint(graphics, box);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or InvalidDataException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
        {
            // A picture that cannot be drawn is skipped without waiting for a click.
            DrawingFailed = true;
            ClientLog.Write($"이미지 공지: 그리지 못해 넘깁니다 — {_controller.Current.File} ({ex.GetType().Name})");
            if (_controller.SkipCurrent() == NoticeClickResult.Finished) BeginInvoke(new Action(Close));
            else BeginInvoke(new Action(Invalidate));
            return;
        }

        if (_controller.Next is { } next) _presenter.Prefetch(next, box);
        if (!_revealed && Visible)
        {
            _revealed = true;
            FirstRevealed?.Invoke();
        }
    }

    private void DrawHint(Graphics graphics, Size box)
    {
        using var font = new Font(FontFamily.GenericSansSerif, 14f);
        var text = _controller.HintText;
        var size = graphics.MeasureString(text, font);
        var area = new RectangleF((box.Width - size.Width) / 2 - 12, box.Height - size.Height - 40, size.Width + 24, size.Height + 12);
        using var back = new SolidBrush(Color.FromArgb(150, 0, 0, 0));
        graphics.FillRectangle(back, area);
        graphics.DrawString(text, font, Brushes.White, area.X + 12, area.Y + 6);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        switch (_controller.Click(e.Button == MouseButtons.Left))
        {
            case NoticeClickResult.Advanced:
                Invalidate();
                break;
            case NoticeClickResult.Finished:
                Close();
                break;
        }
    }
}

using ElbeDex;

namespace PcCafeMonitorClient;

/// <summary>
/// Decides what the viewer shows next and when a visitor's click counts.
/// Pure state and timing, no Win32.
/// </summary>
internal sealed class NoticeController
{
    /// <summary>How long after showing a window a click is ignored.</summary>
    public static readonly TimeSpan ActivationGuard = TimeSpan.FromMilliseconds(1500);

    /// <summary>How long a click after an accepted one is ignored, so a double click counts once.</summary>
    public static readonly TimeSpan ClickDebounce = TimeSpan.FromMilliseconds(400);

    private readonly ImageNoticePlayer _player;
    private readonly Dictionary<string, NoticeImage> _images;
    /// <summary>
    /// Seam so the threshold is exercised against scripted timestamps.
    /// </summary>
    private readonly Func<long> _nowMilliseconds;

    private long _guardUntil;
    private bool _visible;
    /// <summary>
    /// MinValue means nothing has been accepted yet, so the first click skips the debounce.
    /// </summary>
    private long _lastAccepted = long.MinValue;

    /// <summary>
    /// Builds a viewer pass over the given images.
    /// </summary>
    /// <remarks>
    /// <paramref name="nextInt"/> and <paramref name="randomCount"/> are pass-through
    /// to <see cref="ImageNoticePlayer"/>. <paramref name="nowMilliseconds"/> replaces the wall
    /// clock in tests and runs with TickCount64 by default.
    /// </remarks>
    public NoticeController(IReadOnlyList<NoticeImage> images, string mode, bool showHint,
        Func<long>? nowMilliseconds = null, Func<int, int>? nextInt = null,
        int randomCount = 0)
    {
        if (images.Count == 0)
            throw new ArgumentException("재생할 이미지가 없습니다.", nameof(images));

        // ToDictionary throws on a repeated file name, so each image must carry a distinct name.
        _images = images.ToDictionary(i => i.File, StringComparer.Ordinal);
        _player = new ImageNoticePlayer(images.Select(i => i.File), mode, nextInt, randomCount);
        ShowHint = showHint;
        _nowMilliseconds = nowMilliseconds ?? (() => Environment.TickCount64);
        // The guard starts at construction, so a click arriving as the window opens is ignored for
        // 1.5 s.
        NoteActivated();
    }

    /// <summary>Whether the guidance line is painted.</summary>
    public bool ShowHint { get; }

    /// <summary>True once the last image was clicked past and the window is closing.</summary>
    public bool Finished { get; private set; }

    /// <summary>How many images will be shown.</summary>
    public int Count => _player.Count;

    /// <summary>One-based number of the image currently on screen; equal to <see cref="Count"/> on the last one.</summary>
    public int Position => _player.Position;

    /// <summary>The order the pictures come up in.</summary>
    public IReadOnlyList<string> Order => _player.Order;

    /// <summary>The image on screen.</summary>
    public NoticeImage Current => _images[_player.Current ?? _player.Order[^1]];

    /// <summary>
    /// The image a click would reveal, or <c>null</c> when the last one is up.
    /// </summary>
    public NoticeImage? Next
    {
        get
        {
            var position = _player.Position;
            // Position is one-based, so as an index into Order it already points at the following
            // image.
            return Finished || position >= _player.Count ? null : _images[_player.Order[position]];
        }
    }

    /// <summary>Text for the translucent line, advancing with the visitor.</summary>
    public string HintText => NoticeLayout.HintText(_player.Position, _player.Count);

    /// <summary>
    /// Restarts the click guard from now. Called when a window is first shown and
    /// whenever it regains visibility.
    /// </summary>
    public void NoteActivated() => _guardUntil = _nowMilliseconds() + (long)ActivationGuard.TotalMilliseconds;

    /// <summary>
    /// Records the window's current visibility and restarts the guard on the
    /// hidden-to-visible edge.
    /// </summary>
    public void NoteVisible(bool visible)
    {
        if (!visible)
        {
            _visible = false;
            return;
        }
        // Only the hidden-to-visible edge restarts the guard; repeated visible reports do not
        // extend it.
        if (!_visible)
        {
            _visible = true;
            NoteActivated();
        }
    }

    /// <summary>
    /// True when a click right now would be accepted.
    /// </summary>
    public bool CanAcceptClick() => !Finished && Accepts(_nowMilliseconds());

    /// <summary>
    /// A click needs both the end of the activation guard and 400 ms since the last accepted click.
    /// </summary>
    private bool Accepts(long now) =>
        now >= _guardUntil
        && (_lastAccepted == long.MinValue || now - _lastAccepted >= (long)ClickDebounce.TotalMilliseconds);

    /// <summary>
    /// Applies a click. Only a left click counts; everything else is ignored.
    /// </summary>
    public NoticeClickResult Click(bool leftButton)
    {
        if (!leftButton || Finished) return NoticeClickResult.Ignored;

        var now = _nowMilliseconds();
        if (!Accepts(now)) return NoticeClickResult.Ignored;

        // Only accepted clicks restart the debounce, so clicks that are ignored do not push the
        // next accepted one further away.
        _lastAccepted = now;
        return Move();
    }

    /// <summary>
    /// Advances without any pointer. Used when a picture fails to draw; not subject
    /// to the click throttle.
    /// </summary>
    public NoticeClickResult SkipCurrent()
    {
        if (Finished) return NoticeClickResult.Ignored;
        // Skipping bypasses both the guard and the debounce, so a picture that fails to draw never
        // waits on a click.
        return Move();
    }

    private NoticeClickResult Move()
    {
        if (_player.Advance()) return NoticeClickResult.Advanced;
        // Finished is set only after the player cannot advance, and after that every click is
        // ignored.
        Finished = true;
        return NoticeClickResult.Finished;
    }
}

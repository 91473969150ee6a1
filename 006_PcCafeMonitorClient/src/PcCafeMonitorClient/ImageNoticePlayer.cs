using ElbeDex;

namespace PcCafeMonitorClient;

/// <summary>
/// The order one viewer pass shows the notice's files in, and where the visitor is in it.
/// Sequential keeps the manifest's order; random shuffles it and, with a positive
/// <c>randomCount</c>, keeps only that many.
/// </summary>
internal sealed class ImageNoticePlayer
{
    private readonly List<string> _order;

    /// <param name="nextInt">Returns a value in [0, n) for n; defaults to <see cref="Random.Shared"/>.</param>
    public ImageNoticePlayer(IEnumerable<string> files, string mode, Func<int, int>? nextInt = null, int randomCount = 0)
    {
        _order = files.ToList();
        if (ImageNoticeModes.Normalize(mode) == ImageNoticeModes.Random)
        {
            var next = nextInt ?? (n => Random.Shared.Next(n));
            // Fisher-Yates shuffle.
            for (var i = _order.Count - 1; i > 0; i--)
            {
                var j = next(i + 1);
                (_order[i], _order[j]) = (_order[j], _order[i]);
            }
            if (randomCount > 0 && randomCount < _order.Count)
                _order.RemoveRange(randomCount, _order.Count - randomCount);
        }
        Position = _order.Count == 0 ? 0 : 1;
    }

    public IReadOnlyList<string> Order => _order;

    public int Count => _order.Count;

    /// <summary>One-based position of the file on screen; 0 when there is nothing to show.</summary>
    public int Position { get; private set; }

    public string? Current => Position >= 1 && Position <= _order.Count ? _order[Position - 1] : null;

    /// <summary>Moves to the next file; false when the last one is already up.</summary>
    public bool Advance()
    {
        if (Position >= _order.Count) return false;
        Position++;
        return true;
    }
}

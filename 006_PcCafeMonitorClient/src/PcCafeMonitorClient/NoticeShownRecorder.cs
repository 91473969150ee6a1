namespace PcCafeMonitorClient;

/// <summary>
/// Writes the shown marker for one notice version and this logon once the visitor has seen it,
/// so a later start of the same notice in the same session shows nothing.
/// </summary>
internal sealed class NoticeShownRecorder
{
    private readonly string? _markerPath;
    private readonly string _version;
    private readonly Func<NoticeBootId> _bootId;
    private readonly Action<string> _log;

    public NoticeShownRecorder(string? markerPath, string version, Func<NoticeBootId>? bootId, Action<string> log)
    {
        _markerPath = markerPath ?? NoticeNames.MarkerPath();
        _version = version;
        _bootId = bootId ?? (() => NoticeBootId.Current());
        _log = log;
    }

    /// <summary>True once the marker has been written.</summary>
    public bool Written { get; private set; }

    /// <summary>True when the marker already records this version for this logon.</summary>
    public bool WasShown =>
        NoticeShownMarker.TryRead(_markerPath) is { } marker
        && string.Equals(marker.Version, _version, StringComparison.Ordinal)
        && marker.Boot.IsSameAs(_bootId());

    /// <summary>Writes the marker the first time; later calls do nothing.</summary>
    public void Record(string reason)
    {
        if (Written) return;
        Written = new NoticeShownMarker(_version, _bootId()).TryWrite(_markerPath);
        _log(Written
            ? $"이미지 공지 표시 기록({reason}): 버전 {_version}"
            : $"이미지 공지 표시 기록 실패({reason}): {_markerPath}");
    }
}

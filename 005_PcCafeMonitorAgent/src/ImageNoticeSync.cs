/*
 * Mirrors the central server's image notice onto the drives. Start runs a background loop that
 * sleeps, wakes early when OnStatus sees a new version, calls RunOnceAsync and picks the next
 * delay from the outcome. RunOnceAsync admits one run at a time, stores the result in State and
 * raises StateChanged. ApplyAsync fetches the manifest with the stored ETag, fills the local
 * cache, then hands the held manifest to Write, which applies it drive by drive. _manifest and
 * _etag are replaced only after every image of a new manifest is cached and verified.
 */
using System.Text.Json.Nodes;
using ElbeDex;

namespace PcCafeMonitorAgent;

internal enum ImageNoticeRunOutcome { Applied, Unchanged, Disabled, NotSupported, Busy, Failed, Watermark }

internal enum ImageNoticeReplyKind { Manifest, NotModified, NotSupported }

/// <summary>
/// Keeps the image notice on every drive's <c>Util\PcCafeNotice</c> in step with the central
/// server: fetches the manifest, downloads its images into a local cache, and writes both through
/// <see cref="ImageNoticeDisk"/>; images no longer listed are removed. Runs on a jittered period, on
/// a status change, and backs off after a failure.
/// </summary>
internal sealed class ImageNoticeSync : IDisposable
{
    private readonly AgentProfile _profile;
    private readonly CentralLink _central;
    private readonly AgentLog _log;
    private readonly Func<bool> _enabled;
    private readonly ImageNoticeVerifier _verifier = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _disposed = new();
    /// <summary>
    /// Cancelled by OnStatus to cut the loop's sleep short; the loop swaps in a fresh source after
    /// each wake.
    /// </summary>
    private CancellationTokenSource _wake = new();
    /// <summary>
    /// The last manifest whose images were all cached. It is null until the first full fetch and is
    /// reused when the server answers NotModified.
    /// </summary>
    private ImageNoticeManifest? _manifest;
    private string _etag = string.Empty;

    public ImageNoticeSync(AgentProfile profile, CentralLink central, AgentLog log, Func<bool> enabled)
    {
        _profile = profile;
        _central = central;
        _log = log;
        _enabled = enabled;
    }

    internal ImageNoticeSyncTiming Timing { get; init; } = new();
    public ImageNoticeRunResult? State { get; private set; }
    public event Action? StateChanged;

    /// <summary>A status naming another notice version than the one applied wakes the loop.</summary>
    public void OnStatus(JsonObject status)
    {
        var version = status["imageNoticeVersion"]?.GetValue<string>() ?? string.Empty;
        // A status without a version, or naming the version already applied, leaves the loop
        // asleep.
        if (version.Length > 0 && version != _manifest?.Version) _wake.Cancel();
    }

    public void Start(CancellationToken ct) => _ = Task.Run(async () =>
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposed.Token);
        var failures = 0;
        var delay = Timing.StartupDelay();
        try
        {
            while (true)
            {
                // The wait ends on its delay, on a stop or on a wake. Only a wake is caught here;
                // a stop leaves the loop through the outer catch.
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, _wake.Token))
                {
                    try { await Task.Delay(delay, wait.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!stop.IsCancellationRequested)
                    {
                        _wake = new CancellationTokenSource();
                        // After a wake, a short trigger delay still passes before the run.
                        await Task.Delay(Timing.TriggerDelay(), stop.Token).ConfigureAwait(false);
                    }
                }
                var result = await RunOnceAsync(stop.Token).ConfigureAwait(false);
                failures = result.ShouldBackOff ? failures + 1 : 0;
                // Each consecutive failure steps one entry further into Backoff: the first uses
                // Backoff[0], the second Backoff[1], and from Backoff.Length failures on the last
                // entry repeats. Any run that needs no back-off resets the count.
                delay = result.ShouldBackOff ? Timing.Backoff[Math.Min(failures, Timing.Backoff.Length) - 1]
                    : result.Outcome == ImageNoticeRunOutcome.Disabled ? Timing.NotReadyDelay : Timing.NextPeriod();
            }
        }
        catch (OperationCanceledException) { }
    });

    public async Task<ImageNoticeRunResult> RunOnceAsync(CancellationToken ct)
    {
        // A zero wait never blocks: an overlapping call gets Busy and leaves State untouched.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return ImageNoticeRunResult.Busy;
        try
        {
            var result = await ApplyAsync(ct).ConfigureAwait(false);
            State = result;
            StateChanged?.Invoke();
            if (result.Outcome is ImageNoticeRunOutcome.Applied or ImageNoticeRunOutcome.Failed) _log.WriteCrm("이미지 공지: " + result.Message);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ImageNoticeRunResult> ApplyAsync(CancellationToken ct)
    {
        if (!_enabled()) return new(ImageNoticeRunOutcome.Disabled, "모니터링이 꺼져 있어 이미지 공지를 맞추지 않습니다.");
        ImageNoticeManifestReply reply;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timing.DownloadTimeout);
            // Without a held manifest no ETag is sent, so the first run after start asks for the
            // full manifest.
            reply = await _central.FetchImageNoticeManifestAsync(_manifest is null ? string.Empty : _etag, timeout.Token).ConfigureAwait(false);
            if (reply.Kind == ImageNoticeReplyKind.NotSupported) return new(ImageNoticeRunOutcome.NotSupported, "중앙 서버가 이미지 공지를 지원하지 않습니다.");
            // A NotModified reply skips this block, and the held manifest is written to the drives
            // again below.
            if (reply.Kind == ImageNoticeReplyKind.Manifest)
            {
                if (!ImageNoticeManifest.TryParse(reply.Json, out var parsed, out var error))
                    return new(ImageNoticeRunOutcome.Failed, "공지 매니페스트가 규칙에 맞지 않습니다: " + error);
                var cache = Path.Combine(_profile.StorageDirectory, "image-notice-cache");
                Directory.CreateDirectory(cache);
                // A manifest that is not showable downloads nothing, and Write then deletes every
                // image on the drives.
                foreach (var item in parsed!.IsShowable ? parsed.Items : [])
                {
                    var path = ImageNoticeDisk.SafeChild(cache, item.File);
                    if (_verifier.Matches(path, item)) continue;
                    var bytes = await _central.DownloadImageNoticeAsync(item.File, timeout.Token).ConfigureAwait(false);
                    // Bytes are checked before they reach the cache. A mismatch ends the run
                    // before _manifest and _etag change, so the next run asks for the manifest
                    // again.
                    if (!ImageNoticeIntegrity.Matches(bytes, item)) return new(ImageNoticeRunOutcome.Failed, "받은 이미지가 매니페스트와 다릅니다: " + item.File);
                    await File.WriteAllBytesAsync(path, bytes, timeout.Token).ConfigureAwait(false);
                }
                _manifest = parsed;
                _etag = ImageNoticeTransport.FormatETag(parsed.Version);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Only a cancellation from the linked timeout lands here as a failure; cancellation of
            // ct itself goes on to the caller.
            return new(ImageNoticeRunOutcome.Failed, "이미지 공지를 받지 못했습니다: " + ex.Message);
        }
        if (_manifest is null) return new(ImageNoticeRunOutcome.Unchanged, "적용할 이미지 공지가 없습니다.");
        return Write(_manifest, UtilSyncTargets.PresentRoots(EnterBatEditor.ReadyDriveRoots()));
    }

    /// <summary>Writes the manifest to every root; a drive that fails is reported and the others still get it.</summary>
    internal ImageNoticeRunResult Write(ImageNoticeManifest manifest, IReadOnlyList<string> roots)
    {
        var written = new List<string>();
        var failed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var cache = Path.Combine(_profile.StorageDirectory, "image-notice-cache");
        foreach (var root in roots)
        {
            try
            {
                var pin = NoticeFolderPin.Open(ImageNoticeDisk.NoticeDirectoryOf(root));
                var drive = ImageNoticeDisk.Apply(pin, manifest, cache, _verifier, DateTime.UtcNow);
                // A manifest that is not showable keeps no files, so every listed image is deleted
                // from the drive.
                var keep = manifest.IsShowable ? manifest.Items.Select(item => item.File).ToHashSet(StringComparer.Ordinal) : [];
                foreach (var image in ImageNoticeDisk.ListImages(pin))
                    if (!keep.Contains(Path.GetFileName(image))) ImageNoticeDisk.DeleteImage(pin, Path.GetFileName(image));
                // Only Apply's Changed flag counts the drive as written; removing stale images
                // alone does not.
                if (drive.Changed) written.Add(root);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A failing drive is recorded under its root, matched case-insensitively, and the
                // loop goes on with the other roots.
                failed[root] = ex.Message;
            }
        }
        var count = manifest.IsShowable ? manifest.Items.Count() : 0;
        // Any failed drive makes the whole run Failed, but the result still lists the drives that
        // were written.
        return failed.Count > 0
            ? new(ImageNoticeRunOutcome.Failed, "드라이브 " + failed.Count + "곳에 쓰지 못했습니다.", manifest.Version, count, written, failed)
            : new(written.Count > 0 ? ImageNoticeRunOutcome.Applied : ImageNoticeRunOutcome.Unchanged,
                written.Count > 0 ? "드라이브 " + written.Count + "곳에 이미지 " + count + "장을 맞췄습니다." : "이미 최신입니다.", manifest.Version, count, written);
    }

    public void Dispose()
    {
        // Cancelling this token stops the Start loop through its linked stop token.
        _disposed.Cancel();
    }
}

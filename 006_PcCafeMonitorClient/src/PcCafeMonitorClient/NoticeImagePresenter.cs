#nullable enable
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PcCafeMonitorClient;

/// <summary>
/// 공지 이미지를 창 크기에 맞춘 화면용 비트맵으로 변환한다.
///
/// 완성본을 캐시하며, 다음 공지를 미리 만들 수 있다.
///
/// <para>실패는 예외로 처리한다.</para>
///
/// <para>정적 표시에 필요한 자원만 유지한다.</para>
/// </summary>
internal sealed class NoticeImagePresenter : IDisposable
{
    /// <summary>캐시에 유지하는 이미지 수.</summary>
    private const int MaxCached = 3;

    // 캐시와 생성 세대
    private readonly object _sync = new();
    /// <summary>
    /// Ordered oldest first, and eviction removes index 0, so order of insertion decides which
    /// bitmap is dropped.
    /// </summary>
    private readonly List<(string Key, Bitmap Bitmap)> _cache = new();
    /// <summary>
    /// Bumped by Invalidate and Dispose so a prefetch that started earlier can tell its result is
    /// out of date.
    /// </summary>
    private int _generation;
    private bool _disposed;
    /// <summary>
    /// At most one prefetch runs at a time; a second request while one is running is simply
    /// dropped.
    /// </summary>
    private bool _prefetching;

    /// <summary>필요하면 만들고 캐시에 넣은 완성본을 돌려준다.</summary>
    public Bitmap GetFitted(NoticeImage image, Size box)
    {
        // Ignores the generation, so a build for the visible page is always cached even if
        // Invalidate ran meanwhile.
        return GetOrBuild(image, box, honorGeneration: false, out _);
    }

    /// <summary>다음 차례 이미지를 백그라운드에서 준비한다.</summary>
    public void Prefetch(NoticeImage image, Size box)
    {
        if (image is null) return;
        var key = KeyOf(image, box);
        lock (_sync)
        {
            if (_disposed || _prefetching) return;
            // Already built for this file and box size, so there is nothing to prefetch.
            if (_cache.Exists(e => e.Key == key)) return;
            _prefetching = true;
        }

        _ = Task.Run(() =>
        {
            try
            {
                var built = GetOrBuild(image, box, honorGeneration: true, out bool cached);
                // An uncached result has no owner, so it must be disposed here or its GDI memory
                // leaks.
                if (!cached) built.Dispose();     // 닫히는 중 만들어진 완성본은 버린다
            }
            catch (Exception ex) when (ex is ObjectDisposedException
                                           or ExternalException
                                           or OutOfMemoryException
                                           or ArgumentException
                                           or InvalidOperationException
                                           or InvalidDataException)
            {                                       // 미리 만들기는 손실 가능한 단계 — 다음 표시 때 다시 만든다
            }
            finally
            {
                // Cleared on every path, including failures, so later prefetches are not blocked
                // forever.
                lock (_sync) _prefetching = false;
            }
        });
    }

    /// <summary>창 크기가 바뀌었으니 캐시를 비운다.</summary>
    public void Invalidate()
    {
        lock (_sync)
        {
            // A new generation makes any prefetch already running discard its result instead of
            // caching it at the old size.
            _generation++;
            DisposeAllLocked();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _generation++;
            DisposeAllLocked();
        }
    }

    private Bitmap GetOrBuild(NoticeImage image, Size box, bool honorGeneration, out bool cached)
    {
        var key = KeyOf(image, box);
        int generation;
        lock (_sync)
        {
            // Callers that hold a disposed presenter get an exception instead of a freed bitmap.
            ObjectDisposedException.ThrowIf(_disposed, this);
            int index = _cache.FindIndex(entry => entry.Key == key);
            if (index >= 0) { cached = true; return _cache[index].Bitmap; }
            // Captured under the lock so the check after building compares against the state at
            // the start of the build.
            generation = _generation;
        }

        // Built outside the lock so slow decoding and scaling do not block other callers.
        var built = Build(image, box);
        lock (_sync)
        {
            // Only prefetches honor the generation; a foreground caller still gets its bitmap back
            // either way.
            if (honorGeneration && (_disposed || generation != _generation))
            {                                          // 닫히거나 다른 페이지로 넘어간 뒤에 만들어진 완성본은 저장하지 않는다
                cached = false;
                return built;
            }

            // 같은 완성본을 동시에 만든 경우 새 것은 버리고 기존 것을 돌려준다.
            // 같은 그림 파일이라도 창 크기가 다르면 별도로 저장한다.
            int existing = _cache.FindIndex(entry => entry.Key == key);
            if (existing >= 0)
            {
                built.Dispose();
                cached = true;
                return _cache[existing].Bitmap;
            }

            // Returned bitmaps stay owned by the cache and are disposed on eviction, so callers
            // must not keep them beyond the next few builds.
            _cache.Add((key, built));
            // With MaxCached 3, adding a fourth entry disposes the first one.
            while (_cache.Count > MaxCached)
            {
                _cache[0].Bitmap.Dispose();   // 가장 오래된 것부터 비운다
                _cache.RemoveAt(0);
            }

            cached = true;
            return built;
        }
    }

    /// <summary>그림 파일과 창 크기가 같으면 기존 완성본을 재사용한다.</summary>
    private static string KeyOf(NoticeImage image, Size box) => $"{image.File}|{box.Width}x{box.Height}";

    private void DisposeAllLocked()
    {
        foreach (var (_, bitmap) in _cache) bitmap.Dispose();
        _cache.Clear();
    }

    // ── 변환 ───────────────────────────────────────────────────────────

    /// <summary>창 크기에 맞춘 완성본을 고품질 보간으로 만든다.</summary>
    private static Bitmap Build(NoticeImage image, Size box)
    {
        var size = NoticeLayout.Fit(image.Width, image.Height, box.Width, box.Height);
        // An empty fit size would make the Bitmap constructor throw, so this gives a clearer error
        // earlier.
        if (size.IsEmpty) throw new InvalidOperationException("창 크기가 0 입니다.");

        // 원본 비트맵은 변환을 마치면 닫는다.
        using var source = NoticeImageDecoder.Decode(image.Bytes, image.Width, image.Height);
        var fitted = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        try
        {
            using var graphics = Graphics.FromImage(fitted);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.Clear(Color.Black);

            using var attributes = new ImageAttributes();
            // Without a flipped wrap mode, bicubic sampling at the edges blends in transparent
            // pixels and leaves a faint border.
            attributes.SetWrapMode(WrapMode.TileFlipXY);

            // 원본 전체를 창 크기로 바로 그린다.
            // 가장자리는 뒤집어 반복해 테두리 번짐을 줄인다.
            graphics.DrawImage(
                source,
                new Rectangle(0, 0, size.Width, size.Height),
                0, 0, source.Width, source.Height,
                GraphicsUnit.Pixel,
                attributes);
        }
        catch
        {
            fitted.Dispose();     // 그리기에 실패하면 부분 완성본을 넘기지 않는다
            throw;
        }

        return fitted;
    }
}

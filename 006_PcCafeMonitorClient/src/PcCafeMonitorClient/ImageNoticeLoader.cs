using System.IO;
using System.Text;
using ElbeDex;

namespace PcCafeMonitorClient;

/// <summary>
/// Reads one notice directory into images the host can draw.
/// Only <c>notice.json</c> and the files it names are opened; nothing in the
/// directory is scanned, so stray files cannot change a thing.
/// </summary>
internal static class ImageNoticeLoader
{
    /// <summary>
    /// Loads and checks <paramref name="directory"/>.
    /// Reads nothing except <c>notice.json</c> and the listed files.
    /// </summary>
    /// <remarks>
    /// Throws nothing; every failure comes back through
    /// <see cref="NoticeLoadResult.Error"/>.
    /// </remarks>
    public static NoticeLoadResult Load(string directory)
    {
        // GetFullPath can throw on a malformed path; those cases become a load error so Load keeps
        // its promise never to throw.
        string root;
        try
        {
            root = Path.GetFullPath(directory);
        }
        catch (Exception ex) when (ex is ArgumentException
                                    or NotSupportedException
                                    or PathTooLongException)
        {
            return Fail("공지 폴더 경로가 올바르지 않습니다.");
        }

        var manifestPath = Path.Combine(root, NoticeNames.ManifestFileName);
        string json;
        try
        {
            var info = new FileInfo(manifestPath);
            if (!info.Exists)
                return Fail("notice.json 이 없습니다.");
            // A manifest over 1 MiB is refused before it is read, so an oversized file never
            // reaches the parser.
            if (info.Length > 1024 * 1024)
                return Fail("notice.json 이 너무 큽니다.");
            json = File.ReadAllText(manifestPath, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail("notice.json 을 읽지 못했습니다: " + ex.Message);
        }

        if (!ImageNoticeManifest.TryParse(json, out var manifest, out var parseError))
            return Fail("notice.json 이 규칙에 맞지 않습니다: " + parseError);

        // A manifest that is valid but not showable is a normal outcome with no error, and no
        // image is opened.
        if (!manifest!.IsShowable)
            return new NoticeLoadResult(manifest, Array.Empty<NoticeImage>(),
                Array.Empty<string>(), null);

        // The root ends in exactly one separator, so the prefix test below cannot pass for a
        // sibling folder whose name merely starts with this one's.
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar,
                                  Path.AltDirectorySeparatorChar)
                     + Path.DirectorySeparatorChar;

        var images = new List<NoticeImage>();
        var skipped = new List<string>();
        foreach (var entry in manifest.Items)
        {
            // A bad file is skipped with its reason and the rest still load; only the manifest
            // itself can fail the whole load.
            var reason = TryLoadOne(prefix, entry, out var image);
            if (image is not null) images.Add(image);
            else skipped.Add(entry.File + ": " + reason);
        }

        return new NoticeLoadResult(manifest, images, skipped, null);
    }

    private static NoticeLoadResult Fail(string message) =>
        new(null, Array.Empty<NoticeImage>(), Array.Empty<string>(), message);

    /// <summary>
    /// Loads one file. Returns the reason it was skipped, or <c>null</c> on success.
    /// </summary>
    private static string? TryLoadOne(string rootWithSeparator,
        ImageNoticeItem entry, out NoticeImage? image)
    {
        image = null;
        try
        {
            // The resolved path must stay under the root, and its file name must equal the
            // manifest entry byte for byte, so a name carrying a directory part or resolving
            // elsewhere is refused.
            var path = Path.GetFullPath(Path.Combine(rootWithSeparator, entry.File));
            if (!path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(path), entry.File, StringComparison.Ordinal))
                return "경로가 공지 폴더 밖을 가리킴";

            var info = new FileInfo(path);
            if (!info.Exists)
                return "파일이 없음";
            // The size must match the manifest and stay within 10 MiB before the whole file is
            // read into memory.
            if (info.Length != entry.Size || info.Length > ImageNoticeLimits.MaxFileBytes)
                return "크기가 매니페스트와 다름";

            var bytes = File.ReadAllBytes(path);
            // The hash is checked before any header parsing, so only the exact bytes the manifest
            // vouches for are interpreted.
            if (!ImageNoticeIntegrity.Matches(bytes, entry))
                return "sha256 이 매니페스트와 다름";

            if (!NoticeImageFormat.TryReadSize(bytes, out var kind, out var width, out var height))
                return "JPEG/PNG 그림이 아니거나 헤더가 깨짐";
            // The extension must agree with the detected format; a PNG named .jpg is skipped.
            if (kind != NoticeImageFormat.ExpectedKind(entry.File))
                return "확장자와 그림 형식이 다름";
            if (!NoticeImageFormat.IsWithinViewerLimits(width, height))
                return $"해상도({width}x{height})가 상한을 넘음";

            // Prove the codec can lay the pixels out, so the form never hits it.
            using (var test = NoticeImageDecoder.Decode(bytes, width, height))
            {
                // The test decode is thrown away; only the checked bytes are kept, and the form
                // decodes them again when it draws.
                if (test.Width != width || test.Height != height)
                    return "풀린 그림 크기가 헤더와 다름";
            }

            image = new NoticeImage(entry.File, bytes, width, height, kind);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or System.Runtime.InteropServices.ExternalException
            or OutOfMemoryException or InvalidOperationException
            or InvalidDataException or NotSupportedException)
        {
            // Only the exception type name is logged, and the next entry is still tried.
            return "읽거나 풀 수 없음 (" + ex.GetType().Name + ")";
        }
    }
}

/*
 * Mirrors an image notice manifest into a drive's notice folder. Apply first sweeps old temp
 * files. It then copies each listed image from the cache only when the copy on disk fails
 * verification, and writes notice.json only when its bytes differ. Each write goes to a randomly
 * suffixed temp file beside the target, is verified, and is then moved over the final name, with
 * pin.Recheck called before each filesystem step. ImageNoticeVerifier checks size, integrity and
 * decodability and remembers items it has already decoded; ImageNoticeImageValidator checks
 * header, dimensions, trailer and a full System.Drawing decode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PcCafeMonitorAgent;

internal static class ImageNoticeDisk
{
    /// <summary>
    /// For a drive root of D:\ this gives D:\Util\PcCafeNotice.
    /// </summary>
    public static string NoticeDirectoryOf(string driveRoot) =>
        Path.Combine(driveRoot, "Util", "PcCafeNotice");

    public static DriveResult Apply(NoticeFolderPin pin,
        ElbeDex.ImageNoticeManifest manifest, string cacheDirectory,
        ImageNoticeVerifier verifier, DateTime nowUtc)
    {
        var directory = pin.FolderPath;
        pin.Recheck("apply");
        var stale = SweepStaleTemps(pin, nowUtc);
        pin.Recheck("after-sweep");
        var wroteImages = false;
        // When the manifest is not showable no images are copied, but notice.json is still written
        // below.
        if (manifest.IsShowable)
        {
            foreach (var item in manifest.Items)
            {
                // Both paths go through SafeChild, so a bad item name throws before any file is
                // touched.
                var destination = SafeChild(directory, item.File);
                var source = SafeChild(cacheDirectory, item.File);
                // Any link at the destination is removed first, so verification and copying act on
                // a plain file in this folder rather than on a link target.
                RemoveLinkAt(pin, destination);
                if (Directory.Exists(destination))
                {
                    throw new IOException("이미지 자리에 폴더가 있습니다: " + item.File);
                }
                // A missing or unreadable destination fails Matches and is copied. An intact image
                // is left alone and does not set wroteImages.
                if (!verifier.Matches(destination, item))
                {
                    CopyVerified(pin, source, destination, item, verifier);
                    wroteImages = true;
                }
            }
        }
        var wroteManifest = WriteManifest(pin, manifest);
        return new DriveResult(directory, wroteImages, wroteManifest, stale);
    }

    internal static string SafeChild(string directory, string name)
    {
        if (!ElbeDex.ImageNoticeFileNames.IsValid(name) && !string.Equals(name, "notice.json", StringComparison.Ordinal))
        {
            throw new InvalidDataException("공지 파일 이름이 올바르지 않습니다: " + name);
        }
        // The folder is normalized to end in exactly one separator, so the prefix check cannot
        // accept a sibling folder such as PcCafeNotice2.
        var parent = Path.GetFullPath(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar);
        var final = Path.GetFullPath(Path.Combine(parent, name));
        // The result must stay under the folder (case-insensitive) and keep exactly the requested
        // file name, so a name that full-path normalization alters is rejected.
        if (!final.StartsWith(parent, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(final), name, StringComparison.Ordinal))
        {
            throw new InvalidDataException("공지 파일 경로가 폴더 밖을 가리킵니다: " + name);
        }
        return final;
    }

    private static void RemoveLinkAt(NoticeFolderPin pin, string path)
    {
        // Plain files, plain folders and missing paths are left as they are.
        if (!UtilSync.IsReparsePoint(path))
        {
            return;
        }
        pin.Recheck("remove-link");
        if (Directory.Exists(path))
        {
            Directory.Delete(path); // 링크만 제거한다. 대상 폴더는 남긴다.
            return;
        }
        File.Delete(path);
    }

    private static void CopyVerified(NoticeFolderPin pin, string source, string destination,
        ElbeDex.ImageNoticeItem item, ImageNoticeVerifier verifier)
    {
        var temp = TempName(destination);
        try
        {
            pin.Recheck("copy");
            // With overwrite false, the copy fails if the temp name already exists.
            File.Copy(source, temp, false);
            // MatchesFresh decodes the copy again instead of trusting the cached key, before the
            // copy may replace the destination.
            if (!verifier.MatchesFresh(temp, item))
            {
                throw new IOException("복사한 이미지가 매니페스트와 다릅니다: " + item.File);
            }
            pin.Recheck("replace-image");
            // Partial data exists only under the temp name, so the destination is replaced only by
            // a copy that passed verification.
            File.Move(temp, destination, true);
        }
        catch
        {
            // Any failure, including a verification mismatch, removes the temp file and rethrows
            // the original exception.
            TryDeleteTemp(pin, temp);
            throw;
        }
    }

    private static bool WriteManifest(NoticeFolderPin pin, ElbeDex.ImageNoticeManifest manifest)
    {
        var path = SafeChild(pin.FolderPath, "notice.json");
        RemoveLinkAt(pin, path);
        if (Directory.Exists(path))
        {
            throw new IOException("notice.json 자리에 폴더가 있습니다: " + path);
        }
        // UTF-8 without a byte-order mark, so the same JSON text always yields the same bytes for
        // the comparison below.
        var bytes = Utf8.GetBytes(manifest.ToJson());
        if (File.Exists(path))
        {
            try
            {
                // Identical content returns false without touching the file, so its write time is
                // kept and no change is reported.
                if (File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
                {
                    return false;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // 읽지 못하는 파일은 덮어쓴다.
            }
        }
        var temp = TempName(path);
        try
        {
            pin.Recheck("write-manifest");
            // CreateNew fails on an existing name instead of truncating another file.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
            }
            pin.Recheck("replace-manifest");
            File.Move(temp, path, true);
        }
        catch
        {
            TryDeleteTemp(pin, temp);
            throw;
        }
        return true;
    }

    public static IReadOnlyList<string> ListImages(NoticeFolderPin pin)
    {
        pin.Recheck("list");
        return ListImages(pin.FolderPath);
    }

    /// <summary>
    /// Only files whose names pass the image-name check are listed; a missing folder yields an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> ListImages(string directory) =>
        !Directory.Exists(directory)
            ? []
            : Directory.EnumerateFiles(directory)
                .Where(path => ElbeDex.ImageNoticeFileNames.IsValid(Path.GetFileName(path)))
                .ToList();

    public static void DeleteImage(NoticeFolderPin pin, string name)
    {
        var path = SafeChild(pin.FolderPath, name);
        // SafeChild also admits notice.json, so this second check keeps the method from deleting
        // the manifest.
        if (!ElbeDex.ImageNoticeFileNames.IsValid(name))
        {
            throw new InvalidDataException("이미지 이름이 아닌 것은 지우지 않습니다: " + name);
        }
        pin.Recheck("delete-orphan");
        File.Delete(path);
    }

    internal static int SweepStaleTemps(NoticeFolderPin pin, DateTime nowUtc)
    {
        var removed = 0;
        try
        {
            pin.Recheck("list-temps");
            // The listing is copied into a list first, so deletions do not disturb the
            // enumeration.
            foreach (var path in Directory.EnumerateFiles(pin.FolderPath).ToList())
            {
                // Candidates are notice.json or eight digits, a dash, 32 lowercase hex digits and
                // .jpg or .png, followed by .tmp- and eight hex digits, such as
                // notice.json.tmp-0a1b2c3d. Other files are never deleted here.
                if (!TempPattern.IsMatch(Path.GetFileName(path)))
                {
                    continue;
                }
                try
                {
                    // Temp files younger than one hour are kept; one that cannot be read or
                    // deleted is skipped and not counted.
                    if (nowUtc - File.GetLastWriteTimeUtc(path) >= TimeSpan.FromHours(1))
                    {
                        pin.Recheck("delete-temp");
                        File.Delete(path);
                        removed++;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 목록을 못 읽으면 정리하지 않는다.
        }
        return removed;
    }

    internal static string TempName(string finalPath) =>
        finalPath + ".tmp-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();

    private static void TryDeleteTemp(NoticeFolderPin pin, string path)
    {
        try
        {
            pin.Recheck("cleanup-temp");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Unlike TryDeleteTemp, this makes no pin recheck before deleting.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    internal sealed record DriveResult(string Directory, bool WroteImages, bool WroteManifest,
        int StaleTempsRemoved)
    {
        /// <summary>
        /// Removed temp files do not count as a change.
        /// </summary>
        public bool Changed => WroteImages || WroteManifest;
    }

    private static readonly UTF8Encoding Utf8 = new(false);
    private static readonly Regex TempPattern = new(
        @"\A(?:notice\.json|\d{8}-[0-9a-f]{32}\.(jpg|png))\.tmp-[0-9a-f]{8}\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}

internal sealed class ImageNoticeVerifier
{
    /// <summary>
    /// Keys of items whose bytes passed a full decode. The key includes the hash, so changed
    /// content under the same name gets a new key.
    /// </summary>
    private readonly HashSet<string> _validated = new(StringComparer.Ordinal);

    public bool Matches(string path, ElbeDex.ImageNoticeItem item) =>
        MatchesContent(path, item, true);

    public bool MatchesFresh(string path, ElbeDex.ImageNoticeItem item) =>
        MatchesContent(path, item, false);

    private bool MatchesContent(string path, ElbeDex.ImageNoticeItem item, bool reuseDecodedContent)
    {
        try
        {
            if (!ElbeDex.ImageNoticeFileNames.IsValid(item.File) || item.Size <= 0 || item.Size > ElbeDex.ImageNoticeLimits.MaxFileBytes)
            {
                return false;
            }
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length must equal the manifest size exactly, and the ReadByte below confirms
            // nothing follows the expected bytes.
            if (stream.Length != item.Size)
            {
                return false;
            }
            var bytes = new byte[(int)item.Size];
            // If the file shrinks during the read, ReadExactly throws EndOfStreamException, which
            // is an IOException, so the method returns false.
            stream.ReadExactly(bytes);
            if (stream.ReadByte() != -1 || !ElbeDex.ImageNoticeIntegrity.Matches(bytes, item))
            {
                return false;
            }
            var key = $"{item.File}|{item.Sha256}|{item.Width}|{item.Height}|{item.ContentType}";
            // This shortcut is taken only after size and integrity pass on the current bytes, so
            // it skips only the decode.
            if (reuseDecodedContent && _validated.Contains(key))
            {
                return true;
            }
            if (!ImageNoticeImageValidator.TryValidate(bytes, item, out _))
            {
                return false;
            }
            _validated.Add(key);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

internal static class ImageNoticeImageValidator
{
    /// <summary>
    /// Checks run from cheapest to costliest. error is set before each stage, so a false return
    /// carries the message of the stage that failed; it is emptied only on success.
    /// </summary>
    public static bool TryValidate(byte[] bytes, ElbeDex.ImageNoticeItem item, out string error)
    {
        error = "JPEG/PNG 이미지가 아니거나 이미지 헤더가 손상되었습니다.";
        // The content type must be the one the file name implies, and the kind read from the
        // header must be the kind the name implies.
        if (!ElbeDex.ImageNoticeFileNames.IsValid(item.File) ||
            !string.Equals(item.ContentType, ElbeDex.ImageNoticeFileNames.ContentTypeFor(item.File), StringComparison.Ordinal) ||
            !PcCafeMonitorClient.NoticeImageFormat.TryReadSize(bytes, out var kind, out var width, out var height) ||
            kind != PcCafeMonitorClient.NoticeImageFormat.ExpectedKind(item.File))
        {
            return false;
        }
        error = "이미지 해상도가 매니페스트와 다르거나 허용 범위를 넘습니다.";
        if (width != item.Width || height != item.Height ||
            !PcCafeMonitorClient.NoticeImageFormat.IsWithinViewerLimits(width, height))
        {
            return false;
        }
        error = "이미지 종료 표지가 손상되었거나 이미지 뒤에 다른 데이터가 있습니다.";
        // A PNG must end with a fixed 12-byte trailer and a JPEG with the end marker 0xFF 0xD9, so
        // data appended after the image is rejected.
        if (kind == PcCafeMonitorClient.NoticeImageKind.Png
            ? bytes.Length < 12 || !bytes.AsSpan(bytes.Length - 12).SequenceEqual(
                new byte[] { 0, 0, 0, 0, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 })
            : bytes.Length < 2 || bytes[^2] != 0xFF || bytes[^1] != 0xD9)
        {
            return false;
        }

        error = "이미지 데이터를 읽을 수 없습니다.";
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var source = System.Drawing.Image.FromStream(stream, false, false);
            var expectedFormat = kind == PcCafeMonitorClient.NoticeImageKind.Png
                ? System.Drawing.Imaging.ImageFormat.Png.Guid
                : System.Drawing.Imaging.ImageFormat.Jpeg.Guid;
            // The decoder must also report the expected format and the same dimensions as the
            // header.
            if (source.RawFormat.Guid != expectedFormat || source.Width != width || source.Height != height)
            {
                return false;
            }
            // Drawing the whole image onto a 32-bit canvas forces the pixels to be decoded, so
            // corrupt data surfaces as one of the caught exceptions.
            using var canvas = new System.Drawing.Bitmap(width, height,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using var graphics = System.Drawing.Graphics.FromImage(canvas);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, width, height),
                0, 0, width, height, System.Drawing.GraphicsUnit.Pixel);
            error = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or
            System.Runtime.InteropServices.ExternalException or OutOfMemoryException
            or InvalidOperationException or NotSupportedException or IOException)
        {
            return false;
        }
    }
}

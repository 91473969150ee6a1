namespace PcCafeMonitorAgent;

/// <summary>
/// Pins the notice folder <c>X:\Util\PcCafeNotice</c> for one run: it is created if missing, must be
/// a real directory (neither it nor Util a link), and <see cref="Recheck"/> throws when it has gone or
/// become a link since, so no write lands through a swapped folder.
/// </summary>
internal sealed class NoticeFolderPin
{
    private NoticeFolderPin(string folderPath)
    {
        FolderPath = folderPath;
    }

    public string FolderPath { get; }

    public static NoticeFolderPin Open(string folderPath)
    {
        var full = Path.GetFullPath(folderPath);
        if (UtilSync.IsReparsePoint(Path.GetDirectoryName(full)!) || UtilSync.IsReparsePoint(full))
            throw new IOException("공지 폴더 경로에 링크가 있습니다: " + full);
        Directory.CreateDirectory(full);
        return new NoticeFolderPin(full);
    }

    public void Recheck(string stage)
    {
        if (!Directory.Exists(FolderPath) || UtilSync.IsReparsePoint(FolderPath) ||
            UtilSync.IsReparsePoint(Path.GetDirectoryName(FolderPath)!))
            throw new IOException("공지 폴더가 바뀌었습니다 (" + stage + "): " + FolderPath);
    }
}

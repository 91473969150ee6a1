using System.Collections.Concurrent;
using System.Text;

namespace ElbeDex;

public static class BoundedLogFile
{
    // 기본값: 16 MiB 파일 × 4세대(현재 파일 + 보관 3개).
    public const long DefaultMaxBytes = 16L * 1024 * 1024;
    public const int DefaultArchiveCount = 3;

    /// <summary>
    /// One lock object per full path, compared case-insensitively, so "Log.txt" and "log.txt" share
    /// a gate; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> GatesByPath =
        new(StringComparer.OrdinalIgnoreCase);

    public static void AppendLine(string path, string line,
        Encoding? encoding = null, long maxBytes = DefaultMaxBytes, int archiveCount = DefaultArchiveCount)
        => AppendText(path, line + Environment.NewLine, encoding, maxBytes, archiveCount);

    /// <summary>
    /// 로그 쓰기는 관측 경로이므로 디스크/권한 오류가 거래나 UI를 중단시키지 않게 한다.
    /// 쓰기와 세대교체는 정규화한 실제 파일 경로 전체에 한 번만 직렬화되며 최대 크기를 넘지 않는다.
    /// </summary>
    public static void AppendText(string path, string text,
        Encoding? encoding = null, long maxBytes = DefaultMaxBytes, int archiveCount = DefaultArchiveCount)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrEmpty(text)) return;
        encoding ??= Encoding.UTF8;
        // Limits below 1 MiB are raised to 1 MiB, and the archive count is held to 0..20.
        maxBytes = Math.Max(1024 * 1024, maxBytes);
        archiveCount = Math.Clamp(archiveCount, 0, 20);
        try
        {
            var candidate = Path.GetFullPath(path);
            lock (GatesByPath.GetOrAdd(candidate, _ => new object()))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(candidate)!);
                // Rotation is decided on the encoded byte size of the new text, so the file stays
                // within maxBytes unless a single write is larger than the limit.
                RotateIfNeeded(candidate, encoding.GetByteCount(text), maxBytes, archiveCount);
                File.AppendAllText(candidate, text, encoding);
            }
        }
        catch { /* 로그 전용 경로는 본연의 업무를 방해하지 않는다. */ }
    }

    private static void RotateIfNeeded(string path, long incomingBytes, long maxBytes, int archiveCount)
    {
        var current = new FileInfo(path);
        if (!current.Exists || current.Length + incomingBytes <= maxBytes) return;
        if (archiveCount <= 0)
        {
            File.Delete(path); // 보관을 끄면 단일 파일도 최대 크기 이내로 되돌린다.
            return;
        }
        // Shifts generations: .N is dropped, then .k becomes .k+1 from the top down so no move
        // lands on an existing file, then the live file becomes .1. With 3 archives the set is
        // path, .1, .2 and .3.
        var oldest = $"{path}.{archiveCount}";
        if (File.Exists(oldest)) File.Delete(oldest);
        for (var generation = archiveCount - 1; generation >= 1; generation--)
        {
            var source = $"{path}.{generation}";
            if (File.Exists(source)) File.Move(source, $"{path}.{generation + 1}");
        }
        File.Move(path, path + ".1");
    }
}

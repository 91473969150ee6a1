/*
 * Records which notice version was shown for which logon or boot identity as a small JSON file,
 * and writes such state files through a temporary copy. NoticeShownMarker carries the version plus
 * the boot source and ticks. NoticeStateFile writes a temporary file and then moves it into place,
 * refuses to read files over 4096 bytes, and turns IO and access failures into false or null.
 */
namespace PcCafeMonitorClient;

internal sealed record NoticeShownMarker(string Version, NoticeBootId Boot)
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    { WriteIndented = false };

    private sealed class Dto
    {
        public string Version { get; set; } = string.Empty;
        public string BootSource { get; set; } = string.Empty;
        public long BootTicks { get; set; }
    }

    public static NoticeShownMarker? TryRead(string? path)
    {
        try
        {
            if (path is null || !File.Exists(path)) return null;
            var file = new FileInfo(path);
            if (file.Length > 4096) return null;             // 비정상적으로 큰 파일은 약속된 marker가 아님
            var dto = System.Text.Json.JsonSerializer.Deserialize<Dto>(
                File.ReadAllText(path, System.Text.Encoding.UTF8), Json);
            // Missing fields deserialize to empty strings through the Dto initializers, so a
            // record without a version or boot source counts as no marker.
            return dto is null || dto.Version.Length == 0 || dto.BootSource.Length == 0 ? null
                : new NoticeShownMarker(dto.Version, new NoticeBootId(dto.BootSource, dto.BootTicks));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;                                     // 읽을 수 없으면 없는 것으로 본다
        }
    }

    public bool TryWrite(string? path)
    {
        var text = System.Text.Json.JsonSerializer.Serialize(new Dto
        {
            Version = Version,
            BootSource = Boot.Source,
            BootTicks = Boot.Ticks
        }, Json);
        return NoticeStateFile.TryWrite(path, text);
    }
}

/// <summary>보조 상태 파일은 임시 파일을 거쳐 원자적으로 기록하고, 읽을 때는 크기를 제한한다.</summary>
internal static class NoticeStateFile
{
    public static bool TryWrite(string? path, string text)
    {
        if (path is null) return false;
        string? temporary = null;
        try
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The temporary name carries the process id, so two processes writing the same path do
            // not share one temporary file.
            temporary = $"{path}.tmp-{Environment.ProcessId}";
            File.WriteAllText(temporary, text, new System.Text.UTF8Encoding(false));
            // Replacing the target by a move means a reader finds the previous content or the new
            // content rather than a half-written file.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Removing the temporary file is best effort; any error here is dropped so the caller
            // still gets false.
            try { if (temporary is not null && File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception) { }
            return false;
        }
    }

    /// <summary>상태 파일의 크기를 제한해 손상된 큰 파일을 읽지 않게 한다.</summary>
    public static string? TryReadSmall(string? path)
    {
        try
        {
            if (path is null || !File.Exists(path)) return null;
            if (new FileInfo(path).Length > 4096) return null;
            return File.ReadAllText(path, System.Text.Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>상태 파일을 지운다. 실패는 무시한다.</summary>
    public static void TryDelete(string? path)
    {
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

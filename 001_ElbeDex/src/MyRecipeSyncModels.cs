/*
 * Defines the JSON records exchanged with the server when a photo is applied to a sync job, plus a
 * change row that yields both a hash line and display text. The journal keeps applied changes per
 * job id in a JSON file. It loads the file once on first access, caches the list in memory, and
 * rewrites the whole file after each record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>사진 적용 요청 — 서버와 주고받는 JSON.</summary>
public sealed record MyRecipeSyncApplyRequest(
    MyRecipeSyncJob? Job = null,
    string StoreId = "",
    string PhotoBase64 = "",
    string ExpectedChangesHash = "");

public sealed record MyRecipeSyncApplyResponse(
    string Status = "",
    MyRecipeSyncResult? Result = null,
    IReadOnlyList<string>? Changes = null,
    IReadOnlyList<MyRecipeSyncChange>? Rows = null);

public sealed record MyRecipeSyncChange(
    string Kind = "",          // new = 새 상품으로 등록, change = 이 항목을 바꿈
    string Label = "",
    string From = "",
    string To = "",
    string? FromFull = null,
    string? ToFull = null)
{
    /// <summary>해시에 쓰는 한 줄 — 긴 글이 있으면 "=" 를 앞에 붙여 대신 싣는다.</summary>
    [JsonIgnore]
    public string HashLine => string.Join(Sep,
        Kind, Label, FromFull is null ? From : "=" + FromFull, ToFull is null ? To : "=" + ToFull);

    /// <summary>화면에 보여줄 글.</summary>
    [JsonIgnore]
    public string Text => Kind switch
    {
        "new"    => "새 상품으로 등록: " + To,
        "change" => $"{Label}: {From} → {To}",
        "add"    => "목록에 추가 — " + Label + " " + To,
        "none"   => "바뀌는 것 없음",
        _        => Label + ": " + To,
    };

    /// <summary>
    /// Unit separator (char 31) joins the hash fields, so commas or spaces inside a field cannot
    /// blur field boundaries; e.g. change/Price/1000/1200 hashes as four fields, and a set ToFull
    /// appears as "=" plus the full text.
    /// </summary>
    private const char Sep = (char)31;
}

/// <summary>적용한 바뀜을 jobId와 함께 json 파일에 기록한다.</summary>
public sealed class MyRecipeSyncJournal
{
    public sealed record Entry(long JobId, string ProductId, string Message, IReadOnlyList<string> Changes, string AppliedAtUtc);

    /// <summary>
    /// Null until first access. After loading it is reused, so later edits to the file by anything
    /// else are not seen.
    /// </summary>
    private List<Entry>? _entries;
    private readonly string _path;

    public MyRecipeSyncJournal(string path) => _path = path;

    public const int MaxEntries = 1000;

    private List<Entry> Entries
    {
        get
        {
            if (_entries is not null) return _entries;
            try
            {
                _entries = File.Exists(_path)
                    ? System.Text.Json.JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path)) ?? new List<Entry>()
                    : new List<Entry>();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // _entries stays null here, so the next access retries the read.
                throw new InvalidOperationException("적용 기록을 읽지 못했습니다. DB서버 데이터 폴더를 확인해 주세요.", ex);
            }
            return _entries;
        }
    }

    /// <summary>
    /// Record keeps at most one entry per job id, so the first match is the only one.
    /// </summary>
    public Entry? Find(long jobId) => Entries.FirstOrDefault(entry => entry.JobId == jobId);

    public void Record(long jobId, string productId, string message, IReadOnlyList<string> changes)
    {
        var entries = Entries;
        // Re-recording a job replaces its old entry and moves it to the end.
        entries.RemoveAll(entry => entry.JobId == jobId);
        entries.Add(new Entry(jobId, productId, message, changes, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
        // Oldest entries go first; with 1001 entries, index 0 is dropped.
        if (entries.Count > MaxEntries)
            entries.RemoveRange(0, entries.Count - MaxEntries);
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Writing to a temp file and then moving it means a failed write leaves the previous
        // journal file untouched.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(entries));
        File.Move(tmp, _path, overwrite: true);
    }
}

/*
 * Lets an owner request the tail of a fixed set of device log files, lets the device read and
 * redact them, and keeps that exchange in memory. FieldLogs defines the log catalog for each
 * device kind and validates queries. FieldLogRequestBroker issues a request that expires after two
 * minutes, exposes it through Pending, accepts a result through Complete and returns it to its
 * owner through Find. FieldLogReader.ReadAsync builds that result, and Redact runs both when the
 * file is read and again when the broker stores it.
 */
using System.Text.RegularExpressions;

namespace ElbeDex;

public static class FieldLogs {
  public const int ProtocolVersion = 1;
  public const int MaxFiles = 3;
  public const int MaxReadBytes = 64 * 1024;

  /// <summary>
  /// Unknown kinds yield an empty list, which IsValid rejects. Ids such as critical repeat across
  /// kinds, so every lookup also passes the kind.
  /// </summary>
  public static IReadOnlyList<FieldLogDefinition> Catalog(string kind) => kind switch {
    "server" => new[] {
      new FieldLogDefinition("diagnostics", "DB서버 진단", "db-server-diagnostics.log"),
      new FieldLogDefinition("api", "DB서버 요청", "db-server-api.log"),
      new FieldLogDefinition("iot", "IoT 연동 진단", "iot-core-diagnostics.log")
    },
    "counter" => new[] {
      new FieldLogDefinition("critical", "카운터 오류", "counter-critical-errors.log"),
      new FieldLogDefinition("ui", "카운터 화면 지연", "counter-ui-lag.log"),
      new FieldLogDefinition("background", "카운터 백그라운드 작업", "counter-background-tasks.log")
    },
    "kiosk" => new[] {
      new FieldLogDefinition("critical", "키오스크 오류", "kiosk-critical-errors.log"),
      new FieldLogDefinition("windows", "키오스크 창·메모리", "kiosk-window-resources.log"),
      new FieldLogDefinition("crash", "키오스크 종료 오류", "pccafe-kiosk-crash.log"),
      new FieldLogDefinition("receipt", "키오스크 영수증 출력", "kiosk-receipt-printer.log")
    },
    _ => []
  };

  /// <summary>
  /// Passes only with a known kind and a non-blank device id of at most 120 characters with no
  /// control characters. MaxLines must be 1 to 1000, and Search must be non-null, at most 128
  /// characters and free of control characters. LogIds needs 1 to MaxFiles distinct ids, all from
  /// that kind's catalog; kiosk with critical and crash passes, kiosk with ui fails.
  /// </summary>
  public static bool IsValid(FieldLogQuery? query) => query is not null &&
    Catalog(query.TargetKind).Count > 0 && !string.IsNullOrWhiteSpace(query.DeviceId) &&
    query.DeviceId.Length <= 120 && !query.DeviceId.Any(char.IsControl) &&
    query.MaxLines is >= 1 and <= 1000 && query.Search is { Length: <= 128 } &&
    !query.Search.Any(char.IsControl) && query.LogIds is { Count: >= 1 and <= MaxFiles } &&
    query.LogIds.Distinct(StringComparer.Ordinal).Count() == query.LogIds.Count &&
    query.LogIds.All(id => Catalog(query.TargetKind).Any(log => log.Id == id));
}

public static class FieldLogReader {
  /// <summary>
  /// Group 1 keeps the key, an optional quote and the separator. The value matched is a
  /// double-quoted string with escapes, a single-quoted string, or text up to a line end,
  /// semicolon, comma, brace or ampersand.
  /// </summary>
  private static readonly Regex Secrets = new(
    @"(?i)(\b(?:password|pwd|(?:access[-_]?|refresh[-_]?)?token|api[-_]?key|authorization|secret|access[-_]?key|cookie|connectionstring)\b[""']?\s*[:=]\s*)(?:""(?:\\.|[^""\\])*""|'[^']*'|[^\r\n;,}&]+)",
    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
  private static readonly Regex Bearer = new(@"(?i)\bBearer\s+[^\s"",;]+",
    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// Matches runs of 13 to 19 digits that touch no other digit, so a 20-digit run is left
  /// unchanged.
  /// </summary>
  private static readonly Regex Card = new(@"(?<![0-9])[0-9]{13,19}(?![0-9])",
    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

  /// <summary>제한된 로그 창을 보낼 때 같은 민감 정보 필터를 다시 적용한다.</summary>
  public static string Redact(string text) {
    // A 100 ms timeout in any pattern discards the whole text instead of returning it half
    // redacted.
    try {
      text = Bearer.Replace(text, "Bearer [가림]");
      text = Secrets.Replace(text, "$1[가림]");
      return Card.Replace(text, "[번호 가림]");
    } catch (RegexMatchTimeoutException) {
      return "[민감정보 필터 시간 초과로 내용을 표시하지 않습니다]";
    }
  }

  public static async Task<FieldLogResult> ReadAsync(FieldLogRequest request, string logsDirectory, CancellationToken cancellationToken = default) {
    // A bad query throws, while an expired one returns an expired result with no files.
    if (!FieldLogs.IsValid(request.Query)) throw new ArgumentException("현장 로그 조회 조건이 올바르지 않습니다.");
    // An expiry that does not parse counts as expired.
    if (!DateTimeOffset.TryParse(request.ExpiresAtUtc, out var expires) || expires <= DateTimeOffset.UtcNow)
      return new FieldLogResult(request.RequestId, "expired", request.Query.TargetKind, request.Query.DeviceId,
        Environment.MachineName, DateTimeOffset.UtcNow.ToString("O"), Array.Empty<FieldLogFile>(), "조회 요청이 만료되었습니다. 다시 조회해 주세요.");
    var files = new List<FieldLogFile>();
    foreach (var id in request.Query.LogIds) {
      cancellationToken.ThrowIfCancellationRequested();
      // Single cannot fail here because IsValid already matched every id against this catalog.
      var log = FieldLogs.Catalog(request.Query.TargetKind).Single(item => item.Id == id);
      var path = Path.Combine(logsDirectory, log.FileName);
      try {
        // Walks from the logs directory up to the root. A missing ancestor reports the file as
        // missing, and an ancestor that is a reparse point reports it as denied.
        for (var dir = new DirectoryInfo(logsDirectory); dir is not null; dir = dir.Parent) {
          if (!dir.Exists) throw new DirectoryNotFoundException();
          if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException();
        }
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException();
        // The share flags let the writer keep appending, renaming or deleting the file during the
        // read.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete, 8192, FileOptions.Asynchronous);
        var length = stream.Length;
        // Only the tail is read; a 100,000-byte file gives count 65,536 and a seek to byte 34,464.
        var count = (int)Math.Min(length, FieldLogs.MaxReadBytes);
        var buffer = new byte[count];
        stream.Seek(length - count, SeekOrigin.Begin);
        var read = 0;
        while (read < count) {
          var chunk = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
          // A zero-byte read means the file shrank, so the loop keeps what it got.
          if (chunk == 0) break;
          read += chunk;
        }
        var text = System.Text.Encoding.UTF8.GetString(buffer, 0, read).TrimStart('\uFEFF');
        var truncated = length > count;
        if (truncated) {
          // The window probably starts mid-line, so text up to the first newline is dropped; a
          // window with no newline becomes empty.
          var firstLineBreak = text.IndexOf('\n');
          text = firstLineBreak < 0 ? "" : text[(firstLineBreak + 1)..];
        }
        // Control characters other than tab, LF and CR are removed before redaction.
        text = Redact(new string(text.Where(c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray()));
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // A trailing newline leaves an empty last element, which is dropped here.
        if (lines.Length > 0 && lines[^1].Length == 0) lines = lines[..^1];
        // Search runs on redacted text, so hidden values cannot be found by searching. An empty
        // search keeps every line.
        if (request.Query.Search.Length > 0)
          lines = lines.Where(line => line.Contains(request.Query.Search, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Only the last MaxLines lines are kept, and cutting lines also sets truncated.
        truncated |= lines.Length > request.Query.MaxLines;
        files.Add(new FieldLogFile(id, log.Label, "ok", string.Join('\n', lines.TakeLast(request.Query.MaxLines)), read, truncated));
      } catch (FileNotFoundException) { files.Add(new FieldLogFile(id, log.Label, "missing", "", 0, false)); }
      catch (DirectoryNotFoundException) { files.Add(new FieldLogFile(id, log.Label, "missing", "", 0, false)); }
      catch (UnauthorizedAccessException) { files.Add(new FieldLogFile(id, log.Label, "denied", "", 0, false)); }
      catch (IOException) { files.Add(new FieldLogFile(id, log.Label, "unavailable", "", 0, false)); }
    }
    return new FieldLogResult(request.RequestId, "completed", request.Query.TargetKind,
      request.Query.DeviceId, Environment.MachineName, DateTimeOffset.UtcNow.ToString("O"), files, "");
  }
}

public sealed class FieldLogRequestBroker {
  /// <summary>
  /// Counts completed entries too until Prune removes them.
  /// </summary>
  public const int Capacity = 32;
  private readonly Func<DateTimeOffset> _now;
  private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
  private readonly object _gate = new();

  public FieldLogRequestBroker(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow);

  public FieldLogRequest Create(FieldLogQuery query, string owner) {
    if (!FieldLogs.IsValid(query)) throw new ArgumentException("현장 로그 조회 조건이 올바르지 않습니다.");
    lock (_gate) {
      Prune();
      if (_entries.Count >= Capacity) throw new InvalidOperationException("조회 요청이 많습니다. 잠시 뒤 다시 시도해 주세요.");
      // Copies LogIds so later changes to the caller's list do not reach the stored request.
      query = query with { LogIds = query.LogIds.ToArray() };
      // Requests expire after two minutes but are pruned after five, so for three minutes Find
      // reports them as expired.
      var request = new FieldLogRequest(Guid.NewGuid().ToString("N"), query, _now().AddMinutes(2).ToString("O"));
      _entries.Add(request.RequestId, new Entry(request, owner, _now()));
      return request;
    }
  }

  /// <summary>장비별로 실행 중인 요청은 하나만 유지해 반복 클릭이 에이전트 작업을 적체시키지 않게 한다.</summary>
  public FieldLogRequest? Pending(string kind, string deviceId) {
    // Returns the first result-less, unexpired request for the kind and the case-insensitive
    // device id, or null.
    lock (_gate) {
      Prune();
      return _entries.Values.FirstOrDefault(e => e.Result is null && e.Request.Query.TargetKind == kind &&
        string.Equals(e.Request.Query.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) &&
        DateTimeOffset.Parse(e.Request.ExpiresAtUtc) > _now())?.Request;
    }
  }

  public bool Complete(FieldLogResult result) {
    if (string.IsNullOrEmpty(result.RequestId)) return false;
    lock (_gate) {
      Prune();
      // Unknown or expired ids are refused.
      if (!_entries.TryGetValue(result.RequestId, out var entry) ||
          DateTimeOffset.Parse(entry.Request.ExpiresAtUtc) <= _now()) return false;
      var query = entry.Request.Query;
      // The result must be completed and match the query's kind. Both DeviceId and MachineName
      // must equal the queried device id. It needs exactly one non-null file per requested id,
      // with no duplicates, and each file must have text of at most twice MaxReadBytes characters,
      // ReadBytes from 0 to MaxReadBytes and a known status.
      if (result.Status != "completed" || result.TargetKind != query.TargetKind ||
          !string.Equals(result.DeviceId, query.DeviceId, StringComparison.OrdinalIgnoreCase) ||
          !string.Equals(result.MachineName, query.DeviceId, StringComparison.OrdinalIgnoreCase) ||
          result.Files is null || result.Files.Count != query.LogIds.Count ||
          result.Files.Any(file => file is null) ||
          result.Files.Select(f => f.Id).Distinct().Count() != query.LogIds.Count ||
          result.Files.Any(file => file is null || !query.LogIds.Contains(file.Id) || file.Text is null ||
            file.Text.Length > FieldLogs.MaxReadBytes * 2 || file.ReadBytes is < 0 or > FieldLogs.MaxReadBytes ||
            file.Status is not ("ok" or "missing" or "denied" or "unavailable")))
        return false;
      // A second valid completion returns true but keeps the first stored result.
      if (entry.Result is not null) return true;
      // Labels are taken from the catalog rather than the result, and the text is redacted again.
      var files = result.Files.Select(file => file with {
        Label = FieldLogs.Catalog(query.TargetKind).Single(log => log.Id == file.Id).Label,
        Text = FieldLogReader.Redact(file.Text)
      }).ToArray();
      _entries[result.RequestId] = entry with { Result = result with { CollectedAtUtc = _now().ToString("O"), Files = files, Message = "" } };
      return true;
    }
  }

  public FieldLogResult? Find(string id, string owner) {
    lock (_gate) {
      Prune();
      if (!_entries.TryGetValue(id, out var entry) || entry.Owner != owner) return null;
      // Without a stored result, builds a placeholder marked pending or expired; a wrong owner
      // gets null, as an unknown id does.
      return entry.Result ?? new FieldLogResult(id,
        DateTimeOffset.Parse(entry.Request.ExpiresAtUtc) > _now() ? "pending" : "expired",
        entry.Request.Query.TargetKind, entry.Request.Query.DeviceId, entry.Request.Query.DeviceId,
        "", Array.Empty<FieldLogFile>(), "다음 장비 하트비트를 기다립니다. 카운터는 최대 약 1분, 키오스크는 약 30초가 걸릴 수 있습니다.");
    }
  }

  private void Prune() {
    // Removes entries five minutes after creation, whatever their state, and runs on every public
    // call.
    foreach (var key in _entries.Where(pair => pair.Value.Created.AddMinutes(5) <= _now()).Select(pair => pair.Key).ToArray())
      _entries.Remove(key);
  }

  /// <summary>
  /// Result stays null until Complete stores one.
  /// </summary>
  private sealed record Entry(FieldLogRequest Request, string Owner, DateTimeOffset Created, FieldLogResult? Result = null);
}

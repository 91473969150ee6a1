/*
 * Writes timestamped lines to a daily file under logs and mirrors them, newest first, into an
 * observable list capped at 300 entries, updated through the UI callback. CRM messages are dropped
 * while unlinked. The CRM lines already shown are remembered so that unlinking removes them and
 * keeps local messages. File access is serialized by _sync, and the first write of each day prunes
 * expired files.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace PcCafeMonitorAgent;

public sealed class AgentLog
{
    private const int MaxLines = 300;

    /// <summary>
    /// Daily log files older than this many days are deleted, checked once per day.
    /// </summary>
    internal const int RetentionDays = 30;

    /// <summary>
    /// Lines and _crmLines are touched only inside _onUi callbacks, so they need no lock. Index 0
    /// is the newest line.
    /// </summary>
    public ObservableCollection<string> Lines { get; } = new();
    private readonly Action<Action> _onUi;
    private readonly string _directory;

    /// <summary>
    /// While this value is false, CRM diagnostics are neither written nor shown;
    /// local status messages are unaffected.
    /// </summary>
    private volatile bool _crmLinked;
    private readonly object _sync = new();
    /// <summary>
    /// Lines are matched by their full text, including the timestamp.
    /// </summary>
    private readonly HashSet<string> _crmLines = new();
    /// <summary>
    /// MinValue makes the first successful write of the process run a prune.
    /// </summary>
    private DateTime _prunedDay = DateTime.MinValue;

    public AgentLog(Action<Action> onUi, string? directory = null)
    {
        _onUi = onUi;
        _directory = directory ?? AgentProfile.Directory;
    }

    public void SetCrmLinked(bool linked)
    {
        // The flag is set under the same lock as file writes. The queued UI work rechecks it,
        // because a re-link that runs before the callback should keep the lines.
        lock (_sync) _crmLinked = linked;
        if (!linked)
            _onUi(() =>
            {
                if (_crmLinked) return;
                // Preserve local status messages across enable/disable.
                for (var i = Lines.Count - 1; i >= 0; i--)
                    if (_crmLines.Contains(Lines[i])) Lines.RemoveAt(i);
                _crmLines.Clear();
            });
    }

    public void Write(string message) => WriteCore(message, false);
    public void WriteCrm(string message) => WriteCore(message, true);

    private void WriteCore(string message, bool crmOnly)
    {
        // This early check skips formatting. The recheck under the lock ensures no CRM line
        // reaches the file after SetCrmLinked(false) has returned.
        if (crmOnly && !_crmLinked) return;
        var line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message;
        try
        {
            lock (_sync)
            {
                if (crmOnly && !_crmLinked) return;
                var directory = Path.Combine(_directory, "logs");
                Directory.CreateDirectory(directory);
                // The file name uses the local date, so writes after midnight go to a new file.
                var file = Path.Combine(directory, "agent-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                File.AppendAllText(file, line + Environment.NewLine);
                if (_prunedDay != DateTime.Today)
                {
                    _prunedDay = DateTime.Today;
                    // The cutoff is today minus 30 days. A file dated exactly at the cutoff is
                    // kept, and one a day older is deleted.
                    PruneOldFiles(directory, DateTime.Today.AddDays(-RetentionDays));
                }
            }
        }
        catch
        {
            // 로그 실패 때문에 모니터링까지 멈추지 않도록 UI 출력은 계속합니다.
        }
        // The UI update still happens when the file write failed.
        _onUi(() =>
        {
            if (crmOnly && !_crmLinked) return;
            if (crmOnly) _crmLines.Add(line);
            Lines.Insert(0, line);
            // Trimming drops the oldest lines from the end and forgets them in _crmLines as well.
            while (Lines.Count > MaxLines)
            {
                _crmLines.Remove(Lines[^1]);
                Lines.RemoveAt(Lines.Count - 1);
            }
        });
    }

    /// <summary>Own-name-checked reaper: only <c>agent-yyyyMMdd.log</c> files
    /// past the retention cutoff are ever deleted.</summary>
    private static void PruneOldFiles(string directory, DateTime cutoffDay)
    {
        try
        {
            foreach (var path in Directory.EnumerateFiles(directory, "agent-*.log"))
            {
                var stem = Path.GetFileNameWithoutExtension(path);
                // Names that match the wildcard but whose stem is not exactly eight characters
                // after the prefix are skipped. TryParseExact then rejects digits that are not a
                // real date.
                if (stem.Length != "agent-yyyyMMdd".Length) continue;
                if (!DateTime.TryParseExact(
                        stem[("agent-".Length)..], "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out var day)) continue;
                if (day >= cutoffDay) continue;
                try { File.Delete(path); }
                catch (IOException) { /* another day's file may be open */ }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/*
 * Rewrites a batch file so that a fixed set of program start lines sits right after one marker
 * line. ApplyToFile reads the file's bytes and picks UTF-8 or code page 949 from the BOM. It
 * passes the decoded text to RewriteWithCommands. That method inserts the marker if it is absent,
 * strips earlier managed lines and bracketed sections, and inserts fresh lines built from Options
 * and validated StartCommand values. The result is written back through a temporary file only when
 * the text changed, after a one-time backup copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PcCafeMonitorAgent;

/// <summary>
/// Enter.bat 에 관리 프로그램 시작 줄을 넣는다. 이전에 넣은 관리 줄은 걷어 내고 다시 적는다.
/// 원본은 [파일].pccafe-backup 에 처음 한 번만 남긴다.
/// 파일은 CP949로, UTF-8 BOM이 있으면 UTF-8로 읽고 쓴다.
/// </summary>
internal static class EnterBatEditor
{
    /// <summary>
    /// The first line containing this text, anywhere in the line, is the anchor, and every
    /// generated line is inserted directly below it.
    /// </summary>
    public const string Marker = "::meltanor CRM 관제프로그램";
    public const string FileName = "Enter.bat";
    public const string BackupSuffix = ".pccafe-backup";
    public const string MonitorClientFolder = "PcCafeMonitorClient";
    /// <summary>
    /// These two lines bracket the administrator's start lines so that RemoveStartSection can find
    /// and drop them on the next run.
    /// </summary>
    public const string StartSectionBegin = "::meltanor 등록 실행 줄 시작";
    public const string StartSectionEnd = "::meltanor 등록 실행 줄 끝";

    /// <summary>
    /// Folder names may contain spaces, but file path segments may not, because StartLine writes
    /// the leaf name unquoted after the window switch.
    /// </summary>
    private static readonly Regex StartFolderPattern = new(
        @"^[\p{L}\p{N} ._-]+$",
        RegexOptions.CultureInvariant);
    private static readonly Regex StartFileSegmentPattern = new(
        @"^[\p{L}\p{N}._-]+$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches exactly the shape StartLine emits: \1 forces the start /d folder to equal the tested
    /// folder, and \2 forces the launched name to equal the tested leaf.
    /// </summary>
    private static readonly Regex StartTemplatePattern = new(
        @"^if exist ""([A-Z]:\\Util\\[^""]+)\\([^""\\ ]+)"" start /d ""\1"" /(normal|min|max) \2$",
        RegexOptions.CultureInvariant);
    private static readonly string[] StartWindows = ["normal", "min", "max"];
    /// <summary>
    /// Any line containing one of these names, compared case-insensitively, is removed before
    /// rewriting, and administrator commands whose leaf is one of them are ignored.
    /// </summary>
    private static readonly string[] ManagedExecutables =
    [
        "DOR.GG.exe", "gcube-agent.exe", "FunnyTV.exe", "119.exe", "Login.exe",
        "Ralritia.exe", "Client_Monitor.exe",
        "CBGameRadar.exe", "ShaderCacheClient.exe", "PcCafeMonitorClient.exe",
    ];
    /// <summary>
    /// Captures an uppercase letter followed by ":\"; lowercase drive letters are not counted.
    /// </summary>
    private static readonly Regex DrivePattern = new(@"([A-Z]):\\", RegexOptions.CultureInvariant);
    /// <summary>
    /// Recognises only the exact monitor launch line, for any drive letter, after trimming.
    /// </summary>
    private static readonly Regex MonitorLinePattern = new(
        @"^if exist ""([A-Z]:\\Util\\" + MonitorClientFolder + @")"" start /d ""\1"" /min cmd /c ""모니터링클라이언트-시작\.bat""$",
        RegexOptions.CultureInvariant);

    /// <summary>관리자가 고르는 선택. 어떤 시작 줄을 넣을지 정한다.</summary>
    public sealed record Options(
        bool Dor,
        bool Gcube,
        bool FunnyTv,
        bool Monitor,
        bool Shader)
    {
        /// <summary>선택을 한 줄로 적은 지문.</summary>
        public string Signature =>
            $"dor={(Dor ? 1 : 0)};gcube={(Gcube ? 1 : 0)};funny={(FunnyTv ? 1 : 0)};monitor={(Monitor ? 1 : 0)};shader={(Shader ? 1 : 0)}";

        /// <summary>
        /// A key that is missing counts as off; the TV flag needs the fixed label (trimmed,
        /// case-insensitive) and a count that parses as a positive integer, so "0" or "abc" gives
        /// false.
        /// </summary>
        public static Options FromSwitches(
            IReadOnlyDictionary<string, bool> switches,
            string tv,
            string tvCount)
        {
            bool On(string key) => switches.TryGetValue(key, out var v) && v;
            var funny = string.Equals(tv.Trim(), "엔터TV", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(tvCount.Trim(), out var n) && n > 0;
            return new Options(
                On("dorgg"),
                On("gcube"),
                funny,
                On("monitor"),
                On("shader"));
        }
    }

    /// <summary>
    /// 관리자가 고른 실행 파일 하나. <paramref name="File"/> 은 <paramref name="Folder"/> 아래를
    /// '/' 로 나눈 상대 경로이고, <paramref name="Window"/> 는 normal·min·max 중 하나다.
    /// </summary>
    public sealed record StartCommand(string Folder, string File, string Window)
    {
        /// <summary>폴더·파일·창을 묶은 식별 문자열.</summary>
        public string Key => Folder + "/" + File + "@" + Window;
    }

    /// <summary>엔터 폴더 후보. 판도라 배포면 <c>Pandora</c> 쪽이 먼저, 나머지는 <c>Util</c> 쪽이 먼저다.</summary>
    public static IReadOnlyList<string> EnterFolderCandidates(string deploy) =>
        string.Equals(deploy.Trim(), "판도라", StringComparison.Ordinal)
            ? ["Pandora\\Enter\\Enter", "Util\\Enter", "_Util\\Enter"]
            : ["Util\\Enter", "_Util\\Enter", "Pandora\\Enter\\Enter"];

    /// <summary>
    /// 준비된 모든 드라이브에서 Enter.bat 이 있는 엔터 폴더 후보를 찾는다.
    /// </summary>
    public static List<string> FindEnterFolders(
        string deploy,
        IEnumerable<string>? driveRoots = null)
    {
        // Results are ordered drive by drive and then by candidate order, and one drive can
        // contribute several folders.
        var candidates = new List<string>();
        foreach (var root in driveRoots ?? ReadyDriveRoots())
        {
            foreach (var relative in EnterFolderCandidates(deploy))
            {
                var folder = Path.Combine(root, relative);
                if (File.Exists(Path.Combine(folder, FileName)))
                    candidates.Add(folder);
            }
        }
        return candidates;
    }

    /// <summary>
    /// Only ready removable, fixed and network drives are returned; a drive that throws while being
    /// inspected is skipped, and a failing enumeration yields whatever was collected.
    /// </summary>
    public static IEnumerable<string> ReadyDriveRoots()
    {
        var roots = new List<string>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // The pattern test binds before &&, so IsReady is read only for the three
                    // accepted drive types.
                    if (drive.DriveType is DriveType.Removable or DriveType.Fixed or DriveType.Network
                        && drive.IsReady)
                        roots.Add(drive.RootDirectory.FullName);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch
        {
        }
        return roots;
    }

    /// <param name="options">넣을 시작 줄을 고르는 선택.</param>
    /// <returns>파일을 고쳐 썼으면 true, 바뀐 게 없으면 false.</returns>
    public static bool ApplyToFile(string enterBatPath, Options options) =>
        ApplyToFile(enterBatPath, options, []);

    /// <summary>
    /// Passing an empty command list gives the same result as the two-argument overload.
    /// </summary>
    public static bool ApplyToFile(
        string enterBatPath,
        Options options,
        IReadOnlyList<StartCommand> commands)
    {
        var raw = File.ReadAllBytes(enterBatPath);
        // UTF-8 BOM이 있으면 UTF-8로, 없으면 CP949로 읽는다.
        var hasBom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
        // Enter.bat은 CP949다. UTF-8로 읽으면 한글이 깨져 남는다.
        var encoding = hasBom
            ? new UTF8Encoding(true)
            : Encoding.GetEncoding(949,
                  EncoderFallback.ExceptionFallback,   // 표현할 수 없는 글자는 자르지 않고 포기한다.
                  DecoderFallback.ReplacementFallback);
        // The three BOM bytes are skipped so they do not appear as a character in the text.
        var original = encoding.GetString(hasBom ? raw[3..] : raw);
        // For "E:\x\Enter.bat" the hint becomes "E"; a root that does not reduce to one character
        // falls back to "D".
        var root = Path.GetPathRoot(enterBatPath) ?? @"D:\";
        var driveHint = root.TrimEnd('\\').TrimEnd(':');
        var rewrite = RewriteWithCommands(
            original,
            options,
            driveHint.Length == 1 ? driveHint.ToUpperInvariant() : "D",
            commands);
        // Skipping here also means no backup is created for a file that needs no change.
        if (!rewrite.Changed) return false;        // 바뀐 게 없으면 쓰지 않는다.
        var text = rewrite.Text;

        byte[] outBytes;
        try
        {
            // The output keeps the input's BOM state: BOM files get the preamble followed by
            // UTF-8, and the rest are re-encoded as code page 949.
            outBytes = hasBom
                ? Encoding.UTF8.GetPreamble()
                    .Concat(new UTF8Encoding(false).GetBytes(text)).ToArray()
                : encoding.GetBytes(text);
        }
        catch (EncoderFallbackException ex)
        {
            throw new IOException(
                "Enter.bat 인코딩(CP949)으로 적을 수 없는 글자가 있어 고치지 않았습니다: " + ex.Message);
        }

        // The backup is copied from the current file before it is overwritten, and only when no
        // backup exists, so it keeps the first pre-edit content.
        var backupPath = enterBatPath + BackupSuffix;
        if (!File.Exists(backupPath))
            File.Copy(enterBatPath, backupPath, overwrite: false);   // 처음 한 번만
        var directory = Path.GetDirectoryName(enterBatPath)
            ?? throw new IOException("Enter.bat folder could not be resolved.");
        // The temporary file lives in the same folder, so the move that replaces Enter.bat stays
        // on one volume.
        var tempPath = Path.Combine(
            directory,
            $"{FileName}.pccafe-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(tempPath, outBytes);
            File.Move(tempPath, enterBatPath, overwrite: true);
        }
        finally
        {
            // If writing or moving fails, the leftover temporary file is removed while the
            // exception still propagates.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch (IOException) { }   // 지우지 못해도 넘어간다.
            }
        }

        return true;   // 이번에 실제로 적었다
    }

    /// <summary>
    /// Convenience form without administrator commands, returning a tuple instead of RewriteResult.
    /// </summary>
    public static (string Text, bool Changed) Rewrite(
        string originalText,
        Options options,
        string fallbackDriveLetter)
    {
        var rewrite = RewriteWithCommands(
            originalText,
            options,
            fallbackDriveLetter,
            Array.Empty<StartCommand>());
        return (rewrite.Text, rewrite.Changed);
    }

    public static RewriteResult RewriteWithCommands(
        string originalText,
        Options options,
        string fallbackDriveLetter,
        IReadOnlyList<StartCommand> commands)
    {
        // Splitting on both CRLF and LF and joining with CRLF below means an LF-only file always
        // comes back as changed; a trailing newline survives as a final empty element.
        var lines = originalText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

        // 표식 줄이 없으면 먼저 넣고, 이전에 넣은 관리 줄을 걷어 낸 뒤
        // 새 줄을 표식 바로 뒤에 넣는다.
        var anchor = lines.FindIndex(l => l.Contains(Marker, StringComparison.Ordinal));
        // Inserting the marker first guarantees the anchor search below finds a line.
        if (anchor < 0)
        {
            // @echo off 가 있으면 그 바로 뒤에 표식을 넣고, 없으면 끝에 @echo off 와 표식을 붙인다.
            var echoOff = lines.FindIndex(
                l => l.Trim().StartsWith("@echo off", StringComparison.OrdinalIgnoreCase));
            if (echoOff < 0)
            {
                lines.Add("@echo off");
                lines.Add(Marker);
            }
            else
            {
                lines.Insert(echoOff + 1, Marker);
            }
        }

        // Bracketed sections go first so their marker lines leave together with the lines between
        // them; then every managed line anywhere in the file is dropped.
        RemoveStartSection(lines);
        lines.RemoveAll(IsManagedLine);

        // Enter.bat에 적힌 드라이브를 세어, 가장 많이 나오는 것으로 드라이브 문자를 고른다.
        // 없으면 넘겨받은 문자를 쓰고, 대문자 한 글자가 아니면 D로 한다.
        {
            // The anchor is looked up again because the removals above shifted indices.
            anchor = lines.FindIndex(l => l.Contains(Marker, StringComparison.Ordinal));
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Drive letters are counted in the original text, including lines that were just
            // removed.
            foreach (Match m in DrivePattern.Matches(originalText))
            {
                var letter = m.Groups[1].Value;
                counts[letter] = counts.TryGetValue(letter, out var n) ? n + 1 : 1;
            }
            // The most frequent letter wins and ties go to the earlier letter, so C:2 and D:2 give
            // C.
            var drive = counts.Count > 0
                ? counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key
                : fallbackDriveLetter;
            if (drive.Length != 1 || !char.IsAsciiLetterUpper(drive[0]))
                drive = "D";

            // 새 줄. 선택한 것만 넣으니 고르지 않은 건 이전 것이 남지도 않는다.
            var newLines = new List<string>();
            // Generated lines follow a fixed order: each selected option, then the always-present
            // line, then the bracketed administrator section.
            if (options.Dor)
                newLines.Add($"if exist \"{drive}:\\Util\\DOR.GG\"       start /d \"{drive}:\\Util\\DOR.GG\"       /normal DOR.GG.exe");
            if (options.Gcube)
            {
                newLines.Add(":: Gcube");
                newLines.Add($"if exist \"{drive}:\\Util\\gcube-agent\" start /d \"{drive}:\\Util\\gcube-agent\" gcube-agent.exe");
            }
            if (options.FunnyTv)
                newLines.Add($"if exist \"{drive}:\\Util\\FunnyTV\"    start /d \"{drive}:\\Util\\FunnyTV\"    /normal FunnyTV.exe");
            if (options.Monitor)
                newLines.Add($"if exist \"{drive}:\\Util\\{MonitorClientFolder}\" start /d \"{drive}:\\Util\\{MonitorClientFolder}\" /min cmd /c \"모니터링클라이언트-시작.bat\"");
            if (options.Shader)
                newLines.Add($"if exist \"{drive}:\\Util\\ShaderCacheClient\" start /d \"{drive}:\\Util\\ShaderCacheClient\" /normal ShaderCacheClient.exe");

            // CBGameRadar 줄은 선택과 상관없이 늘 넣는다.
            const string cbRadarExe = "CBGameRadar.exe";
            newLines.Add($"if exist \"{drive}:\\Util\\CBGameRadar\" start /d \"{drive}:\\Util\\CBGameRadar\" /normal {cbRadarExe}");

            // 관리자가 고른 실행 줄. 올바른 것 중 관리 대상 실행 파일이 아닌 것만,
            // 중복 없이 시작·끝 표식 사이에 묶는다.
            var fileLines = new List<string>();
            // Invalid commands and commands whose leaf is a managed name are dropped; duplicates
            // are detected on the rendered line text, ordinally.
            foreach (var command in commands.Where(
                         command => IsValidStartCommand(command) && !IsBuiltInExecutable(command)))
            {
                var line = StartLine(drive, command);
                if (!fileLines.Contains(line, StringComparer.Ordinal))
                    fileLines.Add(line);
            }
            // Begin and end markers are written only when at least one administrator line
            // survived.
            if (fileLines.Count > 0)
            {
                newLines.Add(StartSectionBegin);
                newLines.AddRange(fileLines);
                newLines.Add(StartSectionEnd);
            }

            // 표식 바로 뒤부터 차례로 넣되, 표식 아래에 이미 같은 줄이 있으면 건너뛴다.
            var existing = new HashSet<string>(
                lines.Skip(anchor + 1), StringComparer.Ordinal);
            var insertAt = anchor;
            foreach (var line in newLines)
                if (!existing.Contains(line))
                    lines.Insert(++insertAt, line);

            var rewritten = string.Join("\r\n", lines);
            // Changed is true whenever the rebuilt text differs in any character, including line
            // endings.
            return new RewriteResult(rewritten, !string.Equals(originalText, rewritten, StringComparison.Ordinal));
        }
    }

    /// <summary>관리 대상 실행 파일이나 Gcube 표식, 모니터 시작 줄, 예전 xcopy 실행 줄이면 관리 줄로 본다.</summary>
    private static bool IsManagedLine(string line)
    {
        // The name may appear anywhere in the line, so comment lines mentioning a managed
        // executable are removed too.
        foreach (var exe in ManagedExecutables)
            if (line.Contains(exe, StringComparison.OrdinalIgnoreCase)) return true;
        if (line.Trim().Equals(":: Gcube", StringComparison.OrdinalIgnoreCase)) return true;
        if (MonitorLinePattern.IsMatch(line.Trim())) return true;
        // A legacy line counts only when all three fragments are present.
        return line.Contains("xcopy /y /e /i", StringComparison.OrdinalIgnoreCase)
               && line.Contains("start /d", StringComparison.OrdinalIgnoreCase)
               && line.Contains("/normal", StringComparison.OrdinalIgnoreCase);
    }

    public sealed record RewriteResult(string Text, bool Changed);

    /// <summary>
    /// For example, Folder "Tools", File "sub/app.exe" and Window "min" pass; "sub\app.exe",
    /// "/app.exe", "app.txt" or Window "Min" fail, since window names are compared ordinally.
    /// </summary>
    public static bool IsValidStartCommand(StartCommand command) =>
        command.Folder.Length is > 0 and <= 100
        && StartFolderPattern.IsMatch(command.Folder)
        && IsSafeSegment(command.Folder)
        && command.File.Length is > 0 and <= 200
        && !command.File.Contains('\\')
        && !command.File.StartsWith('/')
        && !command.File.EndsWith('/')
        && command.File.Split('/').All(
            segment => IsSafeSegment(segment) && StartFileSegmentPattern.IsMatch(segment))
        && (command.File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || command.File.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
            || command.File.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
        && StartWindows.Contains(command.Window, StringComparer.Ordinal);

    /// <summary>
    /// 파일 경로의 마지막 요소가 관리 대상 실행 파일 이름과 같은지 본다.
    /// </summary>
    public static bool IsBuiltInExecutable(StartCommand command)
    {
        // Only the last '/'-separated segment is compared, case-insensitively, so "x/Login.exe"
        // counts as built in.
        var slash = command.File.LastIndexOf('/');
        var leaf = slash < 0 ? command.File : command.File[(slash + 1)..];
        return ManagedExecutables.Contains(leaf, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects "." and "..", control characters, trailing dots or spaces, and any character Windows
    /// forbids in a file name.
    /// </summary>
    private static bool IsSafeSegment(string segment)
    {
        if (segment.Length is < 1 or > 255 || segment is "." or "..") return false;
        if (segment.Any(char.IsControl) || segment.EndsWith('.') || segment.EndsWith(' '))
            return false;
        return segment.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// For drive "E", Folder "Tools", File "sub/app.exe", Window "min", this gives: if exist
    /// "E:\Util\Tools\sub\app.exe" start /d "E:\Util\Tools\sub" /min app.exe.
    /// </summary>
    public static string StartLine(string drive, StartCommand command)
    {
        var file = command.File.Replace('/', '\\');
        var last = file.LastIndexOf('\\');
        var folder = drive + ":\\Util\\" + command.Folder +
                     (last > 0 ? "\\" + file[..last] : string.Empty);
        var leaf = last < 0 ? file : file[(last + 1)..];
        return $"if exist \"{folder}\\{leaf}\" start /d \"{folder}\" /{command.Window} {leaf}";
    }

    /// <summary>
    /// Parses a line back into folder, subpath, leaf and window, then requires the rebuilt
    /// StartCommand to pass IsValidStartCommand, so only lines StartLine could emit are recognised.
    /// </summary>
    private static bool IsOurStartLine(string line)
    {
        var match = StartTemplatePattern.Match(line);
        if (!match.Success) return false;
        var folderPath = match.Groups[1].Value;
        // The template pins ":\Util\" right after the drive letter, so everything after it is the
        // folder followed by any subfolders.
        var folderSegments = folderPath[(folderPath.IndexOf(":\\Util\\", StringComparison.Ordinal)
                                        + ":\\Util\\".Length)..]
            .Split('\\');
        if (folderSegments.Length == 0 || !StartFolderPattern.IsMatch(folderSegments[0])
            || !IsSafeSegment(folderSegments[0])
            || folderSegments.Skip(1).Any(
                segment => !IsSafeSegment(segment) || !StartFileSegmentPattern.IsMatch(segment)))
            return false;
        var leaf = match.Groups[2].Value;
        return IsValidStartCommand(new StartCommand(
            folderSegments[0],
            string.Join("/", folderSegments.Skip(1).Append(leaf)),
            match.Groups[3].Value));
    }

    /// <summary>
    /// Each pass removes the first section, so repeated or nested begin markers are handled one at
    /// a time until none remain.
    /// </summary>
    private static void RemoveStartSection(List<string> lines)
    {
        while (true)
        {
            var begin = lines.FindIndex(l => l.Trim().Equals(
                StartSectionBegin,
                StringComparison.Ordinal));
            if (begin < 0) break;
            var nextBegin = lines.FindIndex(
                begin + 1,
                l => l.Trim().Equals(StartSectionBegin, StringComparison.Ordinal));
            // An end marker is searched only before the next begin marker, so one section cannot
            // absorb the following one.
            var sectionLimit = nextBegin < 0 ? lines.Count : nextBegin;
            var end = -1;
            for (var i = begin + 1; i < sectionLimit; i++)
            {
                if (lines[i].Trim().Equals(StartSectionEnd, StringComparison.Ordinal))
                {
                    end = i;
                    break;
                }
            }
            if (end < 0)
            {
                // 끝 표식이 없으면 시작 표식과, 그 뒤로 이어지는 우리 형식의 실행 줄만 걷어 낸다.
                end = begin;
                // Lines that do not match the emitted template stop the removal, so the
                // administrator's own lines after an unterminated begin marker are kept.
                while (end + 1 < sectionLimit && IsOurStartLine(lines[end + 1].Trim()))
                    end++;
            }
            lines.RemoveRange(begin, end - begin + 1);
        }
        // End markers with no matching begin marker are removed afterwards.
        lines.RemoveAll(
            l => l.Trim().Equals(StartSectionEnd, StringComparison.Ordinal));
    }
}

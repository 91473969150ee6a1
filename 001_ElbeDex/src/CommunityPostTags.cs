/*
 * Turns user-supplied tag text into a bounded, duplicate-free list: Normalize passes each entry
 * through NormalizeOne, which filters runes and collapses whitespace, and Cut shortens text
 * without splitting a surrogate pair. Duplicates are found after normalization, so entries
 * differing only in case or removed characters count as one.
 */
using System.Text;

namespace ElbeDex;

/// <summary>
/// 投稿タグの正規化規則（#、カンマを含まない最大 10 個、30 文字制限、重複不可）。
/// </summary>
public static class CommunityPostTags
{
    public const int MaxCount = 10;
    public const int MaxLength = 30;

    /// <summary>
    /// Caps the input before NFC normalization and the rune scan, so very long strings cost little.
    /// </summary>
    private const int MaxRawLength = 200;

    /// <summary>
    /// 各タグを NormalizeOne で整え、空のものと重複（大文字小文字を区別しない一致）を除き、
    /// 先頭から最大 10 個まで返す。
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> tags)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in tags ?? Array.Empty<string>())
        {
            var t = NormalizeOne(raw);
            if (t.Length == 0) continue;
            // The first occurrence wins and keeps its casing: "Tea", "tea" yields ["Tea"].
            if (!seen.Add(t)) continue;
            list.Add(t);
            if (list.Count >= MaxCount) break;
        }
        return list;
    }

    /// <summary>
    /// 一つのタグを整える。先頭 200 文字を NFC 整形し、連続する空白を一つの空白にまとめ（先頭の空白は除く）、
    /// #、カンマ、&lt;、&gt;、制御・書式文字、見た目が空白の字形を除き、30 文字で切って末尾の空白を除く。
    /// </summary>
    public static string NormalizeOne(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var s = Cut(raw, MaxRawLength);
        // Invalid UTF-16, such as an unpaired surrogate, throws here and drops the whole tag.
        try { s = s.Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { return string.Empty; }

        var sb = new StringBuilder(s.Length);
        var pendingSpace = false;
        foreach (var rune in s.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
            {
                // Leading whitespace never sets the flag, and trailing whitespace is never
                // flushed, so "  a \t b " becomes "a b".
                pendingSpace = sb.Length > 0;
                continue;
            }
            if (Rune.IsControl(rune) || rune.Value == '#' || rune.Value == ',' || rune.Value == '<' || rune.Value == '>'
                || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format || IsBlankLooking(rune.Value))
            {
                continue;
            }
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(rune);
        }
        // Cutting to 30 can end on a kept space, and TrimEnd then returns fewer than 30 chars.
        return Cut(sb.ToString(), MaxLength).TrimEnd();
    }

    /// <summary>見た目が空白に見える不可視字形（ハングルフィラー等）。</summary>
    private static bool IsBlankLooking(int value) => value is 0x115F or 0x1160 or 0x2800 or 0x3164 or 0xFFA0;

    private static string Cut(string text, int length)
    {
        if (text.Length <= length) return text;
        // 切る位置が代理対（サロゲートペア）の途中にならないようにする。
        var at = char.IsHighSurrogate(text[length - 1]) ? length - 1 : length;
        return text[..at];
    }
}

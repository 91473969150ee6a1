using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// Win4POS 거래 요약: <c>kind=kpn-win4pos</c> 를 맨 앞에 둔 key=value 목록(';' 구분).
/// 읽을 때는 ';' 와 '&amp;' 를 모두 구분자로 받는다.
/// 값에 든 제어문자와 구분자(; &amp; =)는 지운다.
/// </summary>
public static class KpnWin4PosSummary
{
    public const string KindKey = "kind";
    public const string ReturnCodeKey = "ret";
    public const string StageKey = "stage";
    public const string CommandKey = "cmd";
    const int MaxValueLength = 120;

    /// <summary>kind 와 leading 필드를 맨 앞에 두고 fields 를 이어 붙인다.</summary>
    public static string Build(
        IEnumerable<KeyValuePair<string, string>> fields,
        params KeyValuePair<string, string>[] leading)
    {
        // The kind pair is always first and is never sanitized or dropped. Read returns the first
        // match, so a later "kind" field cannot override it.
        var parts = new[] { $"{KindKey}=kpn-win4pos" }.ToList();
        // Leading fields go before fields. When both contain the same key, Read returns the
        // leading value.
        foreach (var pair in leading)
        {
            AppendField(parts, pair.Key, pair.Value);
        }

        foreach (var pair in fields)
        {
            AppendField(parts, pair.Key, pair.Value);
        }

        // Output always uses ';'. '&' is accepted only on the reading side.
        return string.Join(";", parts);
    }

    /// <summary>요약이 Win4POS 거래 결과인지. kind 필드만 본다(다른 모듈의 요약 가로채기 방지).</summary>
    public static bool IsKpnSummary(string? summary) =>
        summary is not null &&
        string.Equals(Read(summary, KindKey), "kpn-win4pos", StringComparison.OrdinalIgnoreCase);

    /// <summary>; 또는 &amp; 로 구분된 key=value 쌍에서 값을 꺼낸다. 없으면 빈 문자열.</summary>
    public static string Read(string? summary, string key)
    {
        // Empty segments from ";;" or a trailing separator are discarded before matching. A null
        // summary yields an empty result.
        var pairs = (summary ?? string.Empty)
            .Split(new[] { ';', '&' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var separator = pair.IndexOf('=');
            // This skips segments with no '=' and segments that start with '=', since neither has
            // a key to compare.
            if (separator <= 0)
            {
                continue;
            }

            // Keys match case-insensitively and with surrounding spaces trimmed. The first
            // matching segment wins.
            if (string.Equals(pair[..separator].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the first '=' is the value. Values written by Build never
                // contain '=' because SanitizeValue removes it.
                return pair[(separator + 1)..].Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>요약 값 치환: 제어문자·구분자(; &amp; =) 제거, 길이 제한.</summary>
    public static string SanitizeValue(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(Math.Min(text.Length, MaxValueLength));
        foreach (var character in text)
        {
            // The limit counts kept characters, not input characters. A value full of stripped
            // characters can read further into the input before stopping at 120.
            if (builder.Length >= MaxValueLength)
            {
                break;
            }

            if (char.IsControl(character) || character is ';' or '&' or '=')
            {
                continue;
            }

            builder.Append(character);
        }

        // Trimming again drops spaces that were exposed when a separator was removed or the text
        // was cut at the limit. The result can therefore be shorter than 120.
        return builder.ToString().Trim();
    }

    private static void AppendField(List<string> parts, string key, string? value)
    {
        // Keys get the same stripping as values, so a key cannot inject extra pairs.
        var name = SanitizeValue(key);
        var safe = SanitizeValue(value);
        // A field whose key or value becomes empty after sanitizing is omitted entirely instead of
        // being written as "key=".
        if (name.Length == 0 || safe.Length == 0)
        {
            return;
        }

        parts.Add($"{name}={safe}");
    }
}

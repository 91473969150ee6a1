using System;
using System.Text;

namespace ElbeDex;

/// <summary>
/// 비정상 종료 분석 로그에서 오래 보존할 식별값을 만든다. 원본 경로와 오류 메시지는
/// 가맹점 정보와 개별 리소스 식별자를 포함할 수 있으므로 로그나 업로드 대상에 남기기 전
/// 숫자 구간을 '#'으로 바꾸고 식별자 경로 세그먼트를 {id}로 치환하며 길이를 제한한다.
/// 정적 경로 이름은 그대로 유지한다.
/// </summary>
public static class CriticalErrorSignature
{
    private const int MaxPathLength = 240;
    private const int MaxMessageLength = 120;

    public static string NormalizeMessage(string? message)
    {
        // Null and whitespace-only messages both become an empty string.
        var normalized = (message ?? string.Empty).Trim();
        if (normalized.Length == 0) return string.Empty;

        // Each run of consecutive ASCII digits collapses to a single '#', e.g. "port 8080 after
        // 30s" becomes "port # after #s".
        var result = new StringBuilder(Math.Min(normalized.Length, MaxMessageLength));
        var previousWasDigit = false;
        foreach (var ch in normalized)
        {
            var isDigit = char.IsAsciiDigit(ch);
            if (!isDigit)
            {
                result.Append(ch);
            }
            else if (!previousWasDigit)
            {
                result.Append('#');
            }

            previousWasDigit = isDigit;
            // Output is capped at MaxMessageLength characters even though input is read in full
            // order; digits already merged count as one character.
            if (result.Length >= MaxMessageLength) break;
        }
        return result.ToString();
    }

    public static string NormalizePathTemplate(string? path)
    {
        var normalized = (path ?? string.Empty).Trim();
        if (normalized.Length == 0) return string.Empty;

        // Query strings and fragments are dropped before segment checks, so values such as
        // "?user=123" never reach the output.
        var queryOrFragment = normalized.IndexOfAny(['?', '#']);
        if (queryOrFragment >= 0) normalized = normalized[..queryOrFragment];

        var segments = normalized.Split('/');
        for (var i = 0; i < segments.Length; i++)
        {
            if (IsIdentifierSegment(segments[i])) segments[i] = "{id}";
        }

        var joined = string.Join('/', segments);
        // Truncation happens after {id} replacement, so the 240-character cap applies to the
        // templated path.
        return joined.Length <= MaxPathLength ? joined : joined[..MaxPathLength];
    }

    private static bool IsIdentifierSegment(string segment)
    {
        // Already templated segments like "{id}" stay as they are, so normalizing twice gives the
        // same result.
        if (segment.Length == 0 || (segment.Length >= 2 && segment[0] == '{' && segment[^1] == '}')) return false;
        if (Guid.TryParse(segment, out _)) return true;

        var digitCount = 0;
        var hexCount = 0;
        var longestHex = 0;
        foreach (var ch in segment)
        {
            // digitCount covers the whole segment, while hexCount only measures the current
            // unbroken hex run.
            if (char.IsAsciiDigit(ch)) digitCount++;
            if (char.IsAsciiHexDigit(ch))
            {
                hexCount++;
                longestHex = Math.Max(longestHex, hexCount);
            }
            else
            {
                hexCount = 0;
            }
        }

        // 숫자가 4개 이상이거나, 숫자를 포함한 16자 이상 16진수 구간이 있는 세그먼트는 ID/토큰으로 보고 {id}로 바꾼다.
        // "v1", "home", "reports" 같은 정적 경로명은 그대로 남는다.
        return digitCount >= 4 || (longestHex >= 16 && digitCount > 0);
    }
}

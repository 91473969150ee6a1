using System.Text.Json;

namespace ElbeDex;

/// <summary>서버가 거절한 대기열 요청의 기계 가독 오류 코드를 호출자로 전달합니다.</summary>
public sealed class TeamRoomQueueRequestException(
    string message,
    HttpStatusCode statusCode,
    string code
) : HttpRequestException(message, null, statusCode)
{
    public string Code { get; } = code;

    /// <summary>
    /// 짧고 영숫자 계열인 오류 코드만 화면 분기에 쓰고 나머지 HTML·JSON 본문은 무시합니다.
    /// </summary>
    public static string ReadCode(string body)
    {
        // Empty or very large bodies are skipped before parsing.
        if (string.IsNullOrWhiteSpace(body) || body.Length > 16_384) return string.Empty;
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("code", out var code) &&
                code.ValueKind == JsonValueKind.String)
            {
                var text = code.GetString() ?? string.Empty;
                // Codes over 64 characters or with anything but ASCII letters, digits and hyphens
                // become empty.
                return text.Length <= 64 && text.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-')
                    ? text
                    : string.Empty;
            }
        }
        catch (JsonException) { }
        return string.Empty;
    }
}

// ── 공용 배치도 예약 접근 토큰 ──

/// <summary>고객 공용 공간을 새로고침하는 동안 유지하는 예약 토큰입니다.</summary>
public sealed record TeamRoomReservationAccess(string Token, string IssuedAtUtc);

/// <summary>서버 대리 조회에 사용하는 요청 인수입니다.</summary>
public sealed record TeamRoomReservationLookup(string StoreId, string Token);

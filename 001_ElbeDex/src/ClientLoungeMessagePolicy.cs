using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ElbeDex;

/// <summary>
/// 전체 화면 고객 대기실의 단문 응원 메시지 정책입니다.
/// 본문에는 로그인 ID나 계정 식별자를 포함하지 않고 표시용 닉네임과 화면 지연 상태만 다룹니다.
/// </summary>
public static class ClientLoungeMessagePolicy
{
    public const int MaxTextLength = 60;
    public const int MaxStoredMessages = 200;
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan SendInterval = TimeSpan.FromSeconds(5);

    public static string NormalizeText(string text)
    {
        var normalized = (text ?? "").Normalize(NormalizationForm.FormC);
        // Runs of whitespace, including newlines and tabs, collapse to one space before trimming,
        // so a multi-line message shows as a single line and an all-space message becomes empty
        // and is rejected.
        normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
        // Length counts UTF-16 code units after FormC composition, so a decomposed Hangul syllable
        // counts once while an emoji may count as two toward the 60 limit.
        if (normalized.Length is 0 || normalized.Length > MaxTextLength ||
            normalized.Any(char.IsControl))
            throw new ArgumentException($"응원 메시지를 1~{MaxTextLength}자로 입력해 주세요.");
        return normalized;
    }

    public static string MaskName(string name)
    {
        // 좌석 번호는 본명이 아니라 운영 표시이므로 본명과 분리한다.
        var visibleName = Regex.Replace(name ?? "", @"(?i)\bPC\s*[-#]?\s*\d+\b|\d+\s*번\s*좌석", "").Trim();
        var enumerator = StringInfo.GetTextElementEnumerator(visibleName);
        var sb = new StringBuilder();
        // Takes two grapheme clusters, not two chars, so a combined emoji or accented letter is
        // never split.
        for (var count = 0; count < 2 && enumerator.MoveNext(); count++) sb.Append(enumerator.GetTextElement());
        // When only a seat number was given, the generic placeholder is shown.
        return sb.Length == 0 ? "회원**" : sb + "**";
    }
}

/// <summary>스토어가 화면에 전달하는 최소 표시 데이터입니다. 계정 ID는 의도적으로 제외됩니다.</summary>
public sealed record ClientLoungeMessageSnapshot(
    string MessageId,
    string DisplayName,
    string Text,
    string CreatedAtUtc,
    bool IsMine);

public sealed record ClientLoungeMessageRequest(string Text, string RequestId, string ExpectedMemberId = "");

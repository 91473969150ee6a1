/*
 * Maps social login provider names to one of three lowercase identifiers, then derives display
 * labels and whether a client secret is required from that normalized value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public static class CentralSocialLoginProviders
{
    // 지원 소셜 로그인 식별자입니다.
    public const string Naver = "naver";
    public const string Kakao = "kakao";
    public const string Google = "google";

    // 읽기 순서용 전체 목록입니다.
    public static IReadOnlyList<string> All { get; } = [Naver, Kakao, Google];

    public static string Normalize(string? provider)
    {
        var value = (provider ?? string.Empty).Trim().ToLowerInvariant();
        // Null, blank or unknown input becomes empty: " Google " yields "google", while "line"
        // yields "".
        return All.Contains(value) ? value : string.Empty;
    }

    public static string Label(string? provider)
    {
        return Normalize(provider) switch
        {
            Naver => "네이버",
            Kakao => "카카오",
            Google => "구글",
            _ => string.Empty
        };
    }

    public static bool RequiresClientSecret(string? provider)
    {
        // Unrecognized providers also return true, because their empty normalized value differs
        // from Kakao.
        return Normalize(provider) != Kakao;
    }
}

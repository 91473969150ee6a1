using System;

namespace ElbeDex;

/// <summary>
/// 원격 연결 클라이언트가 선언하는 기능 목록과, 그 기능을 지원하지 않는 클라이언트에 맞춰
/// 원격 설정을 낮추는 규칙.
/// </summary>
public static class CrmRemoteClientFeatures
{
    public const string WindowModeUnchanged = "window-mode-unchanged";

    // 이 기능을 선언하지 않은 구버전 클라이언트에는 창 모드 유지("unchanged") 설정을
    // 창 모드("windowed")로 낮춰 보낸다.
    public static string[] Current => [WindowModeUnchanged];

    public static CrmRemotePreferences? Downgrade(CrmRemotePreferences? preferences, string[]? clientFeatures)
    {
        // Only "unchanged" needs a downgrade; null preferences and other window modes pass through
        // as given.
        if (preferences?.WindowMode != "unchanged") return preferences;
        // A null feature list counts as an old client, and matching is case-sensitive.
        var supported = clientFeatures is not null
            && Array.Exists(clientFeatures, feature => string.Equals(feature, WindowModeUnchanged, StringComparison.Ordinal));
        return supported ? preferences : preferences with { WindowMode = "windowed" };
    }
}

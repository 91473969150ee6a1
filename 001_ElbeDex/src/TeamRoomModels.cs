namespace ElbeDex;

/// <summary>
/// 팀방 호출 취소 주체 표준 문자열입니다.
/// </summary>
public static class TeamRoomCancelSources
{
    /// <summary>운영툴 직원이 취소.</summary>
    public const string Staff = "staff";

    /// <summary>PC 카페 고객이 직접 취소.</summary>
    public const string Customer = "customer";

    /// <summary>시스템 자동 취소.</summary>
    public const string System = "system";
}

/// <summary>
/// 팀방 호출 취소 사유 표준 문자열 모음.
/// </summary>
public static class TeamRoomCancelReasons
{
    /// <summary>운영 시간 외 접수 사유.</summary>
    public const string NotOnSite = "not-on-site";

    /// <summary>호출 응답 없음으로 자동 취소된 사유.</summary>
    public const string CallExpired = "호출 응답 없음 · 자동 취소";

    /// <summary>
    /// 좌석 로그아웃으로 인해 팀방이 자동 취소된 사유.
    /// </summary>
    public const string OwnerLoggedOut = "좌석 로그아웃 자동 취소";
}

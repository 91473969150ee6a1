namespace ElbeDex;

/// <summary>
/// 서버가 실시간 좌석 상태 스트림으로 내려보내는 메시지 종류입니다.
/// </summary>
public static class SeatRealtimeTypes
{
    /// <summary>
    /// 현재 좌석 상태를 한 번에 내려주는 전체 스냅샷 메시지입니다.
    /// </summary>
    public const string Snapshot = "snapshot";

    /// <summary>
    /// 개별 좌석 변경을 내려주는 변경 통지 메시지입니다.
    /// </summary>
    public const string SeatChanged = "seat-changed";

    /// <summary>
    /// 클라이언트가 연결 생존 여부를 서버에 알리는 하트비트 메시지 종류입니다.
    /// </summary>
    public const string ClientHeartbeat = "client-heartbeat";

    /// <summary>
    /// 회원 로그인이 차단될 때 사용하는 메시지 종류입니다.
    /// </summary>
    public const string MemberLoginBlocked = "member-login-blocked";

    /// <summary>
    /// 오류 메시지 종류입니다.
    /// </summary>
    public const string Error = "error";
}

namespace ElbeDex;

/// <summary>PUBG 게임데이터 관리 페이지의 서버 검색/페이지네이션 결과다.</summary>
public sealed record PubgGameDataPageSnapshot(
    IReadOnlyList<PubgGameDataSnapshot> Items,
    int TotalCount,
    int Page,
    int PageSize,
    int SteamCount = 0,
    int KakaoCount = 0,
    int UnknownShardCount = 0);

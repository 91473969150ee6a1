namespace ElbeDex;

/// <summary>PUBG 게임데이터 상세 재요청 결과다.</summary>
public sealed record MarketingGameDataSingleRefreshResult(
    bool Success,
    string Message,
    string GameKind,
    string DataId,
    string SessionId,
    string MatchId,
    string ProcessingStatus);

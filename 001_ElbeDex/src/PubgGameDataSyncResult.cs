namespace ElbeDex;

/// <summary>PUBG 게임데이터 동기화 요청 결과다.</summary>
public sealed record PubgGameDataSyncResult(
    bool Success,
    string Message,
    string DataId,
    string SessionId);

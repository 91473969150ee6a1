namespace ElbeDex;

/// <summary>선택한 PUBG 게임데이터 1건의 재요청 정보다.</summary>
public sealed record MarketingGameDataSingleRefreshRequest(
    string GameKind,
    string DataId = "",
    string SessionId = "",
    string StoreId = "");

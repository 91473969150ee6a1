namespace ElbeDex;

/// <summary>
/// 중앙서버 연결 상태 요약입니다.
/// </summary>
public sealed record CentralServerConnectionStatusSnapshot(
    bool DbServerAvailable,
    bool CentralServerReachable,
    bool CentralTokenConfigured,
    bool CentralTokenAccepted,
    bool StoreRegistered,
    bool TokenRefreshed,
    bool RequiresRelogin,
    string StoreId,
    string? StoreName,
    bool HasCreditBalance,
    decimal CreditBalance,
    string Message,
    string CheckedAtUtc,
    string CentralEndpoint = "https://central-server.example/");

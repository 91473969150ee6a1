namespace ElbeDex;

// 원격 업데이트 요청은 클라이언트가 직접 GitHub를 조회하지 않도록 한 번만 관리 서버에서 조회해 매장에 배포한다.
public sealed record StoreRemoteUpdateRequestSnapshot(
    string RequestId,
    string Mode,
    string RequestedAtUtc,
    string ExpiresAtUtc,
    IReadOnlyList<StoreRemoteUpdatePackage> Packages,
    IReadOnlyList<StoreRemoteUpdateTargetStatus>? Targets = null);

// 매장 서버는 앱별 상태만 보고하고 전체 진행률 계산은 관리 프로그램의 리포트 처리기에 맡긴다.
public sealed record StoreRemoteUpdateTargetStatus(
    string AppId,
    string MachineName,
    string State,
    string Message = "",
    string Version = "",
    string UpdatedAtUtc = "");

// 로컬 상태 파일과 서버 보고 요청이 같은 형식을 쓰도록 보고 본문도 모델로 고정한다.
public sealed record StoreRemoteUpdateReport(
    IReadOnlyList<StoreRemoteUpdateTargetStatus> Targets,
    bool Complete = false);

// active 값을 명시해 클라이언트가 만료 요청을 완료 신호로 오해하지 않게 한다.
public sealed record StoreRemoteUpdateReportResult(bool Active);

// 서버는 동기화 이력 형식을 유지하고, 원격 업데이트는 클라이언트가 읽는 별도 open 신호로 노출한다.
public sealed record StoreRemoteUpdateSignal(
    string RequestId,
    string Mode,
    string Version,
    string Sha256,
    string ExpiresAtUtc);

/// <summary>
/// Describes a machine's own update state, and every field is settable. A record with only
/// Supported false and Busy false is still complete, because RequestId, State, Message and Version
/// default to empty strings instead of null. RetryAfterRestart defaults to false unless the machine
/// sets it.
/// </summary>
public sealed record StoreRemoteUpdateDeviceStatus(
    bool Supported,
    bool Busy,
    string RequestId = "",
    string State = "",
    string Message = "",
    string Version = "",
    bool RetryAfterRestart = false);

namespace ElbeDex;

/// <summary>관리자가 확인한 미결제 상품 주문 취소 요청입니다.</summary>
public sealed record WirelessUnpaidOrderCancelRequest(
    string DeviceKind,
    string DeviceId,
    string OperationId,
    string ExpectedRevision,
    int ExpectedAmount,
    bool TerminalVerified,
    bool CounterVerified,
    string RequestedAtUtc);

/// <summary>취소 전 원격 화면이 검증해야 하는 서버 기록 상태입니다.</summary>
public sealed record WirelessUnpaidOrderCancelSnapshot(
    ProductOrderRecordSnapshot Order,
    string Revision,
    bool CanCancel,
    string Error);

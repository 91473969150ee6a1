namespace ElbeDex;

/// <summary>
/// 소프트웨어 → 터미널 결제 취소 요청 레코드의 읽기 뷰.
/// </summary>
public sealed record DranedorCancellationView(
    string RequestId,
    string IntentId,
    int Amount,
    string ApprovalNumber,
    string ApprovalDate,
    string TerminalTransactionId,
    string Status,
    string ProviderId = "nice-nvcat",
    bool TeamRoom = false);

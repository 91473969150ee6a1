namespace ElbeDex;

/// <summary>중앙 운영 본체 알림 요청.</summary>
public sealed record CentralOwnerAppAlertRequest(
    string Kind,
    string RequestId,
    long Amount,
    string BankName = "",
    bool SmsSent = false);

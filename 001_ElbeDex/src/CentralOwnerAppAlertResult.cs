namespace ElbeDex;

/// <summary>중앙 운영 본체 알림 전달 결과.</summary>
public sealed record CentralOwnerAppAlertResult(
    bool Accepted,
    int Devices,
    string Message = "",
    int Targets = 0);

namespace ElbeDex;

/// <summary>
/// 중앙 본인확인 최종 검증 응답을 호출부에 전달하는 읽기 전용 결과입니다.
/// </summary>
public sealed record CentralIdentityVerificationStatusResult(
    bool Success,
    string Status,
    string Message,
    string VerificationId,
    bool IsCompleted,
    bool IsVerified,
    string Name = "",
    string BirthDate = "",
    string Gender = "",
    string MobileNo = "",
    string MobileCo = "",
    string AuthType = "",
    string RequestSequence = "",
    string ResponseSequence = "",
    string DupInfo = "",
    string ConnInfo = "",
    string CompletedAtUtc = "",
    string CipherTime = "",
    string AgeStatus = "");

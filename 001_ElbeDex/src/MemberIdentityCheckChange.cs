namespace ElbeDex;

/// <summary>회원 신분 체크 갱신 결과를 담는다.</summary>
public sealed record MemberIdentityCheckChange(
    string MemberId,
    string SessionKey,
    string PcNumber,
    string StaffName,
    DateTime CheckedAtUtc,
    bool Checked);

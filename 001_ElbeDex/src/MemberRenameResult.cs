namespace ElbeDex;

/// <summary>회원 ID 변경 결과를 담는다.</summary>
public sealed record MemberRenameResult(
    MemberProfileSnapshot Member,
    string PreviousMemberId,
    int TimeCouponCount,
    int MileageGrantCount,
    int MileageLogCount,
    int ProductOrderCount,
    int SettlementDetailCount,
    int RefundRequestCount);

/// <summary>기존 회원 ID를 대상으로 선택해 ID 변경을 시도할 때 발생한다.</summary>
public sealed class MemberRenameTargetInUseException : InvalidOperationException
{
    /// <summary>
    /// Holds the existing member ID that was picked as the rename target.
    /// </summary>
    public string MemberId { get; }

    public MemberRenameTargetInUseException(string memberId, string references)
        : base($"변경할 회원 아이디에 남아 있는 기록이 있습니다 ({references}): {memberId}")
    {
        MemberId = memberId;
    }
}

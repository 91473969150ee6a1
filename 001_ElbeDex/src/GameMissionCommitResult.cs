namespace ElbeDex;

/// <summary>
/// 미션 일괄 지급 결과입니다.
/// </summary>
public sealed record GameMissionCommitResult(
    int GrantedSlotCount,
    IReadOnlyList<string> AffectedMemberIds,
    bool IsFinalized);

namespace ElbeDex;

/// <summary>
/// 정산 이력에 저장된 유료 게임 차감 스냅샷
/// </summary>
public sealed record SeatSettlementPaidGameDetailSnapshot(
    string? TimeText,
    string? GameName,
    int UsageMinutes,
    int DeductedMinutes,
    int DeductedAmount,
    string? RuleText);

namespace ElbeDex;

/// <summary>
/// 좌석 과금 규칙 목록의 스냅샷입니다.
/// </summary>
public sealed record SeatChargeSettingsSnapshot(List<SeatChargeRuleSnapshot> Rules);

/// <summary>
/// Plain values; nothing here checks UnitMinutes or ChargeAmount for zero or negative numbers.
/// </summary>
public sealed record SeatChargeRuleSnapshot(
    string SeatType,
    int UnitMinutes,
    int ChargeAmount,
    bool IsEnabled,
    string Note);

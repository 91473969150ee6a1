namespace ElbeDex;

/// <summary>판매로그 좌석번호 정정 조건을 담는다.</summary>
public sealed record ProductOrderSeatMoveRequest(
    string SessionKey,
    string PreviousSeatLabel,
    string NewSeatLabel,
    DateTime OrderedSinceUtc,
    DateTime OrderedUntilUtc,
    string OwnerMemberId,
    string OwnerName,
    string OwnerType,
    string OwnerId,
    string SettlementMemberId = "",
    DateTime SettledOrderCutoffUtc = default);

namespace ElbeDex;

/// <summary>
/// 대기열 카드의 미지급 표기와 카페 창 내부 대기 캡슐 배치를 계산하는 순수 데이터 계약입니다.
/// </summary>
public sealed record QueueMemberSnapshot(
    string MemberId,
    string Gender,
    string MemberName,
    string BirthDate,
    string MembershipType,
    string Contact,
    string AgeCategory,
    string PreferredGame,
    bool HasPaid,
    string PlanName,
    string RemainingTime,
    string PaymentMethod,
    string SeatNumber,
    string State,
    string Memo = "");

/// <summary>
/// 사용자 대기 탭의 손님 대기권 정보를 대기 카드 표시와 이동 검증에 넘기는 데이터 계약입니다.
/// </summary>
public sealed record KioskGuestWaitingTicketSnapshot(
    string TicketId,
    string CouponId,
    string GuestNumber,
    string PlanName,
    int DurationMinutes,
    int Amount,
    string PaymentMethod,
    string PurchasedAtLocal,
    string CreatedAtUtc,
    string SeatMovePassword = "");

/// <summary>
/// 카페 창 안의 기존 공간 사각형을 대기 캡슐 충돌 계산에 넘기는 순수 데이터 계약입니다.
/// </summary>
public sealed record SeatSpaceSnapshot(
    string SpaceId,
    string SpaceName,
    string SpaceType,
    double Left,
    double Top,
    double Width,
    double Height,
    int MinimumUserCount = 0);

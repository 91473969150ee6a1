namespace ElbeDex;

/// <summary>
/// 사용전 게스트 입장권 만료 판단에 필요한 티켓과 연결 쿠폰 식별자를 담습니다.
/// </summary>
public sealed record UnusedGuestSnapshot(
    KioskGuestWaitingTicketSnapshot Ticket,
    IReadOnlyList<string> CouponIds);

/// <summary>
/// 만료 처리할 사용전 게스트 번호와 연결 쿠폰 식별자입니다.
/// </summary>
public sealed record UnusedGuestExpirationTarget(
    string GuestNumber,
    IReadOnlyList<string> CouponIds);

/// <summary>
/// 만료 처리된 게스트 번호와 건너뛴 게스트 번호를 담습니다.
/// </summary>
public sealed record UnusedGuestExpirationResult(
    IReadOnlyList<string> ExpiredGuestNumbers,
    IReadOnlyList<string> SkippedGuestNumbers);

/// <summary>
/// Carries the guest numbers to expire along with their linked coupon IDs. The result splits guests
/// into expired and skipped.
/// </summary>
public sealed record UnusedGuestExpirationRequest(
    IReadOnlyList<UnusedGuestExpirationTarget> Targets);

namespace ElbeDex;

/// <summary>
/// 정산 취소 가능 여부 판단 결과의 사유입니다.
/// </summary>
public enum SettlementCancellationEligibilityReason
{
    // 취소 가능합니다.
    Eligible,

    // 정산 정보가 없어 취소할 기준 자체가 없습니다.
    MissingSettlement,

    // 이미 취소된 정산입니다.
    AlreadyCanceled,

    // 일반 정산이 아니라 시스템의 자동 잔여시간 종료로 만들어진 정산입니다.
    AutomaticTimeDepletion,

    // 정산할 잔여시간 자체가 없습니다.
    NoRemainingTime,

    // 잔여시간 값이 올바르지 않습니다.
    InvalidRemainingTime,

    // 정산 시각 값이 올바르지 않습니다.
    InvalidSettlementTime,

    // 미래 시각으로 만들어진 정산은 서버 시간과 충돌합니다.
    SettlementTimeIsInFuture,

    // 취소 가능 시간이 지났습니다.
    CancellationWindowExpired,

    // 현재 좌석과 정산 당시 좌석이 다릅니다.
    DifferentResumeSeat,

    // 관리자/사무실 직권 정산입니다.
    StaffSettlement
}

/// <summary>
/// 직원 카운터 세분화 권한입니다.
/// </summary>
public enum StaffCounterPermissionKind
{
    /// <summary>
    /// Values are explicit, so a stored or transmitted number always maps to the same permission.
    /// Reordering or renumbering members would silently change the meaning of permissions already
    /// saved as integers.
    /// </summary>
    SettleSeats = 0,
    CancelSettlement = 1,
    SellProducts = 2,
    CancelPayments = 3,
    AdjustMemberTime = 4,
    AdjustRemainingTime = 5,
    ManageMembers = 6,
    ControlSeatPower = 7,
    UseRemoteControl = 8,
    EditSeatLayout = 9,
    ViewSales = 10,
    ManageCashVault = 11,
    EditProducts = 12,
    ChangeSettings = 13,
    ControlIotDevices = 14,
    ManageKiosk = 15,
    ManageStaff = 16,
    GrantServiceTime = 17,
    WithdrawMileage = 18,
    ViewPayments = 19,
    UseMessages = 20,
    PrintLabels = 21,
    /// <summary>
    /// Add any new permission after this member with the next number, 23, rather than inserting it
    /// in the middle, so existing values stay unchanged.
    /// </summary>
    ManageStaffPermissions = 22
}

using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// 직원이 선택한 메뉴로 직원식사 주문을 요청합니다.
/// </summary>
public sealed record StaffMealRequest(
    string? OrderId,
    string? StaffName,
    IReadOnlyList<ProductOrderLineSnapshot>? Items)
{
    // The server-side plan fields PrepareStaffMeal records (amounts split by the counter).
    public string WorkDate { get; init; } = string.Empty;
    /// <summary>
    /// These init-only values are not positional parameters, so the constructor leaves them empty
    /// or zero, while record equality still compares them.
    /// </summary>
    public string RequestedAtUtc { get; init; } = string.Empty;
    public int TotalAmount { get; init; }
    public int AllowanceAmount { get; init; }
    public int CardAmount { get; init; }
    public bool CardChargeRequested { get; init; }
}

/// <summary>
/// 지정한 단말기에서 직원식사 결제를 시작하도록 요청합니다.
/// </summary>
public sealed record StaffMealPaymentStartRequest(string? OrderId, string? DeviceId);

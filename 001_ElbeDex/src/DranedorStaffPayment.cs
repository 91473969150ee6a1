using System;

namespace ElbeDex;

/// <summary>
/// 스태프에게 보이는 승인된 결제 한 건의 요약.
/// Amount만 — 카드 끝4자리 같은 카드 정보가 섞이지 않도록 별도 필드를 두지 않는다.
/// </summary>
public sealed record DranedorStaffPayment(
    string IntentId,
    string SeatNumber,
    int Amount,
    string ApprovalNumber,
    string ApprovalDate,
    DateTime CreatedAtUtc,
    string Status,
    string ProviderId,
    bool CanCancel,
    string CancelBlockReason,
    bool CanRetryCancellation = false);

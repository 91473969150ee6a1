using System.Collections.Generic;

namespace ElbeDex;

/// <summary>스태프 결제 내역 목록.</summary>
public sealed record DranedorStaffPaymentList(IReadOnlyList<DranedorStaffPayment> Items);

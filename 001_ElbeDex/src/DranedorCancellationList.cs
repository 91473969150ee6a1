using System.Collections.Generic;

namespace ElbeDex;

/// <summary>결제 취소 요청 목록.</summary>
public sealed record DranedorCancellationList(IReadOnlyList<DranedorCancellationView> Requests);

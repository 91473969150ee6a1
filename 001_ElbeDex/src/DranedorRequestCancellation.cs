namespace ElbeDex;

/// <summary>결제 건의 터미널 측 취소 요청 입력.</summary>
public sealed record DranedorRequestCancellation(string IntentId);

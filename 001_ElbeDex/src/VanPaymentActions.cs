namespace ElbeDex;

/// <summary>
/// 밴 결제 동작 값이다.
/// </summary>
public static class VanPaymentActions
{
    /// <summary>
    /// Lowercase hyphenated strings, sent as-is; callers must match spelling exactly.
    /// </summary>
    public const string Authorize = "authorize";
    public const string Cancel = "cancel";
    public const string StatusCheck = "status-check";
}

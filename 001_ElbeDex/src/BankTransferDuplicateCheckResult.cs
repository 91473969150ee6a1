namespace ElbeDex;

/// <summary>
/// Result from 최근 입금건 중복여부 확인.
/// </summary>
public sealed record BankTransferDuplicateCheckResult(
    bool Blocked,
    bool Active = false,
    int TransferAmount = 0,
    string ProcessedAtUtc = "",
    string OrderKind = "");

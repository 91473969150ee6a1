/*
 * Immutable record carrying connection flags, status texts, last-received UTC time and two
 * counters.
 */
namespace ElbeDex;

public sealed record BankTransferAlarmStatusSnapshot(
    bool IsConnected,
    bool IsSyncing,
    bool IsReceiving,
    string StatusText,
    string ErrorText,
    DateTime? LastReceivedAtUtc,
    int NotificationCount,
    int DepositCount);

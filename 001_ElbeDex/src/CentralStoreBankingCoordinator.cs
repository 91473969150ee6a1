/*
 * Immutable records carry bank-transfer alarm notifications between a central store and its
 * callers: the outcome of one submission, a stored snapshot of each notification, a list with a
 * pending count, and a request and result for acknowledging notifications by id.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;

namespace ElbeDex;

public sealed record CentralBankTransferAlarmSubmitResult(
    bool Success,
    string Message,
    string StoreId,
    string NotificationId,
    string ReceivedAtUtc);

/// <summary>
/// The last two parameters have defaults, so a snapshot can be built from the first four values
/// alone.
/// </summary>
public sealed record CentralBankTransferAlarmNotificationSnapshot(
    string NotificationId,
    string StoreId,
    BankTransferAlarmNotificationSubmitRequest Notification,
    string ReceivedAtUtc,
    string DeviceTokenHash = "",
    string SyncedAtUtc = "");

public sealed record CentralBankTransferAlarmNotificationListResult(
    int PendingCount,
    IReadOnlyList<CentralBankTransferAlarmNotificationSnapshot> Notifications,
    string LoadedAtUtc);

public sealed record CentralBankTransferAlarmNotificationAcknowledgeRequest(
    IReadOnlyList<string> NotificationIds);

public sealed record CentralBankTransferAlarmNotificationAcknowledgeResult(
    int RequestedCount,
    int AcknowledgedCount,
    string SyncedAtUtc);

/*
 * Immutable record for one submitted notification; timestamps stay text, and the last four fields
 * default to empty strings.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record BankTransferAlarmNotificationSubmitRequest(
    string EventId,
    string DeviceId,
    string DeviceName,
    string PackageName,
    string ApplicationName,
    string Title,
    string Body,
    string PostedAtUtc,
    string ReceivedAtUtc = "",
    string NotificationKey = "",
    string BankNameHint = "",
    string AppVersion = "");

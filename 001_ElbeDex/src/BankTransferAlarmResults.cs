/*
 * Records for notification snapshots and submit outcomes; unlike the request, the notification
 * snapshot keeps its timestamps as DateTime values and carries a NotificationId.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Encodings.Web;
using Microsoft.Win32;
using Npgsql;

namespace ElbeDex;

public sealed record BankTransferAlarmNotificationSnapshot(
    string NotificationId,
    string DeviceId,
    string DeviceName,
    string ApplicationName,
    string PackageName,
    string Title,
    string Body,
    string BankNameHint,
    DateTime PostedAtUtc,
    DateTime ReceivedAtUtc);

/// <summary>
/// Success and Message report the outcome; Snapshot is nullable, so callers must check it before
/// use.
/// </summary>
public sealed record BankTransferAlarmSubmitResult(
    bool Success,
    string Message,
    BankTransferAlarmSnapshot? Snapshot);

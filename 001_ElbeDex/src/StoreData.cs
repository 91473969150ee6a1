/*
 * Defines immutable records for device heartbeats and for the owner's notice view. A kiosk
 * snapshot is built from an incoming request: each field is normalized, the server's current UTC
 * time is stamped, and the update-request, log-request and desired-settings slots are left null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed record CounterRuntimeHeartbeatRequest(
    string MachineName,
    string AppVersion,
    StoreRemoteUpdateDeviceStatus? RemoteUpdate = null,
    int FieldLogProtocol = 0,
    PaymentTerminalIdentity? PaymentIdentity = null);

/// <summary>
/// LastSeenAtUtc holds a round-trip "O" formatted UTC string, not a DateTime.
/// </summary>
public sealed record KioskRuntimeHeartbeatSnapshot(
    string KioskId,
    string DeviceName,
    string ActiveViewName,
    string AppVersion,
    string Detail,
    string LastSeenAtUtc,
    StoreRemoteUpdateDeviceStatus? RemoteUpdate = null,
    StoreRemoteUpdateSignal? UpdateRequest = null,
    int FieldLogProtocol = 0,
    FieldLogRequest? LogRequest = null,
    PaymentTerminalIdentity? PaymentIdentity = null,
    KioskDeviceSettingsReport? DeviceSettings = null,
    KioskDeviceSettingsCommand? DesiredDeviceSettings = null)
{
    /// <summary>
    /// Text fields are capped at 80, 120, 40 and 300 characters, and the identifiers are given
    /// fallbacks: the server's machine name for KioskId and "unknown" for ActiveViewName.
    /// FieldLogProtocol becomes 1 only for exactly 1, so 2 or -1 becomes 0. A payment identity is
    /// normalized only when present, while DeviceSettings passes through unchanged.
    /// </summary>
    public static KioskRuntimeHeartbeatSnapshot FromRequest(KioskRuntimeHeartbeatRequest request) =>
        new(
            InputSecurity.NormalizeIdentifier(request.KioskId, 80, Environment.MachineName),
            InputSecurity.NormalizePlainText(request.DeviceName, 120, allowLineBreaks: false),
            InputSecurity.NormalizeIdentifier(request.ActiveViewName, 80, "unknown"),
            InputSecurity.NormalizePlainText(request.AppVersion, 40, allowLineBreaks: false),
            InputSecurity.NormalizePlainText(request.Detail, 300, allowLineBreaks: false),
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            StoreRemoteUpdates.NormalizeDeviceStatus(request.RemoteUpdate),
            null,
            request.FieldLogProtocol == 1
                ? 1
                : 0,
            null,
            request.PaymentIdentity is null ? null : PaymentTerminalIdentities.Normalize(request.PaymentIdentity),
            request.DeviceSettings,
            null);
}

/// <summary>
/// Pairs board and product revision strings with their lists, and ProductNoticeEnabled travels
/// beside the product notices.
/// </summary>
public sealed record MobileOwnerNoticeSnapshot(
    string BoardRevision,
    string ProductRevision,
    IReadOnlyList<KioskBoardCategorySnapshot> Categories,
    IReadOnlyList<KioskBoardPostSnapshot> Posts,
    bool ProductNoticeEnabled,
    IReadOnlyList<ProductNoticePostSnapshot> ProductNotices);

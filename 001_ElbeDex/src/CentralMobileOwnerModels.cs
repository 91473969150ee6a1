/*
 * Immutable records carry owner login results, with their list of per-store snapshots, and
 * dashboard sync requests paired with their acceptance results. Positional parameters with
 * defaults let callers leave the trailing optional fields out.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

/// <summary>
/// Endpoints defaults to null rather than an empty list, so readers must check for null before
/// enumerating it.
/// </summary>
public sealed record CentralMobileOwnerStoreSnapshot(
    string StoreId,
    string StoreName,
    string ComputerName,
    bool IsAllowed,
    string CounterServerEndpoint = "",
    int ApiPort = LocalServerDefaults.Port,
    string CertificateThumbprint = "",
    IReadOnlyList<string>? Endpoints = null,
    bool MonitorOnly = false,
    string MonitorSourceKind = "",
    string MonitorUnavailableReason = "");

public sealed record CentralMobileOwnerLoginResult(
    bool Success,
    string Message,
    string MemberId,
    string LoginId,
    string DisplayName,
    IReadOnlyList<CentralMobileOwnerStoreSnapshot> Stores,
    string MonitorAccessToken = "",
    string OwnerLoginToken = "");

/// <summary>
/// Both device token hash lists default to null. SyncedAtUtc is a plain string, so the caller
/// chooses its format.
/// </summary>
public sealed record CentralMobileOwnerDashboardSyncRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    MobileOwnerDashboardSnapshot Dashboard,
    IReadOnlyList<string>? AllowedDeviceTokenHashes = null,
    string SyncedAtUtc = "",
    string MachineName = "",
    IReadOnlyList<string>? FullAccessDeviceTokenHashes = null);

public sealed record CentralMobileOwnerDashboardSyncResult(
    bool Accepted,
    string StoreId,
    string SyncedAtUtc,
    string Message);

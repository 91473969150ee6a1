/*
 * Defines data shapes for linking a store to a central server. A mutable settings class holds an
 * on/off flag, store identity, two tokens and endpoint addresses, with strings starting empty
 * rather than null. Two immutable records describe a store's registration details and a store
 * snapshot with timestamps, credit figures and error counters.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ElbeDex;

public sealed class CentralServerConnectionProfile
{
    public bool IsEnabled { get; set; }

    public string StoreId { get; set; } = string.Empty;

    public string StoreName { get; set; } = string.Empty;

    public string ApiToken { get; set; } = string.Empty;

    public string StoreApiToken { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check unless a caller
    /// assigns null.
    /// </summary>
    public List<string> Endpoints { get; set; } = new();

    public string ConfirmedLinkStoreId { get; set; } = string.Empty;
}

/// <summary>
/// Every parameter after the first three has a default, so a request can be built from just the
/// store id, name and counter endpoint.
/// </summary>
public sealed record CentralStoreRegistrationRequest(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string ComputerName = "",
    string ApiToken = "",
    string CertificateThumbprint = "",
    int ApiPort = 0,
    IReadOnlyList<string>? Endpoints = null,
    bool PublicApiEnabled = false,
    string PublicApiKey = "",
    CentralStoreAppVersionReport? AppVersionReport = null,
    CentralPaymentTerminalReport? PaymentTerminalReport = null);

/// <summary>
/// Timestamps are plain strings rather than DateTime values, so their format and parsing are left
/// to the code that produces or reads them.
/// </summary>
public sealed record CentralStoreSnapshot(
    string StoreId,
    string StoreName,
    string CounterServerEndpoint,
    string CreatedAtUtc,
    string LastSeenAtUtc,
    string LastImageGeneratedAtUtc = "",
    int GeneratedImageCount = 0,
    decimal CreditBalance = 0m,
    decimal TotalCreditsUsed = 0m,
    string ComputerName = "",
    bool ErrorCollectionEnabled = false,
    string LastCriticalErrorAtUtc = "",
    int CollectedErrorCount = 0,
    string UpdateChannel = "",
    IReadOnlyList<CentralStoreAppVersionSnapshot>? AppVersions = null,
    IReadOnlyList<CentralPaymentTerminalSnapshot>? PaymentTerminals = null);

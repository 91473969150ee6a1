using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// A phone's request to pair with the store, as the local server and the central server keep it.
/// Status is "pending", "allowed", "denied" or "expired"; timestamps stay ISO-8601 strings.
/// </summary>
public sealed record MobileOwnerPairingRequestStatus(
    string RequestId,
    string DeviceId,
    string DeviceName,
    string Platform,
    string Status,
    string Message,
    string RequestedAtUtc,
    string ExpiresAtUtc)
{
    public string ApprovedAtUtc { get; init; } = string.Empty;
    public string DeviceToken { get; init; } = string.Empty;
    public string ClaimSecretHash { get; init; } = string.Empty;
    public string StoreId { get; init; } = string.Empty;
    public string StoreName { get; init; } = string.Empty;
}

public sealed record MobileOwnerPairingDecisionRequest(
    bool Allow,
    string Memo = "");

/// <summary>
/// Answer to a phone's request to open a RustDesk session on a seat.
/// </summary>
public sealed record MobileOwnerRemoteControlSessionSnapshot(
    bool Success,
    string Status,
    string Message,
    string PcNumber,
    string Provider,
    string RequestId,
    string RustDeskId,
    string AccessPassword,
    string Host,
    string RelayHost,
    string PublicKey,
    string CompletedAtUtc);

public sealed record MobileOwnerInventoryItem(
    string ProductId,
    string ProductName,
    string Category,
    bool IsStockManaged,
    bool IsDisplayStockEnabled,
    int WarehouseStock,
    int DisplayStock,
    bool IsSoldOut);

public sealed record MobileOwnerInventorySnapshot(
    IReadOnlyList<MobileOwnerInventoryItem> Items,
    IReadOnlyList<ProductInventoryHistorySnapshot> Histories);

/// <summary>
/// A pending request for monitor access (see MonitorAccessRequestPayload); Status is "pending",
/// "allowed", "denied" or "expired".
/// </summary>
public sealed record MonitorAccessRequestStatus(
    string RequestId,
    string RequesterLabel,
    string RequesterAddress,
    string Status,
    string Message,
    string RequestedAtUtc,
    string ExpiresAtUtc);

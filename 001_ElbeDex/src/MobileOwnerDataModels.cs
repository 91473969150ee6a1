/*
 * Immutable records describe a store's product orders: one record per order, a snapshot that
 * groups orders under a store, and a query whose parameters all have defaults.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Items, CashReceivedAmount and ChangeAmount default to null and OriginChannel to an empty string,
/// so callers may leave them off.
/// </summary>
public sealed record MobileOwnerProductOrderItem(
    string OrderId,
    string OrderedAtUtc,
    string OrderedAtLocal,
    string Status,
    string StatusText,
    string CancellationType,
    string SeatNumber,
    string CustomerName,
    string MemberId,
    string GuestNumber,
    string ItemSummary,
    int TotalAmount,
    string PaymentMethod,
    string OrderKind,
    bool IsPrepaid,
    IReadOnlyList<MobileOwnerProductOrderLineItem>? Items = null,
    int? CashReceivedAmount = null,
    int? ChangeAmount = null,
    string OriginChannel = "");

/// <summary>
/// ProductOrders defaults to null, not an empty list, so readers must handle a missing list.
/// </summary>
public sealed record MobileOwnerProductOrderBoardSnapshot(
    string StoreId,
    string StoreName,
    string GeneratedAtUtc,
    IReadOnlyList<MobileOwnerProductOrderItem>? ProductOrders = null);

/// <summary>
/// With no arguments, the query has ForceRefresh false, empty filter strings, NewestFirst null and
/// Limit 0.
/// </summary>
public sealed record MobileOwnerProductOrderQuery(
    bool ForceRefresh = false,
    string Statuses = "",
    string OrderKind = "",
    string OrderIds = "",
    string OrderedSinceUtc = "",
    string OrderedUntilUtc = "",
    bool? NewestFirst = null,
    int Limit = 0);

/*
 * Immutable positional records that carry notice, store, member-approval and credit-adjustment
 * values, with no logic of their own.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Omitted trailing arguments give an enabled, unpinned notice with an empty delta string.
/// </summary>
public sealed record CentralNoticeUpsertRequest(
    string Category,
    string Title,
    string Summary,
    string Content,
    string? PublishedAtUtc,
    string? ExpiresAtUtc,
    bool IsEnabled = true,
    bool IsPinned = false,
    string? ContentDeltaJson = "");

public sealed record CentralNoticeListResult(
    IReadOnlyList<CentralNoticeSnapshot> Notices,
    string SyncedAtUtc);

public sealed record CentralNoticeViewResult(
    string NoticeId,
    int ViewCount);

/// <summary>
/// Every field is nullable, and the last two default to null when omitted.
/// </summary>
public sealed record CentralStoreUpdateRequest(
    string? StoreName,
    string? CounterServerEndpoint,
    bool? ErrorCollectionEnabled = null,
    string? UpdateChannel = null);

public sealed record CentralStoreMemberApprovalRequest(
    bool IsAllowed);

/// <summary>
/// Amount is a decimal, so fractional values stay exact.
/// </summary>
public sealed record CentralCreditAdjustmentRequest(
    decimal Amount,
    string? Memo);

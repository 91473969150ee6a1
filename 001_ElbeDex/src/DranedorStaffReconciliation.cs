/*
 * Immutable positional records that carry staff requests, reconciliation items and a no-charge
 * confirmation, with no logic of their own.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// RequestIds defaults to null rather than an empty list, so readers must check for null before
/// reading it.
/// </summary>
public sealed record DranedorStaffRequestView(
    string RequestId,
    string TabletId,
    string SeatNumber,
    string Kind,
    string Status,
    DateTime CreatedAtUtc,
    IReadOnlyList<string>? RequestIds = null,
    string Reason = "");

public sealed record DranedorStaffRequestList(IReadOnlyList<DranedorStaffRequestView> Items);

/// <summary>
/// Items built from only the first six values have every flag false and an empty
/// ResolveBlockReason.
/// </summary>
public sealed record DranedorReconciliationItem(
    string IntentId,
    string TabletId,
    string SeatNumber,
    int Amount,
    string Status,
    DateTime CreatedAtUtc,
    bool CanResolveNoCharge = false,
    bool HasApproval = false,
    bool CanRequestCancellation = false,
    string ResolveBlockReason = "");

public sealed record DranedorConfirmNoChargeRequest(
    bool TerminalStopped,
    bool NoApprovalConfirmed,
    string Reason);

public sealed record DranedorReconciliation(IReadOnlyList<DranedorReconciliationItem> Items);

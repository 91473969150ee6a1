/*
 * Immutable records hold a snapshot of seats, each with its pending payment requests and their
 * items, stamped with a UTC time, plus a request that names a seat and the request and product ids
 * to act on.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record DranedorPaymentRequest(
    string RequestId,
    string Kind,
    int Amount,
    IReadOnlyList<DranedorOrderItem> Items,
    bool PaymentBlocked = false,
    string PaymentBlockReason = "",
    int AgoMinutes = 0);

/// <summary>
/// A seat built without the trailing optional members gets Kind "empty" and null member id, minutes
/// and plan prices.
/// </summary>
public sealed record DranedorSeatState(
    string SeatNumber,
    string MaskedMemberId,
    string RemainingTime,
    bool IsPostpaid,
    int RequestCount,
    int TotalAmount,
    IReadOnlyList<DranedorPaymentRequest> Requests,
    string? MemberId = null,
    string Kind = "empty",
    int? RemainingMinutes = null,
    IReadOnlyDictionary<string, int>? PlanPrices = null);

public sealed record DranedorState(IReadOnlyList<DranedorSeatState> Seats, System.DateTime GeneratedAtUtc);

public sealed record DranedorPrepareRequest(
    string SeatNumber,
    IReadOnlyList<string> RequestIds,
    IReadOnlyList<string> ProductIds,
    string RequestId);

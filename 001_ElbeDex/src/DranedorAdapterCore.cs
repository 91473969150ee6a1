/*
 * Immutable positional records carrying payment intents, card payment results, PIN and staff
 * requests and staff sessions; as records they compare by value.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// TeamRoomKind may be omitted when constructing and then holds an empty string.
/// </summary>
public sealed record DranedorIntentView(
    string IntentId,
    string SeatNumber,
    int Amount,
    string Status,
    DateTime ExpiresAtUtc,
    string TerminalTransactionId,
    string TeamRoomKind = "");

public sealed record DranedorPaymentResult(
    int Amount,
    string ApprovalNumber,
    string ApprovalDate,
    string TraceNumber,
    string CardMaskedNumber,
    string CardName,
    string ProviderId,
    string PaymentMethod,
    string ResponseCode,
    bool Success);

public sealed record DranedorUnknownRequest(string ReasonCode);

public sealed record DranedorPinRequest(string Pin);

public sealed record DranedorStaffSession(string Token, DateTime ExpiresAtUtc);

/// <summary>
/// Record equality compares RequestIds by list reference, not by its items.
/// </summary>
public sealed record DranedorStaffRequest(
    string SeatNumber,
    IReadOnlyList<string> RequestIds,
    string Kind,
    string Reason);

/*
 * Makes the listed namespaces global for the whole project, then declares immutable positional
 * records that carry team payment data, reconciliation rows, stored staff password fields and the
 * before and after orders of a seat relabel.
 */
global using System;
global using System.Buffers.Binary;
global using System.Collections.Concurrent;
global using System.Collections.Generic;
global using System.Data;
global using System.Diagnostics;
global using System.Globalization;
global using System.IO;
global using System.Net;
global using System.Net.Http;
global using System.Net.Http.Headers;
global using System.Security.Cryptography;
global using System.Text;
global using System.Text.Json;
global using System.Text.RegularExpressions;
global using Npgsql;
namespace ElbeDex;

/// <summary>
/// The last four parameters have defaults, so callers may omit them. Record equality compares
/// Grants by list reference, not by its contents.
/// </summary>
public sealed record DranedorTeamPayment(
    string IntentId,
    string EntryId,
    string TicketNo,
    string Kind,
    string State,
    int Amount,
    int Hours,
    string TabletId,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    string Reason = "",
    IReadOnlyList<DranedorTeamGrantTarget>? Grants = null,
    int ManualRefundAmount = 0,
    bool GrantRecoveryConfirmed = false);
/// <summary>
/// Intent may be null, so readers must check it before use.
/// </summary>
public sealed record DranedorTeamReconciliationItem(
    DranedorTeamPayment Payment,
    DranedorIntentRecord? Intent,
    string CardMask);
/// <summary>
/// Internal, so it is visible only within this assembly.
/// </summary>
internal sealed record DranedorStaffPasswordRecord(string Salt, string Hash, int Iterations, string Stamp, DateTime UpdatedAtUtc);
/// <summary>
/// Holds the order snapshot from before the move and the one after it.
/// </summary>
public sealed record ProductOrderSeatRelabelResult(ProductOrderRecordSnapshot PreviousOrder, ProductOrderRecordSnapshot MovedOrder);

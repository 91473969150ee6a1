/*
 * Positional records that carry mobile owner product settings, order settings and seat chat data,
 * holding values only with no logic; each update record pairs a revision string with the product
 * or settings it carries.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace ElbeDex;

public sealed record MobileOwnerProductSettingsSnapshot(
    string Revision,
    string OrderSettingsRevision,
    IReadOnlyList<string> Categories,
    IReadOnlyList<MobileOwnerEditableProduct> Products,
    MobileOwnerOrderSettings OrderSettings);

public sealed record MobileOwnerProductUpdate(
    string Revision,
    MobileOwnerEditableProduct Product);

public sealed record MobileOwnerOrderSettingsUpdate(
    string Revision,
    MobileOwnerOrderSettings Settings);

/// <summary>
/// Times here are kept as strings, not parsed date types.
/// </summary>
public sealed record MobileOwnerChatSeat(
    string PcNumber,
    string CustomerName,
    string MemberId,
    string SessionStartedAt,
    bool IsUsing,
    string LastMessage,
    string LastMessageAtUtc);

public sealed record MobileOwnerChatSnapshot(
    IReadOnlyList<MobileOwnerChatSeat> Seats,
    IReadOnlyList<PcMessageSnapshot> Messages);

/// <summary>
/// Besides the body and message id, a send names the member id and session start it expects at the
/// seat.
/// </summary>
public sealed record MobileOwnerChatSend(
    string PcNumber,
    string ExpectedMemberId,
    string ExpectedSessionStartedAt,
    string Body,
    string MessageId);

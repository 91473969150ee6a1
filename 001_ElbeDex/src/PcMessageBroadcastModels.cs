/*
 * Immutable records for PC message broadcasts: a request with optional sender, id and macro
 * fields, a result, and a realtime envelope.
 */
namespace ElbeDex;

public sealed record PcMessageBroadcastRequest(
    string Body,
    string SenderName = "",
    string BroadcastId = "",
    string MacroName = "",
    bool MacroEdited = false);

public sealed record PcMessageBroadcastResult(
    string BroadcastId,
    int TargetCount,
    List<PcMessageSnapshot> Messages);

/// <summary>
/// Every field except Type defaults to null.
/// </summary>
public sealed record PcMessageRealtimeEnvelope(
    string Type,
    string? PcNumber = null,
    PcMessageSnapshot? Message = null,
    List<PcMessageSnapshot>? Messages = null,
    string? Error = null);

/*
 * Realtime product order event: a Type with optional history, order or error.
 */
namespace ElbeDex;

public sealed record ProductOrderRealtimeEnvelope(
    string Type,
    ProductOrderHistorySnapshot? History = null,
    ProductOrderRecordSnapshot? Order = null,
    string? Error = null);

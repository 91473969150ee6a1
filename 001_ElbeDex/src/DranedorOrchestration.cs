/*
 * Holds the data shapes for a payment intent: the intent record, the sources it draws on, and an
 * exception that carries an error code and a numeric status, 409 unless one is given.
 */
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;
public sealed record DranedorPaymentSource(string SourceId, string Kind, int Amount, string Revision, RatePlanSnapshot? RatePlan = null, string OwnerType = "", string OwnerId = "", DranedorTeamPaymentPlan? TeamRoom = null, string? VoucherCode = null)
{
    /// <summary>What one intent claims for this source: its kind and id.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SourceKey => Kind + ":" + SourceId;
}
public sealed record DranedorIntentRecord(string IntentId, string TabletId, string ClientRequestId, string SeatNumber, string MemberId, string SessionIdentity, int Amount, string Status, DateTime CreatedAtUtc, DateTime ExpiresAtUtc, string TerminalTransactionId, IReadOnlyList<DranedorPaymentSource> Sources, string ResultHash = "", string FailureCode = "", string ProviderId = "nice-nvcat", bool ProviderBound = false)
{
    /// <summary>
    /// JsonIgnore leaves this flag out of the record's JSON, so it exists only on the object in
    /// memory.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool WasReplay { get; init; }

    /// <summary>
    /// The last field is the source's kind only when there is exactly one source and it is a team
    /// deposit, fee or extend; two sources give "". The count check runs first, so an empty list
    /// never reaches Sources[0].
    /// </summary>
    public DranedorIntentView ToView() => new(
        IntentId, SeatNumber, Amount, Status, ExpiresAtUtc, TerminalTransactionId,
        Sources.Count == 1 && Sources[0].Kind is "team-deposit" or "team-fee" or "team-extend"
            ? Sources[0].Kind
            : "");
}
public sealed class DranedorException(string code, string message, int statusCode = 409) : Exception(message)
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
}

/*
 * Records that hold parking auto-registration data: one registration per member session with its
 * retry and issuance fields, tickets linked to a registration by RegistrationId, and a status view
 * that bundles settings, recent registrations and an open count.
 */
using System;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// Timestamps are plain strings that stay empty until set, and CardType defaults to "0".
/// </summary>
public sealed record ParkingAutoRegistrationSnapshot(
    string RegistrationId,
    string SessionKey,
    string OrderId,
    string MemberId,
    string MemberName,
    string PcNumber,
    string PlateNo,
    int UsageMinutes,
    int RequestedMinutes,
    string State,
    string EntryId = "",
    string CardType = "0",
    int Attempts = 0,
    string NextAttemptAtUtc = "",
    string ConnectionKey = "",
    string Message = "",
    int IssuedMinutes = 0,
    long IssuedPriceWon = 0,
    string CreatedAtUtc = "",
    string UpdatedAtUtc = "")
{
    /// <summary>
    /// These constants repeat the ParkingAutoRegistrationStates values, so State can be compared
    /// through this record's own names.
    /// </summary>
    public const string QueuedState = ParkingAutoRegistrationStates.Queued;
    public const string ProcessingState = ParkingAutoRegistrationStates.Processing;
    public const string AwaitingPaymentState = ParkingAutoRegistrationStates.AwaitingPayment;
    public const string DoneState = ParkingAutoRegistrationStates.Done;
    public const string ManualState = ParkingAutoRegistrationStates.Manual;
    public const string UnknownState = ParkingAutoRegistrationStates.Unknown;

    /// <summary>
    /// Both parts are trimmed, and null becomes empty, so " m1 " and " t0 " give "member:m1|t0",
    /// and two nulls give "member:|".
    /// </summary>
    public static string BuildSessionKey(string memberId, string sessionStartedAtUtc)
        => $"member:{(memberId ?? string.Empty).Trim()}|{(sessionStartedAtUtc ?? string.Empty).Trim()}";
}

public sealed record ParkingAutoRegistrationTicketSnapshot(
    string TicketId,
    string RegistrationId,
    string TypeId,
    string TypeName,
    int Minutes,
    long PriceWon,
    string SendState,
    string RemoteIdno = "",
    string Message = "",
    string CreatedAtUtc = "",
    string UpdatedAtUtc = "");

/// <summary>
/// OpenCount is a separate field, not derived from Recent.
/// </summary>
public sealed record ParkingIntegrationStatusSnapshot(
    ParkingIntegrationSettingsView Settings,
    System.Collections.Generic.IReadOnlyList<ParkingAutoRegistrationSnapshot> Recent,
    int OpenCount,
    string WorkerMessage = "");

/*
 * Immutable records for payment terminal data: a report groups per-device entries, a snapshot adds
 * a revision, an optional pinned identity and alert details, and a pin request pairs a device key
 * with a pin flag and an expected revision.
 */
namespace ElbeDex;

public sealed record CentralPaymentTerminalReportEntry(
    string DeviceKind,
    string DeviceId,
    string DeviceName,
    PaymentTerminalIdentity Identity,
    string LastSeenAtUtc);

public sealed record CentralPaymentTerminalReport(
    string ReportedAtUtc,
    IReadOnlyList<CentralPaymentTerminalReportEntry> Terminals);

/// <summary>
/// Pin and alert fields default to null or empty strings, so only the report fields and a revision
/// are required.
/// </summary>
public sealed record CentralPaymentTerminalSnapshot(
    string DeviceKind,
    string DeviceId,
    string DeviceName,
    PaymentTerminalIdentity Identity,
    string LastSeenAtUtc,
    string Revision,
    PaymentTerminalIdentity? PinnedIdentity = null,
    string PinnedAtUtc = "",
    string PinnedBy = "",
    string LastAlertId = "",
    string LastAlertStatus = "",
    string LastAlertMessage = "");

public sealed record CentralPaymentTerminalPinRequest(
    string DeviceKind,
    string DeviceId,
    bool IsPinned,
    string ExpectedRevision);

using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Canonical read-only snapshot used by wireless order edit decisions.
/// </summary>
public sealed record WirelessOrderEditSnapshot(
	ProductOrderRecordSnapshot Order,
	string Revision,
	IReadOnlyList<WirelessEditProduct> Catalog,
	IReadOnlyList<WirelessOrderEditLine> Lines
);

/// <summary>
/// ApprovalAmount defaults to zero and ExpectedPaymentBasis to empty, so callers that omit them
/// still build a valid request.
/// </summary>
public sealed record WirelessOrderPaymentLockRequest(
	string DeviceKind,
	string DeviceId,
	string OperationId,
	string ExpectedRevision,
	int ApprovalAmount = 0,
	string ExpectedPaymentBasis = ""
);

/// <summary>
/// Release carries no revision, only the device and operation identifiers plus a reason.
/// </summary>
public sealed record WirelessOrderPaymentLockRelease(
	string DeviceKind,
	string DeviceId,
	string OperationId,
	string Reason
);

/// <summary>
/// Counter decision model that combines a payment lock with the order's metadata.
/// </summary>
public sealed record WirelessCounterPaymentLockSnapshot(
	string OrderId,
	string SeatLabel,
	string OrderedByName,
	string OrderSummary,
	int OrderAmount,
	string DeviceKind,
	string DeviceId,
	string OperationId,
	string Revision,
	int Amount,
	string CreatedAtUtc,
	string RecoveryBlockedReason = "",
	string UsageEndedAtUtc = ""
)
{
	/// <summary>
	/// Recovery is allowed only when no blocking reason is set; a null or empty
	/// RecoveryBlockedReason both count as recoverable.
	/// </summary>
	public bool CanRecover => string.IsNullOrEmpty(RecoveryBlockedReason);
}

/*
 * Immutable value records for a time-based payment preview, an order preparation status summary,
 * and one inventory change entry.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// LiveRemainingMinutesAfterPayment is nullable, so a missing live value stays distinct from zero
/// minutes.
/// </summary>
public sealed record ProductTimePaymentPreviewSnapshot(
    int DeductedMinutes,
    int DeductedAmount,
    int CouponRemainingMinutesAfterPayment,
    int? LiveRemainingMinutesAfterPayment,
    int MinimumRemainingMinutes);

/// <summary>
/// Only the last three members are optional, so callers can omit category estimates, Message and
/// SavedState.
/// </summary>
public sealed record ProductOrderPreparationStatusSnapshot(
    string Mode,
    string State,
    int PreparingCount,
    int OldestPreparingSeconds,
    int AveragePreparationSeconds,
    int EstimatedTotalSeconds,
    string UpdatedAtUtc,
    IReadOnlyList<ProductOrderPreparationCategoryEstimateSnapshot>? CategoryEstimates = null,
    string Message = "",
    string SavedState = "");

/// <summary>
/// ChangedAtUtc is held as a string rather than a parsed date.
/// </summary>
public sealed record ProductInventoryHistorySnapshot(
    string ChangedAtUtc,
    string ProductName,
    string ChangeType,
    int ChangedQuantity,
    int CurrentStock,
    string Note);

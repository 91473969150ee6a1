/*
 * Declares two immutable positional records for rate plan data and a time billing policy,
 * serialized with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>
/// The last three parameters default to null, so callers may omit them; only PurchaseGrades is left
/// out of written JSON when null.
/// </summary>
public sealed record RatePlanSnapshot(
    string PlanId,
    string PlanType,
    string PlanName,
    int DurationMinutes,
    int Price,
    bool IsActive,
    int ValidDays,
    string SaleDaysCsv,
    string SaleStartTime,
    string SaleEndTime,
    string Note,
    int? CardDurationMinutes = null,
    string? TransferDurationSource = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? PurchaseGrades = null);

/// <summary>
/// RequireMinimumChargeMinutesForLogin is false unless a caller passes it.
/// </summary>
public sealed record TimeBillingPolicySnapshot(
    int MinimumChargeMinutes,
    bool RequireMinimumChargeMinutesForLogin = false);

/*
 * Mileage grant record with original and remaining amounts; its timestamps stay strings, and the
 * last four fields default to empty.
 */
namespace ElbeDex;

public sealed record MemberMileageGrantSnapshot(
    string GrantId,
    string MemberId,
    string SourceLogId,
    int OriginalAmount,
    int RemainingAmount,
    string ExpiresAtUtc,
    string CreatedAtUtc,
    string Source = "",
    string Title = "",
    string Detail = "",
    string ConsumedByLedger = "");

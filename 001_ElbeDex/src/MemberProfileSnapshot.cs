/*
 * Holds one member's profile as an immutable positional record, with dates, amounts, counts and
 * times kept as strings rather than typed values.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Callers may omit every parameter from VehicleNumber on. ProductDiscounts defaults to null, not
/// an empty list. Record equality compares that list by reference, so two snapshots whose lists
/// hold equal items are still unequal.
/// </summary>
public sealed record MemberProfileSnapshot(
    string MemberId,
    string Gender,
    string MemberName,
    string BirthDate,
    string MembershipGrade,
    string AgeCategory,
    string Contact,
    string GuardianContact,
    bool IsRegularCustomer,
    string RegisteredDate,
    string RatePlan,
    string RatePlanNote,
    string RemainingTime,
    string TotalUsageTime,
    string TotalSpentAmount,
    string TotalVisitCount,
    string VerificationStatus,
    string VerificationProvider,
    string VerificationDate,
    string FavoriteGame,
    string Memo,
    string SalesHistory,
    string UsageHistory,
    string VerificationHistory,
    string VehicleNumber = "",
    int MileageBalance = 0,
    string DeletionRequestedAtUtc = "",
    string DeleteScheduledAtUtc = "",
    string DeletionReason = "",
    string LastVisitDate = "",
    bool IsLoginBlocked = false,
    bool RequiresPasswordChange = false,
    List<MemberProductDiscountSnapshot>? ProductDiscounts = null,
    int ProductMileageBalance = 0);

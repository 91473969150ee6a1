/*
 * Immutable records hold a mobile owner dashboard snapshot, made of audience totals, four payment
 * figures and per-hour usage, along with the PC usage intervals and person birth-date/gender
 * strings.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record MobileOwnerDashboardInsights(
    string LocalNow,
    MobileOwnerDashboardAudience Audience,
    MobileOwnerDashboardPayments Payments,
    IReadOnlyList<MobileOwnerHourlyUsage> HourlyUsage);

public sealed record MobileOwnerDashboardAudience(
    int Total,
    int Adult,
    int Youth,
    int UnknownAge,
    int Male,
    int Female,
    int UnknownGender);

public sealed record MobileOwnerDashboardPayments(
    int Cash,
    int Card,
    int Pay,
    int AccountTransfer)
{
    /// <summary>
    /// Casting Cash to long first makes the whole sum long, so four int.MaxValue values add up
    /// without int overflow.
    /// </summary>
    public long Total => (long)Cash + Card + Pay + AccountTransfer;
}

public sealed record MobileOwnerHourlyUsage(
    int Hour,
    double AverageUsers,
    double UtilizationPercent,
    int TotalSalesAmount,
    double ObservedMinutes);

public sealed record MobileOwnerUsageInterval(
    string PcNumber,
    DateTime StartedAtLocal,
    DateTime EndedAtLocal);

public sealed record MobileOwnerDashboardPerson(string BirthDate, string Gender);

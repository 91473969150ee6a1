/*
 * A snapshot of one member's login, age and exemption flags, with a key that marks a new session.
 */
using System;

namespace ElbeDex;

public sealed record ClientEntryRestrictionSession(
    bool IsLoggedIn,
    bool IsGuest,
    string? BirthDate,
    string? AgeCategory,
    DateTime LocalNow,
    bool IsUsageEndExcluded,
    string SessionKey = "",
    bool IsIdentityChecked = false,
    bool IsParentAccompanied = false);

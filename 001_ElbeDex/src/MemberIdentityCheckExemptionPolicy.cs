namespace ElbeDex;

// A member with at least RequiredCheckCount seat identity checks whose most
// recent check fell less than MaxAbsence ago is a regular visitor.
public static class MemberIdentityCheckExemptionPolicy
{
    public const int RequiredCheckCount = 3;

    public static readonly TimeSpan MaxAbsence = TimeSpan.FromDays(30);

    public static bool IsRegularVisitor(MemberIdentityCheckStatus? status, DateTime utcNow)
    {
        // Three or more checks are needed, and a null LastVisitAtUtc disqualifies even a high
        // count.
        if (status == null || status.CheckCount < RequiredCheckCount ||
            status.LastVisitAtUtc is not { } lastVisit)
            return false;

        var elapsed = utcNow - lastVisit;
        // A last visit later than utcNow gives a negative elapsed time and is not treated as
        // regular. Exactly 30 days elapsed is already too long.
        return elapsed >= TimeSpan.Zero && elapsed < MaxAbsence;
    }

    // A regular visitor with a verified identity who is an adult member is
    // exempt from the seat warning.
    public static bool IsExempt(
        MemberIdentityCheckStatus? status,
        string? verificationStatus,
        string? birthDate,
        string? ageCategory,
        DateTime utcNow,
        DateTime localNow)
    {
        // All three must hold: regular attendance, a verified status and adult age at localNow.
        return IsRegularVisitor(status, utcNow) &&
               MemberIdentityVerificationPolicy.IsIdentityVerifiedStatus(verificationStatus) &&
               MemberIdentityVerificationPolicy.IsAdultMember(birthDate, ageCategory, localNow);
    }

    public static bool IsExempt(
        MemberIdentityCheckStatus? status,
        MemberProfileSnapshot? member,
        DateTime utcNow,
        DateTime localNow)
    {
        // A null member is never exempt, whatever its check history.
        return member != null &&
               IsExempt(status, member.VerificationStatus, member.BirthDate, member.AgeCategory, utcNow, localNow);
    }
}

// Seat identity check history per member.
public sealed record MemberIdentityCheckStatus(
    int CheckCount,
    DateTime? LastVisitAtUtc);

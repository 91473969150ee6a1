namespace ElbeDex;

/// <summary>
/// Limits the store applies to identifiers it keeps in its records.
/// </summary>
public static class ServiceDefaults
{
    /// <summary>
    /// Member ids are stored normalized to at most this many characters, the same cap
    /// InputSecurity.NormalizeMemberIdentifier and time-coupon owner ids use.
    /// </summary>
    public const int MemberRecordIdMaxLength = 100;
}

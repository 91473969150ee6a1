namespace ElbeDex;

public static class TimeBillingDefaults
{
    /// <summary>
    /// Until a policy is saved, no minimum charge applies and login does not require one.
    /// </summary>
    public static TimeBillingPolicySnapshot CreateDefaultPolicy()
    {
        return new TimeBillingPolicySnapshot(0, false);
    }
}

namespace ElbeDex;

/// <summary>
/// Compares secrets (tokens, revisions, fingerprints) in time that does not depend on how many
/// leading characters match. A missing or empty value never matches, not even another empty one.
/// </summary>
public static class SecurityTokenComparer
{
    public static bool FixedTimeEquals(string? left, string? right)
    {
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
    }
}

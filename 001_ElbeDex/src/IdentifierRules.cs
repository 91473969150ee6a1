namespace ElbeDex;

public static class IdentifierRules
{
    /// <summary>
    /// Two member ids name the same member when they are equal after member-id normalization,
    /// ignoring case. A blank id matches nothing.
    /// </summary>
    public static bool AreMemberIdsEquivalent(string? first, string? second)
    {
        var left = InputSecurity.NormalizeMemberIdentifier(first);
        var right = InputSecurity.NormalizeMemberIdentifier(second);
        return left.Length > 0 && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Maps any shift operator text to "temporary-admin" when it matches case-insensitively after
 * trimming, otherwise to "staff".
 */
namespace ElbeDex;

public static class CashVaultShiftOperatorKinds
{
    public const string Staff = "staff";
    public const string TemporaryAdmin = "temporary-admin";

    public static string Normalize(string? value)
    {
        return string.Equals((value ?? string.Empty).Trim(), TemporaryAdmin, StringComparison.OrdinalIgnoreCase)
            ? TemporaryAdmin
            : Staff;
    }
}

/*
 * Holds the three parking fee states and maps raw input onto one of them.
 */
namespace ElbeDex;

public static class ParkingFeeStates
{
    public const string Deducting = "deducting";
    public const string Unpaid = "unpaid";
    public const string Paid = "paid";

    public static string Normalize(string? state)
    {
        var normalized = (state ?? string.Empty).Trim().ToLowerInvariant();
        // Anything else, including null or blank input, becomes an empty string.
        return normalized is Deducting or Unpaid or Paid ? normalized : string.Empty;
    }
}

/*
 * Defines the four allowed cancel-request statuses, a normalizer that folds any input onto one of
 * them, and a record wrapping a list of cancel-request snapshots.
 */
namespace ElbeDex;

public static class AppPaymentCancelRequestStatuses
{
    public const string Pending = "pending";
    public const string Processing = "processing";
    public const string Completed = "completed";
    public const string Failed = "failed";

    public static string Normalize(string? status)
    {
        // Lowercasing after the shared identifier normalization lets "COMPLETED" match Completed.
        var normalized = InputSecurity.NormalizeIdentifier(status, 40, Pending).ToLowerInvariant();
        // Any other value, such as "refunded", becomes Pending.
        return normalized is Pending or Processing or Completed or Failed ? normalized : Pending;
    }
}

public sealed record AppPaymentCancelRequestHistorySnapshot(
    IReadOnlyList<AppPaymentCancelRequestSnapshot> Requests);

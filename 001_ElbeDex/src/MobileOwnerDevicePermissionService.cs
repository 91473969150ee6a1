/*
 * Maps device permission status text onto a fixed status set and tells whether a platform name
 * marks an order app.
 */
namespace ElbeDex;

public static class MobileOwnerDeviceStatuses
{
    public const string Pending = "pending";
    public const string Allowed = "allowed";
    public const string Denied = "denied";
    public const string Blocked = "blocked";
    public const string Revoked = "revoked";
    public const string Expired = "expired";

    public static string Normalize(string status)
    {
        var normalized = InputSecurity.NormalizeIdentifier(
            status,
            40,
            Pending).ToLowerInvariant();
        // Anything other than the five non-pending constants, including unknown text, collapses to
        // Pending.
        return normalized is Allowed or Denied or Blocked or Revoked or Expired
            ? normalized
            : Pending;
    }
}

public static class MobileOwnerDevicePermissions
{
    public static bool IsOrderApp(string platform)
    {
        // A null platform counts as empty and gives false, while any name containing "order" in
        // any case, such as "OrderPad", gives true.
        return (platform ?? string.Empty)
            .Contains("order", StringComparison.OrdinalIgnoreCase);
    }
}

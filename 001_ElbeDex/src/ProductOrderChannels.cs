/*
 * Maps raw customer-type and origin-channel text onto fixed lowercase sets, falling back to
 * "unknown" for any value outside them.
 */
namespace ElbeDex;

public static class ProductOrderCustomerTypes
{
    public const string Unknown = "unknown";
    public const string Member = "member";
    public const string Guest = "guest";
    public const string Counter = "counter";

    public static string Normalize(string? customerType)
    {
        // The result is lowercased before the comparison, so input casing does not affect whether
        // it matches.
        var normalized = InputSecurity.NormalizeIdentifier(customerType, 40, Unknown).ToLowerInvariant();
        return normalized is Member or Guest or Counter ? normalized : Unknown;
    }
}

public static class ProductOrderOriginChannels
{
    public const string Counter = "counter";
    public const string CustomerPc = "customer-pc";
    public const string Kiosk = "kiosk";
    public const string Unknown = "unknown";

    public static string Normalize(string? originChannel)
    {
        // "counter" here is an origin channel, separate from the customer type with the same text.
        var normalized = InputSecurity.NormalizeIdentifier(originChannel, 40, Unknown).ToLowerInvariant();
        return normalized is Counter or CustomerPc or Kiosk ? normalized : Unknown;
    }
}

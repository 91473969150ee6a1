/*
 * Normalizes and compares product order status strings for conditional saves, and defines the
 * exceptions and code strings used when an order's status or the catalog version no longer
 * matches. A blank expected status imposes no condition.
 */
namespace ElbeDex;

public static class ProductConditionalSave
{
    public const string CatalogVersionHeader = "X-PcCafe-Catalog-Version";
    public const string OrderStatusChangedCode = "product-order-status-changed";
    public const string CatalogChangedCode = "product-catalog-changed";

    public static string NormalizeOrderStatus(string status)
    {
        // A result that is empty after InputSecurity.NormalizeIdentifier becomes "ordered", and
        // "cancelled" becomes "canceled", so both spellings compare equal.
        var normalized = InputSecurity.NormalizeIdentifier(status, 40, "").ToLowerInvariant();
        return normalized switch
        {
            "" => "ordered",
            "cancelled" => "canceled",
            _ => normalized
        };
    }

    public static bool IsKnownOrderStatus(string status)
    {
        // Accepts both spellings of canceled, but unlike NormalizeOrderStatus it does not treat an
        // empty status as known.
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "ordered"
            or "selling"
            or "completed"
            or "canceled"
            or "cancelled";
    }

    public static bool OrderStatusMatches(string actualStatus, string expectedStatus)
    {
        return string.IsNullOrWhiteSpace(expectedStatus)
            || string.Equals(
                NormalizeOrderStatus(actualStatus),
                NormalizeOrderStatus(expectedStatus),
                StringComparison.Ordinal);
    }
}

public sealed class ProductOrderStatusChangedException : InvalidOperationException
{
    public ProductOrderStatusChangedException(string currentStatus, string message)
        : base(message)
    {
        // The status found at save time, kept so a handler can report it.
        CurrentStatus = currentStatus;
    }

    public string CurrentStatus { get; }
}

public sealed class ProductCatalogVersionConflictException : InvalidOperationException
{
    public ProductCatalogVersionConflictException(string message)
        : base(message)
    {
    }
}

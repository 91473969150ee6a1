namespace ElbeDex;

/// <summary>
/// Customer product-order settings kept in the display settings. Unset values read as: orders
/// on, no order-count limit, a limit of one open order.
/// </summary>
public static class ProductOrderSettingsPolicy
{
    public const bool DefaultRequestEnabled = true;
    public const bool DefaultLimitEnabled = false;
    public const int DefaultLimitCount = 1;
    public const int MinLimitCount = 1;
    public const int MaxLimitCount = 3;

    public static bool IsRequestEnabled(ProductDisplaySettingsSnapshot? settings)
    {
        return settings?.ProductOrderRequestEnabled ?? DefaultRequestEnabled;
    }

    public static bool IsLimitEnabled(ProductDisplaySettingsSnapshot? settings)
    {
        return settings?.ProductOrderLimitEnabled ?? DefaultLimitEnabled;
    }

    public static int NormalizeLimitCount(int? limitCount)
    {
        return Math.Clamp(limitCount ?? DefaultLimitCount, MinLimitCount, MaxLimitCount);
    }

    /// <summary>
    /// Takes the restored settings, but an order setting the restored copy leaves unset (older
    /// backups) keeps the current value.
    /// </summary>
    public static ProductDisplaySettingsSnapshot PreserveIfMissing(
        ProductDisplaySettingsSnapshot? current,
        ProductDisplaySettingsSnapshot restored)
    {
        return restored with
        {
            ProductOrderRequestEnabled = restored.ProductOrderRequestEnabled ?? current?.ProductOrderRequestEnabled,
            ProductOrderLimitEnabled = restored.ProductOrderLimitEnabled ?? current?.ProductOrderLimitEnabled,
            ProductOrderLimitCount = restored.ProductOrderLimitCount ?? current?.ProductOrderLimitCount,
            BankTransferEnabled = restored.BankTransferEnabled ?? current?.BankTransferEnabled
        };
    }
}

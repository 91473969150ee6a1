namespace ElbeDex;

/// <summary>
/// Kinds of kiosk cash events: note movements ("cash-in", "cash-out"), operator adjustments
/// ("refill", "collect", "adjust") and purchases ("time-purchase", "product-purchase"). Any
/// other value normalizes to empty, which the ledger refuses and a query reads as "all".
/// </summary>
public static class KioskCashEventKinds
{
    public const string CashIn = "cash-in";
    public const string CashOut = "cash-out";
    public const string Refill = "refill";
    public const string Collect = "collect";
    public const string Adjust = "adjust";
    public const string TimePurchase = "time-purchase";
    public const string ProductPurchase = "product-purchase";

    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is CashIn or CashOut or Refill or Collect or Adjust or TimePurchase or ProductPurchase
            ? normalized
            : string.Empty;
    }

    public static bool IsPurchaseKind(string? value) => Normalize(value) is TimePurchase or ProductPurchase;

    public static bool IsAdjustmentKind(string? value) => Normalize(value) is Refill or Collect or Adjust;

    public static string GetDisplayName(string? value) => Normalize(value) switch
    {
        CashIn => "투입",
        CashOut => "방출",
        Refill => "보충",
        Collect => "회수",
        Adjust => "수량 조정",
        TimePurchase => "시간 구매",
        ProductPurchase => "상품 구매",
        _ => (value ?? string.Empty).Trim()
    };
}

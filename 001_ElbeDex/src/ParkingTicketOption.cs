namespace ElbeDex
{
    /// <summary>
    /// 발급 가능한 주차권 한 종류.
    /// </summary>
    public sealed record ParkingTicketOption(
        string Id,
        string Name,
        int Minutes,
        decimal PriceWon,
        int DupLimit,
        bool AvailableNow,
        int AlreadyIssuedCount = 0,
        long? PurchasePriceWon = null,
        int? PurchaseQuantity = null,
        int RegistrationIssuedCount = 0);
}

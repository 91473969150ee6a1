/*
 * Immutable records that carry parking integration data: a settings update request, a connection
 * test request, and a test result. The result can describe available ticket types and lot choices.
 */
using System.Collections.Generic;

namespace ElbeDex
{
    /// <summary>
    /// Callers may omit the last two parameters, which leaves paid tickets off with a cost cap of
    /// 0.
    /// </summary>
    public sealed record ParkingIntegrationSettingsUpdateRequest(
        string Provider,
        string SiteUrl,
        string UserId,
        string Password,
        string LotArea,
        bool AllowPaidTickets = false,
        int MaxPaidTicketCostWon = 0);

    public sealed record ParkingIntegrationTestRequest(
        string Provider,
        string SiteUrl,
        string UserId,
        string Password,
        string LotArea);

    public sealed record ParkingIntegrationTicketTypeView(
        string Id,
        string Name,
        int Minutes,
        long PriceWon,
        int DupLimit,
        string StartTime,
        string EndTime,
        decimal? UnitPriceWon = null,
        long? PurchasePriceWon = null,
        int? PurchaseQuantity = null);

    /// <summary>
    /// Only Success and Message are required; an omitted host or lot area stays an empty string,
    /// while the balance and both lists stay null.
    /// </summary>
    public sealed record ParkingIntegrationTestResult(
        bool Success,
        string Message,
        string SiteHost = "",
        string LotArea = "",
        long? BalanceWon = null,
        IReadOnlyList<ParkingIntegrationTicketTypeView>? TicketTypes = null,
        bool IsVerified = false,
        IReadOnlyList<ParkingIntegrationLotChoice>? LotChoices = null);
}

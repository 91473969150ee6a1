/*
 * Immutable records carrying tablet save requests, claim results, rate plans, per-tablet
 * configuration and order items, with only the value equality records supply.
 */
namespace ElbeDex;

public sealed record DranedorSaveTabletsRequest(string Revision, IReadOnlyList<DranedorTablet> Tablets);
public sealed record DranedorClaimResult(string TabletId, string DeviceToken);

/// <summary>
/// Audience is "member" when not given.
/// </summary>
public sealed record DranedorRatePlan(
    string ProductId,
    string Name,
    int Amount,
    int Minutes,
    string Audience = "member");

/// <summary>
/// Callers giving only the required fields get time top-up and postpaid usage turned off, null
/// providers and merchant, and staff password mode "management".
/// </summary>
public sealed record DranedorConfiguration(
    string StoreName,
    DranedorTablet Tablet,
    IReadOnlyList<DranedorLayoutSeat> Layout,
    IReadOnlyList<DranedorRatePlan> RatePlans,
    bool PaymentAvailable,
    bool TimeTopUpAvailable = false,
    bool PostpaidUsageAvailable = false,
    IReadOnlyList<string>? SupportedPaymentProviders = null,
    DranedorAppPosMerchant? AppPosMerchant = null,
    string StaffPasswordMode = "management");

public sealed record DranedorOrderItem(string Name, int Quantity, int Amount);

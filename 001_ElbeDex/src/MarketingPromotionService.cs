/*
 * Immutable records reporting a reward payout outcome and a payout history, each with optional
 * snapshot lists.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Omitted payout lists stay null rather than empty.
/// </summary>
public sealed record MarketingRewardPayoutResult(
    bool Success,
    string Message,
    IReadOnlyList<MarketingRewardPayoutSnapshot>? GrantedPayouts = null,
    IReadOnlyList<MarketingRewardPayoutSnapshot>? ExistingPayouts = null);

public sealed record MarketingRewardPayoutHistorySnapshot(
    IReadOnlyList<MarketingRewardPayoutSnapshot>? Payouts = null);

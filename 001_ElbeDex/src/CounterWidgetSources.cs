/*
 * Immutable records that carry counter widget dashboard data: daily sales figures, marketing game
 * activity and a weather forecast, bundled with a success flag, a message and a generation time
 * stored as a string.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Callers may omit the four weekly average fields, and they then default to 0.
/// </summary>
public sealed record CounterWidgetSalesSnapshot(
    string BusinessDate,
    int TotalSalesAmount,
    int PcSalesAmount,
    int ProductSalesAmount,
    int TotalTransactionCount,
    int PcTransactionCount,
    int ProductTransactionCount,
    string PeriodStartAtUtc,
    string PeriodEndAtUtc,
    string UpdatedAtUtc,
    int WeeklyAverageTotalSalesAmount = 0,
    int WeeklyAveragePcSalesAmount = 0,
    int WeeklyAverageProductSalesAmount = 0,
    int WeeklyAverageDayCount = 0
);

public sealed record CounterWidgetMarketingGameSnapshot(
    string GameKind,
    string GameName,
    bool IsEnabled,
    int EnabledEventCount,
    int ParticipantCount,
    int RewardGrantCount,
    string LastParticipantAtUtc,
    string LastRewardGrantedAtUtc
);

/// <summary>
/// Sales and game data sit beside the Success flag and the Message.
/// </summary>
public sealed record CounterWidgetDashboardSnapshot(
    bool Success,
    string Message,
    CounterWeatherForecastSnapshot Weather,
    CounterWidgetSalesSnapshot Sales,
    IReadOnlyList<CounterWidgetMarketingGameSnapshot> MarketingGames,
    string GeneratedAtUtc
);

/*
 * Paid game settings: free-first-game flag, active game cap, per-game rules, optional extras.
 */
namespace ElbeDex;

public sealed record PaidGameSettingsSnapshot(
    bool FirstGameFreeEnabled,
    int GlobalMaxActiveGames,
    List<PaidGameRuleSnapshot> Games,
    PaidGameAutoRecommendationSettingsSnapshot? AutoRecommendationSettings = null,
    bool? NexonPremiumPlusEnabled = null);

/*
 * Defines the goal-metric definition record and the settings snapshot that holds one section per
 * game plus privacy consent.
 */
namespace ElbeDex;

public sealed record LeagueOfLegendsMarketingGoalMetricDefinition(
    string Metric,
    string DisplayName,
    string SourcePath,
    string ValueType,
    string CompareText,
    string UnitText,
    double DefaultTargetValue,
    bool LowerIsBetter,
    string DefaultTargetText = "")
{
    /// <summary>
    /// Only boolean definitions need no target, and the check ignores case.
    /// </summary>
    public bool RequiresTarget => !string.Equals(ValueType, "boolean", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The null! defaults compile but leave sections null unless callers pass them.
/// </summary>
public sealed record MarketingSettingsSnapshot(
    LeagueOfLegendsMarketingSettingsSnapshot LeagueOfLegends = null!,
    LeagueOfLegendsMarketingSettingsSnapshot Valorant = null!,
    LeagueOfLegendsMarketingSettingsSnapshot PubgBattlegrounds = null!,
    MarketingPrivacyConsentSettingsSnapshot PrivacyConsent = null!);

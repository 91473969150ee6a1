using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Candidate indoor and outdoor rules for the quick HVAC flow, with the counts of removed legacy
/// rules and orphaned learned profiles and a refusal code.
/// </summary>
public sealed record HvacQuickPlanResult(
    IReadOnlyList<IotClimateIndoorRuleSnapshot> IndoorRules,
    IReadOnlyList<IotClimateOutdoorRuleSnapshot> OutdoorRules,
    int RemovedLegacyRules,
    int OrphanedLearnedProfiles,
    string RefusalCode);

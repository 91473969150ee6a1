/*
 * Builds default per-seat-type charge rules and cleans up stored ones: Normalize runs
 * NormalizeRule on each rule, drops blank or "-" seat types and duplicates, and falls back to the
 * defaults when no rule remains.
 */
namespace ElbeDex;

public static class SeatChargeSettingsDefaults
{
	public const int DefaultUnitMinutes = 60;

	public static SeatChargeSettingsSnapshot CreateDefaultSettings()
		=> new(SeatTypes.All.Select(seatType => new SeatChargeRuleSnapshot(
			seatType,
			DefaultUnitMinutes,
			0,
			false,
			string.Empty)).ToList());

	public static SeatChargeSettingsSnapshot Normalize(SeatChargeSettingsSnapshot settings)
	{
		var normalizedRules = (settings?.Rules ?? [])
			.Select(NormalizeRule)
			.Where(rule => !string.IsNullOrWhiteSpace(rule.SeatType) && !string.Equals(rule.SeatType, "-", StringComparison.Ordinal))
			.GroupBy(rule => rule.SeatType, StringComparer.OrdinalIgnoreCase)
			.Select(group => group.Last())
			.ToList();

		if (normalizedRules.Count == 0)
		{
			return CreateDefaultSettings();
		}

		return new SeatChargeSettingsSnapshot(normalizedRules);
	}

	public static SeatChargeRuleSnapshot NormalizeRule(SeatChargeRuleSnapshot rule)
	{
		var chargeAmount = Math.Max(0, rule.ChargeAmount);
		// Example: UnitMinutes 0 becomes 60, and ChargeAmount -5 becomes 0, which also forces
		// IsEnabled off.
		return rule with
		{
			SeatType = SeatTypes.Normalize(rule.SeatType),
			UnitMinutes = Math.Max(1, rule.UnitMinutes <= 0 ? DefaultUnitMinutes : rule.UnitMinutes),
			ChargeAmount = chargeAmount,
			IsEnabled = rule.IsEnabled && chargeAmount > 0,
			Note = (rule.Note ?? string.Empty).Trim(),
		};
	}
}

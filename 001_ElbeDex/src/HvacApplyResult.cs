/*
 * Holds the per-store outcomes of an apply run, the saved climate snapshot and optional saved
 * location, mappings, widgets and profiles, and derives overall success flags from the store
 * outcomes alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public sealed record HvacApplyResult(
	IReadOnlyList<HvacApplyStoreResult> Stores,
	IotClimateAutomationSettingsSnapshot SavedClimate,
	CentralWeatherLocationSnapshot? RegisteredWeatherLocation = null,
	IReadOnlyDictionary<string, IotIntegrationSettingsSnapshot>? SavedAcMappings = null,
	IReadOnlyDictionary<string, HvacRfWidgetInfo>? SavedRfWidgets = null,
	IReadOnlyDictionary<string, RfRemoteProfileSnapshot>? SavedRfProfiles = null)
{
	/// <summary>
	/// A null Stores list is treated as empty, so AnyOk is then false.
	/// </summary>
	public bool AnyOk => (Stores ?? Array.Empty<HvacApplyStoreResult>()).Any(store => store.Outcome == HvacApplyOutcome.Ok);

	public bool AllOk
	{
		get
		{
			var results = Stores ?? Array.Empty<HvacApplyStoreResult>();
			// Without this check an all-Skipped or empty list would pass All vacuously and report
			// success.
			bool any = results.Any(store => store.Outcome != HvacApplyOutcome.Skipped);
			// Example: Ok plus Skipped gives true, only Skipped gives false, and any other outcome
			// anywhere gives false.
			return any && results.All(store => store.Outcome is HvacApplyOutcome.Ok or HvacApplyOutcome.Skipped);
		}
	}
}

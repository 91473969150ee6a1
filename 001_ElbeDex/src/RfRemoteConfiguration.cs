/*
 * Builds default RF remote settings, profiles and per-mode button sets, and merges stored buttons
 * back into a mode's required layout with normalized fields. RfOccupancyTriggerPlanner turns a
 * profile and a seat-occupancy flag into an ordered list of buttons to transmit. It also decides
 * whether a stored ceiling-fan running state can be kept without transmitting, and builds a
 * fingerprint string of the automation-relevant settings. RfOccupancyAutomationDefaults cleans
 * persisted per-profile automation state so each profile id appears once. Mode, condition and
 * guest-action strings are always compared after their Normalize helpers, never raw.
 */
using System.Globalization;

namespace ElbeDex;

public sealed record RfRemoteAddressResetResult(
    RfRemoteProfileSnapshot Profile,
    int ClearedButtonCount,
    int RemovedSignalCount,
    int RemovedRollingStateCount);

public static class RfRemoteDefaults
{
    public const long ConfirmedFrequencyHz = 433_420_000;
    public const int DefaultTransmitPowerDbm = 10;
    public const int RollingHighNibbleStep = 2;

    public static RfSerialSettingsSnapshot CreateSerialSettings()
    {
        // Arguments are positional, so they must stay in the record's parameter order; a
        // reordering between same-typed parameters would still compile and silently swap values.
        return new RfSerialSettingsSnapshot(
            string.Empty,
            115200,
            ConfirmedFrequencyHz,
            -95d,
            DefaultTransmitPowerDbm,
            RollingHighNibbleStep,
            6000,
            12);
    }

    /// <summary>
    /// The mode is normalized before the switch, so the "ceiling-fan" and "custom" arms only match
    /// normalized spellings; any other result gets the two power buttons. Orders run 0..n-1, and
    /// CreateButton derives batch numbers 1..n from them.
    /// </summary>
    public static IReadOnlyList<RfRemoteButtonSnapshot> CreateModeButtons(string? mode)
    {
        var normalized = RfRemoteModes.Normalize(mode);
        return normalized switch
        {
            "ceiling-fan" =>
            [
                CreateButton("power-on", "전원 ON", 0),
                CreateButton("power-off", "전원 OFF", 1),
                CreateButton("fan-on", "실링팬 ON", 2),
                CreateButton("fan-off", "실링팬 OFF", 3),
                CreateButton("light-on", "조명 ON", 4),
                CreateButton("light-off", "조명 OFF", 5),
                CreateButton("fan-light-on", "실링팬+조명 ON", 6),
                CreateButton("fan-light-off", "실링팬+조명 OFF", 7)
            ],
            "custom" => [CreateButton("custom-1", "사용자 버튼 1", 0)],
            _ =>
            [
                CreateButton("power-on", "전원 ON", 0),
                CreateButton("power-off", "전원 OFF", 1)
            ]
        };
    }

    public static RfRemoteProfileSnapshot CreateProfile(string? name = null, string? mode = null)
    {
        var normalizedMode = RfRemoteModes.Normalize(mode);
        // One timestamp feeds both CreatedAtUtc and UpdatedAtUtc, so a new profile starts with
        // equal round-trip ("O") values.
        var now = DateTime.UtcNow.ToString("O");
        return new RfRemoteProfileSnapshot(
            ProfileId: Guid.NewGuid().ToString("N"),
            Name: string.IsNullOrWhiteSpace(name) ? "RF 리모콘" : name.Trim(),
            Mode: normalizedMode,
            Buttons: CreateModeButtons(normalizedMode).ToList(),
            CreatedAtUtc: now,
            UpdatedAtUtc: now,
            BoardId: "usb-local",
            CeilingFanIsRunning: default,
            FanTemperatureAutomation: null);
    }

    /// <summary>
    /// Required mode buttons come first in mode order, reusing stored copies where ids match;
    /// leftover stored buttons follow, sorted by their old Order, and all orders are renumbered
    /// from 0. For example, mode default with stored [custom-x Order 5, POWER-ON Order 3] yields
    /// POWER-ON (0), a fresh power-off (1), custom-x (2). Automation timers are switched off on
    /// every returned button.
    /// </summary>
    public static List<RfRemoteButtonSnapshot> MergeModeButtons(string? mode, IEnumerable<RfRemoteButtonSnapshot>? existingButtons)
    {
        var existing = (existingButtons ?? [])
            .Where(button => button is not null && !string.IsNullOrWhiteSpace(button.ButtonId))
            .ToList();
        // Ids are grouped trimmed and case-insensitively, and only the first stored button per id
        // is kept in the dictionary.
        var existingById = existing
            .GroupBy(button => button.ButtonId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var result = new List<RfRemoteButtonSnapshot>();
        foreach (var required in CreateModeButtons(mode))
        {
            if (existingById.TryGetValue(required.ButtonId, out var current))
            {
                // The stored ButtonId keeps its original casing and spacing; only the label is
                // trimmed, and a blank label or blank condition falls back to the required
                // button's values.
                result.Add(current with
                {
                    Label = string.IsNullOrWhiteSpace(current.Label) ? required.Label : current.Label.Trim(),
                    Order = result.Count,
                    BatchControlNumber = NormalizeBatchControlNumber(current.BatchControlNumber, result.Count),
                    MappedSeatNumbers = NormalizeMappedSeatNumbers(current.MappedSeatNumbers),
                    OccupancyCondition = string.IsNullOrWhiteSpace(current.OccupancyCondition)
                        ? required.OccupancyCondition
                        : RfSeatOccupancyConditions.Normalize(current.OccupancyCondition),
                    AutomationTimerEnabled = false,
                    AutomationIntervalSeconds = 0,
                    GuestSeatControlAction = RfGuestSeatControlActions.Normalize(current.GuestSeatControlAction)
                });
                // Removing the matched id keeps this button out of the extras pass below.
                existingById.Remove(required.ButtonId);
            }
            else
            {
                result.Add(required with { Order = result.Count });
            }
        }

        // Duplicate stored buttons with the same trimmed id all pass this filter; the membership
        // check before each add, together with the removal after it, appends only the first one in
        // Order.
        foreach (var extra in existing.Where(button => existingById.ContainsKey(button.ButtonId.Trim())).OrderBy(button => button.Order))
        {
            if (!existingById.ContainsKey(extra.ButtonId.Trim())) continue;
            var order = result.Count;
            // Unlike the required path, a blank condition here is not replaced by the recommended
            // one; it goes straight through the normalizer.
            result.Add(extra with
            {
                Order = order,
                BatchControlNumber = NormalizeBatchControlNumber(extra.BatchControlNumber, order),
                MappedSeatNumbers = NormalizeMappedSeatNumbers(extra.MappedSeatNumbers),
                OccupancyCondition = RfSeatOccupancyConditions.Normalize(extra.OccupancyCondition),
                AutomationTimerEnabled = false,
                AutomationIntervalSeconds = 0,
                GuestSeatControlAction = RfGuestSeatControlActions.Normalize(extra.GuestSeatControlAction)
            });
            existingById.Remove(extra.ButtonId.Trim());
        }

        return result;
    }

    public static int NormalizeBatchControlNumber(int batchControlNumber, int order)
    {
        // Values in 1..99 are kept; anything else becomes order + 1 clamped to that range, e.g.
        // (0, 2) gives 3 and (150, 120) gives 99.
        return batchControlNumber is >= 1 and <= 99 ? batchControlNumber : Math.Clamp(order + 1, 1, 99);
    }

    public static int NormalizeAutomationIntervalSeconds(int intervalSeconds)
    {
        // Zero or negative means 60; the result is then clamped to 5..3600, so 2 gives 5 and 10000
        // gives 3600.
        return Math.Clamp(intervalSeconds <= 0 ? 60 : intervalSeconds, 5, 3600);
    }

    /// <summary>
    /// Entries are trimmed, blanks and "-" dropped, duplicates removed case-insensitively keeping
    /// the first spelling, and at most 500 kept.
    /// </summary>
    public static List<string> NormalizeMappedSeatNumbers(IEnumerable<string>? seatNumbers)
    {
        return (seatNumbers ?? [])
            .Select(seatNumber => (seatNumber ?? string.Empty).Trim())
            .Where(seatNumber => !string.IsNullOrWhiteSpace(seatNumber) && seatNumber != "-")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(500)
            .ToList();
    }

    /// <summary>
    /// The id is trimmed and compared case-insensitively: the four off ids map to "empty", the four
    /// on ids to "occupied", and everything else, custom ids included, to "manual".
    /// </summary>
    public static string GetRecommendedOccupancyCondition(string? buttonId)
    {
        var normalized = buttonId?.Trim() ?? string.Empty;
        if (normalized.Equals("power-off", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("fan-off", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("light-off", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("fan-light-off", StringComparison.OrdinalIgnoreCase))
        {
            return "empty";
        }

        if (normalized.Equals("power-on", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("fan-on", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("light-on", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("fan-light-on", StringComparison.OrdinalIgnoreCase))
        {
            return "occupied";
        }

        return "manual";
    }

    /// <summary>
    /// New buttons have an empty SignalId, so BuildSequence treats them as not operational until a
    /// signal is assigned.
    /// </summary>
    private static RfRemoteButtonSnapshot CreateButton(string id, string label, int order)
    {
        return new RfRemoteButtonSnapshot(
            ButtonId: id,
            Label: label,
            SignalId: string.Empty,
            Order: order,
            BatchControlNumber: NormalizeBatchControlNumber(0, order),
            MappedSeatNumbers: [],
            OccupancyCondition: GetRecommendedOccupancyCondition(id),
            AutomationTimerEnabled: false,
            AutomationIntervalSeconds: 0,
            GuestSeatControlAction: string.Empty);
    }
}

public static class RfOccupancyTriggerPlanner
{
    /// <summary>
    /// Occupied picks "occupied" buttons and drops those whose guest action normalizes to "off";
    /// empty picks "empty" buttons and drops "on". Every pick also needs a non-blank signal. For
    /// example, occupied with power-on (occupied, Order 0), power-off (empty) and custom (always,
    /// Order 2), all with signals, gives [power-on, custom].
    /// </summary>
    public static IReadOnlyList<RfRemoteButtonSnapshot> BuildSequence(
        RfRemoteProfileSnapshot profile,
        bool hasOccupiedSeat)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var reachedCondition = hasOccupiedSeat ? "occupied" : "empty";
        var blockedAction = hasOccupiedSeat ? "off" : "on";
        bool IsOperational(RfRemoteButtonSnapshot button) =>
            !string.IsNullOrWhiteSpace(button.SignalId)
            && RfGuestSeatControlActions.Normalize(button.GuestSeatControlAction) != blockedAction;
        var sequence = profile.Buttons
            .Where(button => IsOperational(button)
                && RfSeatOccupancyConditions.Normalize(button.OccupancyCondition) == reachedCondition)
            .OrderBy(button => button.Order)
            .ToList();
        // "Always" buttons are only appended after at least one condition-matched button, so they
        // never fire on their own.
        if (sequence.Count == 0)
        {
            return Array.Empty<RfRemoteButtonSnapshot>();
        }

        sequence.AddRange(profile.Buttons
            .Where(button => IsOperational(button)
                && RfSeatOccupancyConditions.Normalize(button.OccupancyCondition) == "always")
            .OrderBy(button => button.Order));
        return sequence;
    }

    /// <summary>
    /// Only a ceiling-fan profile with a known stored running state can return false; every other
    /// profile returns true. A null sequence counts as empty.
    /// </summary>
    public static bool CanAdoptBaselineWithoutTransmit(
        RfRemoteProfileSnapshot profile,
        IReadOnlyList<RfRemoteButtonSnapshot> sequence)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (RfRemoteModes.Normalize(profile.Mode) != "ceiling-fan" || !profile.CeilingFanIsRunning.HasValue)
        {
            return true;
        }

        bool? finalAssertion = null;
        foreach (var button in sequence ?? [])
        {
            // The last button that resolves a definite running state decides the outcome; buttons
            // resolving null leave the earlier assertion in place.
            var asserted = RfCeilingFanOperatingState.ResolveIsRunning(profile, button, null);
            if (asserted.HasValue)
            {
                finalAssertion = asserted;
            }
        }

        if (finalAssertion.HasValue)
        {
            // Compare the locally asserted operating state with the persisted baseline.
            return finalAssertion.Value == profile.CeilingFanIsRunning.Value;
        }

        return true;
    }

    /// <summary>
    /// The result is mode|lower-cased board id|buttons, with buttons sorted by Order and joined by
    /// ";", each as id,signal,condition,action,order. Labels and mapped seat numbers are not
    /// included, so changing them leaves the fingerprint unchanged.
    /// </summary>
    public static string BuildProfileAutomationFingerprint(RfRemoteProfileSnapshot profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var buttons = string.Join(";", profile.Buttons
            .OrderBy(button => button.Order)
            .Select(button =>
            {
                var condition = RfSeatOccupancyConditions.Normalize(button.OccupancyCondition);
                // Manual buttons are not part of occupancy automation, so their signal is left out.
                var signal = condition == "manual" ? string.Empty : button.SignalId?.Trim() ?? string.Empty;
                return string.Join(
                    ",",
                    button.ButtonId?.Trim() ?? string.Empty,
                    signal,
                    condition,
                    RfGuestSeatControlActions.Normalize(button.GuestSeatControlAction),
                    button.Order.ToString(CultureInfo.InvariantCulture));
            }));
        var baseValue = RfRemoteModes.Normalize(profile.Mode) + "|" + (profile.BoardId?.Trim().ToLowerInvariant() ?? string.Empty) + "|" + buttons;
        // With fan temperature automation enabled, the light-on and light-off signal ids are
        // appended in that order, using the first case-insensitive id match and an empty string
        // when a button is missing.
        if (profile.FanTemperatureAutomation?.IsEnabled == true)
        {
            var temperatureCommandIds = new[] { "light-on", "light-off" };
            baseValue += "|fan-temperature|" + string.Join(
                ",",
                temperatureCommandIds.Select(id => profile.Buttons.FirstOrDefault(button => string.Equals(button.ButtonId, id, StringComparison.OrdinalIgnoreCase))?.SignalId ?? string.Empty));
        }

        return baseValue;
    }

}

public sealed record RfOccupancyAutomationUnitStateSnapshot(
    string ProfileId,
    bool HasOccupiedSeat,
    string UnitFingerprint = "",
    string ProfileFingerprint = "",
    string UpdatedAtUtc = "");

/// <summary>
/// Units may be null; NormalizeState treats null as an empty list.
/// </summary>
public sealed record RfOccupancyAutomationStateSnapshot(
    List<RfOccupancyAutomationUnitStateSnapshot>? Units = null,
    string UpdatedAtUtc = "");

public static class RfOccupancyAutomationDefaults
{
    /// <summary>
    /// Units that are null or have a blank ProfileId are dropped, ids are trimmed, and null strings
    /// become empty. A null state yields an empty unit list and an empty timestamp.
    /// </summary>
    public static RfOccupancyAutomationStateSnapshot NormalizeState(RfOccupancyAutomationStateSnapshot? state)
    {
        var units = new List<RfOccupancyAutomationUnitStateSnapshot>();
        foreach (var unit in state?.Units ?? [])
        {
            if (unit is null
                || string.IsNullOrWhiteSpace(unit.ProfileId))
            {
                continue;
            }

            var profileId = unit.ProfileId.Trim();
            // Removing before adding makes the last entry for a profile id win case-insensitively
            // and moves it to the end of the list.
            units.RemoveAll(existing => string.Equals(existing.ProfileId, profileId, StringComparison.OrdinalIgnoreCase));
            units.Add(unit with
            {
                ProfileId = profileId,
                UnitFingerprint = unit.UnitFingerprint ?? string.Empty,
                ProfileFingerprint = unit.ProfileFingerprint ?? string.Empty,
                UpdatedAtUtc = unit.UpdatedAtUtc ?? string.Empty
            });
        }

        return new RfOccupancyAutomationStateSnapshot(
            units,
            state?.UpdatedAtUtc ?? string.Empty);
    }
}

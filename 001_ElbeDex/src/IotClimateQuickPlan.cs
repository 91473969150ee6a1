/*
 * Builds quick climate rule plans from a count of automatically assigned units and a number of
 * seats per unit. The indoor plan keys its rules by occupied-seat band, and the outdoor plan keys
 * them by outdoor temperature range crossed with those bands. Both entry points normalize the air
 * mode and refuse bad modes or numbers with a code. They then derive seat bands, reuse ids from
 * existing rules with the same key and generate names for the rest. If the plan equals the
 * existing rules, those come back unchanged with zero counts. Otherwise the plan is returned with
 * counts of overlapping existing rules and, for indoor, of learning profiles whose seat range
 * would vanish.
 */
namespace ElbeDex;

public static class IotClimateQuickPlan
{
    /// <summary>
    /// Each refusal code is returned through Refuse, which sets both rule lists to null and both
    /// counts to zero.
    /// </summary>
    public const string RefusalNoUnits = "quick.no-units";
    public const string RefusalTooManyUnits = "quick.too-many-units";
    public const string RefusalModeNotSupported = "quick.mode-not-supported";
    public const string RefusalSeatsInvalid = "quick.seats-invalid";
    public const int MaximumUnits = 100;
    /// <summary>
    /// Upper seat bound, used in three places: the validation limit for seatsPerUnit, the ceiling
    /// of the last seat band, and the top of every idle outdoor rule.
    /// </summary>
    private const int MaximumSeats = 9999;

    public static HvacQuickPlanResult Indoor(
        IotClimateAutomationSettingsSnapshot normalizedClimate,
        int autoAssignedUnits,
        int seatsPerUnit)
    {
        ArgumentNullException.ThrowIfNull(normalizedClimate);
        string indoorMode = IotClimateAirModes.Normalize(
            normalizedClimate.PreferredAirMode,
            "auto");
        // Indoor rules only carry a heating or cooling target, so modes with neither are refused
        // before any numbers are checked.
        if (indoorMode == "dry" || indoorMode == "fanOnly")
        {
            return Refuse(RefusalModeNotSupported);
        }
        string? numberRefusal = CheckNumbers(autoAssignedUnits, seatsPerUnit);
        if (numberRefusal != null) { return Refuse(numberRefusal); }
        // Only heat picks the heating target; auto and cool both use the cooling target.
        double target = IotClimateRuleEdits.RequiredTarget(
            indoorMode == "heat"
                ? normalizedClimate.HeatingTargetTemperature
                : normalizedClimate.CoolingTargetTemperature);
        IReadOnlyList<IotClimateIndoorRuleSnapshot> current = normalizedClimate.IndoorRules
                                                              ?? new List<IotClimateIndoorRuleSnapshot>();
        List<SeatBand> bands = SeatBands(autoAssignedUnits, seatsPerUnit);
        // Indoor keys use only the seat range, padded with zeros, so an existing rule keeps its id
        // when its min and max seats match a band. For example, band 1..40 reuses that rule's id
        // or else becomes "quick-indoor-1-40".
        List<string> ids = AssignIds(
            bands.Select(band => (band.Min, band.Max, 0, 0)).ToList(),
            current.Select(rule => ((rule.MinOccupiedSeats, rule.MaxOccupiedSeats, 0, 0), rule.RuleId)).ToList(),
            key => $"quick-indoor-{Number(key.Item1)}-{Number(key.Item2)}");
        // The fourth value is 1 for any running band and 0 for the zero-seat band 0..0.
        List<IotClimateIndoorRuleSnapshot> planned = bands
            .Select((band, index) => new IotClimateIndoorRuleSnapshot(
                ids[index],
                band.Min,
                band.Max,
                band.Stage != 0 ? 1 : 0,
                band.Stage,
                target))
            .OrderBy(rule => rule.MinOccupiedSeats)
            .ToList();
        // When the existing rules overlap at all, every existing rule is counted, not just the
        // overlapping ones.
        int overlaps = current.Count > 0 && IotClimateRuleCoverage.IndoorOverlaps(current).Count > 0
                           ? current.Count
                           : 0;
        HashSet<(int, int)> currentRanges = current
            .Select(rule => (rule.MinOccupiedSeats, rule.MaxOccupiedSeats))
            .ToHashSet();
        HashSet<(int, int)> newRanges = planned
            .Select(rule => (rule.MinOccupiedSeats, rule.MaxOccupiedSeats))
            .ToHashSet();
        // Counts learning profiles with samples whose seat range matches an existing rule but no
        // planned rule, so their learned data would lose its rule.
        int orphaned = (normalizedClimate.LearningProfiles ?? new List<IotClimateLearningProfileSnapshot>())
            .Count(profile => profile is not null
                               && profile.SampleCount > 0
                               && currentRanges.Contains((profile.MinOccupiedSeats, profile.MaxOccupiedSeats))
                               && !newRanges.Contains((profile.MinOccupiedSeats, profile.MaxOccupiedSeats)));
        // Equality here is the snapshot type's own equality, compared in order, which is why the
        // plan is sorted by MinOccupiedSeats first.
        if (!planned.SequenceEqual(current))
        {
            return new HvacQuickPlanResult(planned, null, overlaps, orphaned, null);
        }
        return new HvacQuickPlanResult(current, null, 0, 0, null);
    }

    public static HvacQuickPlanResult Outdoor(
        IotClimateAutomationSettingsSnapshot normalizedClimate,
        int autoAssignedUnits,
        int seatsPerUnit,
        string planAirMode)
    {
        ArgumentNullException.ThrowIfNull(normalizedClimate);
        // Unlike Indoor, the mode comes from the caller with an empty default, and only auto, cool
        // and heat pass.
        string mode = IotClimateAirModes.Normalize(planAirMode, string.Empty);
        if (mode != "auto" && mode != "cool" && mode != "heat")
        {
            return Refuse(RefusalModeNotSupported);
        }
        string? numberRefusal = CheckNumbers(autoAssignedUnits, seatsPerUnit);
        if (numberRefusal != null) { return Refuse(numberRefusal); }
        double coolingTarget = IotClimateRuleEdits.RequiredTarget(normalizedClimate.CoolingTargetTemperature);
        double heatingTarget = IotClimateRuleEdits.RequiredTarget(normalizedClimate.HeatingTargetTemperature);
        List<SeatBand> bands = SeatBands(autoAssignedUnits, seatsPerUnit);
        List<(double Min, double Max, int Min2, int Max2, int Stage, double Target, string Mode)> planned
            = new List<(double, double, int, int, int, double, string)>();
        // An idle rule covers all seats, 0..MaximumSeats, at stage 0. A running rule is split into
        // one rule per seat band, so it includes the stage-0 band for zero seats. The mode
        // parameter shadows the outer mode.
        void AddRules(double minTemperature, double maxTemperature, string mode, double target, bool running)
        {
            if (!running)
            {
                planned.Add((minTemperature, maxTemperature, 0, MaximumSeats, 0, target, mode));
                return;
            }
            foreach (SeatBand band in bands)
            {
                planned.Add((minTemperature, maxTemperature, band.Min, band.Max, band.Stage, target, mode));
            }
        }
        // Temperature ranges leave gaps of 0.1 between neighbours, for example 24.9 then 25, so no
        // temperature falls in two ranges.
        if (mode == "cool")
        {
            AddRules(-50, 24.9, "cool", coolingTarget, false);
            AddRules(25, 60, "cool", coolingTarget, true);
        }
        else if (mode == "heat")
        {
            AddRules(-50, 10, "heat", heatingTarget, true);
            AddRules(10.1, 60, "heat", heatingTarget, false);
        }
        else
        {
            AddRules(-50, 10, "heat", heatingTarget, true);
            // The middle auto range is idle and still carries the cooling target.
            AddRules(10.1, 24.9, "auto", coolingTarget, false);
            AddRules(25, 60, "cool", coolingTarget, true);
        }
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> current = normalizedClimate.OutdoorRules
                                                               ?? new List<IotClimateOutdoorRuleSnapshot>();
        // Keys are the temperature bounds converted by ToTenths plus the seat bounds, so an id is
        // reused only when all four match an existing rule.
        List<string> ids = AssignIds(
            planned.Select(item => (
                    IotClimateRuleShape.ToTenths(item.Min), IotClimateRuleShape.ToTenths(item.Max),
                    item.Min2, item.Max2))
                .ToList(),
            current.Select(rule => ((
                    IotClimateRuleShape.ToTenths(rule.MinTemperature), IotClimateRuleShape.ToTenths(rule.MaxTemperature),
                    rule.MinOccupiedSeats, rule.MaxOccupiedSeats), rule.RuleId)).ToList(),
            key => $"quick-outdoor-{Number(key.Item1)}-{Number(key.Item2)}-{Number(key.Item3)}-{Number(key.Item4)}");
        // Every planned rule gets "auto" as its last argument, and the list is sorted by
        // temperature and then seats so that the equality check below compares in a stable order.
        List<IotClimateOutdoorRuleSnapshot> result = planned
            .Select((item, index) => new IotClimateOutdoorRuleSnapshot(
                ids[index],
                item.Min,
                item.Max,
                item.Min2,
                item.Max2,
                item.Stage,
                item.Target,
                item.Mode,
                "auto"))
            .OrderBy(rule => rule.MinTemperature)
            .ThenBy(rule => rule.MinOccupiedSeats)
            .ToList();
        if (result.SequenceEqual(current))
        {
            return new HvacQuickPlanResult(null, current, 0, 0, null);
        }
        // Orphaned profiles are not tracked for outdoor plans, so that count is always 0.
        int overlaps = current.Count > 0
                          ? IotClimateRuleShape.Outdoor(current).LegacyRuleIndexes.Count
                          : 0;
        return new HvacQuickPlanResult(null, result, overlaps, 0, null);
    }

    private static HvacQuickPlanResult Refuse(string code) =>
        new(null, null, 0, 0, code);

    /// <summary>
    /// Returns the first failing rule's code, or null when units is 1..100 and seats is 1..9999.
    /// </summary>
    private static string? CheckNumbers(int autoAssignedUnits, int seatsPerUnit)
    {
        if (autoAssignedUnits <= 0) { return RefusalNoUnits; }
        if (autoAssignedUnits > MaximumUnits) { return RefusalTooManyUnits; }
        if (seatsPerUnit < 1 || seatsPerUnit > MaximumSeats) { return RefusalSeatsInvalid; }
        return null;
    }

    /// <summary>
    /// Band 0..0 always comes first at stage 0, then one band per unit, and the last unit runs to
    /// MaximumSeats. For example, 3 units of 40 seats give 0..0, 1..40, 41..80 and 81..9999 at
    /// stages 0 to 3.
    /// </summary>
    private static List<SeatBand> SeatBands(int units, int seatsPerUnit)
    {
        List<SeatBand> bands = new() { new SeatBand(0, 0, 0) };
        for (int unit = 1; unit <= units; unit++)
        {
            long first = ((long)unit - 1L) * seatsPerUnit + 1L;
            // When units times seats passes the bound, later units get no band. For example, 5
            // units of 5000 seats stop after 5001..9999 at stage 2.
            if (first > MaximumSeats) { break; }
            int last = unit == units
                ? MaximumSeats
                : (int)Math.Min(MaximumSeats, (long)unit * seatsPerUnit);
            bands.Add(new SeatBand((int)first, last, unit));
        }
        return bands;
    }

    private sealed record SeatBand(int Min, int Max, int Stage);

    /// <summary>
    /// Returns one id per planned key, in planned order. The first pass reuses matching existing
    /// ids, and the second pass generates names for the keys left over.
    /// </summary>
    private static List<string> AssignIds(
        IReadOnlyList<(int, int, int, int)> planned,
        IReadOnlyList<((int, int, int, int), string)> current,
        Func<(int, int, int, int), string> name)
    {
        // Every non-blank existing id blocks generated names, even when no planned rule reuses it,
        // and comparison ignores case.
        var taken = new HashSet<string>(
            current.Where(item => !string.IsNullOrWhiteSpace(item.Item2)).Select(item => item.Item2.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] ids = new string[planned.Count];
        for (int index = 0; index < planned.Count; index++)
        {
            foreach (var item in current)
            {
                var (minimum, maximum, start, end) = item.Item1;
                var (plannedMinimum, plannedMaximum, plannedStart, plannedEnd) = planned[index];
                string id = item.Item2;
                // result.Add fails for an id already reused, so two planned keys can't share one
                // existing id, even ids that differ only in case.
                if (minimum == plannedMinimum && maximum == plannedMaximum
                    && start == plannedStart && end == plannedEnd
                    && !string.IsNullOrWhiteSpace(id) && result.Add(id.Trim()))
                {
                    ids[index] = id.Trim();
                    break;
                }
            }
        }
        for (int index = 0; index < planned.Count; index++)
        {
            if (ids[index] != null) { continue; }
            string baseName = name(planned[index]);
            string candidate = baseName;
            int suffix = 2;
            // Suffixes start at 2, so the first clash yields "-b", then "-c" up to "-z". From 27
            // on, the suffix is the number itself, as in "-27".
            while (taken.Contains(candidate) || result.Contains(candidate))
            {
                candidate = $"{baseName}-{Suffix(suffix)}";
                suffix++;
            }
            result.Add(candidate);
            ids[index] = candidate;
        }
        return ids.Select(id => id!).ToList();
    }

    /// <summary>
    /// Maps 1..26 to the letters a..z, and larger numbers to their decimal text.
    /// </summary>
    private static string Suffix(int index)
    {
        return index <= 26
            ? ((char)('a' + index - 1)).ToString()
            : Number(index);
    }

    /// <summary>
    /// Invariant culture keeps digits and the minus sign the same on every machine, so generated
    /// ids don't depend on locale.
    /// </summary>
    private static string Number(int value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/*
 * Applies small edits to two kinds of climate rule lists: indoor bands, which are inclusive
 * occupied-seat ranges, and outdoor mappings, which are rectangles over temperature (in tenths)
 * and seat count, mostly laid out on a grid shape. Each edit takes the current list and returns
 * the same instance when nothing changes or the edit is refused, and a new list otherwise, so
 * callers can spot a no-op by reference. Indoor edits copy the list, change records with `with`,
 * and re-sort by lowest seat. Outdoor edits go through OutdoorEdit, which gathers slot
 * replacements, removals and additions, sorts the result by minimum temperature and then minimum
 * seats, and rejects any result in which an overlapping pair would resolve differently from the
 * mappings it came from. Grid edits first check with IsUsableGrid that the shape's tiles still
 * match the rules exactly, and only then use row, column and tile indexes.
 */
namespace ElbeDex;

/// <summary>Small named edits for the shape/rule equations the operator tweaks.</summary>
public static class IotClimateRuleEdits
{
    /// <summary>
    /// Upper seat bound for range checks; it is also the seat ceiling that FillOutdoorCell passes
    /// in and the threshold that makes IndoorSplitPoint treat a band as unlimited.
    /// </summary>
    private const int MaximumSeats = 9999;
    /// <summary>
    /// Ceiling for the top seat of the last band in IndoorEndRange, unless that band already
    /// reaches higher.
    /// </summary>
    private const int MaximumLimitedSeats = 9998;
    /// <summary>
    /// Unit counts are clamped into 0..MaximumUnits wherever an edit sets them.
    /// </summary>
    private const int MaximumUnits = 100;
    /// <summary>
    /// A band whose top is at or past MaximumSeats splits this many seats above its first seat;
    /// e.g. 40..9999 becomes 40..59 and 60..9999.
    /// </summary>
    private const int UnlimitedSplitSpan = 19;

    /// <summary>A fresh unused indoor rule id.</summary>
    public static string NewIndoorRuleId(IEnumerable<string> existing) => NewRuleId("indoor-", existing);

    /// <summary>A fresh unused outdoor rule id.</summary>
    public static string NewOutdoorRuleId(IEnumerable<string> existing) => NewRuleId("outdoor-", existing);

    /// <summary>
    /// Clamps the requested unit bounds, settles a crossed pair, and rounds the target. Fields that
    /// do not change keep the original record, so a call that changes nothing returns the same list
    /// through ReplaceIndoor.
    /// </summary>
    public static IReadOnlyList<IotClimateIndoorRuleSnapshot> SetIndoorBand(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index,
        int? minUnits = null, int? maxUnits = null, double? target = null)
    {
        // At throws on a null list or an index outside the list, so later steps can index freely.
        var rule = At(rules, index);
        var low = minUnits is { } a ? Math.Clamp(a, 0, MaximumUnits) : rule.MinimumUnitCount;
        var high = maxUnits is { } b ? Math.Clamp(b, 0, MaximumUnits) : rule.MaximumUnitCount;
        // A crossed pair is settled toward the existing bound. If only the minimum was given, it
        // is pulled down to the current maximum; in every other case the maximum is raised to the
        // minimum. E.g. rule 2..5 with minUnits 8 gives 5..5, and with maxUnits 1 gives 2..2.
        if (low > high)
        {
            if (minUnits is not null && maxUnits is null) low = high;
            else high = low;
        }
        // A new record is made only when a value really differs, which lets ReplaceIndoor detect a
        // no-op by reference.
        var next = rule;
        if (low != rule.MinimumUnitCount) next = next with { MinimumUnitCount = low };
        if (high != rule.MaximumUnitCount) next = next with { MaximumUnitCount = high };
        if (target is { } t)
        {
            // TargetArgument throws on NaN or infinity and otherwise clamps to 16..32 and rounds
            // to one decimal; e.g. 33.27 becomes 32.0.
            var value = TargetArgument(t, nameof(target));
            if (value != rule.TargetTemperature) next = next with { TargetTemperature = value };
        }
        return ReplaceIndoor(rules, index, next);
    }

    /// <summary>Moves a band's inclusive top seat, repaying the rule above so the cluster stays whole.</summary>
    public static IReadOnlyList<IotClimateIndoorRuleSnapshot> MoveIndoorEnd(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index, int newMaxSeats)
    {
        // At validates the list and index before the range lookup reads neighbouring bands.
        var rule = At(rules, index);
        // The bounds keep this band at least one seat wide and stop it at the next band or the
        // global ceiling.
        var (floor, ceiling) = IndoorEndRange(rules, index);
        var moved = Math.Clamp(newMaxSeats, floor, ceiling);
        // Returns the list untouched when the clamped seat is already the top, or when bands
        // overlap, because the abutment test below assumes disjoint bands.
        if (moved == rule.MaxOccupiedSeats || HasIndoorOverlap(rules)) return rules;
        var next = rules.ToList();
        next[index] = rule with { MaxOccupiedSeats = moved };
        // Only a following band that abutted the old top (min == old max + 1) is moved along, so
        // an existing gap stays a gap. E.g. 0..10 and 11..20, moved to 15, become 0..15 and
        // 16..20; with 14..20 instead, the ceiling is 13 and 14..20 is left alone.
        var tucked = NextIndoor(rules, index);
        if (tucked >= 0 && rules[tucked].MinOccupiedSeats == rule.MaxOccupiedSeats + 1)
            next[tucked] = rules[tucked] with { MinOccupiedSeats = moved + 1 };
        // SortIndoor returns a fresh list ordered by lowest seat, matching every other indoor
        // result.
        return SortIndoor(next);
    }

    /// <summary>Inclusive movement bounds for a band's top seat.</summary>
    public static (int Floor, int Ceiling) IndoorEndRange(IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index)
    {
        // At throws on a bad index, so callers get the same error as the edit methods.
        var rule = At(rules, index);
        // The floor is the band's own first seat, so the band always keeps at least one seat.
        var floor = rule.MinOccupiedSeats;
        // With no following band the ceiling is MaximumLimitedSeats or the current top if higher.
        // An abutting band must keep its last seat, so the ceiling is its max - 1. Past a gap, the
        // band may grow up to the seat before the next band starts.
        var next = NextIndoor(rules, index);
        var ceiling = next < 0
            ? Math.Max(MaximumLimitedSeats, rule.MaxOccupiedSeats)
            : rules[next].MinOccupiedSeats == rule.MaxOccupiedSeats + 1
                ? rules[next].MaxOccupiedSeats - 1                // that band's last seat stays its own
                : rules[next].MinOccupiedSeats - 1;
        // Raising the ceiling to the floor keeps the pair ordered, so the Math.Clamp in
        // MoveIndoorEnd never gets a maximum below its minimum, which would throw.
        return (floor, Math.Max(floor, ceiling));
    }

    /// <summary>
    /// A band can split when IndoorSplitPoint finds a seat strictly below its top and the list has
    /// no overlapping bands.
    /// </summary>
    public static bool CanSplitIndoor(IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index)
        => IndoorSplitPoint(At(rules, index)) is not null && !HasIndoorOverlap(rules);

    /// <summary>Splits a band at its midpoint, the unlimited band after a fixed block, or leaves it whole.</summary>
    public static IReadOnlyList<IotClimateIndoorRuleSnapshot> SplitIndoor(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index)
    {
        // Refuses with the same instance when the band cannot split or bands overlap.
        if (!CanSplitIndoor(rules, index)) return rules;
        var rule = rules[index];
        // The null-forgiving access is sound here because CanSplitIndoor has just checked that a
        // split point exists.
        var at = IndoorSplitPoint(rule)!.Value;
        // The lower part keeps the original id and settings; the upper part is a copy with a fresh
        // id starting at at + 1. E.g. 0..9 gives at = 0 + 9/2 = 4, so the parts are 0..4 and 5..9.
        var next = rules.ToList();
        next[index] = rule with { MaxOccupiedSeats = at };
        next.Add(rule with
        {
            RuleId = NewIndoorRuleId(rules.Select(item => item.RuleId)),
            MinOccupiedSeats = at + 1,
        });
        return SortIndoor(next);
    }

    /// <summary>
    /// The band at index takes the following band's top seat and the following band is removed. The
    /// result keeps the first band's id, units and target, and any gap between the two becomes
    /// covered.
    /// </summary>
    public static IReadOnlyList<IotClimateIndoorRuleSnapshot> MergeIndoorWithNext(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index)
    {
        var rule = At(rules, index);
        var next = NextIndoor(rules, index);
        // Refuses when the band is the last one or the list already overlaps, since the next band
        // is only defined for disjoint bands.
        if (next < 0 || HasIndoorOverlap(rules)) return rules;
        var merged = rules.ToList();
        merged[index] = rule with { MaxOccupiedSeats = rules[next].MaxOccupiedSeats };
        // Removing one element from the copy keeps the positions the same as in rules, so the next
        // index is still correct here; the sort then restores seat order.
        merged.RemoveAt(next);
        return SortIndoor(merged);
    }

    /// <summary>
    /// Adds one band that exactly covers the given seat range, taking units and target from the
    /// template and a fresh id.
    /// </summary>
    public static IReadOnlyList<IotClimateIndoorRuleSnapshot> FillIndoorGap(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, HvacSeatRange gap, IotClimateIndoorRuleSnapshot template)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(gap);
        ArgumentNullException.ThrowIfNull(template);
        // The gap must lie in 0..MaximumSeats and be non-empty; otherwise it throws instead of
        // returning unchanged.
        if (gap.MinSeats < 0 || gap.MaxSeats > MaximumSeats || gap.MinSeats > gap.MaxSeats)
            throw new ArgumentOutOfRangeException(nameof(gap), gap, "Seat range must be within 0~9999.");
        // An inclusive intersection with any existing band means the range is not a true gap, so
        // the list is returned unchanged.
        if (rules.Any(rule => rule.MinOccupiedSeats <= gap.MaxSeats && gap.MinSeats <= rule.MaxOccupiedSeats))
            return rules;
        // The maximum is clamped with the minimum as its floor, so a template of 5..3 units yields
        // 5..5.
        var minimumUnits = Math.Clamp(template.MinimumUnitCount, 0, MaximumUnits);
        var maximumUnits = Math.Clamp(template.MaximumUnitCount, minimumUnits, MaximumUnits);
        var added = new List<IotClimateIndoorRuleSnapshot>(1 + rules.Count);
        foreach (var rule in rules)
            added.Add(rule);
        // RequiredTarget never throws: a non-finite or non-positive template target becomes 24.0,
        // and others are clamped to 16..32 and rounded.
        added.Add(new IotClimateIndoorRuleSnapshot(
            NewIndoorRuleId(rules.Select(rule => rule.RuleId)),
            gap.MinSeats,
            gap.MaxSeats,
            minimumUnits,
            maximumUnits,
            RequiredTarget(template.TargetTemperature)));
        return SortIndoor(added);
    }

    /// <summary>Rewrites every indoor band to one target with the other knobs intact.</summary>
    public static IReadOnlyList<IotClimateIndoorRuleSnapshot> SetAllIndoorTargets(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, double target)
    {
        // A non-finite target throws before anything is compared.
        ArgumentNullException.ThrowIfNull(rules);
        var value = TargetArgument(target, nameof(target));
        // Returns the same instance when every band already has the clamped target; otherwise only
        // the differing records are replaced, and order is kept because seats are untouched.
        if (rules.All(rule => rule.TargetTemperature == value)) return rules;
        return rules.Select(rule => rule.TargetTemperature == value ? rule : rule with { TargetTemperature = value })
            .ToList();
    }

    /// <summary>
    /// Moves a band to a new seat range when it stays within 0..MaximumSeats and overlaps no other
    /// band. Because result starts as the input, a false return leaves the caller with the
    /// unchanged list.
    /// </summary>
    public static bool TrySetIndoorRange(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index,
        int minSeats, int maxSeats, out IReadOnlyList<IotClimateIndoorRuleSnapshot> result)
    {
        var rule = At(rules, index);
        result = rules;
        if (minSeats < 0 || maxSeats > MaximumSeats || minSeats > maxSeats) return false;
        // An unchanged range is a success that returns the same instance.
        if (minSeats == rule.MinOccupiedSeats && maxSeats == rule.MaxOccupiedSeats) return true;
        // Every other band is checked with inclusive bounds, so sharing even one seat with another
        // band refuses the edit.
        for (var other = 0; other < rules.Count; other++)
        {
            if (other == index) continue;
            if (rules[other].MinOccupiedSeats <= maxSeats && minSeats <= rules[other].MaxOccupiedSeats)
                return false;
        }
        var edited = rules.ToList();
        edited[index] = rule with { MinOccupiedSeats = minSeats, MaxOccupiedSeats = maxSeats };
        result = SortIndoor(edited);
        return true;
    }

    public static bool TryDeleteIndoor(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index,
        out IReadOnlyList<IotClimateIndoorRuleSnapshot> result)
    {
        // At is called only to validate the list and index.
        At(rules, index);
        result = rules;
        // Refuses to delete the only band, so the list never becomes empty.
        if (rules.Count <= 1) return false;
        var remaining = rules.ToList();
        // Removing an element keeps seat order, so no re-sort is needed.
        remaining.RemoveAt(index);
        result = remaining;
        return true;
    }

    /// <summary>
    /// Re-targets one outdoor mapping; null leaves a value untouched. When nothing changes the same list
    /// instance is returned.
    /// </summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> SetOutdoorRule(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, int index,
        int? units = null, string? airMode = null, string? fanMode = null, double? target = null)
    {
        // Each supplied argument is normalised and compared with the current value, and a new
        // record is made only on a real difference.
        var rule = At(rules, index);
        var next = rule;
        if (units is { } u)
        {
            var value = Math.Clamp(u, 0, MaximumUnits);
            if (value != rule.SeatLinkedUnitCount) next = next with { SeatLinkedUnitCount = value };
        }
        if (airMode is not null)
        {
            // The normalised mode is compared ordinally, so a change of case alone counts as a
            // change.
            var mode = IotClimateAirModes.Normalize(airMode, rule.AirMode);
            if (!string.Equals(mode, rule.AirMode, StringComparison.Ordinal)) next = next with { AirMode = mode };
        }
        if (fanMode is not null)
        {
            // ShortText collapses runs of whitespace to single spaces, trims the ends and cuts the
            // text to 40 characters.
            var fan = ShortText(fanMode, 40);
            if (!string.Equals(fan, rule.FanMode, StringComparison.Ordinal)) next = next with { FanMode = fan };
        }
        if (target is { } t)
        {
            var value = TargetArgument(t, nameof(target));
            if (value != rule.TargetTemperature) next = next with { TargetTemperature = value };
        }
        // Because each `with` runs only on a real difference, reference equality shows that
        // nothing changed, and the same list instance is returned.
        if (ReferenceEquals(next, rule)) return rules;
        // Rectangles are untouched here, so the copy keeps its order and needs no overlap check.
        var edited = rules.ToList();
        edited[index] = next;
        return edited;
    }

    public static bool TryDeleteOutdoor(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, int index,
        out IReadOnlyList<IotClimateOutdoorRuleSnapshot> result)
    {
        // Same rule as TryDeleteIndoor: validate, and refuse to leave an empty list.
        At(rules, index);
        result = rules;
        if (rules.Count <= 1) return false;
        var remaining = rules.ToList();
        remaining.RemoveAt(index);
        result = remaining;
        return true;
    }

    /// <summary>
    /// Gives one grid cell its own mapping by carving it out of its mapping's rectangle — the mapping shrinks
    /// to the difference, or stays as it is when the cell is its whole rectangle. If the edited rules would
    /// not keep the engine's overlap order, nothing changes.
    /// </summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> IsolateOutdoorCell(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape,
        int row, int column, out int isolatedIndex)
        => IsolateOutdoorCell(rules, shape, row, column, out isolatedIndex, out _, out _);

    /// <summary>
    /// Also reports the old mapping's id and the ids of the isolated mapping and the pieces carved off
    /// around it.
    /// </summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> IsolateOutdoorCell(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape,
        int row, int column, out int isolatedIndex, out string? originId, out IReadOnlyList<string> pieceIds)
    {
        // The out values start in their refused state, so every early return reports no isolated
        // index, no origin and no pieces.
        isolatedIndex = -1;
        originId = null;
        pieceIds = Array.Empty<string>();
        // Fails on unusable grids, cells that are not covered, and cells that lie outside their
        // tile's mapping.
        if (!TryCoveredCell(rules, shape, row, column, out var index, out var area)) return rules;
        var rule = rules[index];
        var rect = Rect.Of(rule);
        // When the cell already is the whole rectangle, its mapping is reported as isolated with
        // its trimmed id, and the list and empty pieceIds stay as they are.
        if (rect == area)
        {
            isolatedIndex = index;
            originId = (rule.RuleId ?? string.Empty).Trim();
            return rules;
        }
        var edit = new OutdoorEdit(rules);
        // The cell lies inside the rectangle but differs from it, so Carve returns at least one
        // piece and pieces[0] exists.
        var pieces = Carve(rect, area);
        // The first carved piece reuses the original slot and id, so the old mapping shrinks
        // instead of disappearing.
        edit.Set(index, WithRect(rule, pieces[0]));
        var added = new List<string>();
        // Each further piece gets a fresh id and records the old mapping as its origin, so
        // KeepsEngineOrder can compare its overlaps with the old mapping's overlaps.
        foreach (var piece in pieces.Skip(1))
        {
            var shard = WithRect(rule with { RuleId = edit.NewId() }, piece);
            added.Add(shard.RuleId);
            edit.Add(shard, rule);
        }
        // The isolated cell becomes a new mapping with its own id, and it also descends from the
        // old mapping.
        var isolated = WithRect(rule with { RuleId = edit.NewId() }, area);
        edit.Add(isolated, rule);
        var built = edit.Build();
        // A null Build means the ordering check failed or no mappings remained, and the whole
        // isolation is dropped.
        if (built is null) return rules;
        // Build sorts the list, so the isolated mapping is found again by reference.
        isolatedIndex = IndexOfReference(built, isolated);
        originId = (rule.RuleId ?? string.Empty).Trim();
        // The isolated id comes first, followed by the carved pieces with new ids; the piece that
        // kept the original id is not listed.
        pieceIds = new[] { isolated.RuleId }.Concat(added).ToArray();
        return built;
    }

    /// <summary>
    /// Gives a vacant cell its own mapping — the one-cell case of filling a gap on the indoor ladder.
    /// The new mapping covers the tapped cell exactly and takes units, target, air mode and fan from the
    /// template. No-op unless the tapped cell is still vacant.
    /// </summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> FillOutdoorCell(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape,
        int row, int column, IotClimateOutdoorRuleSnapshot template)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(template);
        // Refuses when the grid shape no longer matches the rules.
        if (!IsUsableGrid(rules, shape)) return rules;
        var (cell, area) = CellAt(shape, row, column);
        // Only a Blank cell is filled; covered and legacy cells return the list unchanged.
        if (cell.State != HvacOutdoorCellState.Blank) return rules;
        var edit = new OutdoorEdit(rules);
        // WithRect replaces the temperature and seat bounds given here with the cell's rectangle.
        // The mapping is added with no origins, so if it overlapped any mapping KeepsEngineOrder
        // would find no precedent and Build would refuse.
        edit.Add(WithRect(new IotClimateOutdoorRuleSnapshot(
            edit.NewId(), -50.0, 60.0, 0, MaximumSeats,
            Math.Clamp(template.SeatLinkedUnitCount, 0, MaximumUnits),
            RequiredTarget(template.TargetTemperature),
            IotClimateAirModes.Normalize(template.AirMode, "auto"),
            ShortText(template.FanMode, 40)), area));
        return edit.Build() ?? rules;
    }

    /// <summary>
    /// Re-empties one covered grid cell; fails on a vacant cell or when the edited rules would not keep the
    /// engine's overlap order.
    /// </summary>
    public static bool TryClearOutdoorCell(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape,
        int row, int column, out IReadOnlyList<IotClimateOutdoorRuleSnapshot> result)
    {
        // On any failure result stays the input list.
        result = rules;
        if (!TryCoveredCell(rules, shape, row, column, out var index, out var area)) return false;
        var rule = rules[index];
        var rect = Rect.Of(rule);
        var edit = new OutdoorEdit(rules);
        // A cell that is its mapping's whole rectangle removes the mapping; otherwise the mapping
        // is cut down to the pieces around the cell, with the first piece keeping its slot and id.
        if (rect == area)
        {
            edit.Remove(index);
        }
        else
        {
            var pieces = Carve(rect, area);
            edit.Set(index, WithRect(rule, pieces[0]));
            foreach (var piece in pieces.Skip(1))
                edit.Add(WithRect(rule with { RuleId = edit.NewId() }, piece), rule);
        }
        // Build also returns null when the edit leaves no mappings, so clearing the only remaining
        // mapping fails.
        var built = edit.Build();
        if (built is null) return false;
        result = built;
        return true;
    }

    /// <summary>
    /// Inclusive tenths bounds over which a temperature boundary's lower row may end. The lower row may
    /// shrink to one tenth only when the upper row is free to grow, and grow only when it is free itself.
    /// </summary>
    public static (int MinTenths, int MaxTenths) TemperatureBoundaryRange(HvacOutdoorShape shape, int boundary)
    {
        // Boundary b lies between row b and row b + 1, so valid values are 0..Rows.Count - 2 on a
        // grid shape; anything else throws.
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Kind != HvacOutdoorShapeKind.Grid || boundary < 0 || boundary >= shape.Rows.Count - 1)
            throw new ArgumentOutOfRangeException(nameof(boundary), boundary, "No temperature boundary at this position.");
        var low = shape.Rows[boundary];
        var high = shape.Rows[boundary + 1];
        // BoundaryFreedom walks every column across the seam, taking the cells just below and just
        // above it.
        var (lowerFree, upperFree) = BoundaryFreedom(shape, shape.Columns.Count,
            column => CellAt(shape, boundary, column).Cell,
            column => CellAt(shape, boundary + 1, column).Cell);
        // The lower row may shrink to one tenth (its MinTenths) only if the upper row can grow,
        // and may grow until the upper row keeps one tenth only if it can grow itself. E.g. rows
        // 0..99 and 100..199 with both free give (0, 198).
        return (upperFree ? low.MinTenths : low.MaxTenths, lowerFree ? high.MaxTenths - 1 : low.MaxTenths);
    }

    /// <summary>Moves one temperature boundary, repaying the rows' shares.</summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> MoveTemperatureBoundary(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape, int boundary, int newLowerMaxTenths)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // The range is computed first, so a bad boundary index throws even when the grid is
        // unusable.
        var (floor, ceiling) = TemperatureBoundaryRange(shape, boundary);
        if (!IsUsableGrid(rules, shape)) return rules;
        var old = shape.Rows[boundary].MaxTenths;
        var moved = Math.Clamp(newLowerMaxTenths, floor, ceiling);
        if (moved == old) return rules;
        var edit = new OutdoorEdit(rules);
        // Mappings that end at the old boundary move their end, and mappings that start just after
        // it move their start. E.g. moving 99 to 120 turns 0..99 into 0..120 and 100..199 into
        // 121..199. Mappings spanning the seam are left alone.
        foreach (var index in GridRuleIndexes(shape))
        {
            var rect = Rect.Of(rules[index]);
            if (rect.MaxT == old) edit.Set(index, WithRect(rules[index], rect with { MaxT = moved }));
            else if (rect.MinT == old + 1) edit.Set(index, WithRect(rules[index], rect with { MinT = moved + 1 }));
        }
        // If the ordering check fails, the original list is returned.
        return edit.Build() ?? rules;
    }

    /// <summary>
    /// Seat counterpart of TemperatureBoundaryRange: boundary b lies between column b and b + 1,
    /// and the left column's top seat gets the same freedom rules, walked across every row.
    /// </summary>
    public static (int MinSeats, int MaxSeats) SeatBoundaryRange(HvacOutdoorShape shape, int boundary)
    {
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Kind != HvacOutdoorShapeKind.Grid || boundary < 0 || boundary >= shape.Columns.Count - 1)
            throw new ArgumentOutOfRangeException(nameof(boundary), boundary, "No seat boundary at this position.");
        var left = shape.Columns[boundary];
        var right = shape.Columns[boundary + 1];
        var (leftFree, rightFree) = BoundaryFreedom(shape, shape.Rows.Count,
            row => CellAt(shape, row, boundary).Cell,
            row => CellAt(shape, row, boundary + 1).Cell);
        // E.g. columns 0..4 and 5..9 with both sides free give (0, 8), so each column keeps at
        // least one seat.
        return (rightFree ? left.MinSeats : left.MaxSeats, leftFree ? right.MaxSeats - 1 : left.MaxSeats);
    }

    /// <summary>Moves one seat boundary, repaying the columns' shares.</summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> MoveSeatBoundary(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape, int boundary, int newLeftMaxSeats)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // As with temperature, the range call throws on a bad boundary before the grid is checked.
        var (floor, ceiling) = SeatBoundaryRange(shape, boundary);
        if (!IsUsableGrid(rules, shape)) return rules;
        var old = shape.Columns[boundary].MaxSeats;
        var moved = Math.Clamp(newLeftMaxSeats, floor, ceiling);
        if (moved == old) return rules;
        var edit = new OutdoorEdit(rules);
        // Mappings ending at the old seat boundary take the new end, and mappings starting just
        // after it take new end + 1; the result goes through the same ordering check.
        foreach (var index in GridRuleIndexes(shape))
        {
            var rect = Rect.Of(rules[index]);
            if (rect.MaxS == old) edit.Set(index, WithRect(rules[index], rect with { MaxS = moved }));
            else if (rect.MinS == old + 1) edit.Set(index, WithRect(rules[index], rect with { MinS = moved + 1 }));
        }
        return edit.Build() ?? rules;
    }

    /// <summary>Splits one temperature row in two across every mapping spanning it; unchanged at eight rows, out of range, or ungrid.</summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> SplitOutdoorRow(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape, int row, int atTenths)
    {
        // An unusable grid returns the list before the row index is checked, so a bad row only
        // throws on a usable grid.
        if (!IsUsableGrid(rules, shape)) return rules;
        if (row < 0 || row >= shape.Rows.Count) throw new ArgumentOutOfRangeException(nameof(row), row, "Row is outside the grid.");
        var bounds = shape.Rows[row];
        // At most eight rows are allowed. The split tenth must be above the row's minimum and no
        // higher than its maximum, so both parts are non-empty: MinTenths..at - 1 and
        // at..MaxTenths.
        if (shape.Rows.Count >= 8 || atTenths <= bounds.MinTenths || atTenths > bounds.MaxTenths) return rules;
        var edit = new OutdoorEdit(rules);
        foreach (var index in GridRuleIndexes(shape))
        {
            var rect = Rect.Of(rules[index]);
            // Only mappings that span the whole row are cut, including mappings that span several
            // rows; the lower part keeps its id and the upper part gets a new id descending from
            // the original.
            if (rect.MinT > bounds.MinTenths || rect.MaxT < bounds.MaxTenths) continue;
            edit.Set(index, WithRect(rules[index], rect with { MaxT = atTenths - 1 }));
            edit.Add(WithRect(rules[index] with { RuleId = edit.NewId() }, rect with { MinT = atTenths }), rules[index]);
        }
        return edit.Build() ?? rules;
    }

    /// <summary>Splits one seat column in two across every mapping spanning it; unchanged at eight columns, out of range, or ungrid.</summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> SplitOutdoorColumn(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape, int column, int atSeats)
    {
        // The column counterpart checks the grid first and the column index second, in the same
        // order as SplitOutdoorRow.
        if (!IsUsableGrid(rules, shape)) return rules;
        if (column < 0 || column >= shape.Columns.Count) throw new ArgumentOutOfRangeException(nameof(column), column, "Column is outside the grid.");
        var bounds = shape.Columns[column];
        // At most eight columns are allowed. E.g. column 0..9 split at 5 becomes 0..4 and 5..9; a
        // split at 0 or 10 is ignored.
        if (shape.Columns.Count >= 8 || atSeats <= bounds.MinSeats || atSeats > bounds.MaxSeats) return rules;
        var edit = new OutdoorEdit(rules);
        foreach (var index in GridRuleIndexes(shape))
        {
            var rect = Rect.Of(rules[index]);
            // Every mapping spanning the whole column is cut at the split seat, mirroring the row
            // case.
            if (rect.MinS > bounds.MinSeats || rect.MaxS < bounds.MaxSeats) continue;
            edit.Set(index, WithRect(rules[index], rect with { MaxS = atSeats - 1 }));
            edit.Add(WithRect(rules[index] with { RuleId = edit.NewId() }, rect with { MinS = atSeats }), rules[index]);
        }
        return edit.Build() ?? rules;
    }

    /// <summary>The tile indexes that would vanish merging the last row into its neighbor (empty unless grid with ≥ 2 rows).</summary>
    public static IReadOnlyList<int> MergeLastRowDrops(HvacOutdoorShape shape)
    {
        // Returns positions in shape.Tiles, not rule indexes: the tiles that start in the last
        // row, which are exactly the ones MergeLastRow removes.
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Kind != HvacOutdoorShapeKind.Grid || shape.Rows.Count < 2) return Array.Empty<int>();
        var last = shape.Rows.Count - 1;
        return Enumerable.Range(0, shape.Tiles.Count).Where(tile => shape.Tiles[tile].Row == last).ToList();
    }

    /// <summary>Merges the last row into its neighbor; leaves out-of-range or ungrid states unchanged.</summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> MergeLastRow(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape)
    {
        // Needs a usable grid with at least two rows; otherwise the list is returned unchanged.
        if (!IsUsableGrid(rules, shape) || shape.Rows.Count < 2) return rules;
        var last = shape.Rows.Count - 1;
        // The last row's top tenth becomes the new top for tiles that currently end in the row
        // below it.
        var lower = shape.Rows[last].MaxTenths;
        var edit = new OutdoorEdit(rules);
        // Tiles that start in the last row are removed, and tiles ending in the second-to-last row
        // are stretched over it. Tiles already spanning into the last row and legacy mappings are
        // left alone.
        foreach (var tile in shape.Tiles)
        {
            if (tile.Row == last) edit.Remove(tile.RuleIndex);
            else if (tile.Row + tile.RowSpan - 1 == last - 1)
                edit.Set(tile.RuleIndex, WithRect(rules[tile.RuleIndex], Rect.Of(rules[tile.RuleIndex]) with { MaxT = lower }));
        }
        return edit.Build() ?? rules;
    }

    /// <summary>The tile indexes that would vanish merging the last column into its neighbor.</summary>
    public static IReadOnlyList<int> MergeLastColumnDrops(HvacOutdoorShape shape)
    {
        // Returns positions in shape.Tiles for tiles starting in the last column; these match
        // MergeLastColumn's removals.
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Kind != HvacOutdoorShapeKind.Grid || shape.Columns.Count < 2) return Array.Empty<int>();
        var last = shape.Columns.Count - 1;
        return Enumerable.Range(0, shape.Tiles.Count).Where(tile => shape.Tiles[tile].Column == last).ToList();
    }

    /// <summary>
    /// Column counterpart of MergeLastRow: tiles starting in the last column are removed, and tiles
    /// ending one column earlier are widened to the last column's top seat.
    /// </summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> MergeLastColumn(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape)
    {
        if (!IsUsableGrid(rules, shape) || shape.Columns.Count < 2) return rules;
        var last = shape.Columns.Count - 1;
        var narrow = shape.Columns[last].MaxSeats;
        var edit = new OutdoorEdit(rules);
        foreach (var tile in shape.Tiles)
        {
            if (tile.Column == last) edit.Remove(tile.RuleIndex);
            else if (tile.Column + tile.ColumnSpan - 1 == last - 1)
                edit.Set(tile.RuleIndex, WithRect(rules[tile.RuleIndex], Rect.Of(rules[tile.RuleIndex]) with { MaxS = narrow }));
        }
        return edit.Build() ?? rules;
    }

    /// <summary>
    /// Re-joins an isolated cell's pieces once they are back to the exact content the old mapping had:
    /// two adjacent pieces of the same origin (ids reported by the isolate step and not yet saved) with the
    /// same content that form one rectangle become one mapping again, keeping the original id where one
    /// of them still carries it. Nothing else joins.
    /// </summary>
    public static IReadOnlyList<IotClimateOutdoorRuleSnapshot> RejoinSessionPieces(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules,
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> savedRules,
        IReadOnlyDictionary<string, string> pieceOrigins)
    {
        // Ids are trimmed and compared case-insensitively throughout, matching how OutdoorEdit
        // tracks ids.
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(savedRules);
        ArgumentNullException.ThrowIfNull(pieceOrigins);
        // Any piece whose id appears among the saved rules is treated as settled and never
        // rejoined.
        var saved = new HashSet<string>(savedRules.Where(rule => rule is not null)
            .Select(rule => (rule.RuleId ?? string.Empty).Trim()), StringComparer.OrdinalIgnoreCase);
        var pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pieceId, origin) in pieceOrigins)
        {
            var piece = (pieceId ?? string.Empty).Trim();
            var source = (origin ?? string.Empty).Trim();
            // Entries with a blank piece id or a blank origin are skipped.
            if (piece.Length > 0 && source.Length > 0 && !saved.Contains(piece)) pending[piece] = source;
        }
        // With nothing pending, the same instance is returned.
        if (pending.Count == 0) return rules;
        var current = rules;
        bool again;
        // Scans all ordered pairs and restarts after the first successful join, because the join
        // re-sorts the list and shifts indexes. It ends after a full pass with no join; each join
        // removes a mapping, so the number of passes is bounded.
        do
        {
            again = false;
            for (var i = 0; i < current.Count && !again; i++)
            {
                for (var j = 0; j < current.Count && !again; j++)
                {
                    var joined = TryRejoin(current, i, j, pending);
                    if (joined is not null)
                    {
                        current = joined;
                        again = true;
                    }
                }
            }
        } while (again);
        return current;
    }

    private static IReadOnlyList<IotClimateOutdoorRuleSnapshot>? TryRejoin(
        IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, int first, int second,
        Dictionary<string, string> origins)
    {
        // Tries to join the mapping at second onto the mapping at first, returning the edited list
        // or null.
        if (first == second) return null;
        var a = rules[first];
        var b = rules[second];
        // A mapping counts as pending when its trimmed id is an unsaved piece; at least one of the
        // two must be.
        var aPending = origins.TryGetValue((a.RuleId ?? string.Empty).Trim(), out var aSource);
        var bPending = origins.TryGetValue((b.RuleId ?? string.Empty).Trim(), out var bSource);
        if (!aPending && !bPending) return null;
        // Each side is keyed by its pending origin, or by its own id when not pending. So a piece
        // joins a sibling piece or the mapping that still carries the origin id, and nothing else.
        if (!string.Equals(aPending ? aSource : (a.RuleId ?? string.Empty).Trim(),
                bPending ? bSource : (b.RuleId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            return null;
        // Content must match exactly; ids and rectangles are not compared here.
        if (!SameContent(a, b)) return null;
        var ra = Rect.Of(a);
        var rb = Rect.Of(b);
        // Joins side by side when the temperature bands match and b's seats start right after a's,
        // or stacked when the seat bands match and b's tenths start right after a's. Only
        // a-before-b is tested; the swapped pair is tried when the loops reach it.
        Rect? joined = ra.MinT == rb.MinT && ra.MaxT == rb.MaxT && ra.MaxS + 1 == rb.MinS
            ? ra with { MaxS = rb.MaxS }
            : ra.MinS == rb.MinS && ra.MaxS == rb.MaxS && ra.MaxT + 1 == rb.MinT
                ? ra with { MaxT = rb.MaxT }
                : null;
        if (joined is null) return null;
        // When only a is pending, b holds the origin id and survives, so the original id is kept;
        // otherwise the mapping at first survives.
        var survivor = aPending && !bPending ? second : first;
        var removed = survivor == first ? second : first;
        var edit = new OutdoorEdit(rules);
        // The removed mapping is added as a further origin of the survivor, so the ordering check
        // covers the overlaps of both.
        edit.Set(survivor, WithRect(rules[survivor], joined.Value), rules[removed]);
        edit.Remove(removed);
        return edit.Build();
    }

    /// <summary>
    /// Compares only the settings a mapping applies, not its id or rectangle.
    /// </summary>
    private static bool SameContent(IotClimateOutdoorRuleSnapshot a, IotClimateOutdoorRuleSnapshot b) =>
        a.SeatLinkedUnitCount == b.SeatLinkedUnitCount
        && a.TargetTemperature == b.TargetTemperature
        && string.Equals(a.AirMode, b.AirMode, StringComparison.Ordinal)
        && string.Equals(a.FanMode, b.FanMode, StringComparison.Ordinal);

    /// <summary>
    /// Looks a record up by identity rather than value equality, so the exact instance added to an
    /// edit is found after sorting.
    /// </summary>
    private static int IndexOfReference(IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, IotClimateOutdoorRuleSnapshot rule)
    {
        for (var i = 0; i < rules.Count; i++) if (ReferenceEquals(rules[i], rule)) return i;
        return -1;
    }

    /// <summary>
    /// Builds a prefix plus a 32-digit hex GUID and retries while it clashes with an existing id.
    /// Existing ids are trimmed, compared ignoring case, and null ids are skipped.
    /// </summary>
    private static string NewRuleId(string prefix, IEnumerable<string> existing)
    {
        ArgumentNullException.ThrowIfNull(existing);
        var used = new HashSet<string>(existing.Where(id => id is not null).Select(id => id.Trim()),
            StringComparer.OrdinalIgnoreCase);
        string candidate;
        do
        {
            candidate = prefix + Guid.NewGuid().ToString("N");
        } while (used.Contains(candidate));
        return candidate;
    }

    /// <summary>
    /// Unlike RequiredTarget, this throws on a non-finite value instead of substituting a default.
    /// </summary>
    private static double TargetArgument(double value, string parameterName)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(parameterName, value, "Target temperature must be a number.");
        return Math.Round(Math.Clamp(value, 16.0, 32.0), 1);
    }

    /// <summary>
    /// E.g. NaN or 0 gives 24.0, 40 gives 32.0, and 18.26 gives 18.3.
    /// </summary>
    internal static double RequiredTarget(double value) =>
        double.IsFinite(value) && value > 0.0 ? Math.Round(Math.Clamp(value, 16.0, 32.0), 1) : 24.0;

    /// <summary>
    /// A null separator array splits on any whitespace; e.g. "  Low   fan " becomes "Low fan"
    /// before the length cut.
    /// </summary>
    internal static string ShortText(string? value, int maxLength)
    {
        var text = string.Join(' ', (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length > maxLength ? text.Substring(0, maxLength) : text;
    }

    /// <summary>The number of learned profiles with samples for exactly one seat band.</summary>
    public static int LearnedProfilesFor(IReadOnlyList<IotClimateLearningProfileSnapshot>? profiles, int minSeats, int maxSeats) =>
        profiles is null
            ? 0
            : profiles.Count(profile =>
                profile is not null && profile.SampleCount > 0
                && profile.MinOccupiedSeats == minSeats && profile.MaxOccupiedSeats == maxSeats);

    /// <summary>
    /// Shared guard for every indexed edit: it throws ArgumentNullException or
    /// ArgumentOutOfRangeException instead of returning unchanged.
    /// </summary>
    private static T At<T>(IReadOnlyList<T> rules, int index)
    {
        ArgumentNullException.ThrowIfNull(rules);
        if (index < 0 || index >= rules.Count)
            throw new ArgumentOutOfRangeException(nameof(index), index, "Rule index is outside the list.");
        return rules[index];
    }

    /// <summary>
    /// Returns the same instance when the record is unchanged; otherwise the copy is re-sorted so
    /// every indoor result has the same order.
    /// </summary>
    private static IReadOnlyList<IotClimateIndoorRuleSnapshot> ReplaceIndoor(
        IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index, IotClimateIndoorRuleSnapshot next)
    {
        if (ReferenceEquals(rules[index], next)) return rules;
        var edited = rules.ToList();
        edited[index] = next;
        return SortIndoor(edited);
    }

    /// <summary>
    /// OrderBy is a stable sort, so bands that share a first seat keep their relative order.
    /// </summary>
    private static List<IotClimateIndoorRuleSnapshot> SortIndoor(IEnumerable<IotClimateIndoorRuleSnapshot> rules) =>
        rules.OrderBy(rule => rule.MinOccupiedSeats).ToList();

    /// <summary>The index of the band that follows <paramref name="index"/> by value, if any.</summary>
    private static int NextIndoor(IReadOnlyList<IotClimateIndoorRuleSnapshot> rules, int index)
    {
        // Among bands starting above this band's top seat, picks the one with the lowest start.
        // Overlapping and earlier bands are ignored, and -1 means there is none. E.g. for 0..10
        // with others 20..30 and 11..19, the band 11..19 is chosen.
        var seam = rules[index].MaxOccupiedSeats;
        var next = -1;
        for (var other = 0; other < rules.Count; other++)
        {
            if (other == index || rules[other].MinOccupiedSeats <= seam) continue;
            if (next < 0 || rules[other].MinOccupiedSeats < rules[next].MinOccupiedSeats) next = other;
        }
        return next;
    }

    /// <summary>Whether any two bands overlap.</summary>
    private static bool HasIndoorOverlap(IReadOnlyList<IotClimateIndoorRuleSnapshot> rules) =>
        IotClimateRuleCoverage.IndoorOverlaps(rules).Count > 0;

    /// <summary>
    /// Returns the last seat of the lower part, or null when the band cannot split.
    /// </summary>
    private static int? IndoorSplitPoint(IotClimateIndoorRuleSnapshot rule)
    {
        var first = rule.MinOccupiedSeats;
        var last = rule.MaxOccupiedSeats;
        // A single-seat band, or one whose top is below its bottom, has no split point.
        if (first >= last) return null;
        // Finite bands split at the midpoint, rounding down; unlimited bands split
        // UnlimitedSplitSpan seats above their start.
        var at = last >= MaximumSeats ? first + UnlimitedSplitSpan : first + (last - first) / 2;
        // The split must stay below the top. E.g. 0..1 splits at 0, while 9990..9999 would split
        // at 10009 and therefore cannot split.
        return at < last ? at : null;
    }

    /// <summary>
    /// Converts the rectangle's tenths back to temperatures and keeps the mapping's id and
    /// settings.
    /// </summary>
    private static IotClimateOutdoorRuleSnapshot WithRect(IotClimateOutdoorRuleSnapshot rule, Rect rect) =>
        rule with
        {
            MinTemperature = IotClimateRuleShape.FromTenths(rect.MinT),
            MaxTemperature = IotClimateRuleShape.FromTenths(rect.MaxT),
            MinOccupiedSeats = rect.MinS,
            MaxOccupiedSeats = rect.MaxS,
        };

    /// <summary>The stepwise difference rule \ cell: at most four rectangles whose union is exactly rule \ cell.</summary>
    private static List<Rect> Carve(Rect rule, Rect cell)
    {
        // The pieces do not overlap: the colder and hotter blocks span the rule's full seat range,
        // while the side columns cover only the cell's temperature rows. pieces[0] is the first
        // block present in that order. E.g. rule T 0..299 S 0..9 minus cell T 100..199 S 0..4
        // gives colder 0..99×0..9, more-seat 100..199×5..9 and hotter 200..299×0..9.
        var pieces = new List<Rect>();
        if (rule.MinT < cell.MinT) pieces.Add(rule with { MaxT = cell.MinT - 1 });                    // colder block
        if (rule.MinS < cell.MinS) pieces.Add(new Rect(cell.MinT, cell.MaxT, rule.MinS, cell.MinS - 1)); // fewer-seat column
        if (cell.MaxS < rule.MaxS) pieces.Add(new Rect(cell.MinT, cell.MaxT, cell.MaxS + 1, rule.MaxS)); // more-seat column
        if (cell.MaxT < rule.MaxT) pieces.Add(rule with { MinT = cell.MaxT + 1 });                    // hotter block
        return pieces;
    }

    /// <summary>
    /// A grid is usable only when every rule is accounted for by a tile or a legacy index, every
    /// tile lies inside the grid, and each tile's rule rectangle equals the rows and columns it
    /// spans. Any mismatch refuses the edit instead of indexing wrongly.
    /// </summary>
    private static bool IsUsableGrid(IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules, HvacOutdoorShape shape)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Kind != HvacOutdoorShapeKind.Grid || shape.Tiles.Count + shape.LegacyRuleIndexes.Count != rules.Count)
            return false;
        foreach (var tile in shape.Tiles)
        {
            if (tile is null || tile.RuleIndex < 0 || tile.RuleIndex >= rules.Count
                || tile.Row < 0 || tile.RowSpan < 1 || tile.Row + tile.RowSpan > shape.Rows.Count
                || tile.Column < 0 || tile.ColumnSpan < 1 || tile.Column + tile.ColumnSpan > shape.Columns.Count)
                return false;
            // The expected rectangle runs from the first spanned row's minimum to the last spanned
            // row's maximum, and likewise for columns.
            var expected = new Rect(shape.Rows[tile.Row].MinTenths, shape.Rows[tile.Row + tile.RowSpan - 1].MaxTenths,
                shape.Columns[tile.Column].MinSeats, shape.Columns[tile.Column + tile.ColumnSpan - 1].MaxSeats);
            if (Rect.Of(rules[tile.RuleIndex]) != expected) return false;
        }
        return shape.LegacyRuleIndexes.All(index => index >= 0 && index < rules.Count);
    }

    /// <summary>The world rectangle of one shape cell and the cell itself, range-checked against the grid.</summary>
    private static (HvacOutdoorCell Cell, Rect Area) CellAt(HvacOutdoorShape shape, int row, int column)
    {
        // Out-of-range positions throw, and so does a position the shape has no cell for.
        if (row < 0 || row >= shape.Rows.Count)
            throw new ArgumentOutOfRangeException(nameof(row), row, "Row is outside the grid.");
        if (column < 0 || column >= shape.Columns.Count)
            throw new ArgumentOutOfRangeException(nameof(column), column, "Column is outside the grid.");
        var cell = shape.Cells.FirstOrDefault(item => item is not null && item.Row == row && item.Column == column)
                   ?? throw new ArgumentOutOfRangeException(nameof(row), row, "The shape has no cell at this position.");
        // The area covers exactly one row and one column, even when the cell's tile spans more.
        return (cell, new Rect(shape.Rows[row].MinTenths, shape.Rows[row].MaxTenths,
            shape.Columns[column].MinSeats, shape.Columns[column].MaxSeats));
    }

    /// <summary>
    /// The covering mapping of a cell, refusing vacant cells and ungrid states; reports the cell's
    /// world rectangle too.
    /// </summary>
    private static bool TryCoveredCell(IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules,
        HvacOutdoorShape shape, int row, int column, out int ruleIndex, out Rect area)
    {
        // The out values are preset so a false return carries no index and an empty area.
        ruleIndex = -1;
        area = default;
        if (!IsUsableGrid(rules, shape)) return false;
        HvacOutdoorCell cell;
        (cell, area) = CellAt(shape, row, column);
        // Only Covered cells with a valid tile index qualify; blank and legacy cells are refused.
        if (cell.State != HvacOutdoorCellState.Covered || cell.TileIndex is null
            || cell.TileIndex < 0 || cell.TileIndex >= shape.Tiles.Count) return false;
        var rect = Rect.Of(rules[shape.Tiles[cell.TileIndex.Value].RuleIndex]);
        // The cell must lie inside its mapping's rectangle, which guarantees that Carve gets a
        // contained cell.
        if (area.MinT < rect.MinT || area.MaxT > rect.MaxT || area.MinS < rect.MinS || area.MaxS > rect.MaxS) return false;
        ruleIndex = shape.Tiles[cell.TileIndex.Value].RuleIndex;
        return true;
    }

    /// <summary>The distinct rules painting a grid shape.</summary>
    private static IEnumerable<int> GridRuleIndexes(HvacOutdoorShape shape) =>
        shape.Tiles.Select(tile => tile.RuleIndex).Distinct();

    /// <summary>Whether each side of a boundary may grow: a side is blocked where its covered cell faces a
    /// legacy partial cell on the other side.</summary>
    private static (bool FirstCanGrow, bool SecondCanGrow) BoundaryFreedom(
        HvacOutdoorShape shape, int count, Func<int, HvacOutdoorCell> first, Func<int, HvacOutdoorCell> second)
    {
        // Both sides start free. Blank cells never block, and only a covered cell facing a
        // legacy-partial cell across the seam blocks its own side from growing.
        var firstCanGrow = true;
        var secondCanGrow = true;
        for (var index = 0; index < count; index++)
        {
            var a = first(index);
            var b = second(index);
            if (a.State == HvacOutdoorCellState.Covered && b.State == HvacOutdoorCellState.Covered
                && a.TileIndex == b.TileIndex) continue;             // same mapping on both sides: no seam
            if (a.State == HvacOutdoorCellState.Covered && b.State == HvacOutdoorCellState.LegacyPartial)
                firstCanGrow = false;
            if (b.State == HvacOutdoorCellState.Covered && a.State == HvacOutdoorCellState.LegacyPartial)
                secondCanGrow = false;
        }
        return (firstCanGrow, secondCanGrow);
    }

    // ---------------- local helpers ----------------

    /// <summary>An axis-aligned inclusive block in tenths × occupied seats.</summary>
    private readonly record struct Rect(int MinT, int MaxT, int MinS, int MaxS)
    {
        /// <summary>
        /// Temperatures are converted to tenths so that grid rows and mapping bounds compare as
        /// integers.
        /// </summary>
        public static Rect Of(IotClimateOutdoorRuleSnapshot rule) =>
            new(IotClimateRuleShape.ToTenths(rule.MinTemperature), IotClimateRuleShape.ToTenths(rule.MaxTemperature),
                rule.MinOccupiedSeats, rule.MaxOccupiedSeats);

        /// <summary>
        /// Inclusive on both axes, so rectangles that share an edge tenth or seat count as
        /// overlapping.
        /// </summary>
        public bool Intersects(Rect other) =>
            MinT <= other.MaxT && other.MinT <= MaxT && MinS <= other.MaxS && other.MinS <= MaxS;
    }

    /// <summary>Collects slot edits and added mappings; the outcome is validated against the original mappings' overlap order.</summary>
    private sealed class OutdoorEdit
    {
        /// <summary>
        /// The original list, returned as is when the built result matches it element by element.
        /// </summary>
        private readonly IReadOnlyList<IotClimateOutdoorRuleSnapshot> _before;
        /// <summary>
        /// One slot per original mapping in original order; null marks a removed mapping.
        /// </summary>
        private readonly IotClimateOutdoorRuleSnapshot?[] _slots;
        /// <summary>
        /// Each slot starts descending from its own original mapping; Set can add more origins.
        /// </summary>
        private readonly IotClimateOutdoorRuleSnapshot[][] _slotOrigins;   // mappings a rebuilt slot descends from
        /// <summary>
        /// All existing ids, trimmed and case-insensitive, so NewId never reuses one.
        /// </summary>
        private readonly HashSet<string> _ids;
        /// <summary>
        /// Mappings added by the edit, each with the originals it descends from; an empty origin
        /// list means it has no precedent.
        /// </summary>
        private readonly List<(IotClimateOutdoorRuleSnapshot Rule, IotClimateOutdoorRuleSnapshot[] Origins)> _added = new();

        public OutdoorEdit(IReadOnlyList<IotClimateOutdoorRuleSnapshot> before)
        {
            _before = before;
            _slots = before.Select(rule => (IotClimateOutdoorRuleSnapshot?)rule).ToArray();
            _slotOrigins = before.Select(rule => new[] { rule }).ToArray();
            _ids = new HashSet<string>(before.Select(rule => (rule.RuleId ?? string.Empty).Trim()), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Replaces a slot; <paramref name="alsoFrom"/> adds a further mapping it descends from.</summary>
        public void Set(int index, IotClimateOutdoorRuleSnapshot rule, IotClimateOutdoorRuleSnapshot? alsoFrom = null)
        {
            // The slot keeps its existing origins; alsoFrom widens them, as when two mappings are
            // joined.
            _slots[index] = rule;
            if (alsoFrom is not null)
                _slotOrigins[index] = _slotOrigins[index].Concat(new[] { alsoFrom }).ToArray();
        }

        /// <summary>
        /// Removing only nulls the slot, so later Set and Remove calls in the same edit still use
        /// the original indexes.
        /// </summary>
        public void Remove(int index) => _slots[index] = null;

        /// <summary>
        /// The params array becomes the added mapping's ancestry; passing none leaves it without
        /// origins.
        /// </summary>
        public void Add(IotClimateOutdoorRuleSnapshot rule, params IotClimateOutdoorRuleSnapshot[] origins) =>
            _added.Add((rule, origins));

        public string NewId()
        {
            // Registering the id right away keeps two NewId calls in one edit from returning the
            // same value.
            var id = NewOutdoorRuleId(_ids);
            _ids.Add(id);
            return id;
        }

        public IReadOnlyList<IotClimateOutdoorRuleSnapshot>? Build()
        {
            var origins = new Dictionary<IotClimateOutdoorRuleSnapshot, IotClimateOutdoorRuleSnapshot[]>(
                ReferenceEqualityComparer.Instance);
            var rules = new List<IotClimateOutdoorRuleSnapshot>();
            // Surviving slots come first and added mappings follow, each paired with its ancestry
            // by reference.
            for (var i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] is not { } rule) continue;
                rules.Add(rule);
                origins[rule] = _slotOrigins[i];
            }
            foreach (var (rule, ancestry) in _added)
            {
                rules.Add(rule);
                origins[rule] = ancestry;
            }
            // An empty result counts as a refusal, so callers fall back to the original list.
            if (rules.Count == 0) return null;
            var sorted = rules.OrderBy(rule => rule.MinTemperature).ThenBy(rule => rule.MinOccupiedSeats).ToList();
            // Value equality of the records, compared position by position, detects an edit that
            // changed nothing and returns the original instance.
            if (sorted.Count == _before.Count && sorted.Zip(_before).All(pair => Equals(pair.First, pair.Second)))
                return _before;                                      // no change: keep the original instance
            if (!KeepsEngineOrder(_before, sorted, origins)) return null;
            return sorted;
        }

        /// <summary>
        /// For every overlapping pair after the edit, some overlapping pair of the mappings they descend from
        /// must exist, and every such pair must order as the edited pair does now.
        /// </summary>
        private static bool KeepsEngineOrder(IReadOnlyList<IotClimateOutdoorRuleSnapshot> before,
            IReadOnlyList<IotClimateOutdoorRuleSnapshot> after,
            Dictionary<IotClimateOutdoorRuleSnapshot, IotClimateOutdoorRuleSnapshot[]> origins)
        {
            // For each overlapping pair after the edit, every overlapping pair among their
            // distinct origins must prefer the same side, and at least one such pair must exist.
            // E.g. a piece of A overlapping B passes only if A overlapped B and the A–B winner
            // matches the piece–B winner.
            var beforeOrder = Order(before);
            var afterOrder = Order(after);
            var rects = after.Select(Rect.Of).ToArray();
            for (var a = 0; a < after.Count; a++)
                for (var b = a + 1; b < after.Count; b++)
                {
                    if (!rects[a].Intersects(rects[b])) continue;
                    var now = Prefers(after[a], after[b], afterOrder);
                    var crossed = false;
                    foreach (var x in origins[after[a]])
                        foreach (var y in origins[after[b]])
                        {
                            // Two pieces of one mapping share that origin, and a mapping is not
                            // compared with itself.
                            if (ReferenceEquals(x, y)) continue;     // one saved mapping cannot precede itself
                            if (!Rect.Of(x).Intersects(Rect.Of(y))) continue;
                            crossed = true;
                            if (Prefers(x, y, beforeOrder) != now) return false;
                        }
                    // A new overlap with no overlapping origins is rejected.
                    if (!crossed) return false;
                }
            return true;
        }

        /// <summary>A narrower temperature band (then a narrower seat band) wins an overlap; ties keep the earlier rule.</summary>
        private static bool Prefers(IotClimateOutdoorRuleSnapshot a, IotClimateOutdoorRuleSnapshot b,
            Dictionary<IotClimateOutdoorRuleSnapshot, int> order)
        {
            // Spans are compared on the stored temperatures; a narrower temperature span wins,
            // then a narrower seat span, and exact ties go to the lower list position.
            var temperature = (a.MaxTemperature - a.MinTemperature).CompareTo(b.MaxTemperature - b.MinTemperature);
            if (temperature != 0) return temperature < 0;
            var seats = (a.MaxOccupiedSeats - a.MinOccupiedSeats).CompareTo(b.MaxOccupiedSeats - b.MinOccupiedSeats);
            return seats == 0 ? order[a] < order[b] : seats < 0;
        }

        /// <summary>
        /// Positions are keyed by reference; TryAdd keeps the first position if the same instance
        /// appears twice.
        /// </summary>
        private static Dictionary<IotClimateOutdoorRuleSnapshot, int> Order(IReadOnlyList<IotClimateOutdoorRuleSnapshot> rules)
        {
            var order = new Dictionary<IotClimateOutdoorRuleSnapshot, int>(ReferenceEqualityComparer.Instance);
            for (var i = 0; i < rules.Count; i++) order.TryAdd(rules[i], i);
            return order;
        }
    }
}

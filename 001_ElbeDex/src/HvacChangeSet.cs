/*
 * Turns a workspace draft into a sorted list of change groups, each holding before and after
 * values for one store and target. Compute collects groups from four sources: AC seat mappings, RF
 * widget seats, RF remote profiles and climate settings. Seat sets are normalized by SortSeats
 * before they are compared. RF profile differences come from RfRemoteProfilePatch and are expanded
 * into one change per field or button. Climate settings are walked by reflection, with the weather
 * fields folded into one change and id-keyed lists compared item by item. Values are written as
 * JSON with the shared JsonOptions, so a difference is a difference in JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace ElbeDex;

/// <summary>
/// Derives the changes held in a workspace draft and leaves out assigned things that were changed
/// back. It compares against <see cref="HvacWorkspaceDraft.Baseline"/>. It never talks to the database.
/// </summary>
public static class HvacChangeSet
{
    /// <summary>Field keys for climate changes that are one whole value rather than a set.</summary>
    internal const string ClimateFieldPrefix = "climate.";

    /// <summary>Field keys for per-target sets, matching the audit log's <c>field_key</c>.</summary>
    internal const string AcSeatsField = "ac.seats";

    /// <summary>
    /// The configured flag of a widget is reported under the separate literal key
    /// "rfwidget.configured", not under this key.
    /// </summary>
    internal const string RfWidgetSeatsField = "rfwidget.seats";
    /// <summary>
    /// This is not a property name. Every weather location property is reported together under this
    /// one key.
    /// </summary>
    public const string WeatherLocationField = ClimateFieldPrefix + "WeatherLocation";
    /// <summary>
    /// Built with nameof, so renaming a snapshot property also changes the field key these changes
    /// carry.
    /// </summary>
    public const string ConditionControlDevicesField = ClimateFieldPrefix + nameof(IotClimateAutomationSettingsSnapshot.ConditionControlDevices);
    public const string DevicesField = ClimateFieldPrefix + nameof(IotClimateAutomationSettingsSnapshot.Devices);
    public const string IndoorRulesField = ClimateFieldPrefix + nameof(IotClimateAutomationSettingsSnapshot.IndoorRules);
    public const string OutdoorRulesField = ClimateFieldPrefix + nameof(IotClimateAutomationSettingsSnapshot.OutdoorRules);

    /// <summary>
    /// The changes the draft holds against <see cref="HvacWorkspaceDraft.Baseline"/>, grouped by
    /// store and target and ordered by store, then target. Empty when the draft holds
    /// nothing that differs from the baseline, including a change changed back to the value it had.
    /// Throws <see cref="ArgumentNullException"/> when <paramref name="draft"/> is null.
    /// </summary>
    public static IReadOnlyList<HvacChangeGroup> Compute(HvacWorkspaceDraft draft)
    {
        // A null draft throws before any group is built.
        ArgumentNullException.ThrowIfNull(draft);

        var groups = new List<HvacChangeGroup>();
        // AC seats use the generic set comparison, with the baseline mapping on one side and the
        // edited mapping on the other.
        groups.AddRange(ComputeSeatGroups(HvacStore.AcSeatMapping, AcSeatsField, draft.BaselineAcSeatMappings, draft.AcSeatMappings));
        groups.AddRange(ComputeRfWidgetSeatGroups(draft));
        groups.AddRange(ComputeRfProfileGroups(draft));
        // Climate yields at most one group, and its target is the empty string.
        var climateGroup = ComputeClimateGroup(draft);
        if (climateGroup is not null)
        {
            groups.Add(climateGroup);
        }

        // Sorts by the numeric value of the store, then by target ignoring case, then by ordinal
        // target as a tie-break. For example, "A1" and "a1" are equal ignoring case, and the
        // ordinal pass puts "A1" first because 'A' (0x41) sorts before 'a' (0x61).
        return groups
            .OrderBy(group => (int)group.Store)
            .ThenBy(group => group.Target, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Target, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Visits only the widgets present in the draft's RfWidgetSeats, so a baseline widget the draft
    /// never touched produces nothing.
    /// </summary>
    private static IEnumerable<HvacChangeGroup> ComputeRfWidgetSeatGroups(HvacWorkspaceDraft draft)
    {
        foreach (var pair in draft.RfWidgetSeats.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Finds the baseline widget by id, ignoring case. When none matches, the baseline
            // counts as no seats and not configured.
            var widget = (draft.Baseline.SeatContext?.RfWidgets ?? [])
                .FirstOrDefault(w => w is not null && string.Equals(w.WidgetId, pair.Key, StringComparison.OrdinalIgnoreCase));
            // Reads the draft's configured flag for this widget. It is false when the widget has
            // no entry.
            var baselineConfigured = draft.RfWidgetSeatMappingConfigured.GetValueOrDefault(pair.Key);
            var seatsUnchanged = HvacSeatMappingPatch.SameRfSeats(widget?.SeatNumbers, pair.Value);
            // A widget is skipped only when both its seats and its configured flag match the
            // baseline.
            if (seatsUnchanged && (widget?.SeatMappingConfigured ?? false) == baselineConfigured)
            {
                continue;
            }

            // With equal seats the flag must be what differs, so one flag change is reported.
            // Otherwise a seat change carries the sorted, normalized baseline seats against the
            // sorted edited seats, and any flag difference goes unreported.
            var change = seatsUnchanged
                ? new HvacChange(
                    HvacStore.RfWidgetSeats,
                    pair.Key,
                    "rfwidget.configured",
                    Serialize(widget?.SeatMappingConfigured ?? false),
                    Serialize(baselineConfigured))
                : new HvacChange(
                    HvacStore.RfWidgetSeats,
                    pair.Key,
                    RfWidgetSeatsField,
                    Serialize(SortSeats(RfRemoteDefaults.NormalizeMappedSeatNumbers(widget?.SeatNumbers))),
                    Serialize(SortSeats(pair.Value)));
            // Each changed widget gets a group of its own with a single change.
            yield return new HvacChangeGroup(HvacStore.RfWidgetSeats, pair.Key, [change]);
        }
    }

    /// <summary>
    /// Compares the seat list of each target in either dictionary. A target missing on one side
    /// counts as having no seats there.
    /// </summary>
    private static IEnumerable<HvacChangeGroup> ComputeSeatGroups(
        HvacStore store,
        string fieldKey,
        IReadOnlyDictionary<string, IReadOnlyList<string>> saved,
        IReadOnlyDictionary<string, IReadOnlyList<string>> edited)
    {
        // The target set ignores case, so keys that differ only in case merge into one target,
        // keeping the casing seen first (from the baseline).
        var targets = new HashSet<string>(saved.Keys, StringComparer.OrdinalIgnoreCase);
        targets.UnionWith(edited.Keys);
        // Targets are ordered ignoring case, then ordinally, which keeps the output stable for
        // keys that differ only in case.
        foreach (var target in targets.OrderBy(target => target, StringComparer.OrdinalIgnoreCase).ThenBy(target => target, StringComparer.Ordinal))
        {
            // SortSeats trims, drops blanks and removes duplicates. So [" 3", "3", "", "1"] and
            // ["1", "3"] both become ["1", "3"] and compare equal.
            var baseline = SortSeats(saved.TryGetValue(target, out var s) ? s : Array.Empty<string>());
            var current = SortSeats(edited.TryGetValue(target, out var c) ? c : Array.Empty<string>());
            // Both lists are already sorted, so an element-by-element comparison that ignores case
            // is enough.
            if (!Enumerable.SequenceEqual(baseline, current, StringComparer.OrdinalIgnoreCase))
            {
                yield return new HvacChangeGroup(store, target, [
                    new HvacChange(store, target, fieldKey, Serialize(baseline), Serialize(current))
                ]);
            }
        }
    }

    /// <summary>
    /// Produces one group per baseline profile whose edited version differs from it.
    /// </summary>
    private static IEnumerable<HvacChangeGroup> ComputeRfProfileGroups(HvacWorkspaceDraft draft)
    {
        // When the draft holds no RF profiles, no profile groups are produced at all.
        if (!draft.HasRfProfiles)
        {
            yield break;
        }

        // Only baseline profiles are visited, ordered by normalized id. A profile that exists only
        // in the draft produces no group here.
        foreach (var baselineProfile in draft.BaselineRfProfiles.OrderBy(
                     profile => RfRemoteProfilePatch.NormalizeId(profile.ProfileId),
                     StringComparer.OrdinalIgnoreCase)
                     .ThenBy(profile => RfRemoteProfilePatch.NormalizeId(profile.ProfileId), StringComparer.Ordinal))
        {
            var profileId = RfRemoteProfilePatch.NormalizeId(baselineProfile.ProfileId);
            // The draft is looked up by normalized id. A baseline profile with no draft
            // counterpart is skipped.
            if (!draft.RfProfiles.TryGetValue(profileId, out var currentProfile))
            {
                continue;
            }

            // The patch decides what differs. An empty patch means the profile is unchanged.
            var patch = RfRemoteProfilePatch.Create(baselineProfile, currentProfile);
            if (patch.IsEmpty)
            {
                continue;
            }

            yield return new HvacChangeGroup(HvacStore.RfProfile, profileId, DescribeRfPatch(profileId, baselineProfile, patch));
        }
    }

    /// <summary>
    /// Describes what a publish will change in a remote profile, one change per field and button,
    /// with the saved value before and the edited value after.
    /// </summary>
    private static List<HvacChange> DescribeRfPatch(
        string profileId,
        RfRemoteProfileSnapshot saved,
        RfRemoteProfilePatch patch)
    {
        // Changes come out in a fixed order: profile fields, then edited buttons, then added
        // buttons, then removed buttons.
        var changes = new List<HvacChange>();
        // The helper fixes the store to RfProfile and the target to this profile id.
        void Add(string fieldKey, string before, string after)
        {
            changes.Add(new HvacChange(HvacStore.RfProfile, profileId, fieldKey, before, after));
        }

        // A non-null patch field means the field changed. The before value goes through the same
        // normalization, so both sides are shown in the same form.
        if (patch.Name is not null)
        {
            Add("rf.Name", RfRemoteProfilePatch.NormalizeName(saved.Name), patch.Name);
        }

        if (patch.Mode is not null)
        {
            Add("rf.Mode", RfRemoteProfilePatch.NormalizeMode(saved.Mode), patch.Mode);
        }

        if (patch.BoardId is not null)
        {
            Add("rf.BoardId", RfRemoteProfilePatch.NormalizeBoardId(saved.BoardId), patch.BoardId);
        }

        // Fan automation is signalled by a flag rather than by null, because null is itself a
        // valid edited value (no automation). Both sides are normalized before they are
        // serialized.
        if (patch.FanTemperatureChanged)
        {
            Add(
                "rf.FanTemperatureAutomation",
                Serialize(saved.FanTemperatureAutomation is null ? null : RfFanTemperaturePlanner.Normalize(saved.FanTemperatureAutomation)),
                Serialize(patch.FanTemperatureAutomation is null ? null : RfFanTemperaturePlanner.Normalize(patch.FanTemperatureAutomation)));
        }

        // Saved buttons are indexed by normalized id, ignoring case. TryAdd keeps the first button
        // when two share an id.
        var savedButtons = new Dictionary<string, RfRemoteButtonSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var button in RfRemoteProfilePatch.UniqueButtons(saved.Buttons))
        {
            savedButtons.TryAdd(RfRemoteProfilePatch.NormalizeId(button.ButtonId), button);
        }

        // A button with no saved counterpart gets a null savedButton, and its before values come
        // from normalizing null.
        foreach (var edited in patch.Buttons)
        {
            savedButtons.TryGetValue(edited.ButtonId, out var savedButton);
            if (edited.Label is not null)
            {
                Add(
                    RfRemoteProfilePatch.ButtonFieldKey(edited.ButtonId, "Label"),
                    RfRemoteProfilePatch.NormalizeLabel(savedButton?.Label),
                    edited.Label);
            }

            // Only a button with a batch number set in the patch is reported. The cast to int?
            // makes a missing saved button serialize as null.
            if (edited.BatchControlNumber is { } number)
            {
                Add(
                    RfRemoteProfilePatch.ButtonFieldKey(edited.ButtonId, "BatchControlNumber"),
                    Serialize((int?)savedButton?.BatchControlNumber),
                    Serialize(number));
            }

            if (edited.OccupancyCondition is not null)
            {
                Add(
                    RfRemoteProfilePatch.ButtonFieldKey(edited.ButtonId, "OccupancyCondition"),
                    RfRemoteProfilePatch.NormalizeOccupancyCondition(savedButton?.OccupancyCondition),
                    edited.OccupancyCondition);
            }

            if (edited.GuestSeatControlAction is not null)
            {
                Add(
                    RfRemoteProfilePatch.ButtonFieldKey(edited.ButtonId, nameof(RfRemoteButtonSnapshot.GuestSeatControlAction)),
                    RfGuestSeatControlActions.Normalize(savedButton?.GuestSeatControlAction),
                    edited.GuestSeatControlAction);
            }
        }

        // An added button has an empty before value and its label as the after value.
        foreach (var added in patch.AddedButtons)
        {
            Add(
                RfRemoteProfilePatch.ButtonFieldKey(added.ButtonId, "added"),
                string.Empty,
                added.Label);
        }

        // A removed button shows its saved label as before and an empty string as after. The label
        // is null-normalized when the id is not among the saved buttons.
        foreach (var removedId in patch.RemovedButtonIds)
        {
            savedButtons.TryGetValue(removedId, out var removed);
            Add(
                RfRemoteProfilePatch.ButtonFieldKey(removedId, "removed"),
                RfRemoteProfilePatch.NormalizeLabel(removed?.Label),
                string.Empty);
        }

        return changes;
    }

    /// <summary>
    /// Compares the climate settings the draft holds with the baseline they were read
    /// against, once each. Returns null when nothing differs.
    /// </summary>
    private static HvacChangeGroup? ComputeClimateGroup(HvacWorkspaceDraft draft)
    {
        // The baseline climate is normalized once, and that result is reused for every property
        // comparison below.
        var saved = IotClimateAutomationDefaults.Normalize(draft.Baseline.Climate);
        // When the draft still points at the baseline object, the normalized baseline is reused.
        // The reference check that follows then ends the work at once.
        var edited = ReferenceEquals(draft.Climate, draft.Baseline.Climate)
            ? saved
            : IotClimateAutomationDefaults.Normalize(draft.Climate);
        // Only this reference check returns early. Any other pair is compared property by
        // property, and may still produce no changes.
        if (ReferenceEquals(saved, edited))
        {
            return null;
        }

        var changes = new List<HvacChange>();
        // The weather location is reported once, at the place of the first weather property in
        // ClimateProperties order. Every later weather property is passed over.
        var weatherAdded = false;
        foreach (var property in ClimateProperties)
        {
            if (WeatherProperties.Contains(property))
            {
                if (!weatherAdded)
                {
                    weatherAdded = true;
                    // Whole-value climate fields use an empty target. Per-item lists use the item
                    // id as the target instead.
                    AddIfDifferent(changes, string.Empty, WeatherLocationField, SerializeWeather(saved), SerializeWeather(edited));
                }

                continue;
            }

            switch (property.Name)
            {
                // Command temperatures are compared through ForComparison, not through their raw
                // values.
                case nameof(IotClimateAutomationSettingsSnapshot.CommandTemperatures):
                    AddIfDifferent(
                        changes, string.Empty, ClimateFieldPrefix + property.Name,
                        Serialize(IotClimateCommandTemperatures.ForComparison(saved.CommandTemperatures)),
                        Serialize(IotClimateCommandTemperatures.ForComparison(edited.CommandTemperatures)));
                    break;

                case nameof(IotClimateAutomationSettingsSnapshot.ConditionControlDevices):
                    // Devices have no sort key, so their changes are ordered by device id alone.
                    AddPerIdChanges(
                        changes,
                        ConditionControlDevicesField, saved.ConditionControlDevices, edited.ConditionControlDevices,
                        device => device.DeviceId, null);
                    break;

                case nameof(IotClimateAutomationSettingsSnapshot.Devices):
                    AddPerIdChanges(changes, DevicesField, saved.Devices, edited.Devices, device => device.DeviceId, null);
                    break;

                case nameof(IotClimateAutomationSettingsSnapshot.IndoorRules):
                    // Indoor rules are ordered by minimum and then maximum occupied seats, passed
                    // through the tuple's Temperature and Seats slots.
                    AddRuleChanges(
                        changes,
                        IndoorRulesField, saved.IndoorRules, edited.IndoorRules,
                        rule => rule.RuleId, rule => ((double)rule.MinOccupiedSeats, (double)rule.MaxOccupiedSeats));
                    break;

                case nameof(IotClimateAutomationSettingsSnapshot.OutdoorRules):
                    // Outdoor rules are ordered by minimum temperature, then minimum occupied
                    // seats.
                    AddRuleChanges(
                        changes,
                        OutdoorRulesField, saved.OutdoorRules, edited.OutdoorRules,
                        rule => rule.RuleId, rule => (rule.MinTemperature, (double)rule.MinOccupiedSeats));
                    break;

                default:
                    // Any other property is serialized with its declared type, so a property added
                    // to the snapshot is compared without a new case here.
                    AddIfDifferent(
                        changes, string.Empty, ClimateFieldPrefix + property.Name,
                        Serialize(property.GetValue(saved), property.PropertyType),
                        Serialize(property.GetValue(edited), property.PropertyType));
                    break;
            }
        }

        // An empty change list yields null, so Compute adds no climate group.
        return changes.Count == 0 ? null : new HvacChangeGroup(HvacStore.Climate, string.Empty, changes);
    }

    /// <summary>Rules are compared one at a time when their ids are unique, falling back to the whole list otherwise.</summary>
    private static void AddRuleChanges<TRule>(
        List<HvacChange> changes,
        string fieldKey,
        IReadOnlyList<TRule> before,
        IReadOnlyList<TRule> after,
        Func<TRule, string> idOf,
        Func<TRule, (double Temperature, double Seats)>? sortKey)
        where TRule : class
    {
        // With duplicate ids, matching by id would keep only the first item of each id and hide
        // the rest. The whole list is therefore compared as one change with an empty target.
        if (HasDuplicateIds(before, idOf) || HasDuplicateIds(after, idOf))
        {
            AddIfDifferent(changes, string.Empty, fieldKey, Serialize(before), Serialize(after));
            return;
        }

        AddPerIdChanges(changes, fieldKey, before, after, idOf, sortKey);
    }

    private static bool HasDuplicateIds<TItem>(IReadOnlyList<TItem> items, Func<TItem, string> idOf)
        where TItem : class
    {
        // Ids are trimmed and compared ignoring case, so "R1" and " r1 " count as duplicates. A
        // null id counts as empty, so two rules without an id are duplicates too. Null items are
        // ignored.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items ?? Array.Empty<TItem>())
        {
            if (item is not null && !ids.Add((idOf(item) ?? string.Empty).Trim()))
            {
                return true;
            }
        }

        return false;
    }

    private static void AddPerIdChanges<TItem>(
        List<HvacChange> changes,
        string fieldKey,
        IReadOnlyList<TItem> before,
        IReadOnlyList<TItem> after,
        Func<TItem, string> idOf,
        Func<TItem, (double Temperature, double Seats)>? sortKey)
        where TItem : class
    {
        // IndexById drops items whose id is blank, so such items never appear as changes.
        var savedById = IndexById(before, idOf);
        var editedById = IndexById(after, idOf);
        var ids = new HashSet<string>(savedById.Keys, StringComparer.OrdinalIgnoreCase);
        ids.UnionWith(editedById.Keys);

        // Each id gets a row, and either side is null when the item exists on only one side.
        var rows = ids.Select(id => (Id: id, Saved: savedById.GetValueOrDefault(id), Edited: editedById.GetValueOrDefault(id))).ToList();
        // Without a sort key every row gets the key 0, so only the id ordering below decides.
        // OrderBy is still needed so that ThenBy can be chained.
        IOrderedEnumerable<(string Id, TItem? Saved, TItem? Edited)> ordered = sortKey is null
            ? rows.OrderBy(_ => 0)
            : rows.OrderBy(row => sortKey(row.Edited ?? row.Saved!).Temperature).ThenBy(row => sortKey(row.Edited ?? row.Saved!).Seats);
        foreach (var (id, savedItem, editedItem) in ordered
                     .ThenBy(row => row.Id, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(row => row.Id, StringComparer.Ordinal))
        {
            // A missing side serializes as an empty string, so a new item shows an empty before
            // value and a removed item an empty after value.
            AddIfDifferent(
                changes, id, fieldKey,
                savedItem is null ? string.Empty : Serialize(savedItem),
                editedItem is null ? string.Empty : Serialize(editedItem));
        }
    }

    private static Dictionary<string, TItem> IndexById<TItem>(IReadOnlyList<TItem> items, Func<TItem, string> idOf)
        where TItem : class
    {
        var indexed = new Dictionary<string, TItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items ?? Array.Empty<TItem>())
        {
            // A null item gets an empty id and is left out together with items whose id is blank.
            var id = item is null ? string.Empty : idOf(item);
            if (!string.IsNullOrWhiteSpace(id))
            {
                // When ids repeat, ignoring case, only the first item of that id is kept.
                indexed.TryAdd(id, item!);
            }
        }

        return indexed;
    }

    /// <summary>The weather location settings, compared together as one change.</summary>
    internal static IReadOnlyList<string> WeatherLocationProperties { get; } =
    [
        nameof(IotClimateAutomationSettingsSnapshot.WeatherLocationId),
        nameof(IotClimateAutomationSettingsSnapshot.WeatherSido),
        nameof(IotClimateAutomationSettingsSnapshot.WeatherSigungu),
        nameof(IotClimateAutomationSettingsSnapshot.WeatherEupmyeon),
        nameof(IotClimateAutomationSettingsSnapshot.WeatherLocationName),
        nameof(IotClimateAutomationSettingsSnapshot.WeatherNx),
        nameof(IotClimateAutomationSettingsSnapshot.WeatherNy),
    ];

    /// <summary>Bookkeeping the publish does not compare: its own version, its stamp and the learned data it never edits.</summary>
    private static readonly HashSet<string> ExcludedClimateProperties = new(StringComparer.Ordinal)
    {
        nameof(IotClimateAutomationSettingsSnapshot.Revision),
        nameof(IotClimateAutomationSettingsSnapshot.UpdatedAtUtc),
        nameof(IotClimateAutomationSettingsSnapshot.LearningProfiles),
    };

    /// <summary>Every climate setting the draft holds. A property added to the contract compares without further work.</summary>
    private static readonly PropertyInfo[] ClimateProperties = typeof(IotClimateAutomationSettingsSnapshot)
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(property => property.CanRead && property.GetIndexParameters().Length == 0 && !ExcludedClimateProperties.Contains(property.Name))
        .OrderBy(property => property.MetadataToken)
        .ToArray();

    /// <summary>
    /// Keeps the metadata order of ClimateProperties. Static initializers run in the order they are
    /// written, so this field must stay below ClimateProperties, and that field below the exclusion
    /// set.
    /// </summary>
    private static readonly PropertyInfo[] WeatherProperties =
        ClimateProperties.Where(property => WeatherLocationProperties.Contains(property.Name, StringComparer.Ordinal)).ToArray();

    /// <summary>The names of every climate property this compares.</summary>
    internal static IReadOnlyList<string> ClimateComparedProperties { get; } = ClimateProperties.Select(property => property.Name).ToArray();

    /// <summary>
    /// Serializes by the compile-time type T. Values held in an object dictionary are serialized by
    /// their runtime type.
    /// </summary>
    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);

    /// <summary>
    /// Used for reflected property values, so the declared property type controls how the value is
    /// written.
    /// </summary>
    private static string Serialize(object? value, Type type) => JsonSerializer.Serialize(value, type, JsonOptions);

    /// <summary>Serializes the weather location settings together, keyed by property name.</summary>
    private static string SerializeWeather(IotClimateAutomationSettingsSnapshot climate)
    {
        // The dictionary is filled in WeatherProperties order, which keeps the JSON text the same
        // for equal values.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in WeatherProperties)
        {
            values[property.Name] = property.GetValue(climate);
        }

        return Serialize(values);
    }

    private static void AddIfDifferent(List<HvacChange> changes, string target, string fieldKey, string before, string after)
    {
        // Ordinal comparison of the JSON text, so any difference in serialized form counts as a
        // change.
        if (!string.Equals(before, after, StringComparison.Ordinal))
        {
            changes.Add(new HvacChange(HvacStore.Climate, target, fieldKey, before, after));
        }
    }

    private static List<string> SortSeats(IEnumerable<string> seats)
    {
        // Numeric seats come first in numeric order, and non-numeric seats follow (they sort as
        // long.MaxValue), each group then ordered ignoring case and then ordinally. For example,
        // ["10", " 2", "b", "A", "2"] becomes ["2", "10", "A", "b"].
        return seats
            .Where(seat => !string.IsNullOrWhiteSpace(seat))
            .Select(seat => seat.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(seat => long.TryParse(seat, out var number) ? number : long.MaxValue)
            .ThenBy(seat => seat, StringComparer.OrdinalIgnoreCase)
            .ThenBy(seat => seat, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Encoding all Unicode ranges leaves non-ASCII text unescaped in the JSON. Named
    /// floating-point literals let NaN and Infinity serialize as strings instead of throwing.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
}

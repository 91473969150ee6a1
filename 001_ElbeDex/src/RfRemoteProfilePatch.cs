/*
 * Computes a field-by-field diff between two snapshots of the same RF remote profile, then replays
 * it onto a newer snapshot and reports any concurrent edits. Create compares a baseline with an
 * edited copy. It records only the top-level fields that changed, plus per-button edits, additions
 * and removals, all keyed by trimmed, case-insensitive button IDs. ApplyTo does a three-way check
 * of each recorded change against that baseline and the latest snapshot. It returns either a
 * merged copy of the latest snapshot or the lists of conflicting fields and missing buttons. Both
 * passes share the same normalizers, so null, padding and case are treated identically. ApplyTo
 * compares against the baseline it is given, so it needs the same baseline that Create used.
 */
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// 저장 시점의 최신 원격 설정 위에 사용자가 바꾼 필드만 적용하기 위한 필드 단위 변경안입니다.
/// </summary>
public sealed record RfRemoteProfilePatch(
    string ProfileId,
    string? Name,
    string? Mode,
    string? BoardId,
    bool FanTemperatureChanged,
    RfFanTemperatureAutomationSnapshot? FanTemperatureAutomation,
    IReadOnlyList<RfRemoteButtonPatch>? Buttons,
    IReadOnlyList<RfRemoteButtonAddition>? AddedButtons,
    IReadOnlyList<string>? RemovedButtonIds)
{
    /// <summary>
    /// Keys reported in the conflict list. Top-level keys carry the "rf." prefix. The button keys
    /// are field suffixes that ButtonFieldKey combines with a button ID, and because they come from
    /// nameof, renaming a patch property changes the reported key.
    /// </summary>
    internal const string NameField = "rf.Name";
    internal const string ModeField = "rf.Mode";
    internal const string BoardIdField = "rf.BoardId";
    internal const string FanTemperatureField = "rf.FanTemperatureAutomation";
    internal const string ButtonLabelField = nameof(RfRemoteButtonPatch.Label);
    internal const string ButtonBatchControlNumberField = nameof(RfRemoteButtonPatch.BatchControlNumber);
    internal const string ButtonOccupancyConditionField = nameof(RfRemoteButtonPatch.OccupancyCondition);
    internal const string ButtonGuestSeatControlActionField = nameof(RfRemoteButtonPatch.GuestSeatControlAction);
    internal const string ButtonAddedField = "added";
    internal const string ButtonRemovedField = "removed";

    /// <summary>
    /// Null collections count as empty here. A name, mode or board ID of null means "unchanged",
    /// while an empty string is a real change, such as a cleared name.
    /// </summary>
    public bool IsEmpty =>
        Name == null
        && Mode == null
        && BoardId == null
        && !FanTemperatureChanged
        && (Buttons?.Count ?? 0) == 0
        && (AddedButtons?.Count ?? 0) == 0
        && (RemovedButtonIds?.Count ?? 0) == 0;

    public static RfRemoteProfilePatch Create(
        RfRemoteProfileSnapshot baseline,
        RfRemoteProfileSnapshot edited)
    {
        // Both snapshots must describe the same profile; the IDs are compared after trimming and
        // ignoring case, and a mismatch throws.
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(edited);

        var profileId = NormalizeId(baseline.ProfileId);
        if (!string.Equals(profileId, NormalizeId(edited.ProfileId), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("서로 다른 RF 리모콘끼리는 패치를 만들 수 없습니다.", nameof(edited));

        // Each top-level field becomes null when the normalized values match, otherwise it takes
        // the normalized edited value. For example, baseline " A " and edited "A" both trim to
        // "A", so no name change is recorded.
        var name = string.Equals(NormalizeName(baseline.Name), NormalizeName(edited.Name), StringComparison.Ordinal)
            ? null
            : NormalizeName(edited.Name);
        var mode = string.Equals(NormalizeMode(baseline.Mode), NormalizeMode(edited.Mode), StringComparison.Ordinal)
            ? null
            : NormalizeMode(edited.Mode);
        // Board IDs compare case-insensitively after NormalizeBoardId, so any two IDs that
        // RfBoardIds.IsUsb accepts count as equal because both become "usb-local".
        var boardId = BoardIdEquals(baseline.BoardId, edited.BoardId)
            ? null
            : NormalizeBoardId(edited.BoardId);
        // The fan automation is stored whole when it changes. Clearing it (non-null baseline, null
        // edited) gives a true flag with a null value, which is why a separate flag is needed
        // instead of testing the value for null.
        var fanTemperatureChanged = !FanTemperatureEquals(
            baseline.FanTemperatureAutomation,
            edited.FanTemperatureAutomation);

        // Blank and duplicate button IDs are dropped before diffing, and the first occurrence of
        // an ID wins.
        var baselineButtons = UniqueButtons(baseline.Buttons);
        var editedButtons = UniqueButtons(edited.Buttons);
        var baselineById = IndexButtons(baselineButtons);
        var editedById = IndexButtons(editedButtons);
        var buttonPatches = new List<RfRemoteButtonPatch>();
        var additions = new List<RfRemoteButtonAddition>();

        // Edited buttons are walked in their own order, so additions keep the order the user gave
        // them.
        foreach (var edit in editedButtons)
        {
            var buttonId = NormalizeId(edit.ButtonId);
            if (!baselineById.TryGetValue(buttonId, out var original))
            {
                // A button ID that is not in the baseline is recorded as an addition with all its
                // fields normalized.
                additions.Add(new RfRemoteButtonAddition(
                    buttonId,
                    NormalizeLabel(edit.Label),
                    edit.BatchControlNumber,
                    NormalizeOccupancyCondition(edit.OccupancyCondition),
                    RfGuestSeatControlActions.Normalize(edit.GuestSeatControlAction)));
                continue;
            }

            // The patch uses the baseline's spelling of the ID and is kept only if at least one of
            // the four tracked fields differs.
            var buttonPatch = CreateButtonPatch(NormalizeId(original.ButtonId), original, edit);
            if (buttonPatch != null)
                buttonPatches.Add(buttonPatch);
        }

        // A baseline ID that is absent from the edited set becomes a removal, listed in baseline
        // order.
        var removed = baselineButtons
            .Select(button => NormalizeId(button.ButtonId))
            .Where(buttonId => !editedById.ContainsKey(buttonId))
            .ToList();
        return new RfRemoteProfilePatch(
            profileId,
            name,
            mode,
            boardId,
            fanTemperatureChanged,
            fanTemperatureChanged ? edited.FanTemperatureAutomation : null,
            buttonPatches,
            additions,
            removed);
    }

    public RfRemoteProfilePatchResult ApplyTo(
        RfRemoteProfileSnapshot baseline,
        RfRemoteProfileSnapshot latest)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(latest);
        // ApplyTo is a three-way merge: baseline is what the patch was built from and latest is
        // what is stored now. A mismatched profile throws instead of reporting a conflict.
        if (!string.Equals(NormalizeId(ProfileId), NormalizeId(latest.ProfileId), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("패치와 다른 RF 리모콘에는 얹을 수 없습니다.", nameof(latest));

        var conflictFields = new List<string>();
        var missingButtonIds = new List<string>();
        // A field conflicts only when latest has moved away from baseline and also differs from
        // the patch. For example, baseline "Fan", latest "Fan 2" and patch "Fan 3" conflict, but
        // latest "Fan 3" does not.
        if (Name != null && IsConflict(
            NormalizeName(baseline.Name),
            NormalizeName(latest.Name),
            NormalizeName(Name),
            StringComparer.Ordinal))
            conflictFields.Add(NameField);
        if (Mode != null && IsConflict(
            NormalizeMode(baseline.Mode),
            NormalizeMode(latest.Mode),
            NormalizeMode(Mode),
            StringComparer.Ordinal))
            conflictFields.Add(ModeField);
        if (BoardId != null && IsConflict(
            NormalizeBoardId(baseline.BoardId),
            NormalizeBoardId(latest.BoardId),
            NormalizeBoardId(BoardId),
            StringComparer.OrdinalIgnoreCase))
            conflictFields.Add(BoardIdField);
        // Same three-way rule for the fan automation, using FanTemperatureEquals. An identical
        // concurrent change therefore is not a conflict.
        if (FanTemperatureChanged
            && !FanTemperatureEquals(baseline.FanTemperatureAutomation, latest.FanTemperatureAutomation)
            && !FanTemperatureEquals(latest.FanTemperatureAutomation, FanTemperatureAutomation))
            conflictFields.Add(FanTemperatureField);

        var baselineButtons = UniqueButtons(baseline.Buttons);
        var latestButtons = UniqueButtons(latest.Buttons);
        var baselineById = IndexButtons(baselineButtons);
        var latestById = IndexButtons(latestButtons);
        var buttonPatches = new Dictionary<string, RfRemoteButtonPatch>(StringComparer.OrdinalIgnoreCase);

        // Patches with blank or repeated IDs are skipped, and the first one wins. The dictionary
        // is reused later to apply the accepted patches.
        foreach (var buttonPatch in Buttons ?? Array.Empty<RfRemoteButtonPatch>())
        {
            var buttonId = NormalizeId(buttonPatch.ButtonId);
            if (string.IsNullOrWhiteSpace(buttonId) || !buttonPatches.TryAdd(buttonId, buttonPatch))
                continue;

            // A patched button that no longer exists in latest is reported as missing, not as a
            // conflict, and blocks the whole merge.
            if (!latestById.TryGetValue(buttonId, out var latestButton))
            {
                missingButtonIds.Add(buttonId);
                continue;
            }

            // If the baseline lacks this button, its value passes as null to IsConflict, so any
            // latest value that differs from the patch counts as a conflict.
            baselineById.TryGetValue(buttonId, out var baselineButton);
            if (buttonPatch.Label != null && IsConflict(
                baselineButton == null ? null : NormalizeLabel(baselineButton.Label),
                NormalizeLabel(latestButton.Label),
                NormalizeLabel(buttonPatch.Label),
                StringComparer.Ordinal))
                conflictFields.Add(ButtonFieldKey(buttonId, ButtonLabelField));

            // The batch number follows the same three-way rule but compares the integers directly.
            // With no baseline button, any latest value that differs from the patch conflicts.
            if (buttonPatch.BatchControlNumber is { } batchValue
                && latestButton.BatchControlNumber != batchValue
                && (baselineButton == null || latestButton.BatchControlNumber != baselineButton.BatchControlNumber))
                conflictFields.Add(ButtonFieldKey(buttonId, ButtonBatchControlNumberField));

            if (buttonPatch.OccupancyCondition != null && IsConflict(
                baselineButton == null ? null : NormalizeOccupancyCondition(baselineButton.OccupancyCondition),
                NormalizeOccupancyCondition(latestButton.OccupancyCondition),
                NormalizeOccupancyCondition(buttonPatch.OccupancyCondition),
                StringComparer.Ordinal))
                conflictFields.Add(ButtonFieldKey(buttonId, ButtonOccupancyConditionField));

            if (buttonPatch.GuestSeatControlAction != null && IsConflict(
                baselineButton == null
                    ? null
                    : RfGuestSeatControlActions.Normalize(baselineButton.GuestSeatControlAction),
                RfGuestSeatControlActions.Normalize(latestButton.GuestSeatControlAction),
                RfGuestSeatControlActions.Normalize(buttonPatch.GuestSeatControlAction),
                StringComparer.Ordinal))
                conflictFields.Add(ButtonFieldKey(buttonId, ButtonGuestSeatControlActionField));
        }

        // Additions whose ID already exists in latest are accepted only if every field matches,
        // for example when the same save is replayed. Additions not yet present are not checked
        // here and are appended later.
        foreach (var addition in AddedButtons ?? Array.Empty<RfRemoteButtonAddition>())
        {
            if (addition == null || !latestById.TryGetValue(NormalizeId(addition.ButtonId), out var latestButton))
                continue;
            if (!AdditionMatches(addition, latestButton))
                conflictFields.Add(ButtonFieldKey(NormalizeId(addition.ButtonId), ButtonAddedField));
        }

        // A removal of a button that is already gone from latest is silently satisfied. A button
        // absent from the baseline, or edited in any tracked field since the baseline, produces a
        // "removed" conflict instead of being deleted.
        var removedIds = new HashSet<string>(
            (RemovedButtonIds ?? Array.Empty<string>())
                .Select(NormalizeId)
                .Where(buttonId => !string.IsNullOrWhiteSpace(buttonId)),
            StringComparer.OrdinalIgnoreCase);
        foreach (var buttonId in removedIds)
        {
            if (!latestById.TryGetValue(buttonId, out var latestButton))
                continue;
            if (!baselineById.TryGetValue(buttonId, out var baselineButton)
                || CreateButtonPatch(buttonId, baselineButton, latestButton) != null)
                conflictFields.Add(ButtonFieldKey(buttonId, ButtonRemovedField));
        }

        // All-or-nothing: any conflict or missing button returns no snapshot, so nothing is partly
        // applied.
        if (conflictFields.Count > 0 || missingButtonIds.Count > 0)
            return new RfRemoteProfilePatchResult(null, conflictFields, missingButtonIds);

        var resultButtons = new List<RfRemoteButtonSnapshot>();
        // Walks the raw latest list so its order is kept, drops removed IDs, and copies patched
        // buttons with only their non-null patch fields replaced.
        foreach (var latestButton in latest.Buttons ?? new List<RfRemoteButtonSnapshot>())
        {
            if (latestButton == null)
                continue;
            var buttonId = NormalizeId(latestButton.ButtonId);
            if (removedIds.Contains(buttonId))
                continue;
            resultButtons.Add(buttonPatches.TryGetValue(buttonId, out var buttonPatch)
                ? latestButton with
                {
                    Label = buttonPatch.Label == null ? latestButton.Label : NormalizeLabel(buttonPatch.Label),
                    BatchControlNumber = buttonPatch.BatchControlNumber ?? latestButton.BatchControlNumber,
                    OccupancyCondition = buttonPatch.OccupancyCondition == null
                        ? latestButton.OccupancyCondition
                        : NormalizeOccupancyCondition(buttonPatch.OccupancyCondition),
                    GuestSeatControlAction = buttonPatch.GuestSeatControlAction == null
                        ? latestButton.GuestSeatControlAction
                        : RfGuestSeatControlActions.Normalize(buttonPatch.GuestSeatControlAction)
                }
                : latestButton);
        }

        // Appended buttons take Order values after the highest remaining one. For example, orders
        // 0, 1 and 5 give the new buttons 6, 7 and so on, and an empty list starts at 0.
        var nextOrder = resultButtons.Count == 0 ? 0 : resultButtons.Max(button => button.Order) + 1;
        var existingIds = new HashSet<string>(
            resultButtons.Select(button => NormalizeId(button.ButtonId)),
            StringComparer.OrdinalIgnoreCase);
        // Additions already in latest were validated above and are kept as they are. Blank or
        // repeated IDs are skipped, so each ID is appended at most once.
        foreach (var addition in AddedButtons ?? Array.Empty<RfRemoteButtonAddition>())
        {
            if (addition == null)
                continue;
            var buttonId = NormalizeId(addition.ButtonId);
            if (string.IsNullOrWhiteSpace(buttonId)
                || latestById.ContainsKey(buttonId)
                || !existingIds.Add(buttonId))
                continue;
            // The new snapshot takes the addition's four normalized fields, while its other
            // positional values are filled with empty or zero defaults.
            resultButtons.Add(new RfRemoteButtonSnapshot(
                buttonId,
                NormalizeLabel(addition.Label),
                string.Empty,
                nextOrder++,
                addition.BatchControlNumber,
                new List<string>(),
                NormalizeOccupancyCondition(addition.OccupancyCondition),
                false,
                0,
                RfGuestSeatControlActions.Normalize(addition.GuestSeatControlAction)));
        }

        // Only the patched top-level fields replace latest's values, and every other property of
        // latest carries over through the with copy.
        var merged = latest with
        {
            Name = Name == null ? latest.Name : NormalizeName(Name),
            Mode = Mode == null ? latest.Mode : NormalizeMode(Mode),
            BoardId = BoardId == null ? latest.BoardId : NormalizeBoardId(BoardId),
            FanTemperatureAutomation = FanTemperatureChanged ? FanTemperatureAutomation : latest.FanTemperatureAutomation,
            Buttons = resultButtons
        };
        return new RfRemoteProfilePatchResult(merged, Array.Empty<string>(), Array.Empty<string>());
    }

    /// <summary>
    /// For example, ButtonFieldKey("b1", ButtonLabelField) gives "rf.button.b1.Label".
    /// </summary>
    internal static string ButtonFieldKey(string buttonId, string field) =>
        "rf.button." + buttonId + "." + field;

    /// <summary>
    /// Compares all four tracked fields after the same normalization that Create applied to the
    /// addition.
    /// </summary>
    internal static bool AdditionMatches(
        RfRemoteButtonAddition addition,
        RfRemoteButtonSnapshot actual) =>
        NormalizeLabel(addition.Label) == NormalizeLabel(actual.Label)
        && addition.BatchControlNumber == actual.BatchControlNumber
        && NormalizeOccupancyCondition(addition.OccupancyCondition)
           == NormalizeOccupancyCondition(actual.OccupancyCondition)
        && RfGuestSeatControlActions.Normalize(addition.GuestSeatControlAction)
           == RfGuestSeatControlActions.Normalize(actual.GuestSeatControlAction);

    internal static string NormalizeId(string? value) => (value ?? string.Empty).Trim();
    internal static string NormalizeName(string? value) => (value ?? string.Empty).Trim();
    internal static string NormalizeLabel(string? value) => (value ?? string.Empty).Trim();
    internal static string NormalizeMode(string? value) => RfRemoteModes.Normalize(value);

    internal static string NormalizeBoardId(string? value) =>
        RfBoardIds.IsUsb(value) ? "usb-local" : value!.Trim();

    internal static bool BoardIdEquals(string? left, string? right) =>
        string.Equals(NormalizeBoardId(left), NormalizeBoardId(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or null conditions become an empty string before RfSeatOccupancyConditions is
    /// consulted, so they all compare equal.
    /// </summary>
    internal static string NormalizeOccupancyCondition(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : RfSeatOccupancyConditions.Normalize(value);

    internal static bool FanTemperatureEquals(
        RfFanTemperatureAutomationSnapshot? left,
        RfFanTemperatureAutomationSnapshot? right)
    {
        // Two nulls are equal and a single null is unequal. Otherwise both sides are compared
        // after RfFanTemperaturePlanner.Normalize.
        if (left == null || right == null)
            return left == null && right == null;
        return RfFanTemperaturePlanner.Normalize(left) == RfFanTemperaturePlanner.Normalize(right);
    }

    /// <summary>
    /// Skips null entries and blank IDs and keeps the first button for each case-insensitive
    /// trimmed ID, preserving input order.
    /// </summary>
    internal static List<RfRemoteButtonSnapshot> UniqueButtons(IEnumerable<RfRemoteButtonSnapshot>? buttons)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<RfRemoteButtonSnapshot>();
        foreach (var button in buttons ?? Array.Empty<RfRemoteButtonSnapshot>())
        {
            if (button == null) continue;
            var id = NormalizeId(button.ButtonId);
            if (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
                unique.Add(button);
        }
        return unique;
    }

    /// <summary>
    /// Builds a lookup keyed by normalized ID. TryAdd keeps the first button for an ID, which
    /// matches UniqueButtons' rule.
    /// </summary>
    private static Dictionary<string, RfRemoteButtonSnapshot> IndexButtons(
        IEnumerable<RfRemoteButtonSnapshot> uniqueButtons)
    {
        var result = new Dictionary<string, RfRemoteButtonSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var button in uniqueButtons)
            result.TryAdd(NormalizeId(button.ButtonId), button);
        return result;
    }

    /// <summary>
    /// Each field is null when unchanged and holds the normalized edited value otherwise. The
    /// method returns null when nothing differs. ApplyTo also uses it to test whether a button was
    /// edited after the baseline.
    /// </summary>
    private static RfRemoteButtonPatch? CreateButtonPatch(
        string buttonId,
        RfRemoteButtonSnapshot original,
        RfRemoteButtonSnapshot edited)
    {
        var label = string.Equals(NormalizeLabel(original.Label), NormalizeLabel(edited.Label), StringComparison.Ordinal)
            ? null
            : NormalizeLabel(edited.Label);
        int? batch = original.BatchControlNumber != edited.BatchControlNumber
            ? edited.BatchControlNumber
            : null;
        var occupancy = string.Equals(
            NormalizeOccupancyCondition(original.OccupancyCondition),
            NormalizeOccupancyCondition(edited.OccupancyCondition),
            StringComparison.Ordinal)
            ? null
            : NormalizeOccupancyCondition(edited.OccupancyCondition);
        var guestAction = string.Equals(
            RfGuestSeatControlActions.Normalize(original.GuestSeatControlAction),
            RfGuestSeatControlActions.Normalize(edited.GuestSeatControlAction),
            StringComparison.Ordinal)
            ? null
            : RfGuestSeatControlActions.Normalize(edited.GuestSeatControlAction);
        return label == null && batch == null && occupancy == null && guestAction == null
            ? null
            : new RfRemoteButtonPatch(buttonId, label, batch, occupancy, guestAction);
    }

    /// <summary>
    /// True only when latest differs from both the baseline and the patch value, under the given
    /// comparer.
    /// </summary>
    private static bool IsConflict(
        string? baselineValue,
        string latestValue,
        string patchValue,
        StringComparer comparer) =>
        !comparer.Equals(latestValue, baselineValue) && !comparer.Equals(latestValue, patchValue);
}

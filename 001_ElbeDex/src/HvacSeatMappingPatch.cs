/*
 * Builds and checks seat-mapping edits for HVAC devices in two stores: AC placements in the IoT
 * integration settings, and RF-remote widgets inside a board layout's overlay JSON. Each TryPatch
 * method takes the latest stored snapshot and a request carrying the baseline the caller saw. It
 * returns false when the stored state no longer matches that baseline, and sets alreadyApplied
 * when the target seats are already present. Otherwise it yields a candidate snapshot with the new
 * seats. The Verify methods compare a saved result with the request, so callers can patch, save
 * and then confirm.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed record HvacRfWidgetSeatRequest(HvacRfWidgetInfo Baseline, IReadOnlyList<string> SeatNumbers,
    bool SeatMappingConfigured = true);
public sealed record HvacAcSeatMappingResult(HvacApplyOutcome Outcome, string Code,
    IotIntegrationSettingsSnapshot? Saved = null);
public sealed record HvacRfWidgetSeatResult(HvacApplyOutcome Outcome, string Code,
    HvacRfWidgetInfo? Saved = null);
public sealed record HvacSeatMappingsSnapshot(IotIntegrationSettingsSnapshot Integration,
    HvacSeatContext SeatContext);

public static class HvacSeatMappingPatch
{
    public const string Conflict = "seats.conflict";
    public const string AccessDenied = "seats.access-denied";
    public const string Failed = "seats.failed";
    public const string Unconfirmed = "seats.unconfirmed";

    /// <summary>
    /// Null counts as empty. Unlike SameRfSeats there is no sort here, so two lists match only if
    /// normalization yields the same sequence in the same order.
    /// </summary>
    public static bool SameSeats(IEnumerable<string>? first, IEnumerable<string>? second) =>
        IotIntegrationDefaults.NormalizeMappedSeatNumbers(first ?? Array.Empty<string>()).SequenceEqual(
            IotIntegrationDefaults.NormalizeMappedSeatNumbers(second ?? Array.Empty<string>()), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both sides are sorted after normalization, so order is ignored: ["B2","A1"] equals
    /// ["a1","b2"] when normalization leaves those values unchanged.
    /// </summary>
    public static bool SameRfSeats(IEnumerable<string>? first, IEnumerable<string>? second) =>
        RfRemoteDefaults.NormalizeMappedSeatNumbers(first).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).SequenceEqual(
            RfRemoteDefaults.NormalizeMappedSeatNumbers(second).OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

    public static bool TryPatchAc(
        IotIntegrationSettingsSnapshot latest,
        HvacAcSeatMappingRequest request,
        out IotIntegrationSettingsSnapshot candidate,
        out bool alreadyApplied)
    {
        candidate = latest;
        alreadyApplied = false;
        var baseline = Placements(request.Baseline, request.DeviceId);
        var current = Placements(latest, request.DeviceId);
        // With no seat-mappable placement for this device on either side, there is nothing to
        // patch.
        if (baseline.Count == 0 || current.Count == 0) return false;
        // The two placement sets must match exactly as sorted "id, separator, kind" keys. The
        // separator keeps id "ab" with kind "c" distinct from id "a" with kind "bc". Any added,
        // removed or re-kinded placement fails here.
        if (!baseline.Select(p => p.PlacementId + "\u001F" + p.DeviceKind)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .SequenceEqual(current.Select(p => p.PlacementId + "\u001F" + p.DeviceKind)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase)) return false;
        var desired = IotIntegrationDefaults.NormalizeMappedSeatNumbers(request.SeatNumbers);
        // current is non-empty at this point, so All is true only if every placement already holds
        // the desired seats. In that case the result is success with the candidate left unchanged.
        alreadyApplied = current.All(p => SameSeats(p.MappedSeatNumbers, desired));
        if (alreadyApplied) return true;
        // The seats flattened across all placements must equal those in the baseline. A difference
        // means someone changed them after the baseline was taken, so the patch is refused.
        if (!SameSeats(baseline.SelectMany(p => p.MappedSeatNumbers ?? new List<string>()),
                current.SelectMany(p => p.MappedSeatNumbers ?? new List<string>()))) return false;
        // Uses the same device-id and kind filter as Placements, so only the placements checked
        // above are rewritten. Each one gets its own copy of the desired list.
        candidate = latest with
        {
            DevicePlacements = (latest.DevicePlacements ?? new List<IotDevicePlacementSnapshot>()).Select(p =>
                string.Equals(p.DeviceId.Trim(), request.DeviceId.Trim(), StringComparison.OrdinalIgnoreCase)
                    && IotDeviceKinds.SupportsSeatMapping(p.DeviceKind)
                    ? p with { MappedSeatNumbers = desired.ToList() }
                    : p).ToList(),
            IrSeatMappingAware = true
        };
        return true;
    }

    public static bool VerifyAc(IotIntegrationSettingsSnapshot saved, HvacAcSeatMappingRequest request)
    {
        var current = Placements(saved, request.DeviceId);
        // An empty placement list counts as not verified.
        return current.Count > 0 && current.All(p => SameSeats(p.MappedSeatNumbers, request.SeatNumbers));
    }

    /// <summary>
    /// Null entries are dropped. Device ids are compared trimmed and case-insensitively.
    /// </summary>
    private static List<IotDevicePlacementSnapshot> Placements(IotIntegrationSettingsSnapshot settings,
        string deviceId) => (settings.DevicePlacements ?? new List<IotDevicePlacementSnapshot>()).Where(p =>
        p is not null && IotDeviceKinds.SupportsSeatMapping(p.DeviceKind)
        && string.Equals(p.DeviceId.Trim(), deviceId.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    public static bool TryPatchRf(
        CounterBoardLayoutSnapshot latest,
        HvacRfWidgetSeatRequest request,
        out CounterBoardLayoutSnapshot candidate,
        out bool alreadyApplied)
    {
        candidate = latest; alreadyApplied = false;
        // root and widget are live nodes of one parsed tree. Editing widget below changes root,
        // which is then serialized into the candidate.
        if (!TryReadWidget(latest.LayoutOverlayJson, request.Baseline.WidgetId, out var root, out var widget)) return false;
        // Parses the JSON a second time to get a typed view. A read failure or a profile different
        // from the baseline rejects the patch.
        var current = ReadRfWidget(latest, request.Baseline.WidgetId);
        if (current is null || !string.Equals(current.ProfileId, request.Baseline.ProfileId,
                StringComparison.OrdinalIgnoreCase)) return false;
        alreadyApplied = SameRfSeats(current.SeatNumbers, request.SeatNumbers)
            && current.SeatMappingConfigured == request.SeatMappingConfigured;
        if (alreadyApplied) return true;
        // The stored seats or flag differ from the baseline, so this is treated as a concurrent
        // change.
        if (!SameRfSeats(current.SeatNumbers, request.Baseline.SeatNumbers)
            || current.SeatMappingConfigured != request.Baseline.SeatMappingConfigured) return false;
        Put(widget, "RfRemoteMappedSeatNumbers", new JsonArray(RfRemoteDefaults.NormalizeMappedSeatNumbers(request.SeatNumbers)
            .Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()));
        Put(widget, "RfRemoteSeatMappingConfigured", JsonValue.Create(request.SeatMappingConfigured)!);
        // The whole overlay is re-serialized from the edited tree.
        candidate = latest with { LayoutOverlayJson = root.ToJsonString() };
        return true;
    }

    public static HvacRfWidgetInfo? ReadRfWidget(CounterBoardLayoutSnapshot board, string widgetId)
    {
        try
        {
            // Type mismatches raised while reading values become null here, for example a seat
            // entry stored as a number.
            return TryReadWidget(board.LayoutOverlayJson, widgetId, out var _, out var widget) ? ReadInfo(widget) : null;
        }
        catch (InvalidOperationException) { return null; }
        catch (FormatException) { return null; }
    }

    public static bool VerifyRf(HvacRfWidgetInfo? saved, HvacRfWidgetSeatRequest request) =>
        saved is not null && string.Equals(saved.ProfileId, request.Baseline.ProfileId, StringComparison.OrdinalIgnoreCase)
        && SameRfSeats(saved.SeatNumbers, request.SeatNumbers)
        && saved.SeatMappingConfigured == request.SeatMappingConfigured;

    private static bool TryReadWidget(string? json, string id, out JsonObject root, out JsonObject widget)
    {
        root = null!; widget = null!;
        try
        {
            // Null or empty JSON makes Parse throw JsonException, which is caught below as false.
            if (JsonNode.Parse(json ?? string.Empty) is not JsonObject r || Get(r, "Widgets") is not JsonArray a) return false;
            var hits = a.OfType<JsonObject>().Where(w => string.Equals(Text(w, "WidgetId"), id.Trim(),
                StringComparison.OrdinalIgnoreCase)).ToList();
            // The trimmed id must match exactly one widget object of kind rf-remote. Duplicate ids
            // are rejected rather than guessed between.
            if (hits.Count != 1 || !string.Equals(Text(hits[0], "Kind"), "rf-remote",
                StringComparison.OrdinalIgnoreCase)) return false;
            root = r; widget = hits[0]; return true;
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static HvacRfWidgetInfo ReadInfo(JsonObject widget)
    {
        var array = Get(widget, "RfRemoteMappedSeatNumbers") as JsonArray;
        // Null array entries become empty strings before normalization.
        var seats = RfRemoteDefaults.NormalizeMappedSeatNumbers(array?.Select(n => n?.GetValue<string>() ?? string.Empty).ToList()
            ?? new List<string>());
        return new HvacRfWidgetInfo(Text(widget, "WidgetId"), Text(widget, "RfRemoteProfileId"), seats,
            Get(widget, "RfRemoteSeatMappingConfigured")?.GetValue<bool>() == true || seats.Count > 0,
            Text(widget, "RfRemoteAutomationPausedUntilUtc"),
            Number(widget, "Left"), Number(widget, "Top"),
            Number(widget, "Width") ?? 64, Number(widget, "Height") ?? 48);
    }

    /// <summary>
    /// Property names match case-insensitively. A missing name yields the default pair, whose Value
    /// is null.
    /// </summary>
    private static JsonNode? Get(JsonObject value, string name) =>
        value.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    /// <summary>
    /// A non-string value throws InvalidOperationException, which the callers catch.
    /// </summary>
    private static string Text(JsonObject value, string name) => Get(value, name)?.GetValue<string>()?.Trim() ?? string.Empty;
    private static double? Number(JsonObject value, string name) => Get(value, name)?.GetValue<double>();
    private static void Put(JsonObject value, string name, JsonNode data)
    {
        // Reuses an existing key's spelling, so the value is overwritten instead of adding a
        // duplicate that differs only in case.
        var key = value.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        value[key] = data;
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ElbeDex;

/// <summary>
/// The program's unsaved HVAC edit buffer: one report-seeded working copy of the climate settings, the seat-mapping
/// buffers, the RF profiles and the recorded outdoor piece origins, kept across separate user actions.
/// Climate and each mapping entry stay per store, never mixed. Nothing here touches the store itself.
/// </summary>
public sealed class HvacWorkspaceDraft
{
    private IotClimateAutomationSettingsSnapshot _climate;
    private readonly Dictionary<string, IReadOnlyList<string>> _acSeatMappings;
    private readonly Dictionary<string, IReadOnlyList<string>> _rfWidgetSeats;
    /// <summary>Whether each widget row's seat answer was authored by a person before this draft began — false when the
    /// hardware file has no explicit seat mapping field (<see cref="HvacRfWidgetInfo.SeatMappingConfigured"/>).</summary>
    private readonly Dictionary<string, bool> _rfWidgetSeatMappingConfigured;
    private readonly Dictionary<string, RfRemoteProfileSnapshot> _rfProfiles;
    private readonly HashSet<string> _editedRfProfileIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _outdoorPieceOrigins = new(StringComparer.OrdinalIgnoreCase);

    public HvacWorkspaceDraft(HvacBaseline baseline)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        Baseline = baseline;
        _climate = baseline.Climate;
        BaselineAcSeatMappings = new ReadOnlyDictionary<string, IReadOnlyList<string>>(BuildAcSeatMappings(baseline.Integration));
        BaselineRfWidgetSeats = new ReadOnlyDictionary<string, IReadOnlyList<string>>(BuildRfWidgetSeats(baseline.SeatContext));
        BaselineRfProfiles = UniqueProfiles(baseline.RfProfiles);
        // The working maps start as copies of the baseline maps, so edits never reach the
        // Baseline* views. Those views stay a comparison point.
        _acSeatMappings = new Dictionary<string, IReadOnlyList<string>>(BaselineAcSeatMappings, StringComparer.OrdinalIgnoreCase);
        _rfWidgetSeats = new Dictionary<string, IReadOnlyList<string>>(BaselineRfWidgetSeats, StringComparer.OrdinalIgnoreCase);
        _rfWidgetSeatMappingConfigured = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var widget in baseline.SeatContext?.RfWidgets ?? [])
        {
            // TryAdd keeps the first row for a repeated widget id, matching BuildRfWidgetSeats
            // below. Like that method, this loop skips null widgets and blank ids.
            if (widget is null || string.IsNullOrWhiteSpace(widget.WidgetId)) { continue; }
            _rfWidgetSeatMappingConfigured.TryAdd(widget.WidgetId.Trim(), widget.SeatMappingConfigured);
        }
        _rfProfiles = new Dictionary<string, RfRemoteProfileSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in BaselineRfProfiles)
        {
            // The button list is copied so the draft's list is not the same object as the
            // baseline's. A null list becomes empty.
            _rfProfiles[RfRemoteProfilePatch.NormalizeId(profile.ProfileId)] = profile with { Buttons = (profile.Buttons ?? []).ToList() };
        }
        // These read-only wrappers are live views over the private maps, so callers see every
        // later edit without being able to write.
        AcSeatMappings = new ReadOnlyDictionary<string, IReadOnlyList<string>>(_acSeatMappings);
        RfWidgetSeats = new ReadOnlyDictionary<string, IReadOnlyList<string>>(_rfWidgetSeats);
        RfWidgetSeatMappingConfigured = new ReadOnlyDictionary<string, bool>(_rfWidgetSeatMappingConfigured);
        RfProfiles = new ReadOnlyDictionary<string, RfRemoteProfileSnapshot>(_rfProfiles);
        OutdoorPieceOrigins = new ReadOnlyDictionary<string, string>(_outdoorPieceOrigins);
    }

    /// <summary>The report this draft grew out of.</summary>
    public HvacBaseline Baseline { get; }

    /// <summary>The climate buffer — a null assignment is refused.</summary>
    public IotClimateAutomationSettingsSnapshot Climate
    {
        get => _climate;
        set => _climate = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>The deferred weather location request, carried on the draft rather than in a dialog's own state so that
    /// <see cref="RebaseOnto"/> carries it over together with the climate edits instead of losing it.</summary>
    public CentralWeatherLocationSnapshot PendingWeatherLocation { get; set; }

    /// <summary>Every device's current seat mapping — unmapped by default.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> AcSeatMappings { get; }

    /// <summary>Every widget's current seat mapping.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> RfWidgetSeats { get; }

    /// <summary>Whether each widget row's seat answer was authored by a person before this draft began — false when the
    /// hardware file had no explicit seat mapping field (<see cref="HvacRfWidgetInfo.SeatMappingConfigured"/>).</summary>
    public IReadOnlyDictionary<string, bool> RfWidgetSeatMappingConfigured { get; }

    /// <summary>Every RF profile seen, the first wins if the hardware file repeats one.</summary>
    public IReadOnlyDictionary<string, RfRemoteProfileSnapshot> RfProfiles { get; }

    /// <summary>False when the report was built without RF profiles — RF edits are refused then.</summary>
    public bool HasRfProfiles => Baseline.RfProfiles != null;

    /// <summary>The origin recorded for each piece, keyed by piece id.</summary>
    public IReadOnlyDictionary<string, string> OutdoorPieceOrigins { get; }

    /// <summary>Records which origin a piece follows.</summary>
    public void RecordOutdoorPiece(string pieceId, string originId)
    {
        var piece = RequireId(pieceId, nameof(pieceId));
        var origin = RequireId(originId, nameof(originId));
        // An origin that itself follows another origin is resolved to that one.
        if (_outdoorPieceOrigins.TryGetValue(origin, out var accountableOrigin))
        {
            origin = accountableOrigin;
        }
        // After resolving, a piece that would follow itself is dropped silently. Recording B→A
        // while A→B exists resolves to B→B and changes nothing, which keeps cycles out of the map.
        if (string.Equals(piece, origin, StringComparison.OrdinalIgnoreCase)) { return; }
        _outdoorPieceOrigins[piece] = origin;
        // Pieces that followed this piece now follow its new origin.
        foreach (var includedPiece in _outdoorPieceOrigins
            .Where(entry => string.Equals(entry.Value, piece, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Key).ToList())
        {
            // The pending list is materialized with ToList before any write, because assigning
            // through the dictionary while enumerating it would throw. Without this re-pointing, a
            // piece that followed this one would be left aimed at a piece that now follows someone
            // else, so the map could hold chains two or more steps long.
            _outdoorPieceOrigins[includedPiece] = origin;
        }
    }

    internal IReadOnlyDictionary<string, IReadOnlyList<string>> BaselineAcSeatMappings { get; }
    internal IReadOnlyDictionary<string, IReadOnlyList<string>> BaselineRfWidgetSeats { get; }
    internal IReadOnlyList<RfRemoteProfileSnapshot> BaselineRfProfiles { get; }

    /// <summary>Assigns a device's seats. Throws for an empty device id.</summary>
    public void SetAcSeatMapping(string deviceId, IEnumerable<string> seats)
    {
        ArgumentNullException.ThrowIfNull(seats);
        var id = RequireId(deviceId, nameof(deviceId));
        _acSeatMappings[id] = IotIntegrationDefaults.NormalizeMappedSeatNumbers(seats);
    }

    /// <summary>Assigns a widget's seats and marks its mapping as configured.</summary>
    public void SetRfWidgetSeats(string widgetId, IEnumerable<string> seats)
    {
        ArgumentNullException.ThrowIfNull(seats);
        var id = RequireId(widgetId, nameof(widgetId));
        _rfWidgetSeats[id] = RfRemoteDefaults.NormalizeMappedSeatNumbers(seats);
        _rfWidgetSeatMappingConfigured[id] = true;
    }

    /// <summary>
    /// A fresh draft on <paramref name="baseline"/> keeping this draft's edits — climate, seats, and RF profiles —
    /// except the entries in <paramref name="applied"/> that were written successfully, the climate when
    /// <paramref name="discardClimate"/> is set, the seat mappings when <paramref name="discardSeatMappings"/> is set,
    /// and the profiles listed in <paramref name="discardRfProfileIds"/>.
    /// </summary>
    public HvacWorkspaceDraft RebaseOnto(HvacBaseline baseline, IReadOnlyList<HvacApplyStoreResult> applied, bool discardClimate = false, bool discardSeatMappings = false, IReadOnlyCollection<string> discardRfProfileIds = null)
    {
        // A target counts as written only with an Ok outcome for the same store. Failed results
        // keep the entry so it can be retried.
        bool Ok(HvacStore store, string id) => applied.Any(r => r.Store == store && r.Outcome == HvacApplyOutcome.Ok && string.Equals(r.Target, id, StringComparison.OrdinalIgnoreCase));
        // Climate goes all-or-nothing: any successful Climate result drops the whole climate edit,
        // whatever its target, because the climate is one buffer per store rather than keyed
        // entries.
        var keepClimate = !discardClimate && !applied.Any(r => r.Store == HvacStore.Climate && r.Outcome == HvacApplyOutcome.Ok);
        var rebased = new HvacWorkspaceDraft(baseline);
        if (keepClimate)
        {
            // The weather request and outdoor piece origins travel with the climate edit, so they
            // are kept or lost together with it. A draft whose climate was saved starts the
            // rebased draft with no recorded origins.
            if (!ReferenceEquals(Climate, Baseline.Climate)) { rebased.Climate = Climate; }
            rebased.PendingWeatherLocation = PendingWeatherLocation;
            foreach (var entry in _outdoorPieceOrigins)
            {
                rebased._outdoorPieceOrigins[entry.Key] = entry.Value;
            }
        }
        foreach (var entry in _acSeatMappings)
        {
            // Entries that were never edited still hold the old baseline's list and are skipped,
            // so the new baseline's values stand for those ids. Edited entries are copied unless
            // they were written successfully.
            if (BaselineAcSeatMappings.TryGetValue(entry.Key, out var oldSeats) && ReferenceEquals(oldSeats, entry.Value)) { continue; }
            if (!discardSeatMappings && !Ok(HvacStore.AcSeatMapping, entry.Key)) { rebased._acSeatMappings[entry.Key] = entry.Value; }
        }
        foreach (var entry in _rfWidgetSeats)
        {
            if (BaselineRfWidgetSeats.TryGetValue(entry.Key, out var oldWidgetSeats) && ReferenceEquals(oldWidgetSeats, entry.Value)) { continue; }
            if (!discardSeatMappings && !Ok(HvacStore.RfWidgetSeats, entry.Key))
            {
                rebased._rfWidgetSeats[entry.Key] = entry.Value;
                // This carries the flag from the old draft. An id missing from the old flags map
                // becomes false.
                rebased._rfWidgetSeatMappingConfigured[entry.Key] = _rfWidgetSeatMappingConfigured.GetValueOrDefault(entry.Key);
            }
        }
        foreach (var entry in _rfProfiles)
        {
            // Profile ids match case-insensitively, both against applied targets and against
            // discardRfProfileIds. A null discard list discards nothing.
            if (_editedRfProfileIds.Contains(entry.Key) && (rebased._rfProfiles.ContainsKey(entry.Key) || !rebased.HasRfProfiles)
                && !Ok(HvacStore.RfProfile, entry.Key) && !(discardRfProfileIds ?? Array.Empty<string>()).Contains(entry.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Only edited profiles that the new baseline still lists are carried over, or all
                // edited ones when the new baseline could not list profiles.
                rebased._rfProfiles[entry.Key] = entry.Value;
                rebased._editedRfProfileIds.Add(entry.Key);
            }
        }
        return rebased;
    }

    /// <summary>Assigns one profile's answer. Throws when the report could not list RF profiles to edit, or the id is unknown.</summary>
    public void SetRfProfile(RfRemoteProfileSnapshot edited)
    {
        ArgumentNullException.ThrowIfNull(edited);
        // A null profile list in the report (not an empty one) blocks all RF edits. An empty list
        // allows them, but then no id is known.
        if (!HasRfProfiles) { throw new InvalidOperationException("RF 리모콘 설정을 불러오지 못해 고칠 수 없습니다."); }
        var id = RfRemoteProfilePatch.NormalizeId(edited.ProfileId);
        // Only ids present when the draft was built can be edited; adding a new profile is
        // refused.
        if (!_rfProfiles.ContainsKey(id)) { throw new ArgumentException("저장본에 없는 RF 리모콘입니다.", nameof(edited)); }
        _rfProfiles[id] = edited;
        _editedRfProfileIds.Add(id);
    }

    // Each device's own explicit mapping only: no mapping field means unmapped.
    internal static Dictionary<string, IReadOnlyList<string>> BuildAcSeatMappings(IotIntegrationSettingsSnapshot integration)
    {
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // Only placements whose kind supports seat mapping get an entry. Other devices stay
        // absent, which is read as unmapped.
        foreach (var group in (integration?.DevicePlacements ?? [])
            .Where(placement => placement is not null && !string.IsNullOrWhiteSpace(placement.DeviceId)
                && IotDeviceKinds.SupportsSeatMapping(placement.DeviceKind))
            .GroupBy(placement => placement.DeviceId.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            // The UI has one answer per device. If an older hardware file merely
            // contains duplicate targets, report their union rather than
            // refusing to open a repairable file.
            result[group.Key] = IotIntegrationDefaults.NormalizeMappedSeatNumbers(
                group.SelectMany(placement => placement.MappedSeatNumbers ?? []));
        }
        return result;
    }

    internal static Dictionary<string, IReadOnlyList<string>> BuildRfWidgetSeats(HvacSeatContext seatContext)
    {
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var widget in seatContext?.RfWidgets ?? [])
        {
            if (widget is not null && !string.IsNullOrWhiteSpace(widget.WidgetId))
            {
                // Repeated widget ids keep the first row here, whereas repeated device ids in
                // BuildAcSeatMappings are merged.
                result.TryAdd(widget.WidgetId.Trim(), RfRemoteDefaults.NormalizeMappedSeatNumbers(widget.SeatNumbers));
            }
        }
        return result;
    }

    private static IReadOnlyList<RfRemoteProfileSnapshot> UniqueProfiles(IReadOnlyList<RfRemoteProfileSnapshot> profiles)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<RfRemoteProfileSnapshot>();
        foreach (var profile in profiles ?? [])
        {
            if (profile is null) { continue; }
            var key = RfRemoteProfilePatch.NormalizeId(profile.ProfileId);
            // Profiles whose normalized id is blank are dropped. For duplicates, the first
            // occurrence in file order wins.
            if (!string.IsNullOrWhiteSpace(key) && seen.Add(key)) { result.Add(profile); }
        }
        return result;
    }

    private static string RequireId(string value, string parameterName)
    {
        // A null id is treated like an empty one and rejected. Surrounding whitespace is trimmed
        // off, so " ac1 " and "ac1" share one key.
        var id = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(id)) { throw new ArgumentException("ID 가 비어 있습니다.", parameterName); }
        return id;
    }
}

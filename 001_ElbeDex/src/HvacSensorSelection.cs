namespace ElbeDex;

/// <summary>One temperature sensor row shown in the K-8 관리 modal.</summary>
public sealed record HvacSensorRow(string DeviceId,string DisplayName,string Detail,bool IsSelected,bool IsDisconnected,bool IsPlaced);

/// <summary>
/// Pure helpers for the K-8 관리 sensor multi-select (no UI/IO):
/// grid label derivation, selection ordering rules and list normalization.
/// </summary>
public static class HvacSensorSelection
{
    /// <summary>Maximum number of AC temperature sensors stored per target.</summary>
    public const int MaxSensors=50;
    private const int MaxIdLength=128;
    private const int ShortIdLength=10;

    /// <summary>
    /// Merges the discovered entry and the placement entry for one ID; placement values win where
    /// they are non-empty.
    /// </summary>
    private sealed class SensorCandidate
    {
        public SensorCandidate(string key){Key=key;SpelledId=key;}
        public string Key{get;}
        public string SpelledId{get;set;}
        public bool IsPlaced{get;set;}
        public string DiscoveredName{get;init;}=string.Empty;
        public string DiscoveredDetail{get;init;}=string.Empty;
        public string PlacedName{get;set;}=string.Empty;
        public string PlacedDetail{get;set;}=string.Empty;
    }

    /// <summary>
    /// Build the grid snapshot: discovered and placed sensors sorted by name, then
    /// saved/draft IDs that the account no longer has (disconnected, shown by short ID).
    /// 이름 is placed label/name → discovered label/name → ID; 상세정보 is space → room → seat, else the discovered room.
    /// </summary>
    public static IReadOnlyList<HvacSensorRow> BuildRows(
        IotIntegrationSettingsSnapshot? integration,IReadOnlyList<string>? savedIds,IReadOnlyList<string>? draftIds)
    {
        // Keyed case-insensitively, so "AB" and "ab" are one sensor; the first discovered entry
        // for a key wins.
        var normalized=NormalizeIntegration(integration);
        var candidates=new Dictionary<string,SensorCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach(var device in normalized.LastDiscoveredDevices??[])
        {
            var id=NormalizeId(device?.DeviceId);
            if(device!=null&&id.Length!=0&&IotDeviceKinds.Normalize(device.Kind)=="temperature-sensor"&&!candidates.ContainsKey(id))
                candidates[id]=new SensorCandidate(id)
                {
                    DiscoveredName=FirstNotEmpty(device.Label,device.Name),
                    DiscoveredDetail=FirstNotEmpty(device.RoomName)
                };
        }
        foreach(var placement in normalized.DevicePlacements??[])
        {
            var id=NormalizeId(placement?.DeviceId);
            if(placement==null||id.Length==0||IotDeviceKinds.Normalize(placement.DeviceKind)!="temperature-sensor")continue;
            if(!candidates.TryGetValue(id,out var candidate))
            {
                candidate=new SensorCandidate(id);
                candidates[id]=candidate;
            }
            // A placement replaces the discovered spelling of the ID.
            candidate.SpelledId=id;
            candidate.IsPlaced=true;
            var name=FirstNotEmpty(placement.DeviceLabel,placement.DeviceName);
            if(name.Length>0)candidate.PlacedName=name;
            var detail=FirstNotEmpty(placement.SpaceName,placement.RoomName,placement.SeatNumber);
            if(detail.Length>0)candidate.PlacedDetail=detail;
        }
        // A spelling taken from the saved or draft lists overrides both discovered and placed
        // spellings in the row.
        var order=SelectionOrder(savedIds,draftIds,out var spellings);
        // Only draft IDs count as checked; saved-only IDs are listed but unchecked.
        var selected=KeySet(draftIds);
        // The final ordinal sort makes ties stable for IDs that differ only in case.
        var rows=(from candidate in candidates.Values
            let spelled=spellings.TryGetValue(candidate.Key,out var s)?s:candidate.SpelledId
            select new HvacSensorRow(spelled,FirstNotEmpty(candidate.PlacedName,candidate.DiscoveredName,spelled),
                FirstNotEmpty(candidate.PlacedDetail,candidate.DiscoveredDetail),selected.Contains(candidate.Key),false,candidate.IsPlaced))
            .OrderBy(row=>row.DisplayName,StringComparer.CurrentCulture)
            .ThenBy(row=>row.DeviceId,StringComparer.OrdinalIgnoreCase)
            .ThenBy(row=>row.DeviceId,StringComparer.Ordinal).ToList();
        // Saved or draft IDs with no discovered or placed sensor are appended in selection order
        // as disconnected, labelled by short ID.
        foreach(var key in order)
        {
            if(candidates.ContainsKey(key))continue;
            var spelled=spellings[key];
            rows.Add(new HvacSensorRow(spelled,ShortId(spelled),string.Empty,selected.Contains(key),true,false));
        }
        return rows;
    }

    /// <summary>
    /// Selection toggle ordering: newly selected non-saved sensors go to the end of
    /// the stored array; re-selecting a saved sensor puts the saved group back in its
    /// saved order ahead of the unsaved ones; checks above the maximum or duplicate checks are no-ops.
    /// </summary>
    public static IReadOnlyList<string> Toggle(IReadOnlyList<string>? savedIds,IReadOnlyList<string>? draftIds,string? deviceId,bool selected)
    {
        // Invalid IDs, unselecting an absent ID, a duplicate check and a check at MaxSensors all
        // return the draft instance unchanged.
        var draft=draftIds??[];
        var key=NormalizeId(deviceId);
        if(key.Length==0)return draft;
        var exists=draft.Any(id=>string.Equals(NormalizeId(id),key,StringComparison.OrdinalIgnoreCase));
        if(!selected)
        {
            if(!exists)return draft;
            return draft.Where(id=>!string.Equals(NormalizeId(id),key,StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // The limit counts distinct normalized keys, so duplicate spellings in the draft take one
        // slot.
        if(exists||KeySet(draft).Count>=MaxSensors)return draft;
        var saved=savedIds??[];
        var savedKeys=KeySet(saved);
        // A sensor that was never saved is appended as its normalized key, not as the caller's
        // spelling.
        if(!savedKeys.Contains(key))return new List<string>(draft){key};
        var keys=KeySet(draft);
        keys.Add(key);
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered=new List<string>();
        // Saved IDs come first in saved order, keeping only those checked; then unsaved draft IDs
        // in draft order. Saved IDs whose key shows only in the draft are placed by saved
        // position. With saved [A,B], draft [X,B] and A re-checked, the result is [A,B,X].
        foreach(var id in saved)
        {
            var normalized=NormalizeId(id);
            if(normalized.Length>0&&keys.Contains(normalized)&&seen.Add(normalized))ordered.Add(id);
        }
        foreach(var id in draft)
        {
            var normalized=NormalizeId(id);
            if(normalized.Length>0&&!savedKeys.Contains(normalized)&&seen.Add(normalized))ordered.Add(id);
        }
        return ordered;
    }

    /// <summary>True when both selections describe the same IDs in the same order (case-sensitive, duplicate-aware).</summary>
    public static bool SameSelection(IReadOnlyList<string>? a,IReadOnlyList<string>? b)
        =>Normalized(a).SequenceEqual(Normalized(b),StringComparer.Ordinal);

    // Null members are dropped and the parts the sensor picker never reads are cleared
    // before the shared normalization runs.
    internal static IotIntegrationSettingsSnapshot NormalizeIntegration(IotIntegrationSettingsSnapshot? integration)
        =>IotIntegrationDefaults.Normalize(integration==null?null:integration with
        {
            LastDiscoveredDevices=integration.LastDiscoveredDevices?.Where(device=>device!=null).ToList(),
            DevicePlacements=integration.DevicePlacements?.Where(placement=>placement!=null).ToList(),
            DeviceSchedules=null,
            ClimateAutomation=null,
            ControlSettings=null,
            IrTemperatureRules=integration.IrTemperatureRules?.Where(rule=>rule!=null).ToList()
        });

    /// <summary>
    /// Normalizes, drops blanks, removes case-insensitive duplicates keeping the first, then caps
    /// at MaxSensors, so equality depends on order and letter case.
    /// </summary>
    private static List<string> Normalized(IReadOnlyList<string>? ids)
        =>(ids??[]).Select(NormalizeId).Where(id=>id.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxSensors).ToList();

    /// <summary>Saved IDs first, then draft-only IDs, keeping each one's first-seen spelling.</summary>
    private static List<string> SelectionOrder(IReadOnlyList<string>? savedIds,IReadOnlyList<string>? draftIds,out Dictionary<string,string> spellings)
    {
        spellings=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        var order=new List<string>();
        foreach(var raw in (savedIds??[]).Concat(draftIds??[]))
        {
            var key=NormalizeId(raw);
            // The stored spelling is the normalized key, so "ab" followed by "AB" keeps "ab".
            if(key.Length>0&&spellings.TryAdd(key,key))order.Add(key);
        }
        return order;
    }

    private static HashSet<string> KeySet(IEnumerable<string>? ids)
    {
        var keys=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var id in ids??[])
        {
            var key=NormalizeId(id);
            if(key.Length>0)keys.Add(key);
        }
        return keys;
    }

    private static string NormalizeId(string? value)
    {
        // Tabs and line breaks are removed anywhere in the ID, not only at the ends, and the
        // result is then capped at 128 characters.
        var trimmed=(value??string.Empty).Trim().Replace("\r",string.Empty).Replace("\n",string.Empty).Replace("\t",string.Empty);
        return trimmed.Length>MaxIdLength?trimmed[..MaxIdLength]:trimmed;
    }

    /// <summary>
    /// IDs over 10 characters show their first 10 characters plus an ellipsis, so a 12-character ID
    /// shows 10 characters followed by "…".
    /// </summary>
    private static string ShortId(string value)=>value.Length>ShortIdLength?value[..ShortIdLength]+"…":value;

    /// <summary>
    /// A value made only of whitespace is skipped; the chosen value is returned trimmed, or empty
    /// if none remains.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values)
        =>values.FirstOrDefault(value=>!string.IsNullOrWhiteSpace(value))?.Trim()??string.Empty;
}

/*
 * Builds, checks and dry-runs climate automation settings for seat-linked air conditioners.
 * CreateSeatBasedPreset rewrites a settings snapshot into a preset. Chosen devices become
 * seat-linked, seat counts are split into one band per device, and outdoor temperature rows repeat
 * those bands. The result is passed through IotClimateAutomationDefaults.Normalize. Validate
 * returns a list of Korean-language issues, optionally cross-checked against integration settings.
 * Preview normalizes the settings, picks the rule matching a temperature, seat count and month,
 * and reports units, air mode, target and auxiliary device states as text.
 */
namespace ElbeDex;

public static class IotClimateAutomationSetup
{
    /// <summary>
    /// Throws on bad arguments before touching the settings, and returns a new snapshot built with
    /// a with-expression, so fields it does not set carry over from the input.
    /// </summary>
    public static IotClimateAutomationSettingsSnapshot CreateSeatBasedPreset(
        IotClimateAutomationSettingsSnapshot settings,
        IReadOnlyCollection<string> selectedDeviceIds,
        int seatsPerUnit,
        string airMode,
        double coolingTarget,
        double heatingTarget)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(selectedDeviceIds);
        // 9999 is used throughout as the open-ended top of any seat range, so one unit can cover
        // at most that many seats.
        if (seatsPerUnit < 1 || seatsPerUnit > 9999)
        {
            throw new ArgumentOutOfRangeException(nameof(seatsPerUnit));
        }
        // IsFinite rejects NaN and infinity before the range checks, and heating must be strictly
        // below cooling, so equal targets such as 24 and 24 also throw.
        if (!double.IsFinite(coolingTarget) || coolingTarget < 16 || coolingTarget > 32 ||
            !double.IsFinite(heatingTarget) || heatingTarget < 16 || heatingTarget > 32 || heatingTarget >= coolingTarget)
        {
            throw new ArgumentException("난방 목표는 냉방 목표보다 낮게, 목표온도는 16~32℃로 입력해 주세요.");
        }
        // Blank ids are dropped, the rest are trimmed and deduplicated ignoring case, so " A1",
        // "a1" and "A1" count as one device.
        var selected = selectedDeviceIds
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Select(static id => id.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The cap of 100 is applied after deduplication, so repeated ids do not count against it.
        if (selected.Count > 100)
        {
            throw new ArgumentException("자동제어 장치는 최대 100대까지 선택할 수 있습니다.");
        }
        var mode = IotClimateAirModes.Normalize(airMode, IotClimateAirModes.Auto);
        // Only auto, cool and heat are accepted here, whatever other modes Normalize may return.
        if (mode is not (IotClimateAirModes.Auto or IotClimateAirModes.Cool or IotClimateAirModes.Heat))
        {
            throw new ArgumentException("간편 설정은 자동·냉방·난방 중 선택해 주세요.");
        }
        // Existing rules for selected devices are enabled as seat-linked with a zero target and
        // empty air and fan modes. Every other rule keeps its enabled flag but is marked Excluded.
        var devices = (settings.Devices ?? [])
            .Select(rule => selected.Contains(rule.DeviceId)
                ? rule with { IsEnabled = true, Role = IotClimateAutomationDeviceRoles.SeatLinked, TargetTemperature = 0, AirMode = string.Empty, FanMode = string.Empty }
                : rule with { Role = IotClimateAutomationDeviceRoles.Excluded })
            .ToList();
        // A selected id with no existing rule, compared ignoring case, gets a new seat-linked rule
        // with the same zeroed values.
        foreach (var deviceId in selected.Where(id => !devices.Any(rule => string.Equals(rule.DeviceId, id, StringComparison.OrdinalIgnoreCase))))
        {
            devices.Add(new IotClimateAutomationDeviceRuleSnapshot(
                deviceId,
                IotClimateAutomationDeviceRoles.SeatLinked,
                true,
                0,
                string.Empty,
                string.Empty,
                0,
                9999));
        }
        // Only Heat mode runs at the heating target. Cool and Auto both use the cooling target for
        // the indoor rows.
        var runningTarget = mode == IotClimateAirModes.Heat ? heatingTarget : coolingTarget;
        // This row covers exactly zero occupied seats, with zero unit counts.
        var indoor = new List<IotClimateIndoorRuleSnapshot>
        {
            new("quick-empty", 0, 0, 0, 0, runningTarget)
        };
        // Each device adds one seat band. With seatsPerUnit 4 and three devices, the bands are 1–4
        // seats for up to 1 unit, 5–8 for 2, and 9–9999 for 3.
        for (var index = 1; index <= selected.Count; index++)
        {
            var minSeats = ((index - 1) * seatsPerUnit) + 1;
            // With a large seatsPerUnit, for example 9999, the second band would start at 10000,
            // so the loop stops and the remaining devices get no band of their own.
            if (minSeats > 9999)
            {
                break;
            }
            // The last band is stretched to 9999, so seat counts beyond devices × seatsPerUnit
            // still map to every unit.
            var maxSeats = index == selected.Count ? 9999 : Math.Min(9999, index * seatsPerUnit);
            indoor.Add(new IotClimateIndoorRuleSnapshot(
                $"quick-seats-{index}",
                minSeats,
                maxSeats,
                1,
                index,
                runningTarget));
        }
        // With no devices selected, the zero-seat row and the empty loop are replaced by one row
        // that covers all seats with zero units.
        if (selected.Count == 0)
        {
            indoor = [new IotClimateIndoorRuleSnapshot("quick-no-units", 0, 9999, 0, 0, runningTarget)];
        }
        var outdoor = new List<IotClimateOutdoorRuleSnapshot>();
        // Adds outdoor rows for one temperature range. A non-running range, or a preset with no
        // devices, gets a single row covering all seats with zero units. A running range gets a
        // zero-seat row plus a copy of each occupied band, carrying that band's MaximumUnitCount
        // as its unit count. Fan mode is always "auto".
        void AddRows(string name, double minTemperature, double maxTemperature, string mode, double target, bool running)
        {
            if (!running || selected.Count == 0)
            {
                outdoor.Add(new IotClimateOutdoorRuleSnapshot(name, minTemperature, maxTemperature, 0, 9999, 0, target, mode, "auto"));
                return;
            }
            outdoor.Add(new IotClimateOutdoorRuleSnapshot($"{name}-empty", minTemperature, maxTemperature, 0, 0, 0, target, mode, "auto"));
            // The filter skips the zero-seat indoor row, which the "-empty" row above already
            // covers.
            foreach (var row in indoor.Where(static row => row.MinOccupiedSeats > 0))
            {
                outdoor.Add(new IotClimateOutdoorRuleSnapshot(
                    $"{name}-{row.RuleId}",
                    minTemperature,
                    maxTemperature,
                    row.MinOccupiedSeats,
                    row.MaxOccupiedSeats,
                    row.MaximumUnitCount,
                    target,
                    mode,
                    "auto"));
            }
        }
        // Preview rounds readings to one decimal, so the 24.9/25 and 10/10.1 range edges leave no
        // gap for any rounded reading.
        if (mode == IotClimateAirModes.Cool)
        {
            AddRows("quick-mild", -50, 24.9, mode, coolingTarget, false);
            AddRows("quick-hot", 25, 60, mode, coolingTarget, true);
        }
        else if (mode == IotClimateAirModes.Heat)
        {
            AddRows("quick-cold", -50, 10, mode, heatingTarget, true);
            AddRows("quick-mild", 10.1, 60, mode, heatingTarget, false);
        }
        else
        {
            // In Auto, cold weather runs units in Heat and hot weather in Cool. The mild range
            // stays in Auto with zero units.
            AddRows("quick-cold", -50, 10, IotClimateAirModes.Heat, heatingTarget, true);
            AddRows("quick-mild", 10.1, 24.9, IotClimateAirModes.Auto, coolingTarget, false);
            AddRows("quick-hot", 25, 60, IotClimateAirModes.Cool, coolingTarget, true);
        }
        return IotClimateAutomationDefaults.Normalize(settings with
        {
            PreferredAirMode = mode,
            CoolingTargetTemperature = coolingTarget,
            HeatingTargetTemperature = heatingTarget,
            Devices = devices,
            IndoorRules = indoor,
            OutdoorRules = outdoor
        });
    }

    /// <summary>
    /// Returns an empty list when automation is disabled. Each issue carries a message, a flag set
    /// to true by every call here, a section label, a short code and a trimmed device id or an
    /// empty string.
    /// </summary>
    public static IReadOnlyList<IotClimateSetupIssue> Validate(
        IotClimateAutomationSettingsSnapshot settings,
        IotIntegrationSettingsSnapshot? integrationSettings = null)
    {
        var issues = new List<IotClimateSetupIssue>();
        if (!settings.IsEnabled)
        {
            return issues;
        }
        // A null month list counts as empty, and months outside 1–12 are ignored.
        if (!(settings.ActiveMonths ?? []).Any(month => month is >= 1 and <= 12))
        {
            issues.Add(new IotClimateSetupIssue("작동할 월을 하나 이상 선택해 주세요.", true, "온도 기준", "months", string.Empty));
        }
        if (!double.IsFinite(settings.CoolingTargetTemperature) ||
            !double.IsFinite(settings.HeatingTargetTemperature) ||
            settings.CoolingTargetTemperature is < 16 or > 32 ||
            settings.HeatingTargetTemperature is < 16 or > 32)
        {
            issues.Add(new IotClimateSetupIssue("목표온도는 16~32℃로 입력해 주세요.", true, "온도 기준", "target-range", string.Empty));
        }
        else if (settings.PreferredAirMode == IotClimateAirModes.Auto &&
                 settings.HeatingTargetTemperature >= settings.CoolingTargetTemperature)
        {
            issues.Add(new IotClimateSetupIssue("자동 운전의 난방 목표는 냉방 목표보다 낮아야 합니다.", true, "온도 기준", "target-order", string.Empty));
        }
        // Primary devices are the enabled rules whose normalized role is not Excluded.
        var devices = (settings.Devices ?? []).Where(rule => rule.IsEnabled && IotClimateAutomationDeviceRoles.Normalize(rule.Role) != IotClimateAutomationDeviceRoles.Excluded).ToList();
        var auxiliary = (settings.ConditionControlDevices ?? []).Where(static rule => rule.IsEnabled).ToList();
        // This is reported only when there is no primary device and no enabled auxiliary device
        // using its own condition.
        if (devices.Count == 0 && !auxiliary.Any(static rule => rule.UseIndependentCondition))
        {
            issues.Add(new IotClimateSetupIssue("제어할 에어컨 또는 독립 조건을 사용할 보조 장치를 선택해 주세요.", true, "제어 장치", "no-controlled-device", string.Empty));
        }
        var primaryIds = devices.Select(static rule => rule.DeviceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // True when an independent auxiliary rule has at least one temperature bound and reads the
        // given source, compared ignoring case.
        bool NeedsSource(string source) => auxiliary.Any(rule =>
            rule.UseIndependentCondition &&
            (rule.MinTemperature.HasValue || rule.MaxTemperature.HasValue) &&
            string.Equals(rule.TemperatureSource, source, StringComparison.OrdinalIgnoreCase));
        foreach (var rule in auxiliary)
        {
            var label = string.IsNullOrWhiteSpace(rule.DeviceName) ? rule.DeviceId : rule.DeviceName;
            var target = TargetOf(rule.DeviceId);
            // An auxiliary device that is also a primary device is reported, and its own checks
            // below still run.
            if (primaryIds.Contains(rule.DeviceId))
            {
                issues.Add(new IotClimateSetupIssue($"{label}: 냉난방과 보조 제어에 동시에 지정되어 있습니다. 한 곳에서만 제어해 주세요.", true, "환기·보조 장치", "aux-dual-role", target));
            }
            if (rule.UseIndependentCondition)
            {
                // The seat range must satisfy 0 ≤ min ≤ max ≤ 9999.
                if (rule.MinOccupiedSeats < 0 || rule.MaxOccupiedSeats < rule.MinOccupiedSeats || rule.MaxOccupiedSeats > 9999)
                {
                    issues.Add(new IotClimateSetupIssue($"{label}: 이용 좌석 범위를 확인해 주세요.", true, "환기·보조 장치", "aux-seats", target));
                }
                // Each bound that is present must be finite and within −50 to 60. When both are
                // present, min must not exceed max.
                if (rule.MinTemperature is { } minTemperature && (!double.IsFinite(minTemperature) || minTemperature is < -50 or > 60) ||
                    rule.MaxTemperature is { } maxTemperature && (!double.IsFinite(maxTemperature) || maxTemperature is < -50 or > 60) ||
                    (rule.MinTemperature.HasValue && rule.MaxTemperature.HasValue && rule.MinTemperature > rule.MaxTemperature))
                {
                    issues.Add(new IotClimateSetupIssue($"{label}: 온도 범위를 -50~60℃ 안에서 확인해 주세요.", true, "환기·보조 장치", "aux-temperature", target));
                }
            }
        }
        // Because && binds tighter than ||, indoor data is needed in three cases: when primary
        // devices run in indoor mode, when any auxiliary reads indoor, or when an auxiliary reads
        // the automation source while in indoor mode.
        var needsIndoor = devices.Count > 0 && settings.Mode == IotClimateAutomationModes.IndoorTemperature || NeedsSource(IotClimateConditionTemperatureSources.Indoor) || NeedsSource(IotClimateConditionTemperatureSources.Automation) && settings.Mode == IotClimateAutomationModes.IndoorTemperature;
        var needsOutdoor = devices.Count > 0 && settings.Mode == IotClimateAutomationModes.OutdoorTemperature || NeedsSource(IotClimateConditionTemperatureSources.Outdoor) || NeedsSource(IotClimateConditionTemperatureSources.Automation) && settings.Mode == IotClimateAutomationModes.OutdoorTemperature;
        if (needsIndoor && (settings.IndoorSensorDeviceIds?.Count ?? 0) == 0)
        {
            issues.Add(new IotClimateSetupIssue("내부온도를 측정할 센서를 선택해 주세요.", true, "온도 기준", "sensor-missing", string.Empty));
        }
        // Weather grid coordinates must both be positive.
        if (needsOutdoor && (settings.WeatherNx <= 0 || settings.WeatherNy <= 0))
        {
            issues.Add(new IotClimateSetupIssue("외부온도에 사용할 날씨 지역을 선택해 주세요.", true, "온도 기준", "weather-missing", string.Empty));
        }
        // Connection checks run only when integration settings are supplied.
        if (integrationSettings is not null)
        {
            if (!integrationSettings.SmartThingsEnabled)
            {
                issues.Add(new IotClimateSetupIssue("매장 IoT 연동이 꺼져 있습니다. IoT 설정에서 연결해 주세요.", true, "제어 장치", string.Empty, string.Empty));
            }
            // A device counts as known if it appears in the last discovery or in the placements,
            // ignoring case.
            var knownDeviceIds = (integrationSettings.LastDiscoveredDevices ?? [])
                .Select(static device => device.DeviceId)
                .Concat((integrationSettings.DevicePlacements ?? []).Select(static device => device.DeviceId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var deviceId in devices.Select(static rule => rule.DeviceId)
                .Concat(auxiliary.Select(static rule => rule.DeviceId))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!knownDeviceIds.Contains(deviceId))
                {
                    // Primary devices get an empty code here, while auxiliary devices get
                    // "aux-disconnected".
                    issues.Add(new IotClimateSetupIssue($"연결 해제된 장치 ({deviceId})가 선택되어 있습니다. 장치 목록을 확인해 주세요.", true, "제어 장치", primaryIds.Contains(deviceId) ? string.Empty : "aux-disconnected", TargetOf(deviceId)));
                }
            }
            // Sensors are checked only when indoor data is actually needed.
            foreach (var deviceId in settings.IndoorSensorDeviceIds ?? [])
            {
                if (needsIndoor && !knownDeviceIds.Contains(deviceId))
                {
                    issues.Add(new IotClimateSetupIssue($"선택한 온도센서 ({deviceId})를 찾을 수 없습니다.", true, "온도 기준", "sensor-unknown", TargetOf(deviceId)));
                }
            }
        }
        return issues;
    }

    /// <summary>
    /// Maps null to empty and trims, giving the target id attached to an issue.
    /// </summary>
    private static string TargetOf(string? deviceId) => (deviceId ?? string.Empty).Trim();

    /// <summary>
    /// Works out the outcome for one set of inputs and returns it as a preview. When month is
    /// omitted, the local current month is used.
    /// </summary>
    public static IotClimateSetupPreview Preview(
        IotClimateAutomationSettingsSnapshot settings,
        double? indoorTemperature,
        double? outdoorTemperature,
        int occupiedSeatCount,
        int? month = null)
    {
        // Normalizing first means the rule lookups below work on the defaulted form of the
        // settings.
        var normalized = IotClimateAutomationDefaults.Normalize(settings);
        var previewMonth = month ?? DateTime.Now.Month;
        if (!normalized.IsEnabled)
        {
            return new IotClimateSetupPreview(false, 0, normalized.PreferredAirMode, null, [], "자동화가 꺼져 있어 장치에 명령을 보내지 않습니다.");
        }
        if (!(normalized.ActiveMonths ?? []).Contains(previewMonth))
        {
            return new IotClimateSetupPreview(false, 0, normalized.PreferredAirMode, null, [], $"{previewMonth}월은 적용 월이 아니므로 장치에 명령을 보내지 않습니다.");
        }
        // Negative seat counts become 0, and counts above 9999 become 9999.
        var seats = Math.Clamp(occupiedSeatCount, 0, 9999);
        // NaN or infinite readings become null, and are then treated as unread.
        indoorTemperature = RoundTemperature(indoorTemperature);
        outdoorTemperature = RoundTemperature(outdoorTemperature);
        // Indoor mode reads the indoor temperature, and any other mode reads the outdoor one.
        var source = normalized.Mode == IotClimateAutomationModes.IndoorTemperature ? indoorTemperature : outdoorTemperature;
        var mode = normalized.PreferredAirMode;
        double? target = null;
        var units = 0;
        var matched = false;
        // Among the rows matching both temperature and seats, the narrowest temperature range
        // wins, then the narrowest seat range. For example, at 30℃ with 6 seats on a preset built
        // with 4 seats per unit, the "quick-hot-quick-seats-2" row matches and gives 2 units in
        // Cool.
        if (source.HasValue && normalized.Mode == IotClimateAutomationModes.OutdoorTemperature)
        {
            var row = (normalized.OutdoorRules ?? [])
                .Where(row => source >= row.MinTemperature && source <= row.MaxTemperature && seats >= row.MinOccupiedSeats && seats <= row.MaxOccupiedSeats)
                .OrderBy(static row => row.MaxTemperature - row.MinTemperature)
                .ThenBy(static row => row.MaxOccupiedSeats - row.MinOccupiedSeats)
                .FirstOrDefault();
            if (row is not null)
            {
                matched = true;
                units = row.SeatLinkedUnitCount;
                mode = row.AirMode;
                target = row.TargetTemperature;
            }
        }
        else if (source.HasValue)
        {
            // Indoor rules match on seats alone, and the narrowest band wins. A matched rule still
            // yields zero units unless the temperature test below passes.
            var rule = (normalized.IndoorRules ?? [])
                .Where(row => seats >= row.MinOccupiedSeats && seats <= row.MaxOccupiedSeats)
                .OrderBy(static row => row.MaxOccupiedSeats - row.MinOccupiedSeats)
                .FirstOrDefault();
            if (rule is not null)
            {
                matched = true;
                target = rule.TargetTemperature;
                // Auto switches to Cool when source ≥ cooling target + deadband, and to Heat when
                // source ≤ heating target − deadband. For example, with cooling at 26 and a
                // deadband of 1, a reading of 27.0 gives Cool at 26. Between the two, Auto keeps
                // the rule's target.
                if (mode == IotClimateAirModes.Auto)
                {
                    if (source >= normalized.CoolingTargetTemperature + normalized.TemperatureDeadband)
                    {
                        mode = IotClimateAirModes.Cool;
                        target = normalized.CoolingTargetTemperature;
                    }
                    else if (source <= normalized.HeatingTargetTemperature - normalized.TemperatureDeadband)
                    {
                        mode = IotClimateAirModes.Heat;
                        target = normalized.HeatingTargetTemperature;
                    }
                }
                // Any mode other than Cool, Dry or Heat, including an undecided Auto, does not
                // match and leaves units at 0.
                var matches = mode switch
                {
                    IotClimateAirModes.Cool or IotClimateAirModes.Dry => source >= target + normalized.TemperatureDeadband,
                    IotClimateAirModes.Heat => source <= target - normalized.TemperatureDeadband,
                    _ => false
                };
                // FanOnly ignores temperature and runs the rule's minimum unit count whenever any
                // seat is occupied.
                if (mode == IotClimateAirModes.FanOnly)
                {
                    units = seats > 0 ? rule.MinimumUnitCount : 0;
                }
                else if (matches)
                {
                    // A learning profile must match the month, the air mode (ignoring case) and
                    // the exact seat band. Its learned count is passed on only when it has at
                    // least one sample.
                    var profile = (normalized.LearningProfiles ?? []).FirstOrDefault(profile =>
                        profile.Month == previewMonth &&
                        string.Equals(profile.AirMode, mode, StringComparison.OrdinalIgnoreCase) &&
                        profile.MinOccupiedSeats == rule.MinOccupiedSeats &&
                        profile.MaxOccupiedSeats == rule.MaxOccupiedSeats);
                    units = IotClimateRuleCoverage.IndoorUnitsOnStart(
                        rule,
                        source.Value,
                        target.Value,
                        normalized.TemperatureDeadband,
                        profile is { SampleCount: > 0 } ? profile.LearnedUnitCount : null);
                }
            }
        }
        // The unit count is capped at the number of enabled seat-linked devices.
        var targetDeviceCount = (normalized.Devices ?? []).Count(static rule => rule.IsEnabled && rule.Role == IotClimateAutomationDeviceRoles.SeatLinked);
        units = Math.Min(units, targetDeviceCount);
        var auxiliaryActions = new List<string>();
        // Unlike the cap above, this check counts any enabled role except Excluded.
        var hasPrimaryDevices = (normalized.Devices ?? []).Any(static rule => rule.IsEnabled && rule.Role != IotClimateAutomationDeviceRoles.Excluded);
        foreach (var rule in (normalized.ConditionControlDevices ?? []).Where(static rule => rule.IsEnabled))
        {
            var label = string.IsNullOrWhiteSpace(rule.DeviceName) ? rule.DeviceId : rule.DeviceName;
            // A dependent auxiliary device follows the primary result, so it waits and keeps its
            // state when there is no primary device or no temperature.
            if (!rule.UseIndependentCondition && (!hasPrimaryDevices || source is null))
            {
                auxiliaryActions.Add(label + ": 냉난방 조건 확인 대기 (현재 상태 유지)");
                continue;
            }
            // A device that is also a primary device is reported as a duplicate instead of being
            // switched.
            if ((normalized.Devices ?? []).Any(device => device.IsEnabled && device.Role != IotClimateAutomationDeviceRoles.Excluded && string.Equals(device.DeviceId, rule.DeviceId, StringComparison.OrdinalIgnoreCase)))
            {
                auxiliaryActions.Add(label + ": 중복 제어 설정 확인 대기");
                continue;
            }
            var ruleMatches = matched;
            if (rule.UseIndependentCondition)
            {
                // Indoor and Outdoor pick their own reading and None gives null. Any other source,
                // such as Automation, uses the main source reading.
                var ruleTemperature = rule.TemperatureSource switch
                {
                    IotClimateConditionTemperatureSources.Indoor => indoorTemperature,
                    IotClimateConditionTemperatureSources.Outdoor => outdoorTemperature,
                    IotClimateConditionTemperatureSources.None => null,
                    _ => source
                };
                // A temperature is required only when the source is not None and at least one
                // bound is set.
                var needsTemperature = rule.TemperatureSource != IotClimateConditionTemperatureSources.None && (rule.MinTemperature.HasValue || rule.MaxTemperature.HasValue);
                if (needsTemperature && !ruleTemperature.HasValue)
                {
                    auxiliaryActions.Add(label + ": 온도 확인 대기 (현재 상태 유지)");
                    continue;
                }
                // Seats must fall within the rule's range, and each bound that is present must
                // hold.
                ruleMatches = seats >= rule.MinOccupiedSeats && seats <= rule.MaxOccupiedSeats &&
                    (!needsTemperature || ((!rule.MinTemperature.HasValue || ruleTemperature >= rule.MinTemperature.Value) && (!rule.MaxTemperature.HasValue || ruleTemperature <= rule.MaxTemperature.Value)));
            }
            auxiliaryActions.Add(label + ": " + ((ruleMatches ? rule.PowerOnWhenConditionMatched : rule.PowerOnWhenConditionNotMatched) ? "켜짐" : "꺼짐"));
        }
        // The message priority is: unread temperature first, then no matching rule, then zero
        // units, and finally the mode, unit count and target with one decimal.
        var detail = source is null
            ? "온도를 읽지 못하면 좌석 연동 냉난방은 현재 상태를 유지합니다."
            : !matched
                ? "이 조건에 맞는 냉난방 규칙이 없습니다."
                : units == 0
                    ? "좌석 연동 냉난방은 정지합니다."
                    : $"{IotClimateAirModes.ToDisplayName(mode)} {units}대 · 목표 {target:0.0}℃";
        return new IotClimateSetupPreview(matched, units, mode, target, auxiliaryActions, detail);
    }

    /// <summary>
    /// Rounds to one decimal with Math.Round's default midpoint handling, and returns null for
    /// missing or non-finite values.
    /// </summary>
    internal static double? RoundTemperature(double? value)
    {
        if (!value.HasValue || !double.IsFinite(value.Value))
        {
            return null;
        }
        return Math.Round(value.Value, 1);
    }
}

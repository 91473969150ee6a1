/*
 * Normalizes, validates and describes stored IoT automation data: step sequences with time or
 * temperature-condition schedules, per-device suspensions of automatic control, and per-sequence
 * run records. The Normalize methods trim, clamp and truncate raw snapshots and rebuild them with
 * `with` expressions. They drop entries whose id is empty or repeats an earlier id (ignoring
 * case), keep the first occurrence up to fixed caps, and clear fields the chosen mode or step kind
 * does not use. The TryValidate methods check user-entered data before saving and stop at the
 * first broken rule, returning a Korean message with 1-based positions. The Describe methods turn
 * snapshots into short Korean display text, and the Collect and Estimate helpers derive device ids
 * and a rough run time from the steps.
 */
namespace ElbeDex;

public static class IotAutomationDefaults
{
    /// <summary>
    /// Cap applied by NormalizeSettings; sequences after the 100th kept one are ignored.
    /// </summary>
    public const int MaxSequenceCount = 100;
    /// <summary>
    /// Cap on kept steps per sequence in NormalizeSequence; later steps are dropped, not rejected.
    /// </summary>
    public const int MaxStepCount = 200;
    /// <summary>
    /// Truncation length for sequence names, both in sequences and in suspension records; device,
    /// sensor and button names use 80 instead.
    /// </summary>
    public const int MaxNameLength = 60;
    /// <summary>
    /// Lower bound for a Wait step. NormalizeStep clamps into this range, while
    /// TryValidateSequenceForSave rejects values outside it.
    /// </summary>
    public const int MinWaitSeconds = 1;
    public const int MaxWaitSeconds = 24 * 60 * 60;    // one day per 대기 step
    /// <summary>
    /// Seven days (604800 seconds) summed over all Wait steps. Seven one-day steps total exactly
    /// 604800 and pass; an eighth one-day step fails.
    /// </summary>
    public const int MaxTotalWaitSeconds = 7 * 24 * 60 * 60;
    /// <summary>
    /// Aircon target range in °C. NormalizeStep clamps into it, and validation rejects values
    /// outside it.
    /// </summary>
    public const int MinTargetTemperature = 16;
    public const int MaxTargetTemperature = 32;
    /// <summary>
    /// Inclusive threshold range for conditions. It is enforced only by validation;
    /// NormalizeCondition rounds thresholds but does not clamp them.
    /// </summary>
    public const double MinConditionThreshold = -20d;
    public const double MaxConditionThreshold = 60d;
    /// <summary>
    /// Condition re-run interval range in minutes, up to one day (1440).
    /// </summary>
    public const int MinConditionCooldownMinutes = 1;
    public const int MaxConditionCooldownMinutes = 24 * 60;
    /// <summary>
    /// Shared cap for trigger conditions and for suspend-step and suspension release conditions.
    /// </summary>
    public const int MaxConditionCount = 8;
    /// <summary>
    /// Suspend duration range in minutes, up to seven days (10080). It is checked on save only.
    /// </summary>
    public const int MinSuspendMinutes = 1;
    public const int MaxSuspendMinutes = 7 * 24 * 60;
    public const string LegacyConditionId = "legacy-condition";
    /// <summary>
    /// Minute-precision key format for run records; the quoted T is a literal, so a key reads as
    /// year-month-day, T, then hour:minute.
    /// </summary>
    public const string ScheduleOccurrenceKeyFormat = "yyyy-MM-dd'T'HH:mm";

    public static readonly TimeSpan ScheduleGraceWindow = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Returns a new settings snapshot and never null: a null input gives an empty one, so callers
    /// can always enumerate Sequences.
    /// </summary>
    public static IotAutomationSettingsSnapshot NormalizeSettings(IotAutomationSettingsSnapshot settings)
    {
        if (settings is null)
        {
            return new IotAutomationSettingsSnapshot(Array.Empty<IotAutomationSequenceSnapshot>());
        }

        var sequences = new List<IotAutomationSequenceSnapshot>();
        var seenSequenceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null Sequences list is treated as empty.
        foreach (var raw in settings.Sequences ?? Array.Empty<IotAutomationSequenceSnapshot>())
        {
            var sequence = NormalizeSequence(raw);
            // The check runs after NormalizeSequence, so it compares trimmed, 64-character ids.
            // Ids that differ only in case, surrounding whitespace or text past 64 characters
            // collide, and the earlier sequence wins.
            if (sequence.SequenceId.Length == 0 || !seenSequenceIds.Add(sequence.SequenceId))
            {
                continue;
            }

            sequences.Add(sequence);
            // The count is tested after Add, so exactly MaxSequenceCount sequences are kept, and
            // later ones are never normalized.
            if (sequences.Count >= MaxSequenceCount)
            {
                break;
            }
        }

        // The `with` expression keeps any other settings fields unchanged and replaces only the
        // sequence list.
        return settings with { Sequences = sequences };
    }

    /// <summary>
    /// Rebuilds one sequence so that its fields match its schedule mode: fields belonging to other
    /// modes are blanked, and ScheduleEnabled is forced off when the mode's required data is
    /// missing.
    /// </summary>
    public static IotAutomationSequenceSnapshot NormalizeSequence(IotAutomationSequenceSnapshot sequence)
    {
        if (sequence is null)
        {
            // A null sequence becomes one with an empty id, which NormalizeSettings then discards.
            return new IotAutomationSequenceSnapshot(string.Empty, string.Empty, Array.Empty<IotAutomationStepSnapshot>());
        }

        var steps = new List<IotAutomationStepSnapshot>();
        var seenStepIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawStep in sequence.Steps ?? Array.Empty<IotAutomationStepSnapshot>())
        {
            var step = NormalizeStep(rawStep);
            // A step is dropped when its normalized Kind or id is empty, or when its id repeats an
            // earlier step's id ignoring case.
            if (step.Kind.Length == 0 || step.StepId.Length == 0 || !seenStepIds.Add(step.StepId))
            {
                continue;
            }

            steps.Add(step);
            if (steps.Count >= MaxStepCount)
            {
                break;
            }
        }

        var name = TrimTo(sequence.Name, MaxNameLength);
        // The mode is derived from both ScheduleMode and the RepeatDaily flag.
        // TryValidateSequenceForSave and DescribeSchedule derive it the same way.
        var scheduleMode = IotAutomationScheduleModes.Normalize(sequence.ScheduleMode, sequence.RepeatDaily);
        // Unparsable times and dates become empty strings here, and the enablement check below
        // tests exactly that emptiness.
        var localTime = NormalizeLocalTime(sequence.ExecuteAtLocalTime);
        var localDate = NormalizeLocalDate(sequence.ExecuteOnLocalDate);
        // Out-of-range minutes are clamped: 75 becomes 59 and -3 becomes 0.
        var minuteOfHour = Math.Clamp(sequence.ExecuteAtMinuteOfHour, 0, 59);
        // Conditions are normalized before the mode is known, because the first one also feeds the
        // flat Condition* fields below.
        var conditions = NormalizeConditions(sequence);
        var primaryCondition = conditions.Count > 0 ? conditions[0] : null;
        var isConditionMode = scheduleMode == IotAutomationScheduleModes.Condition;
        // The caller's flag survives only if the mode has its data: hourly always, condition needs
        // at least one condition, once needs a time and a date, and every other mode needs a time.
        // Example: once with "07:30" and an unparsable date gives an empty localDate, so the
        // schedule ends up disabled.
        var scheduleEnabled = sequence.ScheduleEnabled && scheduleMode switch
        {
            IotAutomationScheduleModes.Hourly => true,
            IotAutomationScheduleModes.Condition => conditions.Count > 0,
            IotAutomationScheduleModes.Once => localTime.Length > 0 && localDate.Length > 0,
            _ => localTime.Length > 0,
        };

        // Time is kept only for daily and once modes, the minute only for hourly, and the date
        // only for once. In condition mode the first condition is mirrored into the flat sensor,
        // name, comparison and threshold fields, and the cooldown is clamped. In other modes the
        // conditions are cleared, but threshold and cooldown pass through unchanged. RepeatDaily
        // becomes false only for once mode.
        return sequence with
        {
            SequenceId = NormalizeId(sequence.SequenceId),
            Name = name,
            Steps = steps,
            ScheduleMode = scheduleMode,
            ExecuteAtLocalTime = scheduleMode is IotAutomationScheduleModes.Hourly or IotAutomationScheduleModes.Condition
                ? string.Empty
                : localTime,
            ExecuteAtMinuteOfHour = scheduleMode == IotAutomationScheduleModes.Hourly ? minuteOfHour : 0,
            ExecuteOnLocalDate = scheduleMode == IotAutomationScheduleModes.Once ? localDate : string.Empty,
            Conditions = isConditionMode ? conditions : Array.Empty<IotAutomationConditionSnapshot>(),
            ConditionMatchMode = isConditionMode
                ? IotAutomationConditionMatchModes.Normalize(sequence.ConditionMatchMode)
                : string.Empty,
            ConditionSensorDeviceId = isConditionMode ? primaryCondition?.SensorDeviceId ?? string.Empty : string.Empty,
            ConditionSensorName = isConditionMode && primaryCondition is not null
                ? primaryCondition.SensorName.Length > 0
                    ? primaryCondition.SensorName
                    : IotAutomationConditionSourceKinds.ToDisplayText(primaryCondition.SourceKind)
                : string.Empty,
            ConditionComparison = isConditionMode && primaryCondition is not null
                ? primaryCondition.Comparison
                : string.Empty,
            ConditionThresholdCelsius = isConditionMode && primaryCondition is not null
                ? primaryCondition.ThresholdCelsius
                : sequence.ConditionThresholdCelsius,
            ConditionCooldownMinutes = isConditionMode
                ? Math.Clamp(sequence.ConditionCooldownMinutes, MinConditionCooldownMinutes, MaxConditionCooldownMinutes)
                : sequence.ConditionCooldownMinutes,
            RepeatDaily = scheduleMode != IotAutomationScheduleModes.Once,
            ScheduleEnabled = scheduleEnabled,
            UpdatedAtUtc = (sequence.UpdatedAtUtc ?? string.Empty).Trim(),
        };
    }

    /// <summary>
    /// Returns normalized, de-duplicated conditions capped at MaxConditionCount. If none survive,
    /// it falls back to one indoor-sensor condition built from the sequence's flat fields.
    /// </summary>
    public static IReadOnlyList<IotAutomationConditionSnapshot> NormalizeConditions(IotAutomationSequenceSnapshot sequence)
    {
        var conditions = new List<IotAutomationConditionSnapshot>();
        // An empty Conditions list returns at once, skipping the flat-field fallback. Only a null
        // list, or a list whose entries are all dropped, reaches that fallback.
        if (sequence is null || sequence.Conditions is { Count: 0 })
        {
            return conditions;
        }

        var seenConditionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in sequence.Conditions ?? Array.Empty<IotAutomationConditionSnapshot>())
        {
            var condition = NormalizeCondition(raw);
            // The first condition with a given id (ignoring case) wins; empty ids come from null
            // or blank entries.
            if (condition.ConditionId.Length == 0 || !seenConditionIds.Add(condition.ConditionId))
            {
                continue;
            }

            conditions.Add(condition);
            if (conditions.Count >= MaxConditionCount)
            {
                break;
            }
        }

        // Any surviving list entry takes precedence over the flat fields.
        if (conditions.Count > 0)
        {
            return conditions;
        }

        // With no flat sensor device id there is nothing to build, so the result stays empty.
        var legacyDeviceId = (sequence.ConditionSensorDeviceId ?? string.Empty).Trim();
        if (legacyDeviceId.Length == 0)
        {
            return conditions;
        }

        // The built condition is always indoor-sensor and goes through NormalizeCondition, so its
        // comparison and threshold are treated like list entries.
        conditions.Add(NormalizeCondition(new IotAutomationConditionSnapshot(
            LegacyConditionId,
            IotAutomationConditionSourceKinds.IndoorSensor,
            legacyDeviceId,
            sequence.ConditionSensorName,
            sequence.ConditionComparison,
            sequence.ConditionThresholdCelsius)));
        // The result holds exactly one entry here, with id LegacyConditionId.
        return conditions;
    }

    /// <summary>
    /// Normalizes a single condition. A null input returns an empty id, so every caller drops it,
    /// with a 28 °C threshold.
    /// </summary>
    public static IotAutomationConditionSnapshot NormalizeCondition(IotAutomationConditionSnapshot condition)
    {
        if (condition is null)
        {
            return new IotAutomationConditionSnapshot(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 28);
        }

        // The source kind is normalized first because it decides whether the sensor device id is
        // kept.
        var sourceKind = IotAutomationConditionSourceKinds.Normalize(condition.SourceKind);
        // NaN or infinity becomes 61, which lies above MaxConditionThreshold, so condition
        // validation rejects it. Finite values are rounded to one decimal: 25.46 becomes 25.5.
        var threshold = double.IsNaN(condition.ThresholdCelsius) || double.IsInfinity(condition.ThresholdCelsius)
            ? 61
            : Math.Round(condition.ThresholdCelsius, 1);
        // The sensor device id survives only for indoor-sensor sources, so other sources never
        // carry a device id. The sensor name is truncated to 80 characters.
        return condition with
        {
            ConditionId = NormalizeId(condition.ConditionId),
            SourceKind = sourceKind,
            SensorDeviceId = sourceKind == IotAutomationConditionSourceKinds.IndoorSensor
                ? (condition.SensorDeviceId ?? string.Empty).Trim()
                : string.Empty,
            SensorName = TrimTo(condition.SensorName, 80),
            Comparison = IotAutomationConditionComparisons.Normalize(condition.Comparison),
            ThresholdCelsius = threshold,
        };
    }

    /// <summary>
    /// Normalizes one step and keeps only the fields that its kind uses.
    /// </summary>
    public static IotAutomationStepSnapshot NormalizeStep(IotAutomationStepSnapshot step)
    {
        if (step is null)
        {
            // A null step returns empty kind and id, which NormalizeSequence drops.
            return new IotAutomationStepSnapshot(string.Empty, string.Empty);
        }

        var kind = IotAutomationStepKinds.Normalize(step.Kind);
        // Only "on" or "off" survive, in any case and with any surrounding spaces: " ON " becomes
        // "on", and anything else becomes empty.
        var powerState = (step.PowerState ?? string.Empty).Trim().ToLowerInvariant();
        if (powerState is not ("on" or "off"))
        {
            powerState = string.Empty;
        }

        // Temperatures are clamped, for example 35 to 32 and 10 to 16; a missing temperature stays
        // null.
        int? targetTemperature = step.TargetTemperature is { } temp
            ? Math.Clamp(temp, MinTargetTemperature, MaxTargetTemperature)
            : null;
        var isAircon = kind == IotAutomationStepKinds.SmartThingsAircon;
        // An aircon step with power "off" loses its temperature, air mode and fan mode, so it
        // sends only the off command. An empty power state keeps those fields.
        var carriesAirconFields = isAircon && powerState != "off";
        var isSuspend = kind == IotAutomationStepKinds.SuspendAutoControl;
        // Release conditions are collected only for suspend steps, with the same id de-duplication
        // and cap as trigger conditions but without the flat-field fallback.
        var releaseConditions = new List<IotAutomationConditionSnapshot>();
        if (isSuspend)
        {
            var seenReleaseConditionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawCondition in step.ReleaseConditions ?? Array.Empty<IotAutomationConditionSnapshot>())
            {
                var condition = NormalizeCondition(rawCondition);
                if (condition.ConditionId.Length == 0 || !seenReleaseConditionIds.Add(condition.ConditionId))
                {
                    continue;
                }

                releaseConditions.Add(condition);
                if (releaseConditions.Count >= MaxConditionCount)
                {
                    break;
                }
            }
        }
        // DeviceId and the RF fields are kept for every kind. WaitSeconds is clamped for Wait
        // steps and zero otherwise. SuspendMinutes is copied as is for suspend steps and zero
        // otherwise; its range is checked on save. Non-suspend steps get an empty release list.
        return step with
        {
            StepId = NormalizeId(step.StepId),
            Kind = kind,
            DeviceId = (step.DeviceId ?? string.Empty).Trim(),
            DeviceName = TrimTo(step.DeviceName, 80),
            PowerState = powerState,
            TargetTemperature = carriesAirconFields ? targetTemperature : null,
            AirMode = carriesAirconFields ? (step.AirMode ?? string.Empty).Trim() : string.Empty,
            FanMode = carriesAirconFields ? (step.FanMode ?? string.Empty).Trim() : string.Empty,
            RfProfileId = (step.RfProfileId ?? string.Empty).Trim(),
            RfButtonId = (step.RfButtonId ?? string.Empty).Trim(),
            RfButtonName = TrimTo(step.RfButtonName, 80),
            WaitSeconds = kind == IotAutomationStepKinds.Wait
                ? Math.Clamp(step.WaitSeconds, MinWaitSeconds, MaxWaitSeconds)
                : 0,
            SuspendMinutes = isSuspend ? step.SuspendMinutes : 0,
            ReleaseConditions = isSuspend ? releaseConditions : new List<IotAutomationConditionSnapshot>(),
            ReleaseMatchMode = isSuspend
                ? IotAutomationConditionMatchModes.Normalize(step.ReleaseMatchMode)
                : string.Empty,
        };
    }

    /// <summary>
    /// Produces at most one suspension per device id (ignoring case), and never returns null.
    /// </summary>
    public static IotAutomationSuspensionStateSnapshot NormalizeSuspensionState(
        IotAutomationSuspensionStateSnapshot state)
    {
        if (state is null)
        {
            return new IotAutomationSuspensionStateSnapshot(Array.Empty<IotAutomationSuspensionSnapshot>());
        }

        var byDevice = new Dictionary<string, IotAutomationSuspensionSnapshot>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var raw in state.Suspensions ?? Array.Empty<IotAutomationSuspensionSnapshot>())
        {
            // An entry is skipped if it is null, has a blank device id, or has an expiry that
            // TryParseUtc cannot parse.
            var deviceId = (raw?.DeviceId ?? string.Empty).Trim();
            if (raw is null || deviceId.Length == 0 || !TryParseUtc(raw.ExpiresAtUtc, out var expiresUtc))
            {
                continue;
            }

            // Release conditions follow the same normalize, de-duplicate and cap rules as a
            // suspend step's.
            var releaseConditions = new List<IotAutomationConditionSnapshot>();
            var seenReleaseConditionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawCondition in raw.ReleaseConditions ?? Array.Empty<IotAutomationConditionSnapshot>())
            {
                var condition = NormalizeCondition(rawCondition);
                if (condition.ConditionId.Length == 0 || !seenReleaseConditionIds.Add(condition.ConditionId))
                {
                    continue;
                }

                releaseConditions.Add(condition);
                if (releaseConditions.Count >= MaxConditionCount)
                {
                    break;
                }
            }

            // Last writer wins per device; keep first-seen order for stable listing.
            if (!byDevice.ContainsKey(deviceId))
            {
                // The list records the first spelling of the id, while the dictionary value is
                // replaced by the later entry. If "AB" and then "ab" appear, the listing stays at
                // the first slot but holds the record with DeviceId "ab".
                order.Add(deviceId);
            }

            // The expiry is rewritten in round-trip "O" format as UTC, so a value given with an
            // offset comes back as the same instant ending in Z.
            byDevice[deviceId] = raw with
            {
                DeviceId = deviceId,
                DeviceName = TrimTo(raw.DeviceName, 80),
                SequenceId = NormalizeId(raw.SequenceId),
                SequenceName = TrimTo(raw.SequenceName, MaxNameLength),
                StepId = NormalizeId(raw.StepId),
                StartedAtUtc = (raw.StartedAtUtc ?? string.Empty).Trim(),
                ExpiresAtUtc = expiresUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ReleaseConditions = releaseConditions,
                ReleaseMatchMode = IotAutomationConditionMatchModes.Normalize(raw.ReleaseMatchMode),
            };
        }

        // The suspensions are rebuilt in first-seen device order from the dictionary values.
        return state with
        {
            Suspensions = order.Select(deviceId => byDevice[deviceId]).ToList(),
        };
    }

    /// <summary>
    /// Parses with invariant culture and RoundtripKind, then converts to UTC. A value without a
    /// zone marker has Unspecified kind, which ToUniversalTime treats as local time, so it is
    /// shifted by the machine's offset. A null or blank value returns false with a default
    /// DateTime.
    /// </summary>
    public static bool TryParseUtc(string value, out DateTime utc)
    {
        utc = default;
        var raw = (value ?? string.Empty).Trim();
        if (!DateTime.TryParse(
                raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return false;
        }

        utc = parsed.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Shows the device name, or the id when the name is empty, and the expiry in local time as
    /// MM-dd HH:mm, or "-" if it cannot be parsed. A note is added when release conditions exist.
    /// DeviceName and DeviceId are read without null checks, so normalized input is expected.
    /// </summary>
    public static string DescribeSuspension(IotAutomationSuspensionSnapshot suspension)
    {
        var device = suspension.DeviceName.Length > 0 ? suspension.DeviceName : suspension.DeviceId;
        var until = TryParseUtc(suspension.ExpiresAtUtc, out var expiresUtc)
            ? expiresUtc.ToLocalTime().ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : "-";
        if ((suspension.ReleaseConditions ?? Array.Empty<IotAutomationConditionSnapshot>()).Count > 0)
        {
            return device + " 자동제어 중단 (" + until + "까지 · 조건 충족 시 해제)";
        }

        return device + " 자동제어 중단 (" + until + "까지)";
    }

    /// <summary>
    /// Keeps one run record per sequence id, the first one seen, ignoring case.
    /// </summary>
    public static IotAutomationRunStateSnapshot NormalizeRunState(IotAutomationRunStateSnapshot state)
    {
        if (state is null)
        {
            return new IotAutomationRunStateSnapshot(Array.Empty<IotAutomationRunRecordSnapshot>());
        }

        var records = new List<IotAutomationRunRecordSnapshot>();
        var seenSequenceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in state.Records ?? Array.Empty<IotAutomationRunRecordSnapshot>())
        {
            // Records are matched by normalized id, so ids that differ in case or in whitespace
            // count as one sequence.
            var sequenceId = NormalizeId(raw.SequenceId);
            if (sequenceId.Length == 0 || !seenSequenceIds.Add(sequenceId))
            {
                continue;
            }

            // Each field is tidied: the step index is floored at 0, the error is truncated to 400
            // characters, the trigger and status are normalized, and the schedule key is converted
            // to the minute format by NormalizeScheduleOccurrenceKey.
            records.Add(raw with
            {
                SequenceId = sequenceId,
                RunId = NormalizeId(raw.RunId),
                Trigger = IotAutomationRunTriggers.Normalize(raw.Trigger),
                Status = IotAutomationRunStatuses.Normalize(raw.Status),
                LastStepIndex = Math.Max(0, raw.LastStepIndex),
                LastError = TrimTo(raw.LastError, 400),
                StartedAtUtc = (raw.StartedAtUtc ?? string.Empty).Trim(),
                EndedAtUtc = (raw.EndedAtUtc ?? string.Empty).Trim(),
                LastScheduleRunLocalDate = NormalizeScheduleOccurrenceKey(raw.LastScheduleRunLocalDate),
                LastConditionFiredAtUtc = (raw.LastConditionFiredAtUtc ?? string.Empty).Trim(),
            });
        }

        return state with { Records = records };
    }

    /// <summary>
    /// Checks a condition list in order: the count, then for each entry the indoor-sensor device,
    /// the threshold range and duplicates, stopping at the first failure. The label is placed into
    /// the message, and the list itself must not be null.
    /// </summary>
    public static bool TryValidateConditions(
        IReadOnlyList<IotAutomationConditionSnapshot> conditions,
        string label,
        out string error)
    {
        error = string.Empty;
        // The count is checked before any entry, so nine valid conditions fail here without
        // further detail.
        if (conditions.Count > MaxConditionCount)
        {
            error = $"{label}은 최대 {MaxConditionCount}개까지 추가할 수 있습니다.";
            return false;
        }

        var seenConditions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < conditions.Count; index++)
        {
            var condition = conditions[index];
            var position = index + 1;
            // The normalized source kind is compared, so a raw kind that normalizes to indoor
            // sensor also needs a device id.
            if (IotAutomationConditionSourceKinds.Normalize(condition.SourceKind)
                == IotAutomationConditionSourceKinds.IndoorSensor
                && (condition.SensorDeviceId ?? string.Empty).Trim().Length == 0)
            {
                error = $"{position}번째 {label}: 내부 온도 센서를 선택해 주세요.";
                return false;
            }

            // The range is inclusive: -20 and 60 pass, while 60.1 and NaN fail.
            if (double.IsNaN(condition.ThresholdCelsius)
                || double.IsInfinity(condition.ThresholdCelsius)
                || condition.ThresholdCelsius < MinConditionThreshold
                || condition.ThresholdCelsius > MaxConditionThreshold)
            {
                error = $"{position}번째 {label}: 임계 온도는 "
                    + $"{MinConditionThreshold:0}~{MaxConditionThreshold:0}℃ 사이여야 합니다.";
                return false;
            }

            // The signature ignores condition id and sensor name. Two entries with the same
            // source, device (ignoring case), comparison and threshold after one-decimal
            // formatting count as the same condition; for example 25.04 and 25.0 both format to
            // "25.0".
            var signature = string.Join(
                "|",
                IotAutomationConditionSourceKinds.Normalize(condition.SourceKind),
                (condition.SensorDeviceId ?? string.Empty).Trim().ToLowerInvariant(),
                IotAutomationConditionComparisons.Normalize(condition.Comparison),
                condition.ThresholdCelsius.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            if (!seenConditions.Add(signature))
            {
                error = $"{position}번째 {label}: 같은 조건이 이미 있습니다.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks conditions as submitted, before normalization. The match mode and each raw source
    /// kind and comparison must be acceptable, and ids must be non-empty, at most 64 characters
    /// after trimming and unique ignoring case. A null list counts as empty, and unlike
    /// TryValidateConditions it does not reject duplicate signatures.
    /// </summary>
    public static bool TryValidateRawConditions(
        IReadOnlyList<IotAutomationConditionSnapshot> conditions,
        string matchMode,
        string label,
        out string error)
    {
        error = string.Empty;
        // The match mode is checked first, so an unacceptable mode fails even when the list is
        // empty.
        if (!IotAutomationConditionMatchModes.IsAcceptableRawMode(matchMode))
        {
            error = $"알 수 없는 {label} 결합 방식입니다.";
            return false;
        }

        var list = conditions ?? Array.Empty<IotAutomationConditionSnapshot>();
        if (list.Count > MaxConditionCount)
        {
            error = $"{label}은 최대 {MaxConditionCount}개까지 추가할 수 있습니다.";
            return false;
        }

        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < list.Count; index++)
        {
            var condition = list[index];
            var position = index + 1;
            // A null entry is reported the same way as an entry with an empty id.
            var rawId = (condition?.ConditionId ?? string.Empty).Trim();
            if (condition is null || rawId.Length == 0)
            {
                error = $"{position}번째 {label}: 조건 ID가 비어 있습니다.";
                return false;
            }

            // NormalizeId would silently cut such an id to 64 characters; rejecting it here keeps
            // submitted ids from being changed.
            if (rawId.Length > 64)
            {
                error = $"{position}번째 {label}: 조건 ID는 64자 이하여야 합니다.";
                return false;
            }

            // Ids are compared after trimming and ignoring case, the same way the normalization
            // drops duplicates.
            if (!seenIds.Add(rawId))
            {
                error = $"{position}번째 {label}: 조건 ID가 중복되었습니다.";
                return false;
            }

            // Kind and comparison are tested with the raw-acceptance helpers, before their
            // Normalize forms are used below.
            if (!IotAutomationConditionSourceKinds.IsAcceptableRawKind(condition.SourceKind))
            {
                error = $"{position}번째 {label}: 알 수 없는 온도 출처입니다.";
                return false;
            }

            if (!IotAutomationConditionComparisons.IsAcceptableRawComparison(condition.Comparison))
            {
                error = $"{position}번째 {label}: 알 수 없는 비교 방향입니다.";
                return false;
            }

            if (IotAutomationConditionSourceKinds.Normalize(condition.SourceKind)
                == IotAutomationConditionSourceKinds.IndoorSensor
                && (condition.SensorDeviceId ?? string.Empty).Trim().Length == 0)
            {
                error = $"{position}번째 {label}: 내부 온도 센서를 선택해 주세요.";
                return false;
            }

            if (double.IsNaN(condition.ThresholdCelsius)
                || double.IsInfinity(condition.ThresholdCelsius)
                || condition.ThresholdCelsius < MinConditionThreshold
                || condition.ThresholdCelsius > MaxConditionThreshold)
            {
                error = $"{position}번째 {label}: 임계 온도는 "
                    + $"{MinConditionThreshold:0}~{MaxConditionThreshold:0}℃ 사이여야 합니다.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks a sequence before saving: its name, each step by kind, the total wait, and the
    /// schedule when enabled, returning the first failure. Name and the step string fields are read
    /// without null checks, so a sequence from NormalizeSequence is expected.
    /// </summary>
    public static bool TryValidateSequenceForSave(IotAutomationSequenceSnapshot sequence, out string error)
    {
        error = string.Empty;
        if (sequence.Name.Trim().Length == 0)
        {
            error = "시퀀스 이름을 입력해 주세요.";
            return false;
        }

        // Sums Wait steps only; the total is compared against MaxTotalWaitSeconds after the loop.
        long totalWaitSeconds = 0;
        var steps = sequence.Steps ?? Array.Empty<IotAutomationStepSnapshot>();
        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            var position = index + 1;
            // The switch uses Kind exactly as stored, so any value outside these five kinds fails
            // under default.
            switch (step.Kind)
            {
                case IotAutomationStepKinds.SmartThingsPower:
                    // A power step needs both a device and an on/off state.
                    if (step.DeviceId.Length == 0 || step.PowerState.Length == 0)
                    {
                        error = $"{position}번째 스텝: IoT 장치와 ON/OFF를 선택해 주세요.";
                        return false;
                    }

                    break;
                case IotAutomationStepKinds.SmartThingsAircon:
                    if (step.DeviceId.Length == 0)
                    {
                        error = $"{position}번째 스텝: 에어컨 장치를 선택해 주세요.";
                        return false;
                    }

                    // The temperature is optional, but when present it must lie in 16–32.
                    if (step.TargetTemperature is { } temp
                        && (temp < MinTargetTemperature || temp > MaxTargetTemperature))
                    {
                        error = $"{position}번째 스텝: 온도는 {MinTargetTemperature}~{MaxTargetTemperature}℃ 사이여야 합니다.";
                        return false;
                    }

                    // An aircon step must carry at least one command: power, temperature, air mode
                    // or fan mode.
                    if (step.PowerState.Length == 0 && step.TargetTemperature is null
                        && step.AirMode.Length == 0 && step.FanMode.Length == 0)
                    {
                        error = $"{position}번째 스텝: 에어컨에 보낼 명령(전원·온도·운전·풍량)을 하나 이상 선택해 주세요.";
                        return false;
                    }

                    break;
                case IotAutomationStepKinds.RfTransmit:
                    // An RF step needs both a remote profile and a button.
                    if (step.RfProfileId.Length == 0 || step.RfButtonId.Length == 0)
                    {
                        error = $"{position}번째 스텝: RF 리모컨 버튼을 선택해 주세요.";
                        return false;
                    }

                    break;
                case IotAutomationStepKinds.Wait:
                    // Each wait must lie in range on its own; the total is checked after the loop.
                    if (step.WaitSeconds < MinWaitSeconds || step.WaitSeconds > MaxWaitSeconds)
                    {
                        error = $"{position}번째 스텝: 대기 시간은 {MinWaitSeconds}초~24시간 사이여야 합니다.";
                        return false;
                    }

                    totalWaitSeconds += step.WaitSeconds;
                    break;
                case IotAutomationStepKinds.SuspendAutoControl:
                    // A suspend step without its own device passes if any power, aircon or suspend
                    // step in the sequence names a device. Because suspend steps count, another
                    // suspend step's device is enough.
                    if (step.DeviceId.Length == 0 && CollectSmartThingsDeviceIds(sequence).Count == 0)
                    {
                        error = $"{position}번째 스텝: 자동제어를 중단할 장치가 없습니다. 장치를 지정하거나 IoT 장치 스텝을 추가해 주세요.";
                        return false;
                    }

                    // The duration must lie within 1–10080 minutes.
                    if (step.SuspendMinutes < MinSuspendMinutes || step.SuspendMinutes > MaxSuspendMinutes)
                    {
                        error = $"{position}번째 스텝: 자동제어 중단 시간은 "
                            + $"{MinSuspendMinutes}분~7일 사이여야 합니다.";
                        return false;
                    }

                    // The nested condition message is prefixed with this step's position, so
                    // errors are reported at two levels.
                    if (!TryValidateConditions(step.ReleaseConditions ?? Array.Empty<IotAutomationConditionSnapshot>(),
                            "해제 조건", out var releaseError))
                    {
                        error = $"{position}번째 스텝: {releaseError}";
                        return false;
                    }

                    break;
                default:
                    error = $"{position}번째 스텝: 알 수 없는 종류입니다.";
                    return false;
            }
        }

        // Example: seven one-day waits pass, but seven one-day waits plus one second fail here.
        if (totalWaitSeconds > MaxTotalWaitSeconds)
        {
            error = "대기 시간 합계는 7일을 넘을 수 없습니다.";
            return false;
        }

        // Schedule rules apply only when the schedule is enabled, and the mode is derived the same
        // way as in NormalizeSequence.
        if (sequence.ScheduleEnabled)
        {
            var mode = IotAutomationScheduleModes.Normalize(sequence.ScheduleMode, sequence.RepeatDaily);
            if (mode == IotAutomationScheduleModes.Hourly)
            {
                // The minute must lie in 0–59.
                if (sequence.ExecuteAtMinuteOfHour is < 0 or > 59)
                {
                    error = "매시간 예약의 분은 0~59 사이여야 합니다.";
                    return false;
                }
            }
            else if (mode == IotAutomationScheduleModes.Condition)
            {
                // Only the Conditions list counts here; the flat sensor fields are not used as a
                // fallback when validating.
                var conditions = sequence.Conditions ?? Array.Empty<IotAutomationConditionSnapshot>();
                if (conditions.Count == 0)
                {
                    error = "조건 트리거는 온도 조건을 하나 이상 추가해야 합니다.";
                    return false;
                }

                // TryValidateConditions writes the error directly, so its message is returned
                // unchanged.
                if (!TryValidateConditions(conditions, "조건", out error))
                {
                    return false;
                }

                // The cooldown range applies only in condition mode.
                if (sequence.ConditionCooldownMinutes is < MinConditionCooldownMinutes
                    or > MaxConditionCooldownMinutes)
                {
                    error = $"조건 재실행 간격은 {MinConditionCooldownMinutes}~{MaxConditionCooldownMinutes}분 사이여야 합니다.";
                    return false;
                }
            }
            else
            {
                // Daily and once modes need an exact HH:mm time, and once mode also needs a
                // yyyy-MM-dd date.
                if (!TryParseLocalTime(sequence.ExecuteAtLocalTime, out _))
                {
                    error = "예약 시각은 HH:mm 형식으로 입력해 주세요.";
                    return false;
                }

                if (mode == IotAutomationScheduleModes.Once
                    && !TryParseLocalDate(sequence.ExecuteOnLocalDate, out _))
                {
                    error = "1회 예약은 실행할 날짜(yyyy-MM-dd)가 필요합니다.";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns Korean text for the schedule, with a fixed phrase when it is disabled. The hourly
    /// minute is padded to two digits, so 5 shows as "05".
    /// </summary>
    public static string DescribeSchedule(IotAutomationSequenceSnapshot sequence)
    {
        if (!sequence.ScheduleEnabled)
        {
            return "예약 없음";
        }

        return IotAutomationScheduleModes.Normalize(sequence.ScheduleMode, sequence.RepeatDaily) switch
        {
            IotAutomationScheduleModes.Hourly => $"매시간 {sequence.ExecuteAtMinuteOfHour:D2}분",
            IotAutomationScheduleModes.Once => sequence.ExecuteOnLocalDate + " " + sequence.ExecuteAtLocalTime,
            IotAutomationScheduleModes.Condition => DescribeCondition(sequence),
            _ => "매일 " + sequence.ExecuteAtLocalTime,
        };
    }

    /// <summary>
    /// Uses NormalizeConditions, so a sequence with only the flat sensor fields is still described.
    /// Entries are joined with " · ".
    /// </summary>
    public static string DescribeCondition(IotAutomationSequenceSnapshot sequence)
    {
        var conditions = NormalizeConditions(sequence);
        if (conditions.Count == 0)
        {
            return "조건 없음";
        }

        var lines = string.Join(" · ", conditions.Select(DescribeConditionLine));
        // The match wording is added only when there are several conditions. Any mode other than
        // Any is described as "all".
        if (conditions.Count <= 1)
        {
            return lines;
        }

        var match = IotAutomationConditionMatchModes.Normalize(sequence.ConditionMatchMode)
            == IotAutomationConditionMatchModes.Any ? "하나라도" : "모두";
        return lines + " (" + match + ")";
    }

    /// <summary>
    /// Falls back to a name by source kind when the sensor name is blank. The threshold uses "0.#",
    /// so 25.0 shows as "25" and 25.5 as "25.5".
    /// </summary>
    public static string DescribeConditionLine(IotAutomationConditionSnapshot condition)
    {
        var sourceKind = IotAutomationConditionSourceKinds.Normalize(condition.SourceKind);
        var sourceName = (condition.SensorName ?? string.Empty).Trim();
        if (sourceName.Length == 0)
        {
            sourceName = sourceKind == IotAutomationConditionSourceKinds.OutdoorWeather
                ? "외부 기온"
                : "센서";
        }

        var comparison = IotAutomationConditionComparisons.ToDisplayText(condition.Comparison);
        return $"{sourceName} {condition.ThresholdCelsius:0.#}℃ {comparison}";
    }

    /// <summary>
    /// Returns indoor-sensor device ids from the normalized conditions, including the flat-field
    /// fallback, without blanks and de-duplicated ignoring case; the first spelling is kept.
    /// </summary>
    public static IReadOnlyList<string> CollectConditionSensorDeviceIds(IotAutomationSequenceSnapshot sequence)
    {
        return NormalizeConditions(sequence)
            .Where(condition => IotAutomationConditionSourceKinds.Normalize(condition.SourceKind)
                == IotAutomationConditionSourceKinds.IndoorSensor)
            .Select(condition => (condition.SensorDeviceId ?? string.Empty).Trim())
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// True when any normalized condition, including the flat-field fallback, reads the outdoor
    /// weather source.
    /// </summary>
    public static bool UsesOutdoorConditionSource(IotAutomationSequenceSnapshot sequence)
    {
        return NormalizeConditions(sequence).Any(condition =>
            IotAutomationConditionSourceKinds.Normalize(condition.SourceKind)
            == IotAutomationConditionSourceKinds.OutdoorWeather);
    }

    /// <summary>
    /// Requires exactly two-digit 24-hour hours and minutes after trimming: "07:30" parses, while
    /// "7:30" and "07:30:00" do not.
    /// </summary>
    public static bool TryParseLocalTime(string value, out TimeSpan timeOfDay)
    {
        timeOfDay = default;
        var raw = (value ?? string.Empty).Trim();
        if (TimeOnly.TryParseExact(raw, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
        {
            timeOfDay = parsed.ToTimeSpan();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Exact yyyy-MM-dd after trimming; a null value trims to empty and returns false.
    /// </summary>
    public static bool TryParseLocalDate(string value, out DateOnly date)
    {
        return DateOnly.TryParseExact((value ?? string.Empty).Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Builds Korean text for one step from its normalized fields, which are read without null
    /// checks.
    /// </summary>
    public static string DescribeStep(IotAutomationStepSnapshot step)
    {
        switch (step.Kind)
        {
            // Any power state other than "on" is shown as "off".
            case IotAutomationStepKinds.SmartThingsPower:
                return (step.DeviceName.Length == 0 ? "IoT 장치" : step.DeviceName)
                    + " " + (step.PowerState == "on" ? "켜기" : "끄기");
            // Lists only the commands actually set, in the order power, temperature, air mode, fan
            // mode.
            case IotAutomationStepKinds.SmartThingsAircon:
            {
                var device = step.DeviceName.Length > 0 ? step.DeviceName : "에어컨";
                var parts = new List<string>();
                if (step.PowerState.Length > 0)
                {
                    parts.Add(step.PowerState == "on" ? "켜기" : "끄기");
                }

                if (step.TargetTemperature is { } temperature)
                {
                    parts.Add($"{temperature}℃");
                }

                if (step.AirMode.Length > 0)
                {
                    // The air mode label comes from IotClimateAirModes.ToDisplayName.
                    parts.Add(IotClimateAirModes.ToDisplayName(step.AirMode));
                }

                if (step.FanMode.Length > 0)
                {
                    parts.Add("풍량 " + DescribeFanMode(step.FanMode));
                }

                // With no commands set, a generic control phrase is returned.
                return parts.Count > 0 ? device + " " + string.Join(" · ", parts) : device + " 제어";
            }
            case IotAutomationStepKinds.RfTransmit:
            {
                var button = step.RfButtonName.Length > 0 ? step.RfButtonName : "버튼";
                // Uses the button name, or a generic word, prefixed by the device name or "RF".
                return step.DeviceName.Length > 0 ? step.DeviceName + " " + button : "RF " + button;
            }
            case IotAutomationStepKinds.Wait:
                return DescribeWaitDuration(step.WaitSeconds) + " 대기";
            case IotAutomationStepKinds.SuspendAutoControl:
            {
                // The device falls back from name to id, then to a phrase meaning the devices this
                // sequence controlled.
                var device = step.DeviceName.Length > 0
                    ? step.DeviceName
                    : step.DeviceId.Length > 0
                        ? step.DeviceId
                        : "이 시퀀스가 제어한 장치";
                // Minutes are converted to seconds so DescribeWaitDuration can be reused, and
                // negatives count as zero: 90 becomes 5400 seconds, shown as 1 hour 30 minutes.
                var duration = DescribeWaitDuration(Math.Max(0, step.SuspendMinutes) * 60);
                var conditions = step.ReleaseConditions ?? Array.Empty<IotAutomationConditionSnapshot>();
                if (conditions.Count == 0)
                {
                    return device + " 자동제어 " + duration + " 중단";
                }

                // The join word follows the release match mode, "or" for Any and "and" otherwise.
                var match = IotAutomationConditionMatchModes.Normalize(step.ReleaseMatchMode)
                    == IotAutomationConditionMatchModes.Any ? " 또는 " : " 그리고 ";
                return device + " 자동제어 중단(최대 " + duration + ", "
                    + string.Join(match, conditions.Select(DescribeConditionLine)) + " 시 해제)";
            }
            default:
                return "알 수 없는 스텝";
        }
    }

    /// <summary>
    /// Maps the known fan modes, ignoring case and spaces, to Korean. Unknown values come back
    /// trimmed in their original case. A null value matches the empty arm first, so it never
    /// reaches fanMode.Trim().
    /// </summary>
    public static string DescribeFanMode(string fanMode)
    {
        return (fanMode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "auto" => "자동",
            "low" => "약",
            "medium" => "중",
            "high" => "강",
            "" => string.Empty,
            _ => fanMode.Trim(),
        };
    }

    /// <summary>
    /// Uses the largest fitting unit and at most two parts, so seconds are dropped past an hour:
    /// 3725 shows as 1 hour 2 minutes, 125 as 2 minutes 5 seconds, and 45 as 45 seconds.
    /// </summary>
    public static string DescribeWaitDuration(int waitSeconds)
    {
        if (waitSeconds >= 3600)
        {
            var hours = waitSeconds / 3600;
            var minutes = waitSeconds % 3600 / 60;
            return minutes > 0 ? $"{hours}시간 {minutes}분" : $"{hours}시간";
        }

        if (waitSeconds >= 60)
        {
            var minutes = waitSeconds / 60;
            var seconds = waitSeconds % 60;
            return seconds > 0 ? $"{minutes}분 {seconds}초" : $"{minutes}분";
        }

        return $"{waitSeconds}초";
    }

    /// <summary>
    /// Returns device ids of power, aircon and suspend steps, without blanks and de-duplicated
    /// ignoring case. Step DeviceId is expected to be non-null, as after NormalizeStep.
    /// </summary>
    public static IReadOnlyList<string> CollectSmartThingsDeviceIds(IotAutomationSequenceSnapshot sequence)
    {
        return (sequence.Steps ?? Array.Empty<IotAutomationStepSnapshot>())
            .Where(step => step.Kind is IotAutomationStepKinds.SmartThingsPower
                or IotAutomationStepKinds.SmartThingsAircon
                or IotAutomationStepKinds.SuspendAutoControl)
            .Select(step => step.DeviceId)
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns the RF profile ids used by RF transmit steps, de-duplicated ignoring case.
    /// </summary>
    public static IReadOnlyList<string> CollectRfProfileIds(IotAutomationSequenceSnapshot sequence)
    {
        return (sequence.Steps ?? Array.Empty<IotAutomationStepSnapshot>())
            .Where(step => step.Kind == IotAutomationStepKinds.RfTransmit)
            .Select(step => step.RfProfileId)
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A rough estimate: all waits, plus 10 s per step, plus 135 s more per RF step and 20 s more
    /// per power step. Example: power, a 60 s wait and one RF step give 60 + 30 + 135 + 20 = 245
    /// seconds.
    /// </summary>
    public static TimeSpan EstimateDuration(IotAutomationSequenceSnapshot sequence)
    {
        var steps = sequence.Steps ?? Array.Empty<IotAutomationStepSnapshot>();
        long seconds = steps.Where(static s => s.Kind == IotAutomationStepKinds.Wait).Sum(static step => (long)step.WaitSeconds);
        seconds += steps.Count * 10L;
        seconds += steps.Count(static s => s.Kind == IotAutomationStepKinds.RfTransmit) * 135L;
        seconds += steps.Count(static s => s.Kind == IotAutomationStepKinds.SmartThingsPower) * 20L;
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Trims and then cuts to 64 characters; null becomes empty. Every id-based dedupe in this
    /// class compares these results.
    /// </summary>
    private static string NormalizeId(string value)
    {
        var raw = (value ?? string.Empty).Trim();
        return raw.Length <= 64 ? raw : raw[..64];
    }

    /// <summary>
    /// Rewrites a valid time in canonical HH:mm form and returns empty for anything unparsable.
    /// </summary>
    private static string NormalizeLocalTime(string value)
    {
        if (!TryParseLocalTime(value, out var timeOfDay))
        {
            return string.Empty;
        }

        return $"{timeOfDay.Hours:D2}:{timeOfDay.Minutes:D2}";
    }

    /// <summary>
    /// Converts a run record's last scheduled-occurrence key to minute format, returning empty for
    /// blank or unrecognized input.
    /// </summary>
    private static string NormalizeScheduleOccurrenceKey(string value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return string.Empty;
        }

        // A key already in minute format round-trips unchanged.
        if (DateTime.TryParseExact(raw, ScheduleOccurrenceKeyFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var exact))
        {
            return exact.ToString(ScheduleOccurrenceKeyFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Backward compat: records written before this format used the hourly bucket.
        if (DateTime.TryParseExact(raw, "yyyy-MM-dd'T'HH",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var hourBucket))
        {
            // An hour-only key maps to the last minute of that hour, so hour 14 becomes 14:59.
            return hourBucket.AddMinutes(59).ToString(ScheduleOccurrenceKeyFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        // A date-only key maps to 23:59 of that day.
        if (DateOnly.TryParseExact(raw, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var date))
        {
            return date.ToDateTime(new TimeOnly(23, 59)).ToString(ScheduleOccurrenceKeyFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Any other text is discarded as empty.
        return string.Empty;
    }

    /// <summary>
    /// Rewrites a valid date as yyyy-MM-dd and returns empty for anything unparsable.
    /// </summary>
    private static string NormalizeLocalDate(string value)
    {
        if (!TryParseLocalDate(value, out var date))
        {
            return string.Empty;
        }

        return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Trims first and then cuts to maxLength; null becomes empty.
    /// </summary>
    private static string TrimTo(string value, int maxLength)
    {
        var raw = (value ?? string.Empty).Trim();
        return raw.Length <= maxLength ? raw : raw[..maxLength];
    }
}

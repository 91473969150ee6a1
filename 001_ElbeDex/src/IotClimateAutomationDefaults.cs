/*
 * Builds default climate-automation settings and turns any settings snapshot into a bounded,
 * deduplicated and sorted form. Normalize falls back to CreateDefaultSettings when it gets null,
 * and again when the outdoor or indoor rule list comes out empty, so those two lists are never
 * empty in its result. Each collection goes through private helpers that trim identifiers,
 * collapse whitespace, clamp numbers into fixed ranges and round them. Lists keyed by device id or
 * profile key keep only the last entry per key, ignoring case. CreateIdleStatus normalizes first
 * and builds a placeholder status from the result, and the natural seat comparer orders excluded
 * seat numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeDex;

public static class IotClimateAutomationDefaults
{
    /// <summary>
    /// Wraps CompareNaturalSeatNumbers so that, for example, "A2" sorts before "A10". Normalize
    /// uses it to order ExcludedSeatNumbers, and it is internal so the rest of the assembly can
    /// order seats the same way.
    /// </summary>
    internal static readonly IComparer<string> NaturalSeatNumberComparer =
        Comparer<string>.Create(CompareNaturalSeatNumbers);

    /// <summary>
    /// Each call builds a new snapshot with new lists, so callers such as Normalize's fallbacks
    /// share no list instances. Active months default to all of 1 through 12. The outdoor rules
    /// split on temperature bands and occupied-seat ranges, and 9999 is the seat ceiling used
    /// throughout this class.
    /// </summary>
    public static IotClimateAutomationSettingsSnapshot CreateDefaultSettings()
    {
        return new IotClimateAutomationSettingsSnapshot(
            false,
            "outdoor-temperature",
            Enumerable.Range(1, 12).ToList(),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            0,
            null,
            "auto",
            24,
            22,
            0.8,
            2,
            5,
            10,
            3,
            15,
            true,
            15,
            new List<IotClimateAutomationDeviceRuleSnapshot>(),
            new List<IotClimateOutdoorRuleSnapshot>
            {
                new("cold-empty", -50, 10, 0, 0, 0, 22, "heat", "auto"),
                new("cold-low", -50, 10, 1, 20, 1, 22, "heat", "auto"),
                new("cold-high", -50, 10, 21, 9999, 2, 22, "heat", "high"),
                new("mild", 10.1, 24.9, 0, 9999, 0, 24, "auto", "auto"),
                new("hot-empty", 25, 60, 0, 0, 0, 24, "cool", "auto"),
                new("hot-low", 25, 60, 1, 20, 1, 24, "cool", "auto"),
                new("hot-high", 25, 60, 21, 9999, 2, 24, "cool", "high")
            },
            new List<IotClimateIndoorRuleSnapshot>
            {
                new("empty", 0, 0, 0, 0, 24),
                new("low", 1, 20, 1, 2, 24),
                new("medium", 21, 50, 1, 3, 24),
                new("high", 51, 9999, 2, 12, 24)
            },
            new List<IotClimateLearningProfileSnapshot>(),
            0,
            string.Empty,
            null,
            new List<IotClimateConditionControlDeviceSnapshot>(),
            null);
    }

    public static IotClimateAutomationSettingsSnapshot Normalize(IotClimateAutomationSettingsSnapshot? settings)
    {
        // Null input is replaced by the defaults, which then go through the same cleanup as any
        // other snapshot.
        var source = settings ?? CreateDefaultSettings();
        // Months outside 1..12 are dropped rather than clamped, and duplicates are removed, so [3,
        // 13, 3, 1] becomes [1, 3]. An empty list stays empty and is not refilled with defaults.
        var months = (source.ActiveMonths ?? [])
            .Where(month => month is >= 1 and <= 12)
            .Distinct()
            .OrderBy(month => month)
            .ToList();

        // Devices with a blank id are dropped. After normalization, devices whose ids match
        // ignoring case collapse to the last one in input order. Groups keep the position where
        // their id first appeared.
        var devices = (source.Devices ?? [])
            .Where(device => !string.IsNullOrWhiteSpace(device.DeviceId))
            .Select(device =>
            {
                // The minimum is clamped first and then becomes the lower bound for the maximum,
                // so min 30 with max 10 ends up as 30..30.
                var min = Math.Clamp(device.FixedMinOccupiedSeats, 0, 9999);
                var max = Math.Clamp(device.FixedMaxOccupiedSeats, min, 9999);
                // A blank air mode stays empty without calling the air-mode normalizer; otherwise
                // the normalizer gets an empty fallback instead of the "auto" used elsewhere.
                return device with
                {
                    DeviceId = NormalizeIdentifier(device.DeviceId, 128),
                    Role = IotClimateAutomationDeviceRoles.Normalize(device.Role),
                    TargetTemperature = NormalizeOptionalTemperature(device.TargetTemperature),
                    AirMode = string.IsNullOrWhiteSpace(device.AirMode)
                        ? string.Empty
                        : IotClimateAirModes.Normalize(device.AirMode, string.Empty),
                    FanMode = NormalizeShortText(device.FanMode, 40),
                    FixedMinOccupiedSeats = min,
                    FixedMaxOccupiedSeats = max
                };
            })
            .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToList();

        // The input index is passed in only to build ids for rules that lack one. Sorting is by
        // minimum temperature, then minimum seats, and OrderBy is stable, so ties keep input
        // order.
        var outdoorRules = (source.OutdoorRules ?? [])
            .Select((rule, index) => NormalizeOutdoorRule(rule, index))
            .OrderBy(rule => rule.MinTemperature)
            .ThenBy(rule => rule.MinOccupiedSeats)
            .ToList();
        // Substituting the default rules here guarantees the returned outdoor rule list is never
        // empty.
        if (outdoorRules.Count == 0)
        {
            outdoorRules = CreateDefaultSettings().OutdoorRules;
        }

        // Indoor rules are ordered only by minimum seats, and ties keep input order.
        var indoorRules = (source.IndoorRules ?? [])
            .Select((rule, index) => NormalizeIndoorRule(rule, index))
            .OrderBy(rule => rule.MinOccupiedSeats)
            .ToList();
        // As with the outdoor rules, an empty result is replaced by the default indoor rules.
        if (indoorRules.Count == 0)
        {
            indoorRules = CreateDefaultSettings().IndoorRules;
        }

        // Profiles with a month outside 1..12 are removed before Select, so the index given to
        // NormalizeLearningProfile counts only the survivors. Duplicate keys keep the last
        // profile. The 240 cap is applied after sorting by month and seats, so the profiles for
        // later months are the ones cut.
        var learningProfiles = (source.LearningProfiles ?? [])
            .Where(profile => profile.Month is >= 1 and <= 12)
            .Select((profile, index) => NormalizeLearningProfile(profile, index))
            .GroupBy(profile => profile.ProfileKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .OrderBy(profile => profile.Month)
            .ThenBy(profile => profile.MinOccupiedSeats)
            .Take(240)
            .ToList();

        // Devices are cleaned, deduplicated by id (last wins) and sorted by name in the current
        // culture, then by id. The 100-device cap comes after that sort, so which devices survive
        // depends on their names.
        var conditionControlDevices = (source.ConditionControlDevices ?? [])
            .Where(device => !string.IsNullOrWhiteSpace(device.DeviceId))
            .Select(device =>
            {
                // These bounds are optional: null or a non-finite value means no bound.
                var minTemperature = NormalizeConditionTemperature(device.MinTemperature);
                var maxTemperature = NormalizeConditionTemperature(device.MaxTemperature);
                // An inverted range collapses onto the minimum, so 26 and 20 become 26..26. When
                // either bound is null, no check is made.
                if (minTemperature.HasValue && maxTemperature.HasValue && maxTemperature < minTemperature)
                {
                    maxTemperature = minTemperature;
                }

                // Seats use the same min-first clamp as the devices above, so the maximum is never
                // below the minimum.
                var minSeats = Math.Clamp(device.MinOccupiedSeats, 0, 9999);
                return device with
                {
                    DeviceId = NormalizeIdentifier(device.DeviceId, 128),
                    DeviceName = NormalizeShortText(device.DeviceName, 160),
                    DeviceKind = IotDeviceKinds.Normalize(device.DeviceKind),
                    TemperatureSource = IotClimateConditionTemperatureSources.Normalize(device.TemperatureSource),
                    MinTemperature = minTemperature,
                    MaxTemperature = maxTemperature,
                    MinOccupiedSeats = minSeats,
                    MaxOccupiedSeats = Math.Clamp(device.MaxOccupiedSeats, minSeats, 9999)
                };
            })
            .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .OrderBy(device => device.DeviceName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToList();

        // Fields not listed, such as IsEnabled and LearningEnabled, are carried over from source
        // as they are. Indoor sensor ids are trimmed, blanks dropped, deduplicated ignoring case
        // and capped at 50 in input order. Excluded seats also drop "-", are sorted naturally and
        // capped at 5000 after the sort. The deadband turns a non-finite value into 0.8, clamps to
        // 0.3..3 and rounds to one decimal: 0.25 gives 0.3 and 5 gives 3. A negative revision
        // becomes 0.
        return source with
        {
            Mode = IotClimateAutomationModes.Normalize(source.Mode),
            ActiveMonths = months,
            WeatherLocationId = NormalizeIdentifier(source.WeatherLocationId, 128),
            WeatherSido = NormalizeShortText(source.WeatherSido, 80),
            WeatherSigungu = NormalizeShortText(source.WeatherSigungu, 80),
            WeatherEupmyeon = NormalizeShortText(source.WeatherEupmyeon, 80),
            WeatherLocationName = NormalizeShortText(source.WeatherLocationName, 120),
            WeatherNx = Math.Clamp(source.WeatherNx, 0, 1000),
            WeatherNy = Math.Clamp(source.WeatherNy, 0, 1000),
            IndoorSensorDeviceIds = (source.IndoorSensorDeviceIds ?? [])
                .Select(deviceId => NormalizeIdentifier(deviceId, 128))
                .Where(deviceId => !string.IsNullOrWhiteSpace(deviceId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToList(),
            ExcludedSeatNumbers = (source.ExcludedSeatNumbers ?? [])
                .Select(seatNumber => NormalizeIdentifier(seatNumber, 40))
                .Where(seatNumber => !string.IsNullOrWhiteSpace(seatNumber)
                    && !string.Equals(seatNumber, "-", StringComparison.Ordinal))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(seatNumber => seatNumber, NaturalSeatNumberComparer)
                .Take(5000)
                .ToList(),
            PreferredAirMode = IotClimateAirModes.Normalize(source.PreferredAirMode, "auto"),
            CoolingTargetTemperature = NormalizeRequiredTemperature(source.CoolingTargetTemperature, 24),
            HeatingTargetTemperature = NormalizeRequiredTemperature(source.HeatingTargetTemperature, 22),
            TemperatureDeadband = Math.Round(
                Math.Clamp(double.IsFinite(source.TemperatureDeadband) ? source.TemperatureDeadband : 0.8, 0.3, 3),
                1),
            IncreaseStabilityMinutes = Math.Clamp(source.IncreaseStabilityMinutes, 1, 30),
            DecreaseStabilityMinutes = Math.Clamp(source.DecreaseStabilityMinutes, 1, 60),
            DeviceSwitchHoldMinutes = Math.Clamp(source.DeviceSwitchHoldMinutes, 1, 120),
            MinimumCommandIntervalMinutes = Math.Clamp(source.MinimumCommandIntervalMinutes, 1, 60),
            ReconcileIntervalMinutes = Math.Clamp(source.ReconcileIntervalMinutes, 5, 120),
            LearningWindowMinutes = Math.Clamp(source.LearningWindowMinutes, 5, 120),
            Devices = devices,
            OutdoorRules = outdoorRules,
            IndoorRules = indoorRules,
            LearningProfiles = learningProfiles,
            ConditionControlDevices = conditionControlDevices,
            CommandTemperatures = IotClimateCommandTemperatures.Normalize(source.CommandTemperatures),
            Revision = Math.Max(0, source.Revision),
            UpdatedAtUtc = NormalizeTimestamp(source.UpdatedAtUtc)
        };
    }

    /// <summary>
    /// The mode and air mode come from normalized settings. Running is false, temperatures are null
    /// with placeholder text, and the device lists are empty. The learning label depends on
    /// LearningEnabled, and message is passed through unchanged.
    /// </summary>
    public static IotClimateAutomationStatusSnapshot CreateIdleStatus(
        IotClimateAutomationSettingsSnapshot? settings = null,
        string message = "설정을 확인해 주세요.")
    {
        // Normalize also applies the defaults when settings is null, so the status shows a
        // normalized mode and air mode even with no input.
        var normalized = Normalize(settings);
        return new IotClimateAutomationStatusSnapshot(
            normalized.IsEnabled,
            false,
            normalized.Mode,
            IotClimateAutomationModes.ToDisplayName(normalized.Mode),
            0,
            0,
            null,
            "--.-°C",
            null,
            "목표 --.-°C",
            normalized.PreferredAirMode,
            IotClimateAirModes.ToDisplayName(normalized.PreferredAirMode),
            0,
            0,
            new List<string>(),
            new List<IotClimateAutomationDeviceStatusSnapshot>(),
            message,
            "좌석 안정화 대기",
            normalized.LearningEnabled ? "학습 준비" : "학습 사용 안 함",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            null,
            string.Empty);
    }

    /// <summary>
    /// Null and non-finite values map to null. Other values are clamped to -50..60 and rounded to
    /// 0.1, so 72.34 gives 60 and -3.46 gives -3.5.
    /// </summary>
    private static double? NormalizeConditionTemperature(double? value)
    {
        return value is null || !double.IsFinite(value.Value)
            ? null
            : Math.Round(Math.Clamp(value.Value, -50, 60), 1);
    }

    /// <summary>
    /// A non-finite minimum becomes -50 and a non-finite maximum becomes 60. The maximum is clamped
    /// against the already-rounded minimum, so min 30 with max 20 gives 30..30. A blank id becomes
    /// "outdoor-N", where N is the input position plus one. A missing target falls back to 24.
    /// </summary>
    private static IotClimateOutdoorRuleSnapshot NormalizeOutdoorRule(IotClimateOutdoorRuleSnapshot rule, int index)
    {
        var minTemperature = Math.Round(
            Math.Clamp(double.IsFinite(rule.MinTemperature) ? rule.MinTemperature : -50, -50, 60),
            1);
        var maxTemperature = Math.Round(
            Math.Clamp(double.IsFinite(rule.MaxTemperature) ? rule.MaxTemperature : 60, minTemperature, 60),
            1);
        var minSeats = Math.Clamp(rule.MinOccupiedSeats, 0, 9999);
        var maxSeats = Math.Clamp(rule.MaxOccupiedSeats, minSeats, 9999);
        var ruleId = NormalizeIdentifier(rule.RuleId, 128);
        return rule with
        {
            RuleId = string.IsNullOrWhiteSpace(ruleId) ? $"outdoor-{index + 1}" : ruleId,
            MinTemperature = minTemperature,
            MaxTemperature = maxTemperature,
            MinOccupiedSeats = minSeats,
            MaxOccupiedSeats = maxSeats,
            SeatLinkedUnitCount = Math.Clamp(rule.SeatLinkedUnitCount, 0, 100),
            TargetTemperature = NormalizeRequiredTemperature(rule.TargetTemperature, 24),
            AirMode = IotClimateAirModes.Normalize(rule.AirMode, "auto"),
            FanMode = NormalizeShortText(rule.FanMode, 40)
        };
    }

    /// <summary>
    /// Seat and unit ranges each use the min-first clamp, with units limited to 0..100, so min
    /// units 5 with max units 3 gives 5..5. A blank id becomes "indoor-N" from the input position.
    /// </summary>
    private static IotClimateIndoorRuleSnapshot NormalizeIndoorRule(IotClimateIndoorRuleSnapshot rule, int index)
    {
        var minSeats = Math.Clamp(rule.MinOccupiedSeats, 0, 9999);
        var maxSeats = Math.Clamp(rule.MaxOccupiedSeats, minSeats, 9999);
        var minUnits = Math.Clamp(rule.MinimumUnitCount, 0, 100);
        var maxUnits = Math.Clamp(rule.MaximumUnitCount, minUnits, 100);
        var ruleId = NormalizeIdentifier(rule.RuleId, 128);
        return rule with
        {
            RuleId = string.IsNullOrWhiteSpace(ruleId) ? $"indoor-{index + 1}" : ruleId,
            MinOccupiedSeats = minSeats,
            MaxOccupiedSeats = maxSeats,
            MinimumUnitCount = minUnits,
            MaximumUnitCount = maxUnits,
            TargetTemperature = NormalizeRequiredTemperature(rule.TargetTemperature, 24)
        };
    }

    private static IotClimateLearningProfileSnapshot NormalizeLearningProfile(IotClimateLearningProfileSnapshot profile, int index)
    {
        var minSeats = Math.Clamp(profile.MinOccupiedSeats, 0, 9999);
        var maxSeats = Math.Clamp(profile.MaxOccupiedSeats, minSeats, 9999);
        var airMode = IotClimateAirModes.Normalize(profile.AirMode, "auto");
        var key = NormalizeIdentifier(profile.ProfileKey, 128);
        // A missing key is built from month, normalized air mode, seat range and index. If the air
        // mode normalizes to "auto", month 7, seats 0..20 and index 3 give "7:auto:0:20:3". The
        // index differs per profile, so two keyless profiles never merge with each other during
        // deduplication.
        if (string.IsNullOrWhiteSpace(key))
        {
            key = $"{profile.Month}:{airMode}:{minSeats}:{maxSeats}:{index}";
        }

        // The learned unit count turns non-finite into 0, clamps to 0..100 and rounds to two
        // decimals. The sample count is clamped to 0..1,000,000.
        return profile with
        {
            ProfileKey = key,
            AirMode = airMode,
            MinOccupiedSeats = minSeats,
            MaxOccupiedSeats = maxSeats,
            LearnedUnitCount = Math.Round(
                Math.Clamp(double.IsFinite(profile.LearnedUnitCount) ? profile.LearnedUnitCount : 0, 0, 100),
                2),
            SampleCount = Math.Clamp(profile.SampleCount, 0, 1000000),
            UpdatedAtUtc = NormalizeTimestamp(profile.UpdatedAtUtc)
        };
    }

    /// <summary>
    /// Zero, negative and non-finite values mean unset and map to 0. Positive values are clamped to
    /// 16..32 and rounded to 0.1, so 10 gives 16.
    /// </summary>
    private static double NormalizeOptionalTemperature(double value)
    {
        return !double.IsFinite(value) || value <= 0 ? 0 : Math.Round(Math.Clamp(value, 16, 32), 1);
    }

    /// <summary>
    /// Same as NormalizeOptionalTemperature, except unset values take the fallback: -1 with
    /// fallback 24 gives 24, and 35.26 gives 32.
    /// </summary>
    private static double NormalizeRequiredTemperature(double value, double fallback)
    {
        return !double.IsFinite(value) || value <= 0 ? fallback : Math.Round(Math.Clamp(value, 16, 32), 1);
    }

    /// <summary>
    /// Null becomes empty. Outer whitespace is trimmed, then CR, LF and tab are removed anywhere
    /// while inner spaces stay. The result is cut to maxLength UTF-16 chars.
    /// </summary>
    private static string NormalizeIdentifier(string? value, int maxLength)
    {
        var normalized = (value ?? string.Empty).Trim().Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Replace("\t", string.Empty);
        return normalized.Length <= maxLength
            ? normalized
            : normalized[..maxLength];
    }

    private static string NormalizeShortText(string? value, int maxLength)
    {
        // Splitting with an empty separator array splits on any whitespace, and RemoveEmptyEntries
        // drops the runs, so "  Room\t 3 " becomes "Room 3" before truncation.
        var normalized = string.Join(' ', (value ?? string.Empty).Split(
            Array.Empty<char>(),
            StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    private static string NormalizeTimestamp(string? value)
    {
        // The value is parsed with the invariant culture and RoundtripKind, then written as UTC in
        // round-trip "O" format. A value without an offset parses as Unspecified, which
        // ToUniversalTime treats as local time. Null or unparseable input gives an empty string.
        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var timestamp)
            ? timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Digit runs are compared as numbers without parsing, so long runs cannot overflow. Other
    /// characters are compared by their invariant upper-case form.
    /// </summary>
    private static int CompareNaturalSeatNumbers(string? left, string? right)
    {
        var leftValue = left ?? string.Empty;
        var rightValue = right ?? string.Empty;
        var leftIndex = 0;
        var rightIndex = 0;

        while (leftIndex < leftValue.Length && rightIndex < rightValue.Length)
        {
            var leftIsDigit = char.IsDigit(leftValue[leftIndex]);
            var rightIsDigit = char.IsDigit(rightValue[rightIndex]);
            if (leftIsDigit && rightIsDigit)
            {
                // Each index advances to the end of its string's digit run.
                var leftDigitEnd = leftIndex;
                var rightDigitEnd = rightIndex;
                while (leftDigitEnd < leftValue.Length && char.IsDigit(leftValue[leftDigitEnd]))
                {
                    leftDigitEnd++;
                }

                while (rightDigitEnd < rightValue.Length && char.IsDigit(rightValue[rightDigitEnd]))
                {
                    rightDigitEnd++;
                }

                var leftStart = leftIndex;
                // Leading zeros are skipped, but the last digit is kept, so "000" counts as "0".
                while (leftStart < leftDigitEnd - 1 && leftValue[leftStart] == '0')
                {
                    leftStart++;
                }

                var rightStart = rightIndex;
                while (rightStart < rightDigitEnd - 1 && rightValue[rightStart] == '0')
                {
                    rightStart++;
                }

                var leftLength = leftDigitEnd - leftStart;
                var rightLength = rightDigitEnd - rightStart;
                // A run with fewer significant digits is the smaller number, so "9" sorts before
                // "10".
                var lengthComparison = leftLength.CompareTo(rightLength);
                if (lengthComparison != 0)
                {
                    return lengthComparison;
                }

                // When the lengths are equal, comparing digit by digit gives the numeric order.
                for (var offset = 0; offset < leftLength; offset++)
                {
                    var digitComparison = leftValue[leftStart + offset].CompareTo(rightValue[rightStart + offset]);
                    if (digitComparison != 0)
                    {
                        return digitComparison;
                    }
                }

                // Runs that are numerically equal put the shorter original run first, so "A7"
                // sorts before "A07".
                var originalLengthComparison = (leftDigitEnd - leftIndex).CompareTo(rightDigitEnd - rightIndex);
                if (originalLengthComparison != 0)
                {
                    return originalLengthComparison;
                }

                leftIndex = leftDigitEnd;
                rightIndex = rightDigitEnd;
                continue;
            }

            // A digit facing a letter compares by char code, so "1" sorts before "A".
            var characterComparison = char.ToUpperInvariant(leftValue[leftIndex])
                .CompareTo(char.ToUpperInvariant(rightValue[rightIndex]));
            if (characterComparison != 0)
            {
                return characterComparison;
            }

            leftIndex++;
            rightIndex++;
        }

        // If one string ran out, the one with fewer remaining chars comes first, so "A1" sorts
        // before "A1B". If both ran out, an ordinal case-insensitive comparison breaks the tie.
        var remainingComparison = (leftValue.Length - leftIndex).CompareTo(rightValue.Length - rightIndex);
        return remainingComparison == 0
            ? StringComparer.OrdinalIgnoreCase.Compare(leftValue, rightValue)
            : remainingComparison;
    }
}

/*
 * Cleans up the stored IoT settings for a SmartThings connection so every field is trimmed,
 * length-capped, de-duplicated or held to a fixed range. Normalize is the entry point. It returns
 * defaults for a null snapshot, and otherwise rebuilds each nested record through the per-type
 * helpers for app, token, device, placement, schedule and IR temperature rule, then re-sorts each
 * list. The private helpers handle text and identifiers, and map free-form power, air and fan
 * modes, temperatures and times onto fixed vocabularies and ranges. Logout and
 * CreateDefaultSettings produce the cleared and initial snapshots, and CarryOverIrSeatMappings
 * lets incoming placements without seat mappings inherit the stored ones.
 */
namespace ElbeDex;

public static class IotIntegrationDefaults
{
    /// <summary>
    /// Joined with single spaces, this list is the scope for a new or null app record. It is also
    /// the fallback whenever a scope string normalizes to nothing.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultSmartThingsScopes =
        [
            "r:devices:*",
            "w:devices:*",
            "x:devices:*",
            "r:locations:*",
        ];

    /// <summary>
    /// Only the enabled flag, the token, the pending OAuth state and the last error are reset. The
    /// OAuth app configuration, selected location, discovered devices, placements, schedules and
    /// automation settings carry over unchanged.
    /// </summary>
    public static IotIntegrationSettingsSnapshot Logout(IotIntegrationSettingsSnapshot settings)
    {
        return settings with
        {
            SmartThingsEnabled = false,
            SmartThingsToken = new SmartThingsOAuthTokenSnapshot("", "", "bearer", "", "", "", ""),
            PendingOAuthState = string.Empty,
            LastError = string.Empty,
        };
    }

    /// <summary>
    /// IrTemperatureRules starts as null rather than an empty list; Normalize turns a null list
    /// into an empty one.
    /// </summary>
    public static IotIntegrationSettingsSnapshot CreateDefaultSettings()
    {
        return new IotIntegrationSettingsSnapshot(
            SmartThingsEnabled: false,
            SmartThingsApp: new SmartThingsOAuthAppSnapshot("", "", "", "", string.Join(' ', DefaultSmartThingsScopes)),
            SmartThingsToken: new SmartThingsOAuthTokenSnapshot("", "", "bearer", "", "", "", ""),
            PendingOAuthState: "",
            SelectedLocationId: "",
            SelectedLocationName: "",
            LastDiscoveredDevices: [],
            DevicePlacements: [],
            DeviceSchedules: [],
            LastSynchronizedAtUtc: "",
            LastError: "",
            ClimateAutomation: IotClimateAutomationDefaults.CreateDefaultSettings(),
            ControlSettings: IotControlDefaults.CreateDefaultSettings(),
            IrTemperatureRules: null);
    }

    public static IotIntegrationSettingsSnapshot Normalize(IotIntegrationSettingsSnapshot settings)
    {
        if (settings is null)
        {
            return CreateDefaultSettings();
        }

        var app = NormalizeApp(settings.SmartThingsApp);
        var token = NormalizeToken(settings.SmartThingsToken);
        // Entries with a blank DeviceId are dropped before normalization. Duplicates are matched
        // case-insensitively on the normalized ID and the first occurrence wins, unlike the
        // placement, schedule and rule lists below, where the last wins. The sort by kind display
        // name, then label (or name when the label is blank), uses the current culture.
        var discoveredDevices = (settings.LastDiscoveredDevices ?? [])
            .Where(device => !string.IsNullOrWhiteSpace(device.DeviceId))
            .Select(NormalizeDevice)
            .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(device => IotDeviceKinds.ToDisplayName(device.Kind), StringComparer.CurrentCulture)
            .ThenBy(device => string.IsNullOrWhiteSpace(device.Label) ? device.Name : device.Label, StringComparer.CurrentCulture)
            .ToList();
        // NormalizePlacement runs before grouping, so each placement with a blank PlacementId gets
        // its own new GUID and survives de-duplication instead of being merged. SeatNumber is
        // compared as plain text, so "10" sorts before "9".
        var placements = (settings.DevicePlacements ?? [])
            .Where(placement => !string.IsNullOrWhiteSpace(placement.DeviceId))
            .Select(NormalizePlacement)
            .GroupBy(placement => placement.PlacementId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .OrderBy(placement => IotDeviceKinds.ToDisplayName(placement.DeviceKind), StringComparer.CurrentCulture)
            .ThenBy(placement => placement.SeatNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(placement => string.IsNullOrWhiteSpace(placement.DeviceLabel) ? placement.DeviceName : placement.DeviceLabel, StringComparer.CurrentCulture)
            .ToList();
        // After NormalizeSchedule, ExecuteAtLocalTime is either empty or in the fixed yyyy-MM-dd
        // HH:mm form, so this ordinal text sort is chronological and empty times come first.
        var schedules = (settings.DeviceSchedules ?? [])
            .Where(schedule => !string.IsNullOrWhiteSpace(schedule.DeviceId))
            .Select(NormalizeSchedule)
            .GroupBy(schedule => schedule.ScheduleId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .OrderBy(schedule => schedule.ExecuteAtLocalTime, StringComparer.OrdinalIgnoreCase)
            .ThenBy(schedule => string.IsNullOrWhiteSpace(schedule.DeviceLabel) ? schedule.DeviceName : schedule.DeviceLabel, StringComparer.CurrentCulture)
            .ToList();
        // The 200-rule cap is applied after sorting by DeviceId and RuleId, so the rules dropped
        // are those furthest down that order.
        var irTemperatureRules = (settings.IrTemperatureRules ?? [])
            .Where(rule => !string.IsNullOrWhiteSpace(rule.DeviceId))
            .Select(NormalizeIrTemperatureRule)
            .GroupBy(rule => rule.RuleId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .OrderBy(rule => rule.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(rule => rule.RuleId, StringComparer.OrdinalIgnoreCase)
            .Take(200)
            .ToList();

        return settings with
        {
            SmartThingsEnabled = settings.SmartThingsEnabled,
            SmartThingsApp = app,
            SmartThingsToken = token,
            PendingOAuthState = NormalizeIdentifier(settings.PendingOAuthState, 128),
            SelectedLocationId = NormalizeIdentifier(settings.SelectedLocationId, 128),
            SelectedLocationName = NormalizeShortText(settings.SelectedLocationName, 120),
            LastDiscoveredDevices = discoveredDevices,
            DevicePlacements = placements,
            DeviceSchedules = schedules,
            LastSynchronizedAtUtc = NormalizeTimestamp(settings.LastSynchronizedAtUtc),
            LastError = NormalizeShortText(settings.LastError, 500),
            ClimateAutomation = IotClimateAutomationDefaults.Normalize(settings.ClimateAutomation),
            ControlSettings = IotControlDefaults.Normalize(settings.ControlSettings),
            IrTemperatureRules = irTemperatureRules,
        };
    }

    public static IrRemoteTemperatureRuleSnapshot NormalizeIrTemperatureRule(IrRemoteTemperatureRuleSnapshot rule)
    {
        // A blank RuleId is replaced with a fresh 32-hex-digit GUID, so normalizing the same
        // unsaved rule twice gives two different IDs.
        var ruleId = NormalizeIdentifier(rule.RuleId, 128);
        if (string.IsNullOrWhiteSpace(ruleId))
        {
            ruleId = Guid.NewGuid().ToString("N");
        }

        var source = IrRemoteTemperatureRuleSources.Normalize(rule.Source);
        double threshold;
        // Seat-count sources treat the threshold as a whole count. A non-finite value becomes 1;
        // any other value is rounded and clamped to 0–10000, so 3.6 gives 4.
        if (IrRemoteTemperatureRuleSources.IsSeatCountSource(source))
        {
            threshold = !double.IsFinite(rule.ThresholdCelsius)
                ? 1d
                : Math.Clamp(Math.Round(rule.ThresholdCelsius), 0d, 10000d);
        }
        else
        {
            // Temperature sources keep one decimal: 27.46 becomes 27.5, 95 is clamped to 80, and
            // NaN or infinity falls back to 28.
            threshold = !double.IsFinite(rule.ThresholdCelsius)
                ? 28d
                : Math.Clamp(Math.Round(rule.ThresholdCelsius, 1), -50d, 80d);
        }

        return rule with
        {
            RuleId = ruleId,
            DeviceId = NormalizeIdentifier(rule.DeviceId, 128),
            Source = source,
            Comparison = IrRemoteTemperatureRuleComparisons.Normalize(rule.Comparison),
            ThresholdCelsius = threshold,
            SignalNumber = Math.Clamp(rule.SignalNumber, 1, IotDeviceCommandBuilder.MaxIrSignalNumber),
            CooldownMinutes = Math.Clamp(rule.CooldownMinutes, 1, 1440),
            LastTriggeredAtUtc = NormalizeTimestamp(rule.LastTriggeredAtUtc),
            LastError = NormalizeShortText(rule.LastError, 300),
            UpdatedAtUtc = NormalizeTimestamp(rule.UpdatedAtUtc),
        };
    }

    public static SmartThingsOAuthAppSnapshot NormalizeApp(SmartThingsOAuthAppSnapshot app)
    {
        if (app is null)
        {
            return new SmartThingsOAuthAppSnapshot("", "", "", "", string.Join(' ', DefaultSmartThingsScopes));
        }

        var scope = NormalizeScope(app.Scope);

        return app with
        {
            AppId = NormalizeIdentifier(app.AppId, 128),
            ClientId = NormalizeIdentifier(app.ClientId, 160),
            ClientSecret = (app.ClientSecret ?? string.Empty).Trim(),
            RedirectUri = NormalizeUri(app.RedirectUri),
            Scope = scope,
        };
    }

    public static SmartThingsOAuthTokenSnapshot NormalizeToken(SmartThingsOAuthTokenSnapshot token)
    {
        if (token is null)
        {
            return new SmartThingsOAuthTokenSnapshot("", "", "bearer", "", "", "", "");
        }

        // A blank TokenType becomes bearer. An empty token scope is replaced with the default
        // scopes by NormalizeScope. The access and refresh tokens are only trimmed.
        return token with
        {
            AccessToken = (token.AccessToken ?? string.Empty).Trim(),
            RefreshToken = (token.RefreshToken ?? string.Empty).Trim(),
            TokenType = string.IsNullOrWhiteSpace(token.TokenType) ? "bearer" : token.TokenType.Trim(),
            Scope = NormalizeScope(token.Scope),
            InstalledAppId = NormalizeIdentifier(token.InstalledAppId, 128),
            ExpiresAtUtc = NormalizeTimestamp(token.ExpiresAtUtc),
            UpdatedAtUtc = NormalizeTimestamp(token.UpdatedAtUtc),
        };
    }

    public static SmartThingsDeviceSnapshot NormalizeDevice(SmartThingsDeviceSnapshot device)
    {
        // Capabilities are trimmed and cut to 120 characters, and blanks are dropped. Entries
        // differing only in case collapse to their first spelling before sorting.
        var capabilities = (device.Capabilities ?? [])
            .Select(capability => NormalizeIdentifier(capability, 120))
            .Where(capability => !string.IsNullOrWhiteSpace(capability))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(capability => capability, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A stored Kind wins. Only a blank Kind is derived, from the raw Category and the cleaned
        // capability list, and either way the result passes through IotDeviceKinds.Normalize.
        var kind = IotDeviceKinds.Normalize(string.IsNullOrWhiteSpace(device.Kind)
            ? SmartThingsDeviceClassifier.Classify(device.Category, capabilities)
            : device.Kind);

        return device with
        {
            DeviceId = NormalizeIdentifier(device.DeviceId, 128),
            Name = NormalizeShortText(device.Name, 160),
            Label = NormalizeShortText(device.Label, 160),
            ManufacturerName = NormalizeShortText(device.ManufacturerName, 160),
            DeviceType = NormalizeIdentifier(device.DeviceType, 80),
            Category = NormalizeIdentifier(device.Category, 80),
            LocationId = NormalizeIdentifier(device.LocationId, 128),
            RoomId = NormalizeIdentifier(device.RoomId, 128),
            RoomName = NormalizeShortText(device.RoomName, 120),
            Capabilities = capabilities,
            Kind = kind,
            HealthState = NormalizeShortText(device.HealthState, 60),
            StatusSummary = NormalizeShortText(device.StatusSummary, 240),
        };
    }

    public static IotDevicePlacementSnapshot NormalizePlacement(IotDevicePlacementSnapshot placement)
    {
        var placementId = NormalizeIdentifier(placement.PlacementId, 128);
        if (string.IsNullOrWhiteSpace(placementId))
        {
            placementId = Guid.NewGuid().ToString("N");
        }

        var normalizedKind = IotDeviceKinds.Normalize(placement.DeviceKind);
        // Door-open and door-closed detection can stay on only for a kind that normalizes to
        // door-sensor; for any other kind both flags are forced to false.
        var isDoorSensor = normalizedKind == "door-sensor";

        return placement with
        {
            PlacementId = placementId,
            DeviceId = NormalizeIdentifier(placement.DeviceId, 128),
            DeviceName = NormalizeShortText(placement.DeviceName, 160),
            DeviceLabel = NormalizeShortText(placement.DeviceLabel, 160),
            DeviceKind = normalizedKind,
            LocationId = NormalizeIdentifier(placement.LocationId, 128),
            RoomId = NormalizeIdentifier(placement.RoomId, 128),
            RoomName = NormalizeShortText(placement.RoomName, 120),
            SeatNumber = NormalizeShortText(placement.SeatNumber, 80),
            SpaceName = NormalizeShortText(placement.SpaceName, 120),
            Left = ClampCoordinate(placement.Left),
            Top = ClampCoordinate(placement.Top),
            Width = Math.Clamp(double.IsFinite(placement.Width) ? placement.Width : 74d, 36d, 260d),
            Height = Math.Clamp(double.IsFinite(placement.Height) ? placement.Height : 54d, 32d, 190d),
            CreatedAtUtc = NormalizeTimestamp(placement.CreatedAtUtc),
            UpdatedAtUtc = NormalizeTimestamp(placement.UpdatedAtUtc),
            DoorOpenDetectionEnabled = isDoorSensor && placement.DoorOpenDetectionEnabled,
            DoorClosedDetectionEnabled = isDoorSensor && placement.DoorClosedDetectionEnabled,
            MappedSeatNumbers = IotDeviceKinds.SupportsSeatMapping(placement.DeviceKind)
                ? NormalizeMappedSeatNumbers(placement.MappedSeatNumbers)
                : [],
        };
    }

    public static IotDeviceScheduleSnapshot NormalizeSchedule(IotDeviceScheduleSnapshot schedule)
    {
        var scheduleId = NormalizeIdentifier(schedule.ScheduleId, 128);
        if (string.IsNullOrWhiteSpace(scheduleId))
        {
            scheduleId = Guid.NewGuid().ToString("N");
        }

        return schedule with
        {
            ScheduleId = scheduleId,
            DeviceId = NormalizeIdentifier(schedule.DeviceId, 128),
            DeviceName = NormalizeShortText(schedule.DeviceName, 160),
            DeviceLabel = NormalizeShortText(schedule.DeviceLabel, 160),
            DeviceKind = IotDeviceKinds.Normalize(schedule.DeviceKind),
            ExecuteAtLocalTime = NormalizeScheduleTime(schedule.ExecuteAtLocalTime),
            PowerState = NormalizePowerState(schedule.PowerState),
            TargetTemperature = NormalizeTemperature(schedule.TargetTemperature),
            AirMode = NormalizeAirModeOrEmpty(schedule.AirMode),
            FanMode = NormalizeFanModeOrEmpty(schedule.FanMode),
            LastExecutedAtUtc = NormalizeTimestamp(schedule.LastExecutedAtUtc),
            LastError = NormalizeShortText(schedule.LastError, 500),
            CreatedAtUtc = NormalizeTimestamp(schedule.CreatedAtUtc),
            UpdatedAtUtc = NormalizeTimestamp(schedule.UpdatedAtUtc),
            IrSignalNumber = Math.Clamp(schedule.IrSignalNumber, 0, IotDeviceCommandBuilder.MaxIrSignalNumber),
        };
    }

    public static string BuildRedirectUri(string endpoint)
    {
        // NormalizeEndpoint adds a trailing slash first, so the relative callback path is appended
        // after the endpoint's last segment instead of replacing it. An endpoint ending in /app
        // gives …/app/api/iot/smartthings/oauth/callback.
        return new Uri(new Uri(NormalizeEndpoint(endpoint)), "api/iot/smartthings/oauth/callback").ToString();
    }

    public static string NormalizeScope(string scope)
    {
        // Scopes may be separated by spaces, commas, semicolons, tabs or line breaks. Duplicates
        // are matched case-insensitively and keep their first spelling, so "r:devices:*,
        // R:DEVICES:*;x:devices:*" becomes "r:devices:* x:devices:*".
        var scopes = (scope ?? string.Empty)
            .Split(new[] { ' ', ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An input with no usable entries never produces an empty scope; the default scopes are
        // used instead.
        if (scopes.Count == 0)
        {
            scopes.AddRange(DefaultSmartThingsScopes);
        }

        return string.Join(' ', scopes);
    }

    public static List<string> NormalizeScopes(IEnumerable<string> scopes)
    {
        // The list round-trips through NormalizeScope, so a null or empty list comes back as the
        // four default scopes.
        return NormalizeScope(scopes is null ? string.Empty : string.Join(' ', scopes))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    // Carry stored IR remote seat mappings over to incoming placements that have none.
    public static List<IotDevicePlacementSnapshot>? CarryOverIrSeatMappings(
        List<IotDevicePlacementSnapshot>? incoming,
        List<IotDevicePlacementSnapshot>? current)
    {
        if (incoming is null || current is null || current.Count == 0)
        {
            return incoming;
        }

        // Only stored placements whose kind normalizes to ir-remote, with a PlacementId and at
        // least one mapped seat, are used. Duplicate IDs, compared case-insensitively, resolve to
        // the last one.
        var storedIrMappings = current
            .Where(placement =>
                IotDeviceKinds.Normalize(placement.DeviceKind) == "ir-remote"
                && !string.IsNullOrWhiteSpace(placement.PlacementId)
                && (placement.MappedSeatNumbers?.Count ?? 0) > 0)
            .GroupBy(placement => placement.PlacementId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().MappedSeatNumbers,
                StringComparer.OrdinalIgnoreCase);

        if (storedIrMappings.Count == 0)
        {
            return incoming;
        }

        // An incoming IR remote keeps its own non-empty mapping. Only a null or empty mapping is
        // filled, with a new list copied from the stored one, so the two placements do not share
        // one list instance. All other placements pass through untouched.
        return incoming
            .Select(placement =>
                IotDeviceKinds.Normalize(placement.DeviceKind) == "ir-remote"
                    && (placement.MappedSeatNumbers?.Count ?? 0) == 0
                    && storedIrMappings.TryGetValue(placement.PlacementId ?? string.Empty, out var mapped)
                    ? placement with { MappedSeatNumbers = [.. mapped] }
                    : placement)
            .ToList();
    }

    public static List<string> NormalizeMappedSeatNumbers(IEnumerable<string>? seatNumbers)
    {
        // Seats are sorted by the number formed from their digits, then by text. A12, 3 and B-2
        // give 12, 3 and 2, so the order is B-2, 3, A12. At most 1000 seats are kept, after
        // sorting.
        return (seatNumbers ?? Array.Empty<string>())
            .Select(seatNumber => NormalizeShortText(seatNumber, 80))
            .Where(seatNumber => !string.IsNullOrWhiteSpace(seatNumber))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ResolveSeatSortNumber)
            .ThenBy(seatNumber => seatNumber, StringComparer.OrdinalIgnoreCase)
            .Take(1000)
            .ToList();
    }

    private static string NormalizeEndpoint(string endpoint)
    {
        var normalized = (endpoint ?? string.Empty).Trim();
        if (!normalized.EndsWith("/", StringComparison.Ordinal))
        {
            normalized += "/";
        }

        return normalized;
    }

    private static string NormalizeUri(string value)
    {
        if (!Uri.TryCreate((value ?? string.Empty).Trim(), UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        return uri.ToString();
    }

    private static string NormalizeTimestamp(string value)
    {
        // RoundtripKind keeps an explicit offset or Z. ToUniversalTime then converts to UTC,
        // treating a value without a zone as local time. The result uses the round-trip O format;
        // unparseable input, including empty, becomes empty.
        if (!DateTime.TryParse((value ?? string.Empty).Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedValue))
        {
            return string.Empty;
        }

        return parsedValue.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string NormalizeShortText(string value, int maxLength)
    {
        // Every whitespace run, including tabs and line breaks, collapses to one space before the
        // cut to maxLength, so "  a \t\n b " becomes "a b".
        var normalized = System.Text.RegularExpressions.Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ");
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    private static string NormalizeIdentifier(string value, int maxLength)
    {
        // Unlike NormalizeShortText, only CR, LF and tab are removed and inner spaces stay; the
        // cut keeps the first maxLength characters.
        var normalized = System.Text.RegularExpressions.Regex.Replace((value ?? string.Empty).Trim(), @"[\r\n\t]", string.Empty);
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    private static double ClampCoordinate(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        return Math.Clamp(value, 0, 10000);
    }

    private static int ResolveSeatSortNumber(string value)
    {
        // All digits are joined regardless of position, so "1-2" sorts as 12. A value with no
        // digits, or digits too large for an int, sorts as int.MaxValue, after every numbered
        // seat.
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return int.TryParse(digits, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var seatNumber)
            ? seatNumber
            : int.MaxValue;
    }

    /// <summary>
    /// Accepts a bare time of day first, then a full date-time (read as local). A bare time that is
    /// already past or equal to now rolls to tomorrow: at 14:00, "09:30" becomes tomorrow 09:30.
    /// Anything else yields empty.
    /// </summary>
    private static string NormalizeScheduleTime(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (TimeSpan.TryParse(normalized, System.Globalization.CultureInfo.InvariantCulture, out var timeValue))
        {
            var todayAt = DateTime.Today.Add(timeValue);
            if (todayAt <= DateTime.Now)
            {
                todayAt = todayAt.AddDays(1);
            }

            // The output format drops seconds and includes a date. A stored value therefore fails
            // the TimeSpan parse on the next normalization and takes the date-time branch, instead
            // of rolling forward again.
            return todayAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        // AssumeLocal reads a value without a zone as local time, while a value with an offset is
        // converted to local time. The written result carries no zone.
        if (DateTime.TryParse(normalized, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var dateTimeValue))
        {
            return dateTimeValue.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    private static double NormalizeTemperature(double value)
    {
        // Zero, negatives and non-finite values all become 0, which the clamp below would
        // otherwise raise to 16. Other values are rounded to the nearest whole degree, with halves
        // going to the even neighbour, and held to 16–32, so 22.5 gives 22 and 35 gives 32.
        if (!double.IsFinite(value) || value <= 0)
        {
            return 0;
        }

        return Math.Clamp(Math.Round(value), 16, 32);
    }

    private static string NormalizePowerState(string value)
    {
        // Matching is case-insensitive after trimming, with several aliases each for on and off;
        // anything else becomes empty.
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "on" or "켜기" or "켜짐" => "on",
            "off" or "끄기" or "꺼짐" => "off",
            _ => string.Empty,
        };
    }

    private static string NormalizeAirModeOrEmpty(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Unlike power and fan modes, these aliases are matched case-sensitively, so "Cool" does
        // not match "cool". Any unrecognized mode is returned trimmed but otherwise as typed.
        return normalized switch
        {
            "cool" or "cooling" or "coolMode" or "냉방" => "cool",
            "wind" or "fanOnly" or "송풍" or "fan" or "circulate" => "fanOnly",
            "dryMode" or "제습" or "dry" or "dehumidify" or "dehumidification" => "dry",
            "heat" or "heating" or "heatMode" or "난방" => "heat",
            "auto" or "자동" or "automatic" => "auto",
            _ => normalized,
        };
    }

    private static string NormalizeFanModeOrEmpty(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Spaces, underscores and hyphens are removed and the key is lowercased before matching,
        // so "Speed_1" and "level-1" both give low. An unmatched value returns the trimmed
        // original, not the stripped key.
        var key = System.Text.RegularExpressions.Regex.Replace(normalized, @"[\s_\-]+", string.Empty).ToLowerInvariant();
        return key switch
        {
            "low" or "weak" or "quiet" or "speed1" or "level1" or "약풍" or "1" or "약" => "low",
            "mid" or "medium" or "middle" or "normal" or "speed2" or "level2" or "중풍" or "2" or "중" => "medium",
            "max" or "high" or "turbo" or "strong" or "speed3" or "level3" or "강풍" or "3" or "강" => "high",
            "auto" or "자동" or "automatic" => "auto",
            _ => normalized,
        };
    }
}

/*
 * Translates requests for an IR remote signal, an air conditioner state or a fan speed into device
 * command snapshots. It chooses capability and command names from a device's described components,
 * its capability list or its live status items. IR and fan requests produce ordered candidate
 * lists, and BuildIrSignalCommand takes the first entry; IsIrCommandRejection classifies error
 * text from a failed attempt. Results pass through DeduplicateCommands, which drops commands
 * without a capability or command name and keeps the first of identical ones. Helpers also
 * normalize free-text power, mode and fan values and read health items to decide whether a device
 * reports itself offline.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElbeDex;

/// <summary>
/// Holds no state: every member is static and works only on its arguments, so calls may run in any
/// order.
/// </summary>
public static class IotDeviceCommandBuilder
{
    /// <summary>
    /// Upper bound for IR signal numbers. Signal-number paths clamp to 1..250, so 0 becomes 1 and
    /// 300 becomes 250.
    /// </summary>
    public const int MaxIrSignalNumber = 250;
    /// <summary>
    /// Number of setLevel buttons BuildIrSignalButtons falls back to when the device has neither
    /// numbered button components nor a keypad capability.
    /// </summary>
    public const int DefaultIrSignalButtonCount = 9;
    /// <summary>
    /// Highest digit a keypad key code can carry. Signals above 9 get no sendKey or setKeyCodes
    /// candidates.
    /// </summary>
    public const int MaxIrKeypadNumber = 9;

    /// <summary>
    /// Fallback IR command that sets the main component's level to the clamped signal number, e.g.
    /// 7 gives setLevel [7] and -3 gives setLevel [1].
    /// </summary>
    public static SmartThingsDeviceCommandSnapshot BuildIrSignalCommand(int signalNumber)
    {
        return new SmartThingsDeviceCommandSnapshot(
            "main",
            "switchLevel",
            "setLevel",
            [Math.Clamp(signalNumber, 1, MaxIrSignalNumber)]);
    }

    /// <summary>
    /// Keypad key code for a digit clamped to 0..9, e.g. 4 gives "NUMBER4" and 12 gives "NUMBER9".
    /// Unlike signal numbers, 0 is allowed here and gives "NUMBER0".
    /// </summary>
    public static string BuildIrKeyCode(int signalNumber)
    {
        return "NUMBER" + Math
            .Clamp(signalNumber, 0, MaxIrKeypadNumber)
            .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lowercases the text first so the matches ignore case. A null message becomes empty and
    /// returns false.
    /// </summary>
    public static bool IsIrCommandRejection(string message)
    {
        string normalized = (message ?? string.Empty).ToLowerInvariant();
        return normalized.Contains("http 422", StringComparison.Ordinal)
            || normalized.Contains("unprocessable", StringComparison.Ordinal)
            || normalized.Contains("rejected the device command", StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds remote buttons in three tiers that never mix: numbered non-main components, else nine
    /// sendKey buttons on the first keypad capability, else nine setLevel buttons on main.
    /// </summary>
    public static IReadOnlyList<IrRemoteSignalButton> BuildIrSignalButtons(
        SmartThingsDeviceDescriptionSnapshot? description,
        SmartThingsDeviceStatusSnapshot? status = null)
    {
        IReadOnlyList<SmartThingsDeviceComponentSnapshot> components = ReadIrComponents(description, status);
        List<IrRemoteSignalButton> componentButtons = BuildIrComponentButtons(components);
        // Any usable numbered component wins outright, even when the device also has a keypad
        // capability.
        if (componentButtons.Count > 0)
        {
            return componentButtons;
        }

        (string Component, string Capability)? keypadCapability = FindIrKeypadCapability(components);
        // The chosen keypad capability is the first undotted keypadInput if one exists, otherwise
        // the first dotted name ending in .keypadInput.
        if (keypadCapability is not null)
        {
            var keypadButtons = new List<IrRemoteSignalButton>();
            for (int number = 1; number <= MaxIrKeypadNumber; number++)
            {
                // Keypad buttons carry their key code as both the single argument and the label,
                // e.g. button 3 sends sendKey ["NUMBER3"] labelled "NUMBER3".
                keypadButtons.Add(new IrRemoteSignalButton(
                    number,
                    keypadCapability.Value.Component,
                    keypadCapability.Value.Capability,
                    "sendKey",
                    [BuildIrKeyCode(number)],
                    BuildIrKeyCode(number)));
            }

            return keypadButtons;
        }

        var buttons = new List<IrRemoteSignalButton>();
        for (int number = 1; number <= DefaultIrSignalButtonCount; number++)
        {
            // Fallback buttons have an empty label, and their only argument is the button number
            // itself.
            buttons.Add(new IrRemoteSignalButton(
                number,
                "main",
                "switchLevel",
                "setLevel",
                [number],
                string.Empty));
        }

        return buttons;
    }

    /// <summary>
    /// Returns every command that might trigger the signal, in priority order: the matching
    /// numbered component, then sendKey on each keypad capability, then setKeyCodes on dotted
    /// keypad capabilities, and last the setLevel fallback. Deduplication keeps the first
    /// occurrence, so this order survives.
    /// </summary>
    public static IReadOnlyList<SmartThingsDeviceCommandSnapshot> BuildIrSignalCommandCandidates(
        int signalNumber,
        SmartThingsDeviceDescriptionSnapshot? description,
        SmartThingsDeviceStatusSnapshot? status = null)
    {
        // Clamping first means an out-of-range request such as 400 is treated as signal 250 by
        // every candidate.
        int normalizedNumber = Math.Clamp(signalNumber, 1, MaxIrSignalNumber);
        IReadOnlyList<SmartThingsDeviceComponentSnapshot> components = ReadIrComponents(description, status);
        var candidates = new List<SmartThingsDeviceCommandSnapshot>();

        // BuildIrComponentButtons keeps one button per number, so at most one component candidate
        // exists, and it leads the list.
        IrRemoteSignalButton? button = BuildIrComponentButtons(components)
            .FirstOrDefault(button => button.Number == normalizedNumber);
        if (button is not null)
        {
            candidates.Add(button.ToCommand());
        }

        // Keypad candidates exist only for 1..9, because BuildIrKeyCode would clamp a larger
        // number to NUMBER9.
        if (normalizedNumber <= MaxIrKeypadNumber)
        {
            string keyCode = BuildIrKeyCode(normalizedNumber);
            // sendKey is added for every keypad capability, undotted ones first, before any
            // setKeyCodes candidate.
            foreach ((string component, string capability) in FindIrKeypadCapabilities(components))
            {
                candidates.Add(new SmartThingsDeviceCommandSnapshot(
                    component,
                    capability,
                    "sendKey",
                    [keyCode]));
            }

            foreach ((string component, string capability) in FindIrKeypadCapabilities(components))
            {
                // setKeyCodes is offered only for namespaced capabilities, meaning names that
                // contain a dot.
                if (!capability.Contains('.', StringComparison.Ordinal))
                {
                    continue;
                }

                candidates.Add(new SmartThingsDeviceCommandSnapshot(
                    component,
                    capability,
                    "setKeyCodes",
                    [keyCode]));
            }
        }

        // The setLevel command is always appended and always has a capability and a command, so
        // the returned list is never empty.
        candidates.Add(BuildIrSignalCommand(normalizedNumber));
        return DeduplicateCommands(candidates);
    }

    /// <summary>
    /// Returns the highest-priority candidate. For example, signal 3 on a device with a keypad and
    /// no numbered components gives sendKey ["NUMBER3"].
    /// </summary>
    public static SmartThingsDeviceCommandSnapshot BuildIrSignalCommand(
        int signalNumber,
        SmartThingsDeviceDescriptionSnapshot? description,
        SmartThingsDeviceStatusSnapshot? status = null)
    {
        IReadOnlyList<SmartThingsDeviceCommandSnapshot> candidates = BuildIrSignalCommandCandidates(
            signalNumber,
            description,
            status);
        return candidates.Count > 0
            ? candidates[0]
            : BuildIrSignalCommand(Math.Clamp(signalNumber, 1, MaxIrSignalNumber));
    }

    /// <summary>
    /// Scans status items in order and returns the trailing number of the first keypad item whose
    /// trimmed value ends in digits, e.g. "NUMBER5" gives 5. Keypad items without trailing digits
    /// are skipped, and a null status or no match gives null.
    /// </summary>
    public static int? ReadIrLastKeyCodeNumber(SmartThingsDeviceStatusSnapshot? status)
    {
        foreach (SmartThingsDeviceStatusItemSnapshot item in status?.Items ?? [])
        {
            if (!IsIrKeypadCapability(item.Capability))
            {
                continue;
            }

            string value = (item.Value ?? string.Empty).Trim();
            if (TryReadTrailingNumber(value, out int number))
            {
                return number;
            }
        }

        return null;
    }

    /// <summary>
    /// Lists keypad capabilities with all undotted names before all dotted ones, each group in
    /// component order. A blank component id is reported as main.
    /// </summary>
    private static IReadOnlyList<(string Component, string Capability)> FindIrKeypadCapabilities(
        IReadOnlyList<SmartThingsDeviceComponentSnapshot> components)
    {
        var unqualifiedCapabilities = new List<(string Component, string Capability)>();
        var qualifiedCapabilities = new List<(string Component, string Capability)>();
        foreach (SmartThingsDeviceComponentSnapshot component in components)
        {
            string componentId = string.IsNullOrWhiteSpace(component.ComponentId)
                ? "main"
                : component.ComponentId.Trim();
            foreach (string capability in component.Capabilities ?? [])
            {
                if (!IsIrKeypadCapability(capability))
                {
                    continue;
                }

                // Dotted names are held back so that the plain capability comes first when both
                // exist.
                if (capability.Contains('.', StringComparison.Ordinal))
                {
                    qualifiedCapabilities.Add((componentId, capability));
                    continue;
                }

                unqualifiedCapabilities.Add((componentId, capability));
            }
        }

        return [.. unqualifiedCapabilities, .. qualifiedCapabilities];
    }

    /// <summary>
    /// First entry of FindIrKeypadCapabilities, or null when no component has a keypad capability.
    /// </summary>
    private static (string Component, string Capability)? FindIrKeypadCapability(
        IReadOnlyList<SmartThingsDeviceComponentSnapshot> components)
    {
        IReadOnlyList<(string Component, string Capability)> candidates = FindIrKeypadCapabilities(components);
        return candidates.Count > 0 ? candidates[0] : null;
    }

    /// <summary>
    /// Compares only the part after the last dot, ignoring case, so both "keypadInput" and
    /// "ns.KeypadInput" qualify.
    /// </summary>
    private static bool IsIrKeypadCapability(string capability)
    {
        string normalized = (capability ?? string.Empty).Trim();
        int suffixIndex = normalized.LastIndexOf('.');
        if (suffixIndex >= 0)
        {
            normalized = normalized[(suffixIndex + 1)..];
        }

        return string.Equals(normalized, "keypadInput", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a diagnostic summary such as "main[switch] button2[momentary]". Returns empty when
    /// neither the description nor the status yields components.
    /// </summary>
    public static string DescribeIrComponents(
        SmartThingsDeviceDescriptionSnapshot? description,
        SmartThingsDeviceStatusSnapshot? status = null)
    {
        var parts = ReadIrComponents(description, status)
            .Select(component => $"{component.ComponentId}[{string.Join(",", component.Capabilities ?? [])}]")
            .ToList();
        return parts.Count == 0 ? string.Empty : string.Join(" ", parts);
    }

    /// <summary>
    /// Description components win when any has a non-blank id. Otherwise components are rebuilt
    /// from status items by grouping capabilities under their component id.
    /// </summary>
    private static IReadOnlyList<SmartThingsDeviceComponentSnapshot> ReadIrComponents(
        SmartThingsDeviceDescriptionSnapshot? description,
        SmartThingsDeviceStatusSnapshot? status)
    {
        List<SmartThingsDeviceComponentSnapshot> descriptionComponents = (description?.Components ?? [])
            .Where(component => component is not null && !string.IsNullOrWhiteSpace(component.ComponentId))
            .ToList();
        if (descriptionComponents.Count > 0)
        {
            return descriptionComponents;
        }

        // Keys compare case-insensitively, so "Main" and "main" items merge under whichever
        // spelling appeared first. The separate order list keeps the first-seen component order.
        var fromStatus = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (SmartThingsDeviceStatusItemSnapshot item in status?.Items ?? [])
        {
            if (string.IsNullOrWhiteSpace(item.Component) || string.IsNullOrWhiteSpace(item.Capability))
            {
                continue;
            }

            if (!fromStatus.TryGetValue(item.Component, out List<string>? capabilities))
            {
                capabilities = [];
                fromStatus[item.Component] = capabilities;
                order.Add(item.Component);
            }

            // Each capability is listed once per component, in first-seen order, however many
            // attributes it reports.
            if (!capabilities.Contains(item.Capability, StringComparer.OrdinalIgnoreCase))
            {
                capabilities.Add(item.Capability);
            }
        }

        // Rebuilt components have an empty label, so numbered buttons built from them use the
        // component id as their label.
        return order
            .Select(componentId => new SmartThingsDeviceComponentSnapshot(
                componentId,
                fromStatus[componentId],
                string.Empty))
            .ToList();
    }

    /// <summary>
    /// Makes a button from each non-main component that has a momentary or switch capability and an
    /// id ending in a number from 1 to 250. For example, "button12" with momentary gives button 12
    /// with push.
    /// </summary>
    private static List<IrRemoteSignalButton> BuildIrComponentButtons(
        IReadOnlyList<SmartThingsDeviceComponentSnapshot> components)
    {
        var ordered = new List<IrRemoteSignalButton>();
        var usedNumbers = new HashSet<int>();
        foreach (SmartThingsDeviceComponentSnapshot component in components)
        {
            string componentId = (component.ComponentId ?? string.Empty).Trim();
            // main is excluded, so only sub-components become numbered buttons.
            if (string.IsNullOrWhiteSpace(componentId) || string.Equals(componentId, "main", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!TryResolveIrComponentCommand(component.Capabilities, out string capability, out string command))
            {
                continue;
            }

            // Skips ids without trailing digits, ids with numbers outside 1..250 such as
            // "button0", and ids whose digit run is too large for an int.
            if (!TryReadTrailingNumber(componentId, out int number)
                || number < 1
                || number > MaxIrSignalNumber)
            {
                continue;
            }

            // A duplicate number keeps the first component in input order, e.g. of "btn3" and
            // "key3" only "btn3" is kept.
            if (!usedNumbers.Add(number))
            {
                continue;
            }

            // Arguments are null here, and a blank label falls back to the component id.
            ordered.Add(new IrRemoteSignalButton(
                number,
                componentId,
                capability,
                command,
                null,
                string.IsNullOrWhiteSpace(component.Label) ? componentId : component.Label));
        }

        // Sorting by number afterward makes the result independent of component order; OrderBy is
        // stable.
        return ordered
            .OrderBy(button => button.Number)
            .ToList();
    }

    /// <summary>
    /// momentary is checked before switch, so a component with both is pushed rather than switched
    /// on.
    /// </summary>
    private static bool TryResolveIrComponentCommand(
        IReadOnlyList<string>? capabilities,
        out string capability,
        out string command)
    {
        IReadOnlyList<string> capabilityList = capabilities ?? [];
        if (capabilityList.Contains("momentary", StringComparer.OrdinalIgnoreCase))
        {
            capability = "momentary";
            command = "push";
            return true;
        }

        if (capabilityList.Contains("switch", StringComparer.OrdinalIgnoreCase))
        {
            capability = "switch";
            command = "on";
            return true;
        }

        capability = string.Empty;
        command = string.Empty;
        return false;
    }

    /// <summary>
    /// Collects the run of ASCII digits at the end of the value: "ir07" gives 7, "12ab34" gives 34,
    /// and "a1b" fails. NumberStyles.None rejects signs and spaces, and a run too large for an int
    /// makes TryParse fail.
    /// </summary>
    private static bool TryReadTrailingNumber(string value, out int number)
    {
        int end = value.Length;
        int start = end;
        while (start > 0 && char.IsAsciiDigit(value[start - 1]))
        {
            start--;
        }

        if (start == end)
        {
            number = 0;
            return false;
        }

        return int.TryParse(
            value.AsSpan(start, end - start),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out number);
    }

    /// <summary>
    /// Flattens an air conditioner plan into one list with required commands before fan candidates,
    /// removing duplicates across both.
    /// </summary>
    public static IReadOnlyList<SmartThingsDeviceCommandSnapshot> BuildAirConditionerCommands(
        SmartThingsDeviceSnapshot? device,
        SmartThingsDeviceStatusSnapshot? status,
        string? powerState,
        double targetTemperature,
        string? airMode,
        string? fanMode)
    {
        IotDeviceCommandPlan plan = BuildAirConditionerCommandPlan(
            device,
            status,
            powerState,
            targetTemperature,
            airMode,
            fanMode);
        return DeduplicateCommands(plan.RequiredCommands.Concat(plan.FanCommandCandidates));
    }

    /// <summary>
    /// Builds the required commands on main in a fixed order: power, then mode, then setpoint. Fan
    /// candidates are built only when a fan mode is given and are kept separately in the plan.
    /// </summary>
    public static IotDeviceCommandPlan BuildAirConditionerCommandPlan(
        SmartThingsDeviceSnapshot? device,
        SmartThingsDeviceStatusSnapshot? status,
        string? powerState,
        double targetTemperature,
        string? airMode,
        string? fanMode)
    {
        var commands = new List<SmartThingsDeviceCommandSnapshot>();
        string normalizedPowerState = NormalizePowerState(powerState);
        // NormalizePowerState returns empty for anything except the on/off synonyms, and in that
        // case no switch command is added.
        if (!string.IsNullOrWhiteSpace(normalizedPowerState))
        {
            commands.Add(new SmartThingsDeviceCommandSnapshot(
                "main",
                "switch",
                normalizedPowerState));
        }

        string normalizedAirMode = NormalizeAirMode(airMode);
        // An unrecognized mode is still sent as the trimmed input, because NormalizeAirMode passes
        // unmatched text through.
        if (!string.IsNullOrWhiteSpace(normalizedAirMode))
        {
            // thermostatMode is used only when the device lists it and lacks airConditionerMode.
            // Every other case, including a null device, uses airConditionerMode.
            commands.Add(new SmartThingsDeviceCommandSnapshot(
                "main",
                HasCapability(device, "thermostatMode") && !HasCapability(device, "airConditionerMode")
                    ? "thermostatMode"
                    : "airConditionerMode",
                HasCapability(device, "thermostatMode") && !HasCapability(device, "airConditionerMode")
                    ? "setThermostatMode"
                    : "setAirConditionerMode",
                [normalizedAirMode]));
        }

        // A zero or negative temperature adds no setpoint command.
        if (targetTemperature > 0)
        {
            // Only heat selects a heating setpoint. Cool, dry, fanOnly, auto, unknown modes and no
            // mode all use the cooling setpoint.
            bool heating = string.Equals(normalizedAirMode, "heat", StringComparison.OrdinalIgnoreCase);
            // Prefers the thermostat setpoint capability, then the air conditioner one, and uses
            // the thermostat name when the device lists neither.
            string capability = heating
                ? HasCapability(device, "thermostatHeatingSetpoint")
                    ? "thermostatHeatingSetpoint"
                    : HasCapability(device, "airConditionerHeatingSetpoint")
                        ? "airConditionerHeatingSetpoint"
                        : "thermostatHeatingSetpoint"
                : HasCapability(device, "thermostatCoolingSetpoint")
                    ? "thermostatCoolingSetpoint"
                    : HasCapability(device, "airConditionerCoolingSetpoint")
                        ? "airConditionerCoolingSetpoint"
                        : "thermostatCoolingSetpoint";
            // Rounds to a whole degree and clamps to 16..32, e.g. 23.6 gives 24 and 35 gives 32.
            // Math.Round rounds halves to even by default, so 22.5 gives 22.
            commands.Add(new SmartThingsDeviceCommandSnapshot(
                "main",
                capability,
                heating ? "setHeatingSetpoint" : "setCoolingSetpoint",
                [Math.Clamp(Math.Round(targetTemperature), 16d, 32d)]));
        }

        // Without a fan mode the plan carries an empty fan candidate list.
        if (string.IsNullOrWhiteSpace(fanMode))
        {
            return new IotDeviceCommandPlan(DeduplicateCommands(commands), []);
        }

        IReadOnlyList<SmartThingsDeviceCommandSnapshot> fanCommands = BuildFanModeCommandCandidates(
            device,
            status,
            fanMode);
        return new IotDeviceCommandPlan(DeduplicateCommands(commands), fanCommands);
    }

    /// <summary>
    /// Builds fan commands from three sources in priority order: the live fan status item, fan-like
    /// names in the device capability list, then four fixed capability names on main. Each source
    /// gets every command name paired with every argument value.
    /// </summary>
    public static IReadOnlyList<SmartThingsDeviceCommandSnapshot> BuildFanModeCommandCandidates(
        SmartThingsDeviceSnapshot? device,
        SmartThingsDeviceStatusSnapshot? status,
        string? mode)
    {
        var commands = new List<SmartThingsDeviceCommandSnapshot>();
        // Arguments list the device's own supported spellings that match the normalized mode
        // first, followed by built-in synonyms.
        IReadOnlyList<object> arguments = ResolveFanModeCommandArguments(status, mode);
        SmartThingsDeviceStatusItemSnapshot? liveFanStatus = FindAirConditionerFanStatusItem(status?.Items);
        if (liveFanStatus is not null)
        {
            AddFanModeCommandCandidates(
                commands,
                liveFanStatus.Component,
                liveFanStatus.Capability,
                liveFanStatus.Attribute,
                arguments);
        }

        foreach (string capability in device?.Capabilities ?? [])
        {
            // Each capability also serves as its own attribute. The plain "fan" substring test
            // also admits names that IsAirConditionerFanStatus rejects, such as
            // fanOscillationMode.
            if (IsAirConditionerFanStatus(capability, capability)
                || capability.Contains("fan", StringComparison.OrdinalIgnoreCase))
            {
                AddFanModeCommandCandidates(commands, "main", capability, capability, arguments);
            }
        }

        // The four fixed guesses are always added and the argument list is never empty, so the
        // result always has candidates.
        AddFanModeCommandCandidates(commands, "main", "airConditionerFanMode", "fanMode", arguments);
        AddFanModeCommandCandidates(commands, "main", "airConditionerFanSpeed", "fanSpeed", arguments);
        AddFanModeCommandCandidates(commands, "main", "fanMode", "fanMode", arguments);
        AddFanModeCommandCandidates(commands, "main", "fanSpeed", "fanSpeed", arguments);
        return DeduplicateCommands(commands);
    }

    /// <summary>
    /// Tries the exact capability and attribute pairs in the order listed, so pair order decides
    /// rather than item order. If none matches, it takes the first item whose names pass
    /// IsAirConditionerFanStatus.
    /// </summary>
    public static SmartThingsDeviceStatusItemSnapshot? FindAirConditionerFanStatusItem(
        IReadOnlyList<SmartThingsDeviceStatusItemSnapshot>? items)
    {
        IReadOnlyList<SmartThingsDeviceStatusItemSnapshot> source = items ?? [];
        SmartThingsDeviceStatusItemSnapshot? knownStatus = FindItem(
            source,
            ("airConditionerFanMode", "fanMode"),
            ("airConditionerFanMode", "airConditionerFanMode"),
            ("fanMode", "fanMode"),
            ("thermostatFanMode", "thermostatFanMode"),
            ("airConditionerFanSpeed", "fanSpeed"),
            ("airConditionerFanSpeed", "airConditionerFanSpeed"),
            ("fanSpeed", "fanSpeed"),
            ("fanSpeed", "speed"),
            ("fanControl", "fanSpeed"),
            ("fanControl", "speed"));
        if (knownStatus is not null)
        {
            return knownStatus;
        }

        return source.FirstOrDefault(item => IsAirConditionerFanStatus(item.Capability, item.Attribute));
    }

    /// <summary>
    /// Joins and lowercases both names, then requires "fan" plus "mode" or "speed" and excludes
    /// supported-value lists and oscillation, direction, swing and airflow settings. For example,
    /// ("airConditionerFanMode", "fanMode") is true and ("fanOscillationMode",
    /// "fanOscillationMode") is false.
    /// </summary>
    public static bool IsAirConditionerFanStatus(string? capability, string? attribute)
    {
        string normalized = $"{capability} {attribute}".ToLowerInvariant();
        if (!normalized.Contains("fan", StringComparison.Ordinal)
            || normalized.Contains("supported", StringComparison.Ordinal)
            || normalized.Contains("oscillation", StringComparison.Ordinal)
            || normalized.Contains("direction", StringComparison.Ordinal)
            || normalized.Contains("swing", StringComparison.Ordinal)
            || normalized.Contains("airflow", StringComparison.Ordinal)
            || normalized.Contains("air flow", StringComparison.Ordinal))
        {
            return false;
        }

        return normalized.Contains("mode", StringComparison.Ordinal)
            || normalized.Contains("speed", StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks the healthCheck healthStatus item, then healthCheck DeviceWatch-DeviceStatus, then
    /// any item whose capability mentions health and whose attribute mentions status, then the
    /// fallback string. The first value that reads as clearly online or offline decides, and
    /// unknown values move on to the next source. With no decisive value the device counts as
    /// online.
    /// </summary>
    public static bool IsDeviceReportedOffline(
        SmartThingsDeviceStatusSnapshot? status,
        string? fallbackHealthState = null)
    {
        IReadOnlyList<SmartThingsDeviceStatusItemSnapshot> items = status?.Items ?? [];
        foreach (string attribute in new[] { "healthStatus", "DeviceWatch-DeviceStatus" })
        {
            SmartThingsDeviceStatusItemSnapshot? item = items.FirstOrDefault(candidate =>
                string.Equals(candidate.Capability, "healthCheck", StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Attribute, attribute, StringComparison.OrdinalIgnoreCase));
            if (TryResolveOfflineHealthValue(item?.Value, out bool offline))
            {
                return offline;
            }
        }

        SmartThingsDeviceStatusItemSnapshot? inferred = items.FirstOrDefault(item =>
            item.Capability.Contains("health", StringComparison.OrdinalIgnoreCase)
            && item.Attribute.Contains("status", StringComparison.OrdinalIgnoreCase));
        if (TryResolveOfflineHealthValue(inferred?.Value, out bool inferredOffline))
        {
            return inferredOffline;
        }

        return TryResolveOfflineHealthValue(fallbackHealthState, out bool fallbackOffline)
            && fallbackOffline;
    }

    /// <summary>
    /// Removes whitespace, underscores and hyphens, lowercases, then maps synonyms, including
    /// localized ones, to low, medium, high or auto. For example, "Speed_2" gives medium and "LEVEL
    /// 3" gives high. Unmatched input returns the trimmed original, not the lowercased token.
    /// </summary>
    public static string NormalizeAirConditionerFanMode(string? mode)
    {
        string value = (mode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string token = Regex.Replace(value, @"[\s_\-]+", string.Empty, RegexOptions.CultureInvariant).ToLowerInvariant();
        return token switch
        {
            "low" or "min" or "one" or "weak" or "quiet" or "sleep" or "silent" or "speed1" or "level1"
                or "minimum" or "약풍" or "1" or "약" => "low",
            "mid" or "med" or "two" or "medium" or "middle" or "normal" or "speed2" or "level2"
                or "중풍" or "moderate" or "2" or "중" => "medium",
            "max" or "high" or "turbo" or "three" or "boost" or "power" or "strong" or "speed3" or "level3"
                or "maximum" or "강풍" or "3" or "강" => "high",
            "auto" or "automatic" => "auto",
            _ => value
        };
    }

    /// <summary>
    /// Drops null commands and those with a blank capability or command, then keeps the first
    /// command of each group that shares component, capability, command and arguments. Control
    /// characters separate the key fields, so "a" plus "bc" and "ab" plus "c" give different keys.
    /// </summary>
    public static IReadOnlyList<SmartThingsDeviceCommandSnapshot> DeduplicateCommands(
        IEnumerable<SmartThingsDeviceCommandSnapshot> commands)
    {
        return commands
            .Where(command => command is not null
                && !string.IsNullOrWhiteSpace(command.Capability)
                && !string.IsNullOrWhiteSpace(command.Command))
            .DistinctBy(command =>
                $"{command.Component}{'\u001F'}{command.Capability}{'\u001F'}{command.Command}{'\u001F'}"
                + $"{string.Join('\u001E', command.Arguments?.Select(BuildCommandArgumentKey) ?? Enumerable.Empty<string>())}")
            .ToList();
    }

    /// <summary>
    /// Adds one command for each command name and argument pair. For example, a speed capability
    /// with arguments ["low", 1] yields 8 commands: setFanSpeed "low", setFanSpeed 1, and so on
    /// through setFanMode.
    /// </summary>
    private static void AddFanModeCommandCandidates(
        ICollection<SmartThingsDeviceCommandSnapshot> commands,
        string? component,
        string? capability,
        string? attribute,
        IReadOnlyList<object> arguments)
    {
        string normalizedCapability = (capability ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedCapability))
        {
            return;
        }

        string normalizedAttribute = (attribute ?? string.Empty).Trim();
        string normalizedComponent = string.IsNullOrWhiteSpace(component)
            ? "main"
            : component.Trim();
        // "speed" in either name selects the speed command list, so capability fanControl with
        // attribute "speed" counts as a speed status.
        bool speedStatus = normalizedCapability.Contains("speed", StringComparison.OrdinalIgnoreCase)
            || normalizedAttribute.Contains("speed", StringComparison.OrdinalIgnoreCase);
        // thermostatFanMode is tested before the speed check and takes precedence over it.
        List<string> commandNames = normalizedCapability.Contains("thermostatFanMode", StringComparison.OrdinalIgnoreCase)
            ? ["setThermostatFanMode", "setFanMode"]
            : speedStatus
                ? ["setFanSpeed", "setAirConditionerFanSpeed", "setSpeed", "setFanMode"]
                : ["setFanMode", "setFanSpeed"];

        foreach (string commandName in commandNames)
        {
            foreach (object argument in arguments)
            {
                commands.Add(new SmartThingsDeviceCommandSnapshot(
                    normalizedComponent,
                    normalizedCapability,
                    commandName,
                    [argument]));
            }
        }
    }

    /// <summary>
    /// Normalizes the mode, adds the device's supported spellings for it, then adds built-in
    /// synonyms that include an integer level. Duplicates are removed by type and text, so string
    /// "1" and int 1 both remain.
    /// </summary>
    private static IReadOnlyList<object> ResolveFanModeCommandArguments(
        SmartThingsDeviceStatusSnapshot? status,
        string? mode)
    {
        string normalized = NormalizeAirConditionerFanMode(mode);
        var values = new List<object>();
        AddSupportedFanModeValues(values, status, normalized);
        switch (normalized)
        {
            case "low":
                values.AddRange(["low", "weak", "quiet", "speed1", "level1", "1", 1]);
                break;
            case "medium":
                values.AddRange(["medium", "mid", "middle", "normal", "speed2", "level2", "2", 2]);
                break;
            case "high":
                values.AddRange(["high", "strong", "max", "turbo", "speed3", "level3", "3", 3]);
                break;
            case "auto":
                values.Add("auto");
                break;
            default:
                // Unrecognized modes are sent as given, and a blank mode becomes medium.
                values.Add(string.IsNullOrWhiteSpace(mode) ? "medium" : mode);
                break;
        }

        return values
            .Where(value => value is not null && !string.IsNullOrWhiteSpace(value.ToString()))
            .DistinctBy(BuildCommandArgumentKey)
            .ToList();
    }

    /// <summary>
    /// Reads status items whose capability or attribute mentions both fan and supported, and keeps
    /// the listed values that normalize to the requested mode. For example, supported
    /// ["Low","Mid","High"] with medium adds "Mid".
    /// </summary>
    private static void AddSupportedFanModeValues(
        ICollection<object> values,
        SmartThingsDeviceStatusSnapshot? status,
        string normalizedMode)
    {
        foreach (SmartThingsDeviceStatusItemSnapshot item in status?.Items ?? [])
        {
            string capability = item.Capability + " " + item.Attribute;
            if (!capability.Contains("fan", StringComparison.OrdinalIgnoreCase)
                || !capability.Contains("supported", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (string value in ParseStatusValueList(item.Value))
            {
                if (string.Equals(NormalizeAirConditionerFanMode(value), normalizedMode, StringComparison.OrdinalIgnoreCase))
                {
                    values.Add(value);
                }
            }
        }
    }

    /// <summary>
    /// Accepts either a JSON array, keeping string elements as text and other elements as raw JSON,
    /// or plain text split on commas, semicolons or pipes. Text that starts with "[" but fails to
    /// parse gives an empty list, because parsing finishes before any element is read.
    /// </summary>
    private static IReadOnlyList<string> ParseStatusValueList(string? value)
    {
        var values = new List<string>();
        string text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return values;
        }

        if (text.StartsWith("[", StringComparison.Ordinal))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                if (document.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement element in document.RootElement.EnumerateArray())
                    {
                        string item = element.ValueKind == JsonValueKind.String
                            ? element.GetString() ?? string.Empty
                            : element.GetRawText();
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            values.Add(item);
                        }
                    }
                }
            }
            catch (JsonException)
            {
                return values;
            }

            return values;
        }

        values.AddRange(text.Split(
            [',', ';', '|'],
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        return values;
    }

    /// <summary>
    /// Tries the candidate pairs in order and returns the first item that matches both capability
    /// and attribute, ignoring case.
    /// </summary>
    private static SmartThingsDeviceStatusItemSnapshot? FindItem(
        IReadOnlyList<SmartThingsDeviceStatusItemSnapshot> items,
        params (string Capability, string Attribute)[] candidates)
    {
        foreach ((string capability, string attribute) in candidates)
        {
            SmartThingsDeviceStatusItemSnapshot? item = items.FirstOrDefault(candidate =>
                string.Equals(candidate.Capability, capability, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Attribute, attribute, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Tests membership in the device's capability list, ignoring case. A null device has no
    /// capabilities.
    /// </summary>
    private static bool HasCapability(SmartThingsDeviceSnapshot? device, string capability)
    {
        return (device?.Capabilities ?? []).Any(item =>
            string.Equals(item, capability, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims and lowercases, then maps only on and off and their localized synonyms. Anything else
    /// gives empty.
    /// </summary>
    private static string NormalizePowerState(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "on" or "켜기" or "켜짐" => "on",
            "off" or "끄기" or "꺼짐" => "off",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so "Cool" passes through unchanged.
    /// Unmatched text is returned as it is.
    /// </summary>
    private static string NormalizeAirMode(string? value)
    {
        string text = (value ?? string.Empty).Trim();
        return text switch
        {
            "cool" or "cooling" or "coolMode" or "냉방" => "cool",
            "wind" or "fanOnly" or "송풍" or "fan" or "circulate" => "fanOnly",
            "dryMode" or "제습" or "dry" or "dehumidify" or "dehumidification" => "dry",
            "heat" or "heating" or "heatMode" or "난방" => "heat",
            "auto" or "자동" or "automatic" => "auto",
            _ => text
        };
    }

    /// <summary>
    /// Key is the type name plus the text, so int 2 and string "2" get different keys while equal
    /// strings share one.
    /// </summary>
    private static string BuildCommandArgumentKey(object? value)
    {
        return value is null ? string.Empty : $"{value.GetType().FullName}:{value}";
    }

    private static bool IsOfflineHealthValue(string? value)
    {
        return value is "offline" or "unavailable" or "unhealthy" or "disconnected" or "notconnected" or "not_connected" ? true : false;
    }

    private static bool IsOnlineHealthValue(string? value)
    {
        return value is "online" or "available" or "healthy" or "connected" ? true : false;
    }

    /// <summary>
    /// Returns true only for a recognized health value, with offline telling which kind it is. Null
    /// or unrecognized input returns false with offline set to false.
    /// </summary>
    private static bool TryResolveOfflineHealthValue(string? value, out bool offline)
    {
        string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        offline = IsOfflineHealthValue(normalized);
        return offline || IsOnlineHealthValue(normalized);
    }
}

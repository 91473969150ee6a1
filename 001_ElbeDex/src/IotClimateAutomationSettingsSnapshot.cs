/*
 * Holds one immutable set of climate automation settings: weather location, indoor sensors, target
 * temperatures, timing values in minutes, and device, outdoor, indoor and learning rule lists.
 * Every value arrives through the primary constructor, where each parameter has a default, and is
 * copied into an init-only property of the same name. Callers can therefore build a partial
 * snapshot and adjust it with a with expression. No code here reads or checks the values.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Because each parameter is declared again as an explicit property, the compiler uses those
/// properties instead of generating its own. Positional construction and deconstruction still go
/// through the same names.
/// </summary>
public sealed record IotClimateAutomationSettingsSnapshot(
    bool IsEnabled = false,
    string Mode = "outdoor-temperature",
    List<int>? ActiveMonths = null,
    string WeatherLocationId = "",
    string WeatherSido = "",
    string WeatherSigungu = "",
    string WeatherEupmyeon = "",
    string WeatherLocationName = "",
    int WeatherNx = 0,
    int WeatherNy = 0,
    List<string>? IndoorSensorDeviceIds = null,
    string PreferredAirMode = "auto",
    double CoolingTargetTemperature = 24.0,
    double HeatingTargetTemperature = 22.0,
    double TemperatureDeadband = 0.8,
    int IncreaseStabilityMinutes = 2,
    int DecreaseStabilityMinutes = 5,
    int DeviceSwitchHoldMinutes = 10,
    int MinimumCommandIntervalMinutes = 3,
    int ReconcileIntervalMinutes = 15,
    bool LearningEnabled = true,
    int LearningWindowMinutes = 15,
    List<IotClimateAutomationDeviceRuleSnapshot>? Devices = null,
    List<IotClimateOutdoorRuleSnapshot>? OutdoorRules = null,
    List<IotClimateIndoorRuleSnapshot>? IndoorRules = null,
    List<IotClimateLearningProfileSnapshot>? LearningProfiles = null,
    int Revision = 0,
    string UpdatedAtUtc = "",
    List<string>? ExcludedSeatNumbers = null,
    List<IotClimateConditionControlDeviceSnapshot>? ConditionControlDevices = null,
    IotClimateCommandTemperaturesSnapshot? CommandTemperatures = null)
{
    public bool IsEnabled { get; init; } = IsEnabled;
    public string Mode { get; init; } = Mode;
    /// <summary>
    /// Omitting a list argument leaves its property null, not empty, despite the non-nullable type.
    /// Readers of ActiveMonths and the other list properties must handle null.
    /// </summary>
    public List<int> ActiveMonths { get; init; } = ActiveMonths;
    public string WeatherLocationId { get; init; } = WeatherLocationId;
    public string WeatherSido { get; init; } = WeatherSido;
    public string WeatherSigungu { get; init; } = WeatherSigungu;
    public string WeatherEupmyeon { get; init; } = WeatherEupmyeon;
    public string WeatherLocationName { get; init; } = WeatherLocationName;
    public int WeatherNx { get; init; } = WeatherNx;
    public int WeatherNy { get; init; } = WeatherNy;
    public List<string> IndoorSensorDeviceIds { get; init; } = IndoorSensorDeviceIds;
    public string PreferredAirMode { get; init; } = PreferredAirMode;
    public double CoolingTargetTemperature { get; init; } = CoolingTargetTemperature;
    public double HeatingTargetTemperature { get; init; } = HeatingTargetTemperature;
    /// <summary>
    /// By default the heating target of 22.0 sits 2.0 below the cooling target of 24.0, and the
    /// deadband is 0.8.
    /// </summary>
    public double TemperatureDeadband { get; init; } = TemperatureDeadband;
    public int IncreaseStabilityMinutes { get; init; } = IncreaseStabilityMinutes;
    public int DecreaseStabilityMinutes { get; init; } = DecreaseStabilityMinutes;
    public int DeviceSwitchHoldMinutes { get; init; } = DeviceSwitchHoldMinutes;
    public int MinimumCommandIntervalMinutes { get; init; } = MinimumCommandIntervalMinutes;
    public int ReconcileIntervalMinutes { get; init; } = ReconcileIntervalMinutes;
    public bool LearningEnabled { get; init; } = LearningEnabled;
    public int LearningWindowMinutes { get; init; } = LearningWindowMinutes;
    /// <summary>
    /// Record equality compares these lists by reference. Two snapshots with equal list contents
    /// are unequal unless they share the same list, and a copy made with with shares its lists with
    /// the source.
    /// </summary>
    public List<IotClimateAutomationDeviceRuleSnapshot> Devices { get; init; } = Devices;
    public List<IotClimateOutdoorRuleSnapshot> OutdoorRules { get; init; } = OutdoorRules;
    public List<IotClimateIndoorRuleSnapshot> IndoorRules { get; init; } = IndoorRules;
    public List<IotClimateLearningProfileSnapshot> LearningProfiles { get; init; } = LearningProfiles;
    public int Revision { get; init; } = Revision;
    public string UpdatedAtUtc { get; init; } = UpdatedAtUtc;
    public List<string> ExcludedSeatNumbers { get; init; } = ExcludedSeatNumbers;
    public List<IotClimateConditionControlDeviceSnapshot> ConditionControlDevices { get; init; } = ConditionControlDevices;
    /// <summary>
    /// CommandTemperatures likewise stays null when it is not supplied.
    /// </summary>
    public IotClimateCommandTemperaturesSnapshot CommandTemperatures { get; init; } = CommandTemperatures;
}

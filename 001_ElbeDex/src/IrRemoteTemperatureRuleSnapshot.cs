/*
 * Immutable temperature rule whose defaults enable it, compare the indoor source with gte against
 * 28, and use signal 1 with a 30-minute cooldown.
 */
namespace ElbeDex;

public sealed record IrRemoteTemperatureRuleSnapshot(
    string RuleId,
    string DeviceId,
    bool IsEnabled = true,
    string Source = "indoor",
    string Comparison = "gte",
    double ThresholdCelsius = 28,
    int SignalNumber = 1,
    int CooldownMinutes = 30,
    string LastTriggeredAtUtc = "",
    string LastError = "",
    string UpdatedAtUtc = "");

/*
 * Immutable records carrying rule errors, sentence shapes, candidate devices and legacy
 * climate-card input; being records, instances compare by value.
 */
namespace ElbeDex;
public sealed record HvacAuxRuleError(string Code, string DeviceId);
public sealed record HvacAuxSentenceShape(char Variant, bool IsFollow, bool HasMaxSeats, HvacAuxComparison Comparison, bool HasSourceWithoutBounds);
public sealed record HvacAuxCandidate(
    string DeviceId,
    string DeviceName,
    string DeviceKind,
    bool HasSavedRule,
    bool IsClimateDevice);

/// <summary>
/// Temperature and seat bounds stay as raw text, and nothing in this record parses or validates
/// them.
/// </summary>
public sealed record IotClimateConditionLegacyCardInput(
    bool IsEnabled,
    bool UseIndependentCondition,
    string TemperatureSource,
    string MinTemperatureText,
    string MaxTemperatureText,
    string MinSeatsText,
    string MaxSeatsText,
    bool PowerOnWhenConditionMatched,
    bool PowerOnWhenConditionNotMatched);

/*
 * Records describe a device's power history: totals and averages over a range of hours, plus
 * optional readings whose values may be absent.
 */
namespace ElbeDex;

public sealed record IotPowerHistoryPointSnapshot(
    string Utc,
    double? Watts,
    double? EnergyKwh);

public sealed record IotPowerHistoryResponse(
    string DeviceId,
    string DeviceName,
    int RangeHours,
    double TodayEnergyKwh,
    double RangeEnergyKwh,
    double AverageWatts,
    double PeakWatts,
    bool HasEnergyMeter,
    List<IotPowerHistoryPointSnapshot>? Points = null);

/*
 * Pairs the commands a device requires with optional fan command candidates.
 */
namespace ElbeDex;

public sealed record IotDeviceCommandPlan(
    IReadOnlyList<SmartThingsDeviceCommandSnapshot> RequiredCommands,
    IReadOnlyList<SmartThingsDeviceCommandSnapshot> FanCommandCandidates);

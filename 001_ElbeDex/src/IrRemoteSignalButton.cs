/*
 * Holds a numbered IR remote button and converts it to a device command, dropping its number and
 * label.
 */
namespace ElbeDex;

public sealed record IrRemoteSignalButton(
    int Number,
    string Component,
    string Capability,
    string Command,
    List<object?>? Arguments = null,
    string Label = "")
{
    public SmartThingsDeviceCommandSnapshot ToCommand() => new(
        Component, Capability, Command, Arguments);
}

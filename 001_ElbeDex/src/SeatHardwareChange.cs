/*
 * Records one hardware component's value before and after a change.
 */
namespace ElbeDex;

public sealed record SeatHardwareChange(string Component, string Before, string After);

/*
 * Immutable request that carries only the desired controlled state.
 */
namespace ElbeDex;

public sealed record IotControlStateChangeRequest(
    bool IsControlled);

/*
 * Carries a session probe outcome, its HTTP status and message.
 */
namespace ElbeDex;

public sealed record ClientSessionProbeResult(
    ClientSessionProbeState State,
    int StatusCode = 0,
    string Message = "")
{
    public bool IsValid => State == ClientSessionProbeState.Valid;
}

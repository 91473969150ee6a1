/*
 * Carries a counter's heartbeat reply: optional update request, pending restart, log request.
 */
namespace ElbeDex;

public sealed record CounterRuntimeHeartbeatResponse(
    StoreRemoteUpdateSignal? UpdateRequest = null,
    bool ServerRestartPending = false,
    FieldLogRequest? LogRequest = null);

/*
 * Immutable log request by target kind, device and log ids; defaults 200 lines and no search.
 */
namespace ElbeDex;

public sealed record FieldLogQuery(
    string TargetKind,
    string DeviceId,
    IReadOnlyList<string> LogIds,
    int MaxLines = 200,
    string Search = "");

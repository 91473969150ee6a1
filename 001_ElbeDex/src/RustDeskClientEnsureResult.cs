/*
 * Immutable positional record that bundles a success flag with six strings, compared by value.
 */
namespace ElbeDex;

public sealed record RustDeskClientEnsureResult(
    bool Success,
    string RustDeskPath,
    string RustDeskId,
    string AccessPassword,
    string ClientVersion,
    string Status,
    string Message);

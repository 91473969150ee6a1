/*
 * Immutable result carrying a success flag, optional host and API login details, a web UI port,
 * and required status and message text.
 */
namespace ElbeDex;

public sealed record SunshineMoonlightHostEnsureResult(
    bool Success,
    string? SunshinePath,
    string? HostAddress,
    int WebUiPort,
    string? AppName,
    string? ClientVersion,
    string? ApiUserName,
    string? ApiPassword,
    string Status,
    string Message);

/*
 * Immutable record bundling a found flag with an executable path, arguments, source and message.
 */
namespace ElbeDex;

public sealed record CentralAiCliDetectionResult(
    bool Found,
    string ExecutablePath,
    string Arguments,
    string Source,
    string Message);

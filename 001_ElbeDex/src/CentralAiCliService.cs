/*
 * Immutable records that describe external AI command-line tools: per-tool launch settings and
 * opt-in flags, the list of tools with a default tool id, the outcome of one run, and requests to
 * add or update a tool or to test one with a prompt.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElbeDex;

public sealed record CentralAiCliToolSettings(
    string ToolId,
    string DisplayName,
    string ExecutablePath,
    string Arguments = "",
    string WorkingDirectory = "",
    int TimeoutSeconds = 120,
    bool IsEnabled = false,
    bool WritingAssistOptIn = false,
    bool CouncilOptIn = false,
    bool EditorialOptIn = false);

public sealed record CentralAiCliSettings(
    IReadOnlyList<CentralAiCliToolSettings> Tools,
    string DefaultToolId = "");

/// <summary>
/// Truncated reports whether the output was cut short.
/// </summary>
public sealed record CentralAiCliRunResult(
    string ToolId,
    string Output,
    string ErrorOutput,
    int ElapsedMilliseconds,
    bool Truncated);

/// <summary>
/// Unlike the settings record, the three opt-ins here are nullable, so a request may leave them
/// unset.
/// </summary>
public sealed record CentralAiCliToolUpsertRequest(
    string ToolId,
    string DisplayName,
    string ExecutablePath,
    string Arguments = "",
    string WorkingDirectory = "",
    int TimeoutSeconds = 120,
    bool IsEnabled = false,
    bool MakeDefault = false,
    bool? WritingAssistOptIn = null,
    bool? CouncilOptIn = null,
    bool? EditorialOptIn = null);

public sealed record CentralAiCliTestRequest(
    string ToolId,
    string Prompt);

/*
 * Immutable records carry field log data: a target lists its log definitions, a result gathers
 * collected files, and a response may hold targets, a result, or neither.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record FieldLogRequest(string RequestId, FieldLogQuery Query, string ExpiresAtUtc);

public sealed record FieldLogFile(string Id, string Label, string Status, string Text, int ReadBytes, bool Truncated);

/// <summary>
/// Message defaults to an empty string when omitted.
/// </summary>
public sealed record FieldLogResult(
    string RequestId,
    string Status,
    string TargetKind,
    string DeviceId,
    string MachineName,
    string CollectedAtUtc,
    IReadOnlyList<FieldLogFile> Files,
    string Message = "")
{
}

public sealed record FieldLogTarget(
    string TargetKind,
    string DeviceId,
    string Label,
    string Version,
    string LastSeenAtUtc,
    bool Supported,
    bool Online,
    IReadOnlyList<FieldLogDefinition> Logs);

/// <summary>
/// Query defaults to null and RequestId to an empty string.
/// </summary>
public sealed record FieldLogAction(
    string Operation,
    FieldLogQuery? Query = null,
    string RequestId = "");

/// <summary>
/// Both members default to null, so callers must check which is set.
/// </summary>
public sealed record FieldLogResponse(
    IReadOnlyList<FieldLogTarget>? Targets = null,
    FieldLogResult? Result = null);

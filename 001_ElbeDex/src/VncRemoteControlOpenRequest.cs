/*
 * Immutable record whose three parameters are all optional and default to null when omitted.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record VncRemoteControlOpenRequest(
    string? Mode = null,
    string? RequesterIp = null,
    IReadOnlyList<string>? RequesterIpCandidates = null);

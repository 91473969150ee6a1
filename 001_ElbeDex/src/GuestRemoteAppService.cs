/*
 * Declares immutable positional records that carry data for a prepare step, a password
 * authentication step whose result holds a session token and its expiry, and actions sent with
 * that token along with their results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// When callers omit them, InputMode defaults to "default" and CapabilityToken to an empty string.
/// </summary>
public sealed record GuestRemoteLocalPrepareRequest(
    string SessionId,
    string MemberId,
    string Password,
    string InputMode = "default",
    string CapabilityToken = "");

public sealed record GuestRemoteAuthRequest(string Password);

public sealed record GuestRemoteAuthResult(
    bool Success,
    string Status,
    string Message,
    string SessionToken,
    string ExpiresAtUtc);

/// <summary>
/// AutoShutdownMinutes defaults to zero when omitted.
/// </summary>
public sealed record GuestRemoteActionRequest(
    string SessionToken,
    string Action,
    int AutoShutdownMinutes = 0);

/// <summary>
/// RequestedAtUtc and ExpiresAtUtc are carried as strings rather than date types.
/// </summary>
public sealed record GuestRemoteActionResult(
    bool Success,
    string Status,
    string Message,
    string PcNumber,
    string Action,
    string RequestedAtUtc,
    string ExpiresAtUtc);

/// <summary>
/// Compared with the local prepare request, this one adds the requester's IP and an optional list
/// of candidate IPs, which stays null unless supplied.
/// </summary>
public sealed record GuestRemotePublicPrepareRequest(
    string SessionId,
    string MemberId,
    string Password,
    string InputMode = "default",
    string RequesterIp = "",
    IReadOnlyList<string>? RequesterIpCandidates = null,
    string CapabilityToken = "");

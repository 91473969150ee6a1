/*
 * Immutable records carrying the inputs and outputs for provisioning a SmartThings OAuth app,
 * saving its credentials and starting authorization; every record except the two results gives
 * each member a default.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// Scopes and ExistingApp default to null, so callers may omit them.
/// </summary>
public sealed record SmartThingsCliProvisionRequest(
    string DisplayName = "PcCafe IoT",
    string Description = "PcCafe SmartThings IoT integration",
    string RedirectUri = "",
    string TargetUrl = "",
    List<string>? Scopes = null,
    SmartThingsOAuthAppSnapshot? ExistingApp = null);

/// <summary>
/// The first five members are required; credential and output fields default to empty strings.
/// </summary>
public sealed record SmartThingsCliProvisionResult(
    bool Success,
    string Message,
    string Command,
    string RedirectUri,
    List<string> Scopes,
    string AppId = "",
    string ClientId = "",
    string ClientSecret = "",
    string RawOutput = "",
    string SetupGuide = "");

public sealed record SmartThingsOAuthAppSaveRequest(
    string AppId = "",
    string ClientId = "",
    string ClientSecret = "",
    string RedirectUri = "",
    string Scope = "");

public sealed record SmartThingsOAuthStartRequest(string RedirectUri = "");

public sealed record SmartThingsOAuthStartResult(
    bool Success,
    string AuthorizationUrl,
    string State,
    string RedirectUri,
    string Message);

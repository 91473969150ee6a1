/*
 * Immutable records for community quick links, member password change and withdrawal, and appeal
 * submissions; they hold values and no logic.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Npgsql;

namespace ElbeDex;
/// <summary>
/// Optional text fields default to empty strings rather than null, and a link is active and opens
/// in the same tab unless set otherwise.
/// </summary>
public sealed record CommunityQuickLinkSnapshot(
    string LinkId,
    string Label,
    string Href = "",
    string BoardId = "",
    string Sort = "",
    string Icon = "",
    string Tone = "",
    bool IsActive = true,
    bool OpenInNewTab = false);

/// <summary>
/// Unlike the snapshot, optional text defaults to null, so an omitted value differs from an empty
/// one.
/// </summary>
public sealed record CommunityQuickLinkUpsertItem(
    string LinkId,
    string Label,
    string? Href = null,
    string? BoardId = null,
    string? Sort = null,
    string? Icon = null,
    string? Tone = null,
    bool IsActive = true,
    bool OpenInNewTab = false);

public sealed record CommunityQuickLinksSaveRequest(
    IReadOnlyList<CommunityQuickLinkUpsertItem> Items,
    string? ExpectedRevision = null);

/// <summary>
/// The new password arrives twice, and this record does not compare the two.
/// </summary>
public sealed record CentralMemberChangePasswordRequest(
    string CurrentPassword,
    string NewPassword,
    string NewPasswordConfirm);

public sealed record CentralMemberWithdrawRequest(string Password);

public sealed record CommunityAppealCreateRequest(
    string ReportId,
    string Body);

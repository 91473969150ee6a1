/*
 * Checks and gates recovery of a payment lock held for a wireless counter device. IsAuthenticated
 * and IsValidRequest check the caller and the request shape. BlockReason hands the order and lock
 * comparison to the single-payment policy unchanged. ShouldPruneRecoveredHold decides when an
 * inactive hold record is old enough to drop.
 */
global using System;
global using System.Collections.Generic;
global using System.Diagnostics;
global using System.Diagnostics.CodeAnalysis;
global using System.Globalization;
global using System.Linq;
global using System.Runtime.InteropServices;

namespace ElbeDex;

public sealed record WirelessCounterPaymentLockRecoveryRequest(
    string CounterDeviceId,
    string DeviceKind,
    string DeviceId,
    string OperationId,
    string ExpectedRevision,
    int ExpectedAmount,
    bool TerminalVerified,
    bool CounterVerified);

public static class WirelessCounterPaymentLockRecoveryPolicy
{
    /// <summary>
    /// True only for an inactive hold whose recovery time, or its creation time when recovery is
    /// blank, parses and is over seven days before utcNow. For example, a hold recovered 8 days ago
    /// gives true, while an unparseable stamp gives false. A time with no offset is read as UTC.
    /// </summary>
    public static bool ShouldPruneRecoveredHold(
        bool active,
        string createdAtUtc,
        string recoveredAtUtc,
        DateTime utcNow)
    {
        return !active
            && DateTimeOffset.TryParse(
                string.IsNullOrWhiteSpace(recoveredAtUtc) ? createdAtUtc : recoveredAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var recordedAt)
            && recordedAt.UtcDateTime < utcNow.AddDays(-7);
    }

    public static bool IsAuthenticated(string authKind, string counterDeviceId)
    {
        // Needs a server-token auth kind, compared case-insensitively, plus a well-formed counter
        // device id.
        return string.Equals(authKind, "server-token", StringComparison.OrdinalIgnoreCase)
            && IsDeviceId(counterDeviceId);
    }

    public static bool IsValidRequest(WirelessCounterPaymentLockRecoveryRequest request)
    {
        return IsDeviceId(request.CounterDeviceId)
            && request.DeviceKind is "app" or "counter"
            && IsDeviceId(request.DeviceId)
            && Guid.TryParse(request.OperationId, out _)
            && request.ExpectedRevision?.Length == 64
            && request.ExpectedRevision.All(Uri.IsHexDigit)
            && request.ExpectedAmount > 0
            && request.TerminalVerified
            && request.CounterVerified;
    }

    public static string? BlockReason(
        ProductOrderRecordSnapshot? order,
        bool hasAuthorization,
        bool isGroupedLocked,
        string? heldRevision,
        int heldAmount,
        string heldDeviceKind = "app")
    {
        return WirelessSinglePaymentLockRecoveryPolicy.BlockReason(
            order,
            hasAuthorization,
            isGroupedLocked,
            heldRevision,
            heldAmount,
            heldDeviceKind);
    }

    /// <summary>
    /// An id must be non-blank, at most 120 characters, and already equal to its normalized form.
    /// </summary>
    private static bool IsDeviceId(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= 120
            && value == InputSecurity.NormalizeIdentifier(value);
    }
}

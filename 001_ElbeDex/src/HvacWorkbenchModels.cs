/*
 * Defines string keys for the workbench's pages and immutable records describing issues, seats,
 * spaces and RF widgets. The code holds no logic and no shared state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ElbeDex;

namespace ElbeDex;

public static class HvacPageKeys
{
    public const string Overview = "overview";
    public const string Control = "control";
    public const string Plan = "plan";
    public const string Devices = "devices";
    public const string Rf = "rf";
    public const string Auxiliary = "auxiliary";
    public const string Environment = "environment";
    public const string Seats = "seats";
    public const string Protection = "protection";
    public const string Preview = "preview";
    /// <summary>
    /// All holds the ten keys in declaration order; a new constant is left out of it unless also
    /// added here.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Overview, Control, Plan, Devices, Rf, Auxiliary, Environment, Seats, Protection, Preview
    ];
}

/// <summary>
/// Only the first four parameters are required; Target and Args default to null, Origin to Both.
/// Equality compares Args by list reference, not contents.
/// </summary>
public sealed record HvacIssue(
    string Code,
    HvacIssueSeverity Severity,
    HvacIssueKind Kind,
    string Page,
    string? Target = null,
    IReadOnlyList<string>? Args = null,
    HvacIssueOrigin Origin = HvacIssueOrigin.Both);

/// <summary>
/// RfHasAssignedMember is nullable, so an unknown value (null) stays distinct from false.
/// </summary>
public sealed record HvacSeatInfo(
    string PcNumber,
    bool IsHidden,
    bool IsOccupied,
    double Left,
    double Top,
    double Width,
    double Height,
    string SpaceName = "",
    bool? RfHasAssignedMember = null);

public sealed record HvacSpaceInfo(string Name, double Left, double Top, double Width, double Height);

/// <summary>
/// Left and Top default to null rather than 0, and Width and Height default to 64 by 48.
/// </summary>
public sealed record HvacRfWidgetInfo(
    string WidgetId,
    string ProfileId,
    IReadOnlyList<string> SeatNumbers,
    bool SeatMappingConfigured,
    string PausedUntilUtc = "",
    double? Left = null,
    double? Top = null,
    double Width = 64,
    double Height = 48);

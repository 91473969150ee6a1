/*
 * Declares immutable records for HVAC rule layouts: indoor bands over seat and unit ranges with a
 * target temperature, a shape grouping bands with gaps and overlapping pairs, and outdoor tiles
 * placed on row and column grids.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record HvacIndoorBand(
    int Index,
    string RuleId,
    int MinSeats,
    int MaxSeats,
    int MinUnits,
    int MaxUnits,
    double TargetTemperature);

public sealed record HvacSeatRange(int MinSeats, int MaxSeats);

public sealed record HvacIndoorShape(
    HvacIndoorShapeKind Kind,
    IReadOnlyList<HvacIndoorBand> Bands,
    IReadOnlyList<HvacSeatRange> Gaps,
    IReadOnlyList<HvacRulePair> Overlaps);

public sealed record HvacRulePair(int FirstIndex, int SecondIndex);

public sealed record HvacOutdoorRow(int MinTenths, int MaxTenths);

public sealed record HvacOutdoorColumn(int MinSeats, int MaxSeats);

/// <summary>
/// A tile records a starting row and column plus spans, so one rule can cover several grid cells.
/// </summary>
public sealed record HvacOutdoorTile(
    int RuleIndex,
    string RuleId,
    int Row,
    int RowSpan,
    int Column,
    int ColumnSpan,
    bool PartlyShadowedByLegacy);

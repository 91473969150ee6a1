/*
 * Immutable records describe a map layout: overall size and scale, plus lists of seats, spaces and
 * pins, each placed as a rectangle by Left, Top, Width and Height.
 */
using System.Collections.Generic;

namespace ElbeDex;

public sealed record HvacMapPinSource(string Id, double Left, double Top);

public sealed record HvacMapSeatPlacement(HvacSeatInfo Seat, double Left, double Top, double Width, double Height);

public sealed record HvacMapSpacePlacement(HvacSpaceInfo Space, double Left, double Top, double Width, double Height);

/// <summary>
/// Adds a size and an anchor point to the Id and position that the pin source record carries alone.
/// </summary>
public sealed record HvacMapPinPlacement(string Id, double Left, double Top, double Width, double Height, double AnchorX, double AnchorY);

public sealed record HvacSeatMapLayout(
    double Width,
    double Height,
    double Scale,
    IReadOnlyList<HvacMapSeatPlacement> Seats,
    IReadOnlyList<HvacMapSpacePlacement> Spaces,
    IReadOnlyList<HvacMapPinPlacement> Pins);

/*
 * Maps seat, space and pin coordinates from a source plane onto a padded canvas. Build filters and
 * deduplicates the inputs, picks one uniform scale from their combined bounding box, and moves
 * every seat and space through the same offset and scale. Pins are then placed one at a time in Id
 * order. Each pin takes the nearest free slot around its scaled point, clear of seats and earlier
 * pins, or else drops into wrapping rows below the map.
 */
namespace ElbeDex;

public static class HvacSeatMapGeometry
{
    public const double MaximumInputCoordinate = 1_000_000.0;
    public const double MaximumCanvasExtent = 100_000.0;
    private const int SearchRadius = 12;
    public static HvacSeatMapLayout Build(
        HvacSeatContext context,
        IReadOnlyList<HvacMapPinSource> pins,
        double availableWidth,
        double minimumSeatWidth = 28,
        double padding = 24,
        double pinSize = 30,
        double gap = 4)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(pins);
        // Non-finite options fall back to their defaults and finite ones are clamped, so the pin
        // pitch is at least 1 and every size stays within a fixed range.
        padding = SafeOption(padding, 24, 0, 1024);
        pinSize = SafeOption(pinSize, 30, 1, 512);
        gap = SafeOption(gap, 4, 0, 128);
        minimumSeatWidth = SafeOption(minimumSeatWidth, 28, 1, 512);
        double width = Math.Max(SafeOption(availableWidth, 640, 64, MaximumCanvasExtent), padding * 2 + pinSize);
        var seenSeatNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seats = new List<HvacSeatInfo>();
        foreach (HvacSeatInfo seat in context.Seats ?? Array.Empty<HvacSeatInfo>())
        {
            // HashSet.Add returns false for a repeated trimmed number, compared
            // case-insensitively, so only the first visible, well-formed seat with each number is
            // kept.
            if (seat is not null && !seat.IsHidden && ValidSeatNumber(seat.PcNumber)
                && ValidRectangle(seat.Left, seat.Top, seat.Width, seat.Height)
                && seenSeatNumbers.Add(seat.PcNumber.Trim()))
            {
                seats.Add(seat);
            }
        }

        var spaces = (context.Spaces ?? Array.Empty<HvacSpaceInfo>())
            .Where(space => space is not null && ValidRectangle(space.Left, space.Top, space.Width, space.Height))
            .ToList();
        var seenPinIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var validPins = new List<HvacMapPinSource>();
        foreach (HvacMapPinSource pin in pins)
        {
            if (pin is not null && !string.IsNullOrWhiteSpace(pin.Id)
                && ValidCoordinate(pin.Left) && ValidCoordinate(pin.Top)
                && seenPinIds.Add(pin.Id.Trim()))
            {
                validPins.Add(pin);
            }
        }
        // Sorting by trimmed Id makes the layout independent of input order, and earlier pins
        // claim the nearer slots first.
        validPins.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Id.Trim(), right.Id.Trim()));
        var bounds = seats.Select(seat => new Rect(seat.Left, seat.Top, seat.Width, seat.Height))
            .Concat(spaces.Select(space => new Rect(space.Left, space.Top, space.Width, space.Height)))
            .Concat(validPins.Select(pin => new Rect(pin.Left, pin.Top, 0, 0)))
            .ToList();
        if (bounds.Count == 0)
        {
            return new HvacSeatMapLayout(width, Math.Max(160, padding * 2 + pinSize), 1,
                Array.Empty<HvacMapSeatPlacement>(), Array.Empty<HvacMapSpacePlacement>(),
                Array.Empty<HvacMapPinPlacement>());
        }

        double minX = bounds.Min(rect => rect.Left);
        double minY = bounds.Min(rect => rect.Top);
        // Taking the max with 1 avoids dividing by zero when everything sits on one point, such as
        // a lone pin.
        double sourceWidth = Math.Max(1, bounds.Max(rect => rect.Right) - minX);
        double sourceHeight = Math.Max(1, bounds.Max(rect => rect.Bottom) - minY);
        // The scale shrinks to fit the width but never enlarges. It is then raised so the
        // narrowest seat reaches minimumSeatWidth, which can overflow the width. Example: a source
        // 2000 wide at width 640 with padding 24 gives 592 / 2000 = 0.296, but a 50-wide seat
        // lifts this to 28 / 50 = 0.56.
        double scale = Math.Min(1, (width - padding * 2) / sourceWidth);
        if (seats.Count > 0)
        {
            scale = Math.Max(scale, minimumSeatWidth / seats.Min(seat => seat.Width));
        }

        double pinPitch = pinSize + gap;
        double maxPinColumns = Math.Max(1, Math.Floor(MaximumCanvasExtent / pinPitch));
        double maxPinLines = Math.Max(1, Math.Ceiling(validPins.Count / maxPinColumns));
        width = Math.Min(MaximumCanvasExtent, Math.Max(width, maxPinLines * pinPitch - gap + padding * 2));

        // A row of n pins needs n × pinPitch − gap, so the gap is added back. With the defaults at
        // width 640, (592 + 4) / 34 = 17.5, which gives 17 pins per row.
        double columns = Math.Max(1, Math.Floor((width - padding * 2 + gap) / pinPitch));
        double lines = Math.Ceiling(validPins.Count / columns);
        // Vertical room held back for the overflow rows, their top gap and the bottom padding; it
        // is zero when there are no pins.
        double reservedPinHeight = lines == 0 ? 0 : lines * pinPitch + padding + gap;
        double maxWidth = MaximumCanvasExtent - padding * 2;
        double maxMapHeight = Math.Max(1, MaximumCanvasExtent - padding * 2 - reservedPinHeight);
        // Caps the scale so the map fits within MaximumCanvasExtent across and leaves room for the
        // reserved pin rows down; this cap overrides the minimum seat width.
        scale = Math.Min(scale, Math.Min(maxWidth / sourceWidth, maxMapHeight / sourceHeight));
        double canvasWidth = Math.Max(width, sourceWidth * scale + padding * 2);
        double mapBottom = Math.Max(pinSize + padding * 2, sourceHeight * scale + padding * 2);
        var seatPlacements = seats.Select(seat => new HvacMapSeatPlacement(
            seat,
            (seat.Left - minX) * scale + padding,
            (seat.Top - minY) * scale + padding,
            seat.Width * scale,
            seat.Height * scale)).ToList();
        var spacePlacements = spaces.Select(space => new HvacMapSpacePlacement(
            space,
            (space.Left - minX) * scale + padding,
            (space.Top - minY) * scale + padding,
            space.Width * scale,
            space.Height * scale)).ToList();
        // Only seats and earlier pins block a slot, because spaces are never added here, so pins
        // may cover spaces.
        var occupied = seatPlacements.Select(seat => new Rect(seat.Left, seat.Top, seat.Width, seat.Height)).ToList();
        var pinPlacements = new List<HvacMapPinPlacement>();
        double x = padding;
        double cursorY = mapBottom + gap;
        foreach (HvacMapPinSource pin in validPins)
        {
            double targetX = (pin.Left - minX) * scale + padding;
            double targetY = (pin.Top - minY) * scale + padding;
            Rect? chosen = null;
            foreach ((int dx, int dy) in PinOffsets)
            {
                // Each candidate is the pin box centred on the target and shifted by whole
                // pitches.
                double left = targetX - pinSize / 2 + dx * pinPitch;
                double top = targetY - pinSize / 2 + dy * pinPitch;
                // A slot must lie fully inside the padded map area, so the overflow rows are never
                // chosen here.
                if (left < padding || top < padding || left + pinSize > canvasWidth - padding
                    || top + pinSize > mapBottom - padding)
                {
                    continue;
                }

                var candidate = new Rect(left, top, pinSize, pinSize);
                if (occupied.All(rect => !Intersects(candidate, rect, gap)))
                {
                    chosen = candidate;
                    break;
                }
            }

            if (chosen is null)
            {
                // Fallback slots run left to right from just below the map, wrapping when a pin
                // would cross the right padding.
                if (x + pinSize > canvasWidth - padding)
                {
                    x = padding;
                    cursorY += pinPitch;
                }
                chosen = new Rect(x, cursorY, pinSize, pinSize);
                x += pinPitch;
            }

            Rect point = chosen.Value;
            occupied.Add(point);
            // Stores both the chosen box and the scaled source point, which differ when the pin
            // was shifted or sent to the overflow rows.
            pinPlacements.Add(new HvacMapPinPlacement(pin.Id, point.Left, point.Top, pinSize, pinSize,
                (pin.Left - minX) * scale + padding, (pin.Top - minY) * scale + padding));
        }

        double height = Math.Max(mapBottom, pinPlacements.Count == 0
            ? 0
            : pinPlacements.Max(pin => pin.Top + pin.Height) + padding);
        return new HvacSeatMapLayout(canvasWidth, height, scale, seatPlacements, spacePlacements, pinPlacements);
    }

    private static bool ValidSeatNumber(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Trim() != "-";

    private static bool ValidCoordinate(double value)
        => double.IsFinite(value) && Math.Abs(value) <= MaximumInputCoordinate;

    private static bool ValidRectangle(double left, double top, double width, double height)
        => ValidCoordinate(left) && ValidCoordinate(top)
            && ValidCoordinate(width) && width > 0 && ValidCoordinate(height) && height > 0;

    /// <summary>
    /// Fallbacks are not clamped, but each default that Build passes already lies within its range.
    /// </summary>
    private static double SafeOption(double value, double fallback, double minimum, double maximum)
        => double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;

    private readonly record struct Rect(double Left, double Top, double Width, double Height)
    {
        public double Right => Left + Width;
        public double Bottom => Top + Height;
    }

    /// <summary>
    /// Boxes closer than gap count as overlapping, and boxes exactly gap apart pass. Example: with
    /// gap 4 and an occupied right edge at 100, a candidate left edge at 104 gives 104 &lt; 104,
    /// which is false, so there is no overlap.
    /// </summary>
    private static bool Intersects(Rect left, Rect right, double gap)
        => left.Left < right.Right + gap && left.Right + gap > right.Left
            && left.Top < right.Bottom + gap && left.Bottom + gap > right.Top;

    /// <summary>
    /// Gives 25 × 25 = 625 offsets, ordered by squared distance and then by y and x, so (0, 0) is
    /// tried first and the nearest free slot wins.
    /// </summary>
    private static readonly (int X, int Y)[] PinOffsets = (
        from y in Enumerable.Range(-SearchRadius, SearchRadius * 2 + 1)
        from x in Enumerable.Range(-SearchRadius, SearchRadius * 2 + 1)
        orderby x * x + y * y, y, x
        select (x, y)).ToArray();
}

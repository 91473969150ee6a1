/*
 * Defines the preparation-status records for product orders and the normalizers that bound their
 * values. Mode and state strings fold to fixed lowercase constants, with auto and green as the
 * fallbacks. Snapshot and update-request normalizers clamp every seconds value to zero through one
 * day and pass text through InputSecurity.NormalizePlainText. They hand nested category estimates,
 * and each estimate's per-state timings, to private helpers that cap how many entries are read.
 * ResolveStateForElapsedSeconds turns an elapsed time into green, yellow or red using the 8- and
 * 15-minute limits.
 */
using System.Globalization;

namespace ElbeDex;

public sealed record ProductOrderPreparationCategoryEstimateSnapshot(
    string CategoryName,
    string State,
    int AverageSeconds,
    int EstimatedMinSeconds,
    int EstimatedMaxSeconds,
    int SampleCount = 0,
    string Message = "",
    string ImageKey = "",
    IReadOnlyList<ProductOrderPreparationCategoryTimingSnapshot>? StateTimings = null);

public sealed record ProductOrderPreparationCategoryTimingSnapshot(
    string State,
    int EstimatedMinSeconds,
    int EstimatedMaxSeconds,
    string Message = "");

public sealed record ProductOrderPreparationStatusUpdateRequest(
    string Mode,
    string State = ProductOrderPreparationStates.Green,
    IReadOnlyList<ProductOrderPreparationCategoryEstimateSnapshot>? CategoryEstimates = null);

public static class ProductOrderPreparationModes
{
    public const string Auto = "auto";
    public const string Manual = "manual";

    /// <summary>
    /// Any value except "manual", compared case-insensitively, becomes auto, including null and
    /// unknown strings.
    /// </summary>
    public static string Normalize(string? mode)
    {
        return string.Equals(mode, Manual, StringComparison.OrdinalIgnoreCase)
            ? Manual
            : Auto;
    }
}

public static class ProductOrderPreparationStates
{
    public const string Green = "green";
    public const string Yellow = "yellow";
    public const string Red = "red";

    /// <summary>
    /// Only "red" and "yellow" match, case-insensitively; null and any other text become green.
    /// </summary>
    public static string Normalize(string? state)
    {
        if (string.Equals(state, Red, StringComparison.OrdinalIgnoreCase))
        {
            return Red;
        }

        return string.Equals(state, Yellow, StringComparison.OrdinalIgnoreCase)
            ? Yellow
            : Green;
    }
}

public static class ProductOrderPreparationStatusDefaults
{
    public const int GreenLimitSeconds = 8 * 60;
    public const int YellowLimitSeconds = 15 * 60;
    /// <summary>
    /// This is 86400 seconds, the upper clamp for every seconds field in snapshots, estimates and
    /// timings.
    /// </summary>
    public const int MaxPreparationSeconds = 24 * 60 * 60;
    /// <summary>
    /// Caps on how many list entries are read. The timing cap matches the three possible states.
    /// </summary>
    private const int MaxCategoryEstimateCount = 24;
    private const int MaxCategoryTimingCount = 3;
    private const int MaxMessageLength = 120;
    private const int MaxImageKeyLength = 80;

    public static ProductOrderPreparationStatusSnapshot CreateDefaultStatus()
    {
        return new ProductOrderPreparationStatusSnapshot(
            ProductOrderPreparationModes.Auto,
            ProductOrderPreparationStates.Green,
            0,
            0,
            0,
            0,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            Array.Empty<ProductOrderPreparationCategoryEstimateSnapshot>(),
            "원활",
            ProductOrderPreparationStates.Green);
    }

    /// <summary>
    /// A null status yields a fresh default. Otherwise a copy is returned with each field coerced
    /// into range, and the input is left unchanged.
    /// </summary>
    public static ProductOrderPreparationStatusSnapshot Normalize(ProductOrderPreparationStatusSnapshot? status)
    {
        if (status is null)
        {
            return CreateDefaultStatus();
        }

        var mode = ProductOrderPreparationModes.Normalize(status.Mode);
        // SavedState falls back to State when blank, so a snapshot that has never stored
        // SavedState keeps its displayed state as the saved one.
        var state = ProductOrderPreparationStates.Normalize(
            string.IsNullOrWhiteSpace(status.SavedState) ? status.State : status.SavedState);
        var displayState = ProductOrderPreparationStates.Normalize(status.State);
        string updatedAtUtc;
        if (DateTime.TryParse(
                status.UpdatedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var updatedAt))
        {
            // RoundtripKind keeps a trailing "Z" as UTC. A value without an offset parses as
            // Unspecified, which ToUniversalTime treats as local time before converting.
            updatedAtUtc = updatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }
        else
        {
            // Missing or unparseable timestamps are replaced with the current time rather than
            // rejected.
            updatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        }

        return status with
        {
            Mode = mode,
            State = displayState,
            PreparingCount = Math.Max(0, status.PreparingCount),
            OldestPreparingSeconds = Math.Clamp(status.OldestPreparingSeconds, 0, MaxPreparationSeconds),
            AveragePreparationSeconds = Math.Clamp(status.AveragePreparationSeconds, 0, MaxPreparationSeconds),
            EstimatedTotalSeconds = Math.Clamp(status.EstimatedTotalSeconds, 0, MaxPreparationSeconds),
            UpdatedAtUtc = updatedAtUtc,
            CategoryEstimates = NormalizeCategoryEstimates(status.CategoryEstimates),
            Message = InputSecurity.NormalizePlainText(status.Message, MaxMessageLength, false)!,
            SavedState = state
        };
    }

    /// <summary>
    /// With a null request this yields auto, green and null estimates.
    /// </summary>
    public static ProductOrderPreparationStatusUpdateRequest NormalizeUpdateRequest(
        ProductOrderPreparationStatusUpdateRequest? request)
    {
        var mode = ProductOrderPreparationModes.Normalize(request?.Mode);
        var state = ProductOrderPreparationStates.Normalize(request?.State);
        // A missing estimate list stays null rather than becoming empty, so callers can still tell
        // "not sent" apart from "sent empty".
        var categoryEstimates = request?.CategoryEstimates is null
            ? null
            : NormalizeCategoryEstimates(request.CategoryEstimates);
        return new ProductOrderPreparationStatusUpdateRequest(mode, state, categoryEstimates);
    }

    /// <summary>
    /// Boundaries are inclusive: 479 is green, 480 is yellow, 899 is yellow, 900 is red. Negative
    /// input is green.
    /// </summary>
    public static string ResolveStateForElapsedSeconds(int elapsedSeconds)
    {
        if (elapsedSeconds >= YellowLimitSeconds)
        {
            return ProductOrderPreparationStates.Red;
        }

        return elapsedSeconds >= GreenLimitSeconds
            ? ProductOrderPreparationStates.Yellow
            : ProductOrderPreparationStates.Green;
    }

    private static IReadOnlyList<ProductOrderPreparationCategoryEstimateSnapshot> NormalizeCategoryEstimates(
        IEnumerable<ProductOrderPreparationCategoryEstimateSnapshot>? estimates)
    {
        if (estimates is null)
        {
            return Array.Empty<ProductOrderPreparationCategoryEstimateSnapshot>();
        }

        var normalized = new List<ProductOrderPreparationCategoryEstimateSnapshot>();
        // Nulls are filtered before Take, so up to 24 non-null entries are examined. Entries
        // dropped later for a blank name still count toward those 24.
        foreach (var estimate in estimates.Where(estimate => estimate is not null).Take(MaxCategoryEstimateCount))
        {
            var minSeconds = Math.Clamp(estimate.EstimatedMinSeconds, 0, MaxPreparationSeconds);
            var maxSeconds = Math.Clamp(estimate.EstimatedMaxSeconds, 0, MaxPreparationSeconds);
            // An inverted range is collapsed upward. For example, min 600 and max 300 become 600
            // and 600.
            if (maxSeconds < minSeconds)
            {
                maxSeconds = minSeconds;
            }

            var normalizedEstimate = estimate with
            {
                CategoryName = InputSecurity.NormalizePlainText(estimate.CategoryName, MaxImageKeyLength, false)!,
                State = ProductOrderPreparationStates.Normalize(estimate.State),
                AverageSeconds = Math.Clamp(estimate.AverageSeconds, 0, MaxPreparationSeconds),
                EstimatedMinSeconds = minSeconds,
                EstimatedMaxSeconds = maxSeconds,
                SampleCount = Math.Max(0, estimate.SampleCount),
                Message = InputSecurity.NormalizePlainText(estimate.Message, MaxMessageLength, false)!,
                ImageKey = InputSecurity.NormalizePlainText(estimate.ImageKey, MaxImageKeyLength, false)!,
                StateTimings = NormalizeCategoryTimings(estimate.StateTimings)
            };

            // An estimate whose name is blank after normalization is discarded.
            if (!string.IsNullOrWhiteSpace(normalizedEstimate.CategoryName))
            {
                normalized.Add(normalizedEstimate);
            }
        }

        return normalized;
    }

    private static IReadOnlyList<ProductOrderPreparationCategoryTimingSnapshot> NormalizeCategoryTimings(
        IEnumerable<ProductOrderPreparationCategoryTimingSnapshot>? timings)
    {
        if (timings is null)
        {
            return Array.Empty<ProductOrderPreparationCategoryTimingSnapshot>();
        }

        var normalizedByState = new Dictionary<string, ProductOrderPreparationCategoryTimingSnapshot>(StringComparer.OrdinalIgnoreCase);
        // Only the first three non-null timings are read, and each one's state is normalized
        // before use as the key.
        foreach (var timing in timings.Where(timing => timing is not null).Take(MaxCategoryTimingCount))
        {
            var state = ProductOrderPreparationStates.Normalize(timing.State);
            var minSeconds = Math.Clamp(timing.EstimatedMinSeconds, 0, MaxPreparationSeconds);
            var maxSeconds = Math.Clamp(timing.EstimatedMaxSeconds, 0, MaxPreparationSeconds);
            if (maxSeconds < minSeconds)
            {
                maxSeconds = minSeconds;
            }

            // A later timing with the same normalized state overwrites an earlier one. Because
            // unknown states normalize to green, "blue" followed by "green" keeps only the second.
            normalizedByState[state] = timing with
            {
                State = state,
                EstimatedMinSeconds = minSeconds,
                EstimatedMaxSeconds = maxSeconds,
                Message = InputSecurity.NormalizePlainText(timing.Message, MaxMessageLength, false)!
            };
        }

        // The output order is always green, yellow, red, whatever order the input used, and states
        // with no timing are omitted.
        return new[]
            {
                ProductOrderPreparationStates.Green,
                ProductOrderPreparationStates.Yellow,
                ProductOrderPreparationStates.Red
            }
            .Where(normalizedByState.ContainsKey)
            .Select(state => normalizedByState[state])
            .ToList();
    }
}

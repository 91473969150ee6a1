/*
 * Stores a default monthly sales goal plus per-month overrides keyed by "yyyy-MM" text, compared
 * case-insensitively. Normalize builds a new copy that keeps only valid month keys and clamps
 * every amount to 0..1,000,000,000. WithGoalAmount edits that normalized copy, so the instance it
 * is called on is left unchanged. ResolveGoalAmount falls back to the default when a month has no
 * positive override.
 */
namespace ElbeDex;

public sealed class MonthlySalesGoalSettings
{
    public int DefaultGoalAmount { get; set; }
    public Dictionary<string, int> MonthlyOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static MonthlySalesGoalSettings CreateDefault()
    {
        return new MonthlySalesGoalSettings();
    }

    public static MonthlySalesGoalSettings Normalize(MonthlySalesGoalSettings? settings)
    {
        var value = settings ?? CreateDefault();
        var overrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in value.MonthlyOverrides ?? new Dictionary<string, int>())
        {
            // Keys are trimmed before validation, so a padded key is kept under its trimmed form;
            // if two keys trim to the same text, the later one overwrites the earlier.
            var key = (item.Key ?? string.Empty).Trim();
            if (IsValidMonthKey(key))
            {
                overrides[key] = Math.Clamp(item.Value, 0, 1_000_000_000);
            }
        }

        return new MonthlySalesGoalSettings
        {
            DefaultGoalAmount = Math.Clamp(value.DefaultGoalAmount, 0, 1_000_000_000),
            MonthlyOverrides = overrides
        };
    }

    public static bool IsValidMonthKey(string? key)
    {
        return DateTime.TryParseExact(
            (key ?? string.Empty).Trim(),
            "yyyy-MM",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out _);
    }

    public int ResolveGoalAmount(DateTime month)
    {
        var key = month.ToString("yyyy-MM");
        // An override of 0 counts as absent: with an override of 0 and a default of 500, the
        // result is 500.
        if (MonthlyOverrides != null && MonthlyOverrides.TryGetValue(key, out var amount) && amount > 0)
        {
            return amount;
        }

        return Math.Max(0, DefaultGoalAmount);
    }

    public MonthlySalesGoalSettings WithGoalAmount(DateTime month, int amount)
    {
        var normalized = Normalize(this);
        var clamped = Math.Clamp(amount, 0, 1_000_000_000);
        var key = month.ToString("yyyy-MM");
        // A zero or negative amount (for example -5, clamped to 0) removes the override, so the
        // month falls back to the default rather than storing 0.
        if (clamped <= 0)
        {
            normalized.MonthlyOverrides.Remove(key);
        }
        else
        {
            normalized.MonthlyOverrides[key] = clamped;
        }

        return normalized;
    }
}

/*
 * Decides whether a hardware inventory snapshot flagged as changed really differs in CPU, GPU or
 * RAM. Texts are compared case-insensitively after blanks and "-" are emptied and runs of
 * whitespace are collapsed. RAM summaries get extra tolerance: GB totals are parsed from the text,
 * and a summary that gives only a total matches a detailed one when the totals agree within 0.1
 * GB, or when it sits at most 1 GB below a whole-number installed total.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElbeDex;

public static class ClientHardwareInventoryComparison
{
    public static bool HasMeaningfulChange(ClientHardwareInventorySnapshot snapshot)
    {
        // Without the flag, text differences are ignored entirely.
        if (!snapshot.HasHardwareChange)
        {
            return false;
        }

        return !IsSameText(snapshot.RegisteredCpuName, snapshot.CpuName)
            || !IsSameText(snapshot.RegisteredGpuDeviceName, snapshot.GpuDeviceName)
            || !IsSameRamSummary(snapshot.RegisteredRamSummary, snapshot.RamSummary);
    }

    public static bool IsSameRamSummary(string left, string right)
    {
        var normalizedLeft = NormalizeText(left);
        var normalizedRight = NormalizeText(right);
        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // For example, "16GB" and "8GB x 2" both parse to 16, and since the left side is
        // total-only they match.
        var leftTotal = TryExtractRamTotalGb(normalizedLeft);
        var rightTotal = TryExtractRamTotalGb(normalizedRight);
        if (!leftTotal.HasValue || !rightTotal.HasValue)
        {
            return false;
        }

        var leftIsTotalOnly = IsRamTotalOnlyText(normalizedLeft);
        var rightIsTotalOnly = IsRamTotalOnlyText(normalizedRight);
        // When both sides list modules and their texts still differ, equal totals alone do not
        // make them the same.
        if (!leftIsTotalOnly && !rightIsTotalOnly)
        {
            return false;
        }

        if (Math.Abs(leftTotal.Value - rightTotal.Value) < 0.1m)
        {
            return true;
        }

        // 합계만 적힌 쪽은 사용 가능(Visible) 합계, 다른 쪽은 설치(Installed) 합계일 수 있다.
        // 예약 메모리 등으로 1GB 이하 차이가 나면 같은 장비로 보고 반복 경고를 막는다.
        return (leftIsTotalOnly && IsLegacyVisibleRamTotalEquivalent(leftTotal.Value, rightTotal.Value))
            || (rightIsTotalOnly && IsLegacyVisibleRamTotalEquivalent(rightTotal.Value, leftTotal.Value));
    }

    private static bool IsSameText(string left, string right)
    {
        return string.Equals(NormalizeText(left), NormalizeText(right), StringComparison.OrdinalIgnoreCase);
    }

    private static decimal? TryExtractRamTotalGb(string value)
    {
        var normalized = NormalizeText(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        var total = 0m;
        // Matches a capacity with a dot or comma decimal, then "GB" or "G", then an optional
        // multiplier. The lookbehind stops a match from starting in the middle of a number. "8GB x
        // 2 4G" sums to 20.
        foreach (Match match in Regex.Matches(
            normalized,
            @"(?<![\d.])(?<capacity>\d+(?:[\.,]\d+)?)\s*(?:GB|G)\b(?:\s*(?:\*|x|X|×)\s*(?<count>\d+))?",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
        {
            if (!decimal.TryParse(
                    match.Groups["capacity"].Value.Replace(',', '.'),
                    NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out var capacity)
                || capacity <= 0)
            {
                continue;
            }

            var count = 1;
            if (match.Groups["count"].Success
                && int.TryParse(
                    match.Groups["count"].Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var parsedCount))
            {
                // The clamp keeps a multiplier of 0 from erasing a module and stops huge counts
                // from inflating the total.
                count = Math.Clamp(parsedCount, 1, 128);
            }

            total += capacity * count;
        }

        // Returns null when nothing parsed to a positive size, so the caller treats the summary as
        // not comparable.
        return total > 0 ? total : null;
    }

    private static bool IsRamTotalOnlyText(string value)
    {
        // The whole text must be one capacity, optionally preceded by "RAM". "RAM 15.9GB"
        // qualifies, while "8GB x 2" does not.
        return Regex.IsMatch(
            NormalizeText(value),
            @"^(?:RAM\s*)?\d+(?:[\.,]\d+)?\s*(?:GB|G)$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    private static bool IsLegacyVisibleRamTotalEquivalent(decimal visibleTotalGb, decimal installedTotalGb)
    {
        // The installed total must be at least 4 GB and strictly larger than the visible total.
        if (visibleTotalGb <= 0 || installedTotalGb < 4 || installedTotalGb <= visibleTotalGb)
        {
            return false;
        }

        // For example, visible 15.2 with installed 16 gives 16 as a whole number and a 0.8 gap,
        // which is true. Visible 14.8 leaves a 1.2 gap, which is false.
        var roundedInstalled = decimal.Round(installedTotalGb, 0, MidpointRounding.AwayFromZero);
        return Math.Abs(installedTotalGb - roundedInstalled) < 0.1m
            && installedTotalGb - visibleTotalGb <= 1.0m;
    }

    private static string NormalizeText(string value)
    {
        var text = InputSecurity.NormalizePlainText(value, 160, false).Trim();
        // A lone dash is treated like a blank, so a placeholder equals an empty value.
        if (string.IsNullOrWhiteSpace(text) || text == "-")
        {
            return string.Empty;
        }

        // Collapsing whitespace makes "8GB  x 2" equal "8GB x 2".
        return Regex.Replace(text, @"\s+", " ").Trim();
    }
}

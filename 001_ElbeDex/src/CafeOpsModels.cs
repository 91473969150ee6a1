/*
 * Defines immutable snapshot records for kiosk board posts and rental equipment, plus constant
 * helpers that reduce free-form period and category text to a fixed set of keys. Each display
 * method calls Normalize first, so null, blank or unknown input falls back to the default key
 * (once, peripheral) instead of failing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record KioskBoardPostSnapshot(
    string PostId,
    string CategoryId,
    string Title,
    string Badge,
    string Detail,
    string PublishedDate,
    int SortOrder,
    bool IsVisible,
    bool IsHighlighted)
{
    /// <summary>
    /// Read and written under the JSON name "summary", and left out on write when null.
    /// </summary>
    [JsonPropertyName("summary")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacySummary { get; init; }
}

public sealed record KioskEquipmentRentalSnapshot(
    string EquipmentId,
    string Name,
    string Description,
    string ImagePath,
    string ImageFileName,
    string ImageBase64,
    string ContentType,
    int DepositAmount,
    int RentalFeeAmount,
    int SortOrder,
    bool IsVisible)
{
    /// <summary>
    /// These defaults apply when a JSON payload or initializer omits the value, giving stock 1, a
    /// once period and the peripheral category.
    /// </summary>
    public int StockQuantity { get; init; } = 1;
    public string RentalPeriodKind { get; init; } = KioskEquipmentRentalPeriods.Once;
    public string CategoryId { get; init; } = KioskEquipmentCategories.Peripheral;
}

public static class KioskEquipmentRentalPeriods
{
    public const string Once = "once";
    public const string Hourly = "hourly";
    public const string Daily = "daily";

    public static string Normalize(string? value)
    {
        // Null, padded or mixed-case input is folded first, so " Hour " becomes "hour" and maps to
        // Hourly.
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            Hourly or "hour" => Hourly,
            Daily or "day" => Daily,
            _ => Once
        };
    }

    public static string GetDisplayName(string? value)
    {
        return Normalize(value) switch
        {
            Hourly => "시간당",
            Daily => "하루",
            _ => "1회"
        };
    }

    public static string FormatFee(string? value, int amount)
    {
        // N0 groups digits with no decimals in the current culture, so 3000 with "day" gives the
        // daily label then 3,000원. Zero or negative amounts give the free label.
        return amount > 0
            ? $"{GetDisplayName(value)} {amount:N0}원"
            : "무료";
    }
}

public static class KioskEquipmentCategories
{
    public const string Peripheral = "peripheral";
    public const string Audio = "audio";
    public const string Controller = "controller";
    public const string Cable = "cable";
    public const string Comfort = "comfort";
    public const string Etc = "etc";

    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            Audio => Audio,
            Controller => Controller,
            Cable => Cable,
            Comfort => Comfort,
            Etc => Etc,
            _ => Peripheral
        };
    }

    public static string GetDisplayName(string? value)
    {
        return Normalize(value) switch
        {
            Audio => "음향",
            Controller => "컨트롤러",
            Cable => "케이블·충전",
            Comfort => "편의용품",
            Etc => "기타",
            _ => "주변기기"
        };
    }

    /// <summary>
    /// Holds every key that Normalize can return, with the default Peripheral first.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Peripheral,
        Audio,
        Controller,
        Cable,
        Comfort,
        Etc
    ];
}

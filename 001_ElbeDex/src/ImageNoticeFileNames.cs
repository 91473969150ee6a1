/*
 * Checks and builds image notice file names: eight digits, a dash, 32 lowercase hex digits, then
 * .jpg or .png; only valid names map to a content type.
 */
using System;
using System.Text.RegularExpressions;

namespace ElbeDex;

/// <summary>含副檔名檔名的合法格式、Content-Type 與建立規則。</summary>
public static partial class ImageNoticeFileNames
{
    [GeneratedRegex(@"\A\d{8}-[0-9a-f]{32}\.(jpg|png)\z", RegexOptions.CultureInvariant)]
    private static partial Regex ValidPattern();

    public static bool IsValid(string? fileName) =>
        !string.IsNullOrEmpty(fileName) && fileName.Length <= 64 && ValidPattern().IsMatch(fileName);

    /// <summary>
    /// Invalid names give an empty string; a valid name not ending in .png must end in .jpg, hence
    /// image/jpeg.
    /// </summary>
    public static string ContentTypeFor(string? fileName) => !IsValid(fileName) ? string.Empty
        : fileName!.EndsWith(".png", StringComparison.Ordinal) ? "image/png" : "image/jpeg";

    public static string Create(DateTime utcNow, bool png) =>
        utcNow.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + (png ? ".png" : ".jpg");
}

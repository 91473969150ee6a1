/*
 * Holds the client's login-image contract: content-type-to-extension mapping, plus cleanup and
 * checks for the list of image or HTML screens shown after login. ClientLoginImageDefaults turns a
 * content type into one of its known extensions, and post-login image entries use it for their
 * content types. NormalizeImages repairs each entry, drops empty ones, sorts them and renumbers
 * them from 1. TryValidate enforces count, duration and HTML size limits. PreserveLegacyHtml
 * carries HTML entries over from existing settings into incoming settings whose design version is
 * below 1.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

public static class ClientLoginImageDefaults
{
    /// <summary>
    /// 12 × 1024 × 1024 = 12,582,912 bytes.
    /// </summary>
    public const int MaxImageBytes = 12 * 1024 * 1024;

    /// <summary>
    /// Keys match case-insensitively, and both "image/jpeg" and "image/jpg" map to ".jpg".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ExtensionByContentType =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["image/png"] = ".png",
            ["image/jpeg"] = ".jpg",
            ["image/jpg"] = ".jpg",
            ["image/bmp"] = ".bmp",
            ["image/webp"] = ".webp",
        };

    public static string NormalizeContentType(string? contentType, string? fileName)
    {
        return InputSecurity.NormalizeImageContentType(contentType, fileName, true);
    }

    public static string GetExtension(string? contentType, string? fileName = null)
    {
        var normalized = NormalizeContentType(contentType, fileName);
        // Any type missing from the map falls back to ".png".
        return ExtensionByContentType.TryGetValue(normalized, out var extension)
            ? extension
            : ".png";
    }

    public static bool IsSupportedContentType(string? contentType)
    {
        var normalized = NormalizeContentType(contentType, string.Empty);
        return ExtensionByContentType.ContainsKey(normalized);
    }
}

public sealed record ClientLoginImageMetadataSnapshot(
    string AssetId,
    string? FileName,
    string ContentType,
    long ContentLength,
    string ContentHash,
    string? UpdatedAtUtc,
    string? DownloadPath);

public sealed record ClientLoginImageDownloadResult(
    string AssetId,
    string? FileName,
    string ContentType,
    string ContentHash,
    string LocalPath,
    bool Downloaded);

/// <summary>
/// Kind is "image" or "html". After NormalizeImages, DisplayOrder runs 1..n in list order.
/// </summary>
public sealed record ClientPostLoginImageSnapshot(
    string FileName,
    string UpdatedAt,
    string AssetId,
    string ContentHash,
    string ContentType,
    int DisplayOrder = 0,
    int DurationSeconds = 0,
    string Kind = "image",
    string Html = "");

public static class ClientPostLoginImageSettings
{
    public const int MaxImageCount = 50;

    public static ClientOperationSettingsSnapshot PreserveLegacyHtml(ClientOperationSettingsSnapshot existing, ClientOperationSettingsSnapshot incoming)
    {
        // A null existing list counts as having no HTML entries, because `!= true` also covers a
        // null result.
        if (incoming.PostLoginScreenDesignVersion >= 1 || existing.PostLoginImages?.Any(image => image.Kind == "html") != true)
        {
            return incoming;
        }

        // Incoming HTML entries are discarded. The existing ones are reinserted in ascending
        // DisplayOrder at position DisplayOrder−1, clamped to the list bounds. With A,B and an
        // HTML entry at order 2, the list becomes A,H,B. Order 9 appends it at the end.
        var images = (incoming.PostLoginImages ?? [])
            .Where(image => image.Kind != "html")
            .ToList();
        foreach (var htmlImage in existing.PostLoginImages.Where(image => image.Kind == "html").OrderBy(image => image.DisplayOrder))
        {
            var index = Math.Clamp(htmlImage.DisplayOrder - 1, 0, images.Count);
            images.Insert(index, htmlImage);
        }
        // Renumbers every entry 1..n and keeps the existing design version instead of the incoming
        // one.
        return incoming with
        {
            PostLoginImages = images.Select((image, index) => image with { DisplayOrder = index + 1 }).ToList(),
            PostLoginScreenDesignVersion = existing.PostLoginScreenDesignVersion,
        };
    }

    public static bool TryValidate(IEnumerable<ClientPostLoginImageSnapshot>? images, out string error)
    {
        error = "";
        var list = images?.ToList() ?? [];
        // A null entry fails here, so the Html sum below never sees one. Limits are at most 50
        // entries, duration 0–300 seconds, non-null Html up to 250,000 characters, and non-blank
        // Html for "html" entries.
        if (list.Count > MaxImageCount || list.Any(image => image is null
            || image.Kind is not ("html" or "image")
            || image.DurationSeconds is < 0 or > 300
            || image.Html is null
            || image.Html.Length > 250_000
            || (image.Kind == "html" && string.IsNullOrWhiteSpace(image.Html))))
        {
            error = "로그인 후 화면은 50개, 표시 시간은 0~300초, HTML은 비어 있지 않은 250,000자 이내로 설정해 주세요.";
            return false;
        }
        // The combined Html limit is 1,000,000 characters, so five entries of 250,000 each already
        // fail.
        if (list.Sum(image => (long)image.Html.Length) > 1_000_000)
        {
            error = "로그인 후 화면의 전체 HTML은 1,000,000자 이내로 등록해 주세요.";
            return false;
        }
        return true;
    }

    public static List<ClientPostLoginImageSnapshot> NormalizeImages(IEnumerable<ClientPostLoginImageSnapshot>? images)
    {
        if (images is null)
        {
            return [];
        }
        // Entries are normalized using their input index, then entries without Html or AssetId are
        // dropped. They are sorted by DisplayOrder, with ties keeping input order, cut to 50, and
        // renumbered from 1.
        return images.Select((image, index) => NormalizeImage(image, index))
            .Where(image => image.Kind == "html"
                ? !string.IsNullOrWhiteSpace(image.Html)
                : !string.IsNullOrWhiteSpace(image.AssetId))
            .OrderBy(image => image.DisplayOrder <= 0 ? int.MaxValue : image.DisplayOrder)
            .Take(MaxImageCount)
            .Select((image, index) => image with { DisplayOrder = index + 1 })
            .ToList();
    }

    private static ClientPostLoginImageSnapshot NormalizeImage(ClientPostLoginImageSnapshot image, int fallbackOrder)
    {
        if (image is null)
        {
            // A null entry becomes an image with an empty AssetId, which NormalizeImages then
            // filters out.
            return new ClientPostLoginImageSnapshot("", "", "", "", "", fallbackOrder + 1);
        }
        // HTML entries keep their markup but have asset fields cleared and ContentType set to
        // "text/html".
        if (image.Kind == "html")
        {
            return image with
            {
                FileName = InputSecurity.NormalizePlainText(image.FileName, 100, false),
                AssetId = "",
                ContentHash = "",
                ContentType = "text/html",
                Html = image.Html ?? "",
                DisplayOrder = image.DisplayOrder <= 0 ? fallbackOrder + 1 : image.DisplayOrder,
                DurationSeconds = Math.Clamp(image.DurationSeconds, 0, 300),
            };
        }
        // Any Kind other than "html" ends up as "image" with Html reset to empty. A duration of 0
        // or less becomes 0, and larger values clamp to 1–300, so 500 becomes 300.
        var fileName = InputSecurity.NormalizeFileName(image.FileName, "post-login-image.png", 140);
        var contentType = ClientLoginImageDefaults.NormalizeContentType(image.ContentType, fileName);
        return new ClientPostLoginImageSnapshot(
            fileName,
            InputSecurity.NormalizePlainText(image.UpdatedAt, 80, false),
            InputSecurity.NormalizeIdentifier(image.AssetId, 120, ""),
            InputSecurity.NormalizeIdentifier(image.ContentHash, 160, ""),
            contentType,
            image.DisplayOrder <= 0 ? fallbackOrder + 1 : image.DisplayOrder,
            image.DurationSeconds <= 0 ? 0 : Math.Clamp(image.DurationSeconds, 1, 300),
            "image");
    }
}

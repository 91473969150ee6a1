/*
 * Builds the kiosk board's built-in categories, posts and rental equipment, and turns any stored
 * board snapshot into a bounded, deduplicated, ordered one. Normalize runs each list through a
 * per-item helper that trims, truncates and fills blanks. It then drops entries with blank names
 * or titles, keeps the first entry per identifier compared without case, and sorts. Lists that are
 * missing fall back to the CreateDefault content. KioskBoardPlacement calls Normalize and splits
 * the visible posts into home, poster and ticker groups. CreateDefault stamps fresh GUID post ids
 * and today's date on each call, so its post ids differ from call to call.
 */
using System.IO;
namespace ElbeDex;

public static class KioskBoardDefaults
{
    public const int EquipmentImageTargetWidth = 1024;
    public const int EquipmentImageTargetHeight = 1024;

    public const string AllCategoryId = "all";
    public static KioskBoardSnapshot CreateDefault()
    {
        // Sort orders step by 10 (10 to 40), leaving room to place a category between two others.
        // The etc category has no default post.
        var eventCategory = new KioskBoardCategorySnapshot("event", "이벤트", 10, "#2678F2", true);
        var guideCategory = new KioskBoardCategorySnapshot("guide", "안내", 20, "#22C55E", true);
        var inspectionCategory = new KioskBoardCategorySnapshot("inspection", "점검", 30, "#F59E0B", true);
        var etcCategory = new KioskBoardCategorySnapshot("etc", "기타", 40, "#8B5CF6", true);
        // Dates are formatted with the invariant culture so the text stays yyyy.MM.dd on any
        // locale. In that form, sorting the text also sorts by date, which Normalize relies on
        // when it orders posts with equal SortOrder newest first.
        var posts = new[]{new KioskBoardPostSnapshot(
Guid.NewGuid().ToString("N"), eventCategory.CategoryId, "주말 프리미엄 시간 2시간 무료 이벤트!", "이벤트", "카운터에서 이벤트 조건을 확인해 주세요.", DateTime.Today.ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture), 10, true, IsHighlighted: true),
new KioskBoardPostSnapshot(Guid.NewGuid().ToString("N"), guideCategory.CategoryId, "음식물 반입 및 흡연 관련 이용 규정 안내", "안내", "흡연은 지정된 장소를 이용해 주세요.", DateTime.Today.AddDays(-1).ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture), 20, true, false),
new KioskBoardPostSnapshot(Guid.NewGuid().ToString("N"), inspectionCategory.CategoryId, "정기 점검 안내", "점검", "점검 시간에는 카운터로 문의해 주세요.", DateTime.Today.AddDays(-2).ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture), 30, true, false)};
        return new KioskBoardSnapshot(new[] { eventCategory, guideCategory, inspectionCategory, etcCategory }, posts, CreateDefaultEquipmentRentals()) { EquipmentRentalEnabled = true };
    }
    public static IReadOnlyList<KioskEquipmentRentalSnapshot> CreateDefaultEquipmentRentals()
    {
        return
        [
            CreateDefaultEquipmentRental("gaming-headset", "게이밍 헤드셋", "음성채팅과 게임 플레이에 적합한 게이밍 헤드셋", 10000, 2000, 10, 4, "once", "audio"),
            CreateDefaultEquipmentRental("mechanical-keyboard", "기계식 키보드", "빠른 입력감의 RGB 기계식 키보드", 10000, 2000, 20, 3, "once", "peripheral"),
            CreateDefaultEquipmentRental("gaming-mouse", "게이밍 마우스", "정밀한 포인팅을 지원하는 게이밍 마우스", 5000, 1000, 30, 5, "once", "peripheral"),
            CreateDefaultEquipmentRental("gamepad", "게임패드", "콘솔 게임과 액션 게임에 편한 게임패드", 5000, 1000, 40, 2, "once", "controller"),
            CreateDefaultEquipmentRental("mousepad", "장패드", "넓은 마우스 이동 공간을 제공하는 장패드", 3000, 500, 50, 4, "once", "comfort"),
            CreateDefaultEquipmentRental("charging-cable", "충전 케이블", "휴대폰과 주변기기 충전에 사용하는 케이블", 2000, 500, 60, 6, "once", "cable")
        ];
    }
    public static KioskBoardSnapshot Normalize(KioskBoardSnapshot? snapshot)
    {
        var fallback = CreateDefault();
        // Snapshot categories are used when present, otherwise the defaults. The fallback sort
        // order comes from the position among non-null entries, so the second non-null category
        // with SortOrder 0 gets 20. GroupBy keeps the first category per id in input order, before
        // sorting.
        var categories = (snapshot?.Categories ?? fallback.Categories ?? [])
            .Where(static category => category is not null)
            .Select(static (category, index) => NormalizeCategory(category, (index + 1) * 10))
            .Where(static category => !string.IsNullOrWhiteSpace(category.Name))
            .GroupBy(static category => category.CategoryId, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderBy(static category => category.SortOrder)
            .ThenBy(static category => category.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Reached when the snapshot gives an empty list or every category has a blank name. The
        // default categories skip the name and duplicate filters.
        if (categories.Count == 0)
        {
            categories = (fallback.Categories ?? [])
                .Select(static (category, index) => NormalizeCategory(category, (index + 1) * 10))
                .ToList();
        }
        var categoryIds = categories.Select(static category => category.CategoryId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With the default categories this is "event", the first after sorting by SortOrder 10.
        var fallbackCategoryId = categories.FirstOrDefault()?.CategoryId ?? "guide";
        // Posts pointing to an unknown category are moved to fallbackCategoryId inside
        // NormalizePost. Posts sort by SortOrder and then, within a tie, by PublishedDate text,
        // descending.
        var posts = (snapshot?.Posts ?? fallback.Posts ?? [])
            .Where(static post => post is not null)
            .Select((post, index) => NormalizePost(post, categoryIds, fallbackCategoryId, (index + 1) * 10))
            .Where(static post => !string.IsNullOrWhiteSpace(post.Title))
            .GroupBy(static post => post.PostId, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderBy(static post => post.SortOrder)
            .ThenByDescending(static post => post.PublishedDate)
            .ToList();
        // Amounts, stock and text are bounded per item in NormalizeEquipmentRental before
        // duplicate ids are dropped.
        var equipmentRentals = (snapshot?.EquipmentRentals ?? fallback.EquipmentRentals ?? [])
            .Where(static equipment => equipment is not null)
            .Select((equipment, index) => NormalizeEquipmentRental(equipment, (index + 1) * 10))
            .Where(static equipment => !string.IsNullOrWhiteSpace(equipment.Name))
            .GroupBy(static equipment => equipment.EquipmentId, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderBy(static equipment => equipment.SortOrder)
            .ThenBy(static equipment => equipment.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A null snapshot, or one without the flag, leaves rental enabled.
        return new KioskBoardSnapshot(categories, posts, equipmentRentals) { EquipmentRentalEnabled = snapshot?.EquipmentRentalEnabled ?? true };
    }
    public static bool IsEquipmentRentalEnabled(KioskBoardSnapshot? snapshot)
    {
        return snapshot?.EquipmentRentalEnabled ?? true;
    }

    private static KioskEquipmentRentalSnapshot CreateDefaultEquipmentRental(string equipmentId, string name, string description, int depositAmount, int rentalFeeAmount, int sortOrder, int stockQuantity, string rentalPeriodKind, string categoryId)
    {
        var imagePath = ResolveDefaultEquipmentImagePath(equipmentId);
        return new KioskEquipmentRentalSnapshot(
            equipmentId,
            name,
            description,
            imagePath,
            string.IsNullOrWhiteSpace(imagePath) ? string.Empty : Path.GetFileName(imagePath),
            string.Empty,
            "image/png",
            depositAmount,
            rentalFeeAmount,
            sortOrder,
            true)
        {
            StockQuantity = stockQuantity,
            RentalPeriodKind = rentalPeriodKind,
            CategoryId = categoryId
        };
    }
    private static KioskBoardCategorySnapshot NormalizeCategory(KioskBoardCategorySnapshot category, int fallbackSortOrder)
    {
        var id = NormalizeId(category.CategoryId, "category");
        var name = NormalizeText(category.Name, 40);
        var color = NormalizeColor(category.AccentColor, "#2678F2");
        // A SortOrder of 0 or below is replaced by the position-based value, e.g. -5 at the first
        // position becomes 10.
        var sortOrder = category.SortOrder <= 0 ? fallbackSortOrder : category.SortOrder;
        return category with { CategoryId = id, Name = name, AccentColor = color, SortOrder = sortOrder };
    }
    private static KioskBoardPostSnapshot NormalizePost(KioskBoardPostSnapshot post, HashSet<string> categoryIds, string fallbackCategoryId, int fallbackSortOrder)
    {
        // A blank id comes back as "<fallback>-<guid>", which is never in categoryIds, so the next
        // line resets it to the plain fallback. Matching ignores case, so "EVENT" passes against
        // "event" and keeps its own casing.
        var categoryId = NormalizeId(post.CategoryId, fallbackCategoryId);
        if (!categoryIds.Contains(categoryId)) categoryId = fallbackCategoryId;
        // Detail falls back to LegacySummary only when Detail is blank.
        var richDetail = post.Detail ?? string.Empty;
        if (string.IsNullOrWhiteSpace(richDetail) && !string.IsNullOrWhiteSpace(post.LegacySummary))
        {
            richDetail = post.LegacySummary;
        }

        // LegacySummary is cleared because its text has already been folded into Detail when
        // needed.
        return post with
        {
            LegacySummary = null,
            PostId = NormalizeId(post.PostId, "post"),
            CategoryId = categoryId,
            Title = NormalizeText(post.Title, 90),
            Badge = NormalizeText(post.Badge, 18),
            Detail = InputSecurity.NormalizeRichTextPayload(richDetail, InputSecurity.MaxReviewBodyLength),
            PublishedDate = NormalizeText(post.PublishedDate, 20),
            SortOrder = post.SortOrder <= 0 ? fallbackSortOrder : post.SortOrder
        };
    }
    private static KioskEquipmentRentalSnapshot NormalizeEquipmentRental(KioskEquipmentRentalSnapshot equipment, int fallbackSortOrder)
    {
        // The content type is worked out from the incoming ContentType and the untrimmed file
        // name.
        var contentType = InputSecurity.NormalizeImageContentType(equipment.ContentType, equipment.ImageFileName);
        var imagePath = NormalizePathText(equipment.ImagePath, 600);
        var imageFileName = NormalizeText(equipment.ImageFileName, 160);
        // A default image path is filled in only when there is neither a path nor inline image
        // data. It is looked up with the raw EquipmentId, before that id is normalized.
        if (string.IsNullOrWhiteSpace(imagePath) && string.IsNullOrWhiteSpace(equipment.ImageBase64))
        {
            imagePath = ResolveDefaultEquipmentImagePath(equipment.EquipmentId);
            if (!string.IsNullOrWhiteSpace(imagePath) && string.IsNullOrWhiteSpace(imageFileName))
            {
                imageFileName = Path.GetFileName(imagePath);
            }
        }

        // Deposit and fee are held to 0 through 10,000,000 and stock to 0 through 9999. An empty
        // content type becomes image/png.
        return equipment with
        {
            EquipmentId = NormalizeId(equipment.EquipmentId, "equipment"),
            Name = NormalizeText(equipment.Name, 60),
            Description = NormalizeText(equipment.Description, 140),
            ImagePath = imagePath,
            ImageFileName = imageFileName,
            ImageBase64 = equipment.ImageBase64 ?? string.Empty,
            ContentType = string.IsNullOrWhiteSpace(contentType) ? "image/png" : contentType,
            DepositAmount = Math.Clamp(equipment.DepositAmount, 0, 10000000),
            RentalFeeAmount = Math.Clamp(equipment.RentalFeeAmount, 0, 10000000),
            SortOrder = equipment.SortOrder <= 0 ? fallbackSortOrder : equipment.SortOrder,
            StockQuantity = Math.Clamp(equipment.StockQuantity, 0, 9999),
            RentalPeriodKind = KioskEquipmentRentalPeriods.Normalize(equipment.RentalPeriodKind),
            CategoryId = KioskEquipmentCategories.Normalize(equipment.CategoryId)
        };
    }

    public static string ResolveDefaultEquipmentImagePath(string? equipmentId)
    {
        // Matching trims and ignores case, so " Gamepad " finds the gamepad image.
        var key = (equipmentId ?? string.Empty).Trim().ToLowerInvariant();
        var resource = key switch
        {
            "gaming-headset" => "gaming-headset-transparent.png",
            "mechanical-keyboard" => "mechanical-keyboard-transparent.png",
            "gaming-mouse" => "gaming-mouse-transparent.png",
            "gamepad" => "gamepad-transparent.png",
            "mousepad" => "mousepad-transparent.png",
            "charging-cable" => "charging-cable-transparent.png",
            _ => null
        };
        // An unknown id yields an empty string, not a path. The known ids resolve under
        // Assets/equipment-rental in the application base directory; whether the file exists is
        // not checked.
        return string.IsNullOrWhiteSpace(resource)
            ? string.Empty
            : Path.Combine(AppContext.BaseDirectory, "Assets", "equipment-rental", resource);
    }
    private static string NormalizeId(string? value, string fallbackPrefix)
    {
        var text = (value ?? string.Empty).Trim();
        // A blank value gets a new unique id such as "post-" plus 32 hex digits. Other values are
        // trimmed and cut to 64 characters.
        return string.IsNullOrWhiteSpace(text) ? $"{fallbackPrefix}-{Guid.NewGuid():N}" : text[..Math.Min(text.Length, 64)];
    }
    private static string NormalizeText(string? value, int maxLength)
    {
        // Line breaks become spaces, so "a\r\nb" turns into "a  b" with two spaces. The text is
        // trimmed again after cutting so no trailing space remains at the limit.
        var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length <= maxLength ? text : text[..maxLength].Trim();
    }
    private static string NormalizePathText(string? value, int maxLength)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length <= maxLength ? text : text[..maxLength].Trim();
    }
    private static string NormalizeColor(string? value, string fallback)
    {
        var text = (value ?? string.Empty).Trim();
        // Only # followed by exactly six hex digits is accepted, uppercased, e.g. "#2678f2"
        // becomes "#2678F2". Short forms such as "#abc" get the fallback.
        return text.Length == 7 && text[0] == '#' && text.Skip(1).All(Uri.IsHexDigit) ? text.ToUpperInvariant() : fallback;
    }
}

/// <summary>
/// Visible holds every visible post. Home holds the first four of those, Posters the highlighted or
/// notice/event ones, and Ticker up to eight of the rest.
/// </summary>
public sealed record KioskBoardPlacement(
    IReadOnlyList<KioskBoardPostSnapshot> Visible,
    IReadOnlyList<KioskBoardPostSnapshot> Home,
    IReadOnlyList<KioskBoardPostSnapshot> Posters,
    IReadOnlyList<KioskBoardPostSnapshot> Ticker)
{
    /// <summary>
    /// True only when the normalized board has no visible post. A null board gets the default
    /// posts, which are visible, so this is false.
    /// </summary>
    public bool UsesDefaultNotices => Visible.Count == 0;

    /// <summary>
    /// Normalize already orders posts. The stable OrderBy here keeps its newest-first order among
    /// posts with equal SortOrder.
    /// </summary>
    public static KioskBoardPlacement Calculate(KioskBoardSnapshot? board)
    {
        var visible = (KioskBoardDefaults.Normalize(board).Posts ?? [])
            .Where(static p => p.IsVisible)
            .OrderBy(static p => p.SortOrder)
            .ToArray();
        // Posters and Ticker never share a post. Home may overlap both, since it takes the first
        // four visible posts regardless of kind.
        var posters = visible.Where(IsPoster).ToArray();
        return new(
            visible,
            visible.Take(4).ToArray(),
            posters,
            visible.Where(static p => !IsPoster(p)).Take(8).ToArray());
    }

    /// <summary>
    /// Badges are compared exactly after Normalize has trimmed them.
    /// </summary>
    private static bool IsPoster(KioskBoardPostSnapshot post)
        => post.IsHighlighted || post.Badge == "공지" || post.Badge == "이벤트";
}

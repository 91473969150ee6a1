/*
 * Maps product menu categories to a fixed set of menu-board icons, and builds the layout keys that
 * identify category menus. An icon key is cleaned and kept only if it is in the built-in list.
 * ResolveIconKey prefers a valid requested key; otherwise it picks one from words in the menu key
 * or the Korean category name, tested in a fixed order and ending at meal. ProductMenuLayoutKeys
 * builds keys as the category prefix plus the name, passed through
 * InputSecurity.NormalizeIdentifier. CreateCategoryKeyResolver counts the catalog's names first,
 * so names whose normalized keys collide keep the raw prefixed name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDex;

public sealed record ProductMenuIconDefinition(string Key, string DisplayName);

public static class ProductMenuIconCatalog
{
    /// <summary>
    /// This key is also the image GetIconAssetPath falls back to for unknown keys.
    /// </summary>
    public const string DefaultIconKey = "recommended";

    private const string AssetPathPrefix = "/Assets/MenuIcons/MenuBoard/";

    /// <summary>
    /// Order matters: GetDisplayName falls back to the first entry, so unknown keys show the
    /// recommended name while it stays first.
    /// </summary>
    private static readonly IReadOnlyList<ProductMenuIconDefinition> DefaultIcons =
    [
        new("recommended", "추천/베스트"),
        new("all", "전체상품"),
        new("set", "세트메뉴"),
        new("meal", "식사"),
        new("snack", "간식"),
        new("drink", "음료"),
        new("coffee", "커피"),
        new("ramen", "라면"),
        new("burger", "버거"),
        new("pizza", "피자"),
        new("fries", "감자튀김"),
        new("hotdog", "핫도그"),
        new("rice", "밥"),
        new("noodle", "면/파스타"),
        new("dessert", "케이크"),
        new("icecream", "아이스크림"),
        new("sandwich", "샌드위치"),
        new("cookie", "쿠키"),
        new("croissant", "빵"),
        new("water", "물"),
        new("energy", "에너지드링크"),
        new("tea", "차"),
        new("juice", "주스"),
        new("premium", "프리미엄")
    ];

    /// <summary>
    /// Built once from DefaultIcons and compared without case, so adding an entry to the list is
    /// enough for NormalizeIconKey to accept it.
    /// </summary>
    private static readonly HashSet<string> KnownIconKeys =
        DefaultIcons.Select(icon => icon.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the shared read-only list itself on every call.
    /// </summary>
    public static IReadOnlyList<ProductMenuIconDefinition> CreateDefaults() => DefaultIcons;

    public static string NormalizeIconKey(string iconKey)
    {
        // Trims, lowercases and removes every character other than letters, digits, '-' and '_',
        // so " Coffee! " becomes "coffee". A result not in the known set becomes empty rather than
        // an error, which callers treat as no requested key.
        var normalized = new string((iconKey ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .ToArray());
        return KnownIconKeys.Contains(normalized) ? normalized : string.Empty;
    }

    /// <summary>
    /// A valid requested key always wins. Otherwise the menu keys best and all are tried, then
    /// substring tests on the trimmed category name run in a fixed order, and the first match
    /// decides.
    /// </summary>
    public static string ResolveIconKey(string menuKey, string categoryName, string requestedIconKey = null)
    {
        var requested = NormalizeIconKey(requestedIconKey);
        if (!string.IsNullOrWhiteSpace(requested))
        {
            return requested;
        }

        var key = (menuKey ?? string.Empty).Trim();
        var category = (categoryName ?? string.Empty).Trim();
        // This rule runs before all the category-word tests, so a name containing both 추천 and 세트
        // resolves to the default icon, not set.
        if (string.Equals(key, "best", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("추천", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("베스트", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultIconKey;
        }

        if (string.Equals(key, "all", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("전체", StringComparison.OrdinalIgnoreCase))
        {
            return "all";
        }
        // Later tests only run when every earlier word is absent, so moving a line changes which
        // icon overlapping names get.
        if (category.Contains("세트", StringComparison.OrdinalIgnoreCase)) return "set";
        if (category.Contains("커피", StringComparison.OrdinalIgnoreCase)) return "coffee";
        // Checked before the 면 test further down, so a name with 라면 gets ramen and never reaches
        // noodle.
        if (category.Contains("라면", StringComparison.OrdinalIgnoreCase)) return "ramen";
        if (category.Contains("버거", StringComparison.OrdinalIgnoreCase)) return "burger";
        if (category.Contains("피자", StringComparison.OrdinalIgnoreCase)) return "pizza";
        if (category.Contains("튀김", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("감자", StringComparison.OrdinalIgnoreCase)) return "fries";
        if (category.Contains("핫도그", StringComparison.OrdinalIgnoreCase)) return "hotdog";
        // Juice is tested before drink, so a name with both 주스 and 음료 gets juice.
        if (category.Contains("주스", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("에이드", StringComparison.OrdinalIgnoreCase)) return "juice";
        if (category.Contains("음료", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("콜라", StringComparison.OrdinalIgnoreCase)) return "drink";
        if (category.Contains("아이스", StringComparison.OrdinalIgnoreCase)) return "icecream";
        if (category.Contains("디저트", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("케이크", StringComparison.OrdinalIgnoreCase)) return "dessert";
        if (category.Contains("샌드", StringComparison.OrdinalIgnoreCase)) return "sandwich";
        if (category.Contains("쿠키", StringComparison.OrdinalIgnoreCase)) return "cookie";
        if (category.Contains("빵", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("크루", StringComparison.OrdinalIgnoreCase)) return "croissant";
        if (category.Contains("밥", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("덮밥", StringComparison.OrdinalIgnoreCase)) return "rice";
        if (category.Contains("면", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("파스타", StringComparison.OrdinalIgnoreCase)) return "noodle";
        if (category.Contains("간식", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("스낵", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("치킨", StringComparison.OrdinalIgnoreCase)) return "snack";
        if (category.Contains("차", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("티", StringComparison.OrdinalIgnoreCase)) return "tea";
        if (category.Contains("물", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("워터", StringComparison.OrdinalIgnoreCase)) return "water";
        if (category.Contains("에너지", StringComparison.OrdinalIgnoreCase)) return "energy";
        if (category.Contains("프리미엄", StringComparison.OrdinalIgnoreCase)) return "premium";
        // Anything unmatched, including an empty or null category name, falls back to meal.
        return "meal";
    }

    /// <summary>
    /// Unknown or empty keys use the default icon's image, so the path always sits under the
    /// MenuBoard folder and ends in .png.
    /// </summary>
    public static string GetIconAssetPath(string iconKey)
    {
        var normalized = NormalizeIconKey(iconKey);
        return AssetPathPrefix +
               (string.IsNullOrWhiteSpace(normalized) ? DefaultIconKey : normalized) +
               ".png";
    }

    public static string GetDisplayName(string iconKey)
    {
        var normalizedIconKey = NormalizeIconKey(iconKey);
        return DefaultIcons.FirstOrDefault(icon => string.Equals(
            icon.Key,
            normalizedIconKey,
            StringComparison.OrdinalIgnoreCase))?.DisplayName ?? DefaultIcons[0].DisplayName;
    }
}

public static class ProductMenuLayoutKeys
{
    public const string CategoryPrefix = "category:";

    /// <summary>
    /// This limit is passed to NormalizeIdentifier and covers the whole key, including the
    /// 9-character category prefix.
    /// </summary>
    public const int MaxLength = 80;

    /// <summary>
    /// 카테고리 이름 자체(앞의 <see cref="CategoryPrefix"/> 제외, 전체 80자 상한 안에서)에
    /// 허용되는 최대 길이입니다.
    /// </summary>
    public const int MaxUntruncatedCategoryNameLength =
        MaxLength - 9;

    /// <summary>
    /// These are the characters HasDistinctCategoryKey ignores when it checks whether anything else
    /// is left after the prefix.
    /// </summary>
    private const string KeptSymbols = "-_:.@#";

    public static string Normalize(string menuKey) =>
        InputSecurity.NormalizeIdentifier(menuKey, MaxLength);

    /// <summary>
    /// The prefix is added before normalizing, so it counts toward the 80-character limit and goes
    /// through the same identifier rules as the name.
    /// </summary>
    public static string ForCategory(string category) =>
        Normalize(CategoryPrefix + (category ?? string.Empty).Trim());

    /// <summary>
    /// 카테고리 이름을 정규화하지 않고 접두사만 붙인 기존 방식의 키입니다.
    /// </summary>
    public static string LegacyForCategory(string category) =>
        CategoryPrefix + (category ?? string.Empty).Trim();

    /// <summary>
    /// Checks only the prefix, ignoring case and surrounding spaces, and does not normalize the
    /// rest of the key.
    /// </summary>
    public static bool IsCategory(string menuKey) =>
        (menuKey ?? string.Empty).Trim()
        .StartsWith(CategoryPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares the normalized forms of both sides, so a stored key matches a category whenever
    /// both normalize to the same identifier, ignoring case.
    /// </summary>
    public static bool IsCategoryKeyFor(string menuKey, string category) =>
        IsCategory(menuKey) &&
        string.Equals(Normalize(menuKey), ForCategory(category), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <paramref name="category"/>의 <see cref="ForCategory"/> 안정 키에서 접두사 뒤에
    /// 허용 기호(<c>- _ : . @ #</c>) 이외의 문자가 하나라도 남아 있는지입니다.
    /// </summary>
    public static bool HasDistinctCategoryKey(string category) =>
        ForCategory(category)
            .AsSpan(CategoryPrefix.Length)
            .IndexOfAnyExcept(KeptSymbols) >= 0;

    /// <summary>
    /// 정규화한 안정 키가 기존 이름(legacy 키)과 정확히 같은 이름인지입니다.
    /// </summary>
    public static bool KeepsCategoryNameAsIs(string category) =>
        string.Equals(ForCategory(category), LegacyForCategory(category), StringComparison.Ordinal);

    /// <summary>
    /// 카탈로그의 카테고리 이름을 미리 센 뒤, 이름마다 레이아웃 키를 돌려주는
    /// 리졸버를 만듭니다. 같은 안정 키(대소문자만 다른 이름 등)를 받는 이름이
    /// 2개 이상이면 안정 키 대신 기존 이름(legacy 키)으로 되돌립니다.
    /// </summary>
    public static Func<string, string> CreateCategoryKeyResolver(
        IEnumerable<string> categories)
    {
        // Groups the trimmed names by stable key. Each group ignores case, so names that differ
        // only by case count as one entry, and only differently spelled names that share a key
        // count as a collision.
        var namesByKey = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in categories)
        {
            // Blank names are skipped, so they never count toward a collision.
            if (string.IsNullOrWhiteSpace(category))
            {
                continue;
            }

            var name = category.Trim();
            var key = ForCategory(name);
            if (!namesByKey.TryGetValue(key, out var names))
            {
                namesByKey[key] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            names.Add(name);
        }

        // The returned function reads the dictionary built above, so names added to the catalog
        // later are not counted until a new resolver is created.
        return category =>
        {
            var stableKey = ForCategory(category);
            var legacyKey = LegacyForCategory(category);
            // If normalizing changed nothing but case, the stable key is returned even when other
            // names share it.
            if (string.Equals(stableKey, legacyKey, StringComparison.OrdinalIgnoreCase))
            {
                return stableKey;
            }

            // Example: if two differently spelled names normalize to the same stable key, each
            // gets its own legacy key so their layouts stay apart. A name seen once, or not seen
            // at all, gets the stable key.
            return namesByKey.TryGetValue(stableKey, out var sharers) && sharers.Count > 1
                ? legacyKey
                : stableKey;
        };
    }
}

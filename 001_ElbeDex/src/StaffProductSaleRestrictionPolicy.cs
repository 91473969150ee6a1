/*
 * Decides which products a POS may offer while staff are on shift, then strips the blocked
 * products from a catalog. Resolve turns open shift rows into a sorted, de-duplicated name list.
 * It looks up each name's profile and intersects the category and product-ID exclusions, stopping
 * at the first worker who has none. Apply takes the resulting context and blocks products in
 * excluded categories or with excluded IDs. It spreads that block to set products built from them,
 * then drops the blocked IDs from the product list and from every menu layout. Apply only reads
 * the context it is given, so Resolve has to run again whenever the open-shift set changes.
 */
namespace ElbeDex;

/// <summary>
/// 현재 근무 중인 직원의 카테고리/상품 판매 제외 프로필을 인원 수와 관계없이 합성한다.
/// B 근무자가 추가되는 즉시 A가 이미 걸러진 목록을 다시 계산할 수 있도록 항상 Active staff와 함께 사용한다.
/// </summary>
public static class StaffProductSaleRestrictionPolicy
{
    /// <summary>
    /// Builds the combined restriction for every open shift. The result is restricted only when
    /// every on-shift worker has at least one exclusion; only the exclusions shared by every
    /// worker are then hidden, so adding a worker can only narrow or lift the restriction.
    /// </summary>
    public static StaffProductSaleRestrictionContext Resolve(
        IReadOnlyDictionary<string, StaffRosterMemberSnapshot> profilesByName,
        IEnumerable<CashVaultShiftSnapshot> shifts)
    {
        // 여러 열린 근무 행이 같은 직원 이름으로 남아도 목록은 한 번만 만든다.
        var orderedStaffNames = CashVaultDefaults.NormalizeShifts(shifts)
            .Where(CashVaultDefaults.IsStaffShiftOpen)
            .Select(shift => (shift.StaffName ?? string.Empty).Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no one on shift nothing is restricted and no staff names are recorded, unlike the
        // early return below, which keeps the names.
        if (orderedStaffNames.Count == 0)
        {
            return StaffProductSaleRestrictionContext.Unrestricted(null);
        }

        // A null map is read as an empty one, so every lookup misses.
        var profiles = profilesByName ?? new Dictionary<string, StaffRosterMemberSnapshot>(StringComparer.OrdinalIgnoreCase);
        // These sets hold the running intersection of exclusions: the first profile seeds them and
        // every later profile can only shrink them.
        var categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var productIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var isFirstStaff = true;
        foreach (var staffName in orderedStaffNames)
        {
            // Null when the name has no profile under any casing.
            var profile = TryResolveProfile(profiles, staffName);
            // Uses the same caps of 200 categories and 2000 product IDs as the stored profiles.
            var profileCategories = StaffProductSaleRestrictionContext.NormalizeValues(
                profile?.ExcludedProductCategories,
                200);
            var profileProductIds = StaffProductSaleRestrictionContext.NormalizeValues(
                profile?.ExcludedProductIds,
                2000);

            // 한 명이라도 제한 없으면 전체 카탈로그가 열리므로 즉시 빈 제한으로 반환한다.
            if (profileCategories.Count == 0 && profileProductIds.Count == 0)
            {
                // Keeps the staff names so the context still records who is on shift, even though
                // nothing is hidden.
                return StaffProductSaleRestrictionContext.Unrestricted(orderedStaffNames);
            }

            // Example: A excludes {Drinks, Snacks} and B excludes {Snacks} plus product P1. A
            // seeds {Drinks, Snacks}, and intersecting with B leaves {Snacks} and no product IDs.
            if (isFirstStaff)
            {
                categories.UnionWith(profileCategories);
                productIds.UnionWith(profileProductIds);
                isFirstStaff = false;
            }
            else
            {
                categories.IntersectWith(profileCategories);
                productIds.IntersectWith(profileProductIds);
            }
        }

        // Restricted only if something survived the intersection. Workers with disjoint exclusions
        // share nothing, so the full catalog is shown. Both lists are sorted case-insensitively.
        return new StaffProductSaleRestrictionContext(
            categories.Count > 0 || productIds.Count > 0,
            orderedStaffNames,
            categories.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList(),
            productIds.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// 상품관리에서 열어 둔 화면용 원본 카탈로그를 POS 응답용 카탈로그로 변환한다.
    /// 제외 카테고리는 카테고리 목록에서도 빼고, 메뉴 레이아웃에는 남은 상품만 둔다.
    /// </summary>
    public static ProductCatalogSnapshot Apply(
        ProductCatalogSnapshot catalog,
        StaffProductSaleRestrictionContext context)
    {
        // The catalog is normalized on every path, so unrestricted callers also get the normalized
        // form back.
        var normalized = ProductCatalogDefaults.NormalizeCatalog(catalog);
        if (context is null || !context.IsRestricted)
        {
            return normalized;
        }

        // The context's lists are normalized again with the same caps before matching. If nothing
        // remains, the normalized catalog is returned as is.
        var excludedCategories = new HashSet<string>(
            StaffProductSaleRestrictionContext.NormalizeValues(context.ExcludedProductCategories, 200),
            StringComparer.OrdinalIgnoreCase);
        var excludedProductIds = new HashSet<string>(
            StaffProductSaleRestrictionContext.NormalizeValues(context.ExcludedProductIds, 2000),
            StringComparer.OrdinalIgnoreCase);
        if (excludedCategories.Count == 0 && excludedProductIds.Count == 0)
        {
            return normalized;
        }

        // blockedProductIds decides visibility. blockedComponentIdentities holds every ID, name
        // and barcode of a blocked product, because set components are matched by ID or by name.
        var blockedProductIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var blockedComponentIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in normalized.Products)
        {
            // A product is blocked by its trimmed category or its trimmed ID, both compared
            // case-insensitively.
            if (excludedCategories.Contains((product.Category ?? string.Empty).Trim()) ||
                excludedProductIds.Contains((product.ProductId ?? string.Empty).Trim()))
            {
                blockedProductIds.Add((product.ProductId ?? string.Empty).Trim());
                AddProductIdentities(blockedComponentIdentities, product);
            }
        }

        // 세트는 차단된 단품 ID 또는 바코드/상품명을 담으면 함께 제외한다.
        // 차단된 세트를 담은 세트도 빠질 때까지 반복한다.
        bool restrictedThisPass;
        // Loop runs until a pass blocks nothing; a set already blocked is skipped, so each
        // repeating pass blocks at least one new set and the loop ends. Example: product Cola's ID
        // is excluded. Pass one blocks set Lunch, whose component is named Cola, and adds Lunch's
        // identities. Pass two blocks set Party, which contains Lunch. Pass three finds nothing
        // and stops.
        do
        {
            restrictedThisPass = false;
            foreach (var product in normalized.Products
                .Where(product => ProductCatalogProductKinds.IsSet(product.ProductKind)))
            {
                var productId = (product.ProductId ?? string.Empty).Trim();
                // Skips sets already blocked and sets with no component whose trimmed ID or name
                // is a blocked identity. A missing component list counts as empty.
                if (blockedProductIds.Contains(productId) ||
                    !(product.SetComponents ?? Array.Empty<ProductSetComponentSnapshot>())
                        .Any(component => blockedComponentIdentities.Contains((component.ProductId ?? string.Empty).Trim()) ||
                            blockedComponentIdentities.Contains((component.ProductName ?? string.Empty).Trim())))
                {
                    continue;
                }

                blockedProductIds.Add(productId);
                AddProductIdentities(blockedComponentIdentities, product);
                restrictedThisPass = true;
            }
        } while (restrictedThisPass);

        // Blank IDs are left out of visibleProductIds, so no layout can keep a reference to them.
        var visibleProducts = normalized.Products
            .Where(product => !blockedProductIds.Contains((product.ProductId ?? string.Empty).Trim()))
            .ToList();
        var visibleProductIds = visibleProducts
            .Select(product => (product.ProductId ?? string.Empty).Trim())
            .Where(productId => !string.IsNullOrWhiteSpace(productId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Categories are removed only when excluded by name; a category whose products were all
        // blocked by ID stays listed.
        return normalized with
        {
            Categories = normalized.Categories
                .Where(category => !excludedCategories.Contains((category ?? string.Empty).Trim()))
                .ToList(),
            Products = visibleProducts,
            ProductMenuLayouts = FilterLayouts(normalized.ProductMenuLayouts, visibleProductIds),
            UnmannedProductMenuLayouts = FilterLayouts(normalized.UnmannedProductMenuLayouts, visibleProductIds)
        };
    }

    /// <summary>
    /// Tries the dictionary's own lookup first, then falls back to a linear case-insensitive scan
    /// for maps built with a case-sensitive comparer. When nothing matches, FirstOrDefault yields a
    /// default pair whose Value is null.
    /// </summary>
    private static StaffRosterMemberSnapshot? TryResolveProfile(
        IReadOnlyDictionary<string, StaffRosterMemberSnapshot> profiles,
        string staffName)
    {
        if (profiles.TryGetValue(staffName, out var exact))
        {
            return exact;
        }

        // 다른 매장/오래된 캐시는 대소문자 차이가 있을 수 있으므로 이름 키를 보정한다.
        return profiles.FirstOrDefault(pair => string.Equals(pair.Key, staffName, StringComparison.OrdinalIgnoreCase)).Value;
    }

    private static IReadOnlyList<ProductMenuLayoutSnapshot> FilterLayouts(
        IReadOnlyList<ProductMenuLayoutSnapshot> layouts,
        ISet<string> visibleProductIds)
    {
        // Each layout is copied with every product reference cut to visible IDs. ProductIds and
        // SlideProductIds turn null into empty, while the set, set-recommendation and best lists
        // stay null when null. SlideProducts are filtered but not de-duplicated.
        return (layouts ?? Array.Empty<ProductMenuLayoutSnapshot>())
            .Select(layout => layout with
            {
                ProductIds = FilterProductIds(layout.ProductIds, visibleProductIds),
                Tiles = ProductMenuTileLayout.FilterTiles(layout.Tiles, visibleProductIds),
                SlideProductIds = FilterProductIds(layout.SlideProductIds, visibleProductIds),
                SlideProducts = (layout.SlideProducts ?? Array.Empty<ProductSlideProductSnapshot>())
                    .Where(slide => visibleProductIds.Contains((slide.ProductId ?? string.Empty).Trim()))
                    .ToList(),
                SetProductIds = layout.SetProductIds is null ? null : FilterProductIds(layout.SetProductIds, visibleProductIds),
                SetRecommendationProductIds = layout.SetRecommendationProductIds is null ? null : FilterProductIds(layout.SetRecommendationProductIds, visibleProductIds),
                BestProductIds = layout.BestProductIds is null ? null : FilterProductIds(layout.BestProductIds, visibleProductIds)
            })
            .ToList();
    }

    private static IReadOnlyList<string> FilterProductIds(
        IEnumerable<string> productIds,
        ISet<string> visibleProductIds)
    {
        // Trims each ID, drops blank and hidden ones, and removes case-insensitive duplicates
        // while keeping first-seen order.
        return (productIds ?? Array.Empty<string>())
            .Select(productId => (productId ?? string.Empty).Trim())
            .Where(productId => !string.IsNullOrWhiteSpace(productId) && visibleProductIds.Contains(productId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// ID, name and barcode all go into one set, so a set component whose ID or name equals any of
    /// them counts as blocked.
    /// </summary>
    private static void AddProductIdentities(ISet<string> identities, ProductCatalogItemSnapshot product)
    {
        AddIdentity(identities, product.ProductId);
        AddIdentity(identities, product.ProductName);
        AddIdentity(identities, product.Barcode);
    }

    /// <summary>
    /// Blank values are skipped so an empty component name or ID never matches.
    /// </summary>
    private static void AddIdentity(ISet<string> identities, string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(trimmed))
        {
            identities.Add(trimmed);
        }
    }
}

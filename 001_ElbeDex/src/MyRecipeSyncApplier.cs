/*
 * Applies a recipe product sent from the web to a store's product catalog snapshot and reports
 * what happened. Apply checks the job mode and then matches the recipe's option items and set
 * components by name against the store's other products. It merges the recipe's category and
 * feature tags into the catalog under fixed caps, then builds a new product record or updates the
 * existing one. On failure it returns a failed result and a null catalog. On success Describe
 * compares the old and new product using Canon's text rules and collects the change rows that go
 * back with the result.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

public static class MyRecipeSyncApplier
{
    /// <summary>
    /// Upper bounds that Apply checks before adding a category, a catalog feature tag or an option
    /// group; reaching one makes the whole job fail rather than drop data.
    /// </summary>
    public const int MaxCategories = 200;
    public const int MaxCatalogFeatureTags = 80;
    public const int MaxOptionGroups = 40;

    /// <summary>레시피 상품을 매장에 반영한 결과. Catalog는 바뀐 매장 카탈로그, Result는 웹에 보고할 결과입니다.</summary>
    public sealed record Applied(ProductCatalogSnapshot Catalog, MyRecipeSyncResult Result, IReadOnlyList<MyRecipeSyncChange>? Rows = null)
    {
        /// <summary>변경 행을 한 줄 글로 옮긴 목록.</summary>
        public IReadOnlyList<string>? Changes => Rows?.Select(row => row.Text).ToList();
    }

    /// <summary>금액을 천 단위 자리표와 '원'으로 적습니다.</summary>
    private static string Won(int value) => value.ToString("N0", CultureInfo.InvariantCulture) + "원";
    /// <summary>
    /// Any kind other than "set" or "option" after normalizing is shown as a single product.
    /// </summary>
    private static string KindLabel(string kind) => ProductCatalogProductKinds.Normalize(kind) switch { "set" => "세트상품", "option" => "옵션상품", _ => "단일상품" };
    /// <summary>
    /// A null or empty list reads as "없음" so a change row never shows a blank value.
    /// </summary>
    private static string Tags(IReadOnlyList<string> tags) => (tags ?? Array.Empty<string>()).Count == 0 ? "없음" : string.Join(", ", tags);

    /// <summary>웹에서 쓸 수 있는 글과 변경 목록 표시용 글을 같은 규칙으로 맞춥니다.</summary>
    private static string Canon(string value, int maxLength, bool lineBreaks = false)
    {
        // A null value becomes empty text, so every later step works on a real string.
        var text = value ?? string.Empty;
        // Normalize throws ArgumentException on invalid Unicode such as a lone surrogate; the text
        // is then kept as it is instead of failing the whole sync.
        try { text = text.Normalize(NormalizationForm.FormC); } catch (ArgumentException) { }
        var builder = new StringBuilder(text.Length);
        // Drops every Format-category character, such as zero-width joiners, so two values that
        // look the same on screen also compare as the same.
        foreach (var ch in text)
        {
            // 고정된 문자 목록 대신 유니코드 범주로 보이지 않는 글자를 정리합니다.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.Format) builder.Append(ch);
        }
        var normalized = InputSecurity.NormalizePlainText(builder.ToString(), maxLength, lineBreaks);
        // With line breaks kept, CRLF and lone CR both become LF, so one text typed on different
        // platforms still compares as equal.
        return lineBreaks ? normalized.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n') : normalized;
    }
    /// <summary>상품 특성 비교용 키 — 순서와 대소문자만 다른 특성은 같은 것으로 봅니다.</summary>
    private static string TagKey(ProductCatalogItemSnapshot product)
    {
        // '#' and ',' become spaces before Canon, so "#매운" and "매운" give the same key part.
        var tags = (product.FeatureTags ?? Array.Empty<string>()).Select(tag => Canon((tag ?? string.Empty).Replace('#', ' ').Replace(',', ' '), CommunityRecipeLimits.MaxFeatureTagLength));
        // The three flags are folded in as tags, so moving "NEW" between a flag and a tag alone
        // gives no change.
        if (product.IsNew) tags = tags.Append("NEW");
        if (product.IsBest) tags = tags.Append("베스트");
        if (product.IsRecommended) tags = tags.Append("추천");
        // Empty parts are dropped, case is raised, duplicates are removed and the rest is sorted
        // ordinally. For example, tags ["b","A"] and ["a","B"] both give "A", the separator, "B".
        return string.Join('\x1e', tags.Where(tag => tag.Length > 0).Select(tag => tag.ToUpperInvariant()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
    }
    /// <summary>그룹명[min~max](이름 min~max, …) — 그룹은 사용 중인 것만 셉니다.</summary>
    private static string Options(ProductCatalogItemSnapshot product) => product.IsOptionMenuEnabled && (product.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>()).Any(group => group.IsEnabled)
        ? string.Join(" / ", product.OptionGroups.Where(group => group.IsEnabled).Select(group => $"{group.GroupName}[{group.MinRequiredQuantity}~{group.MaxSelectableQuantity}]" +
            $"({string.Join(", ", (group.Options ?? Array.Empty<ProductOptionItemSnapshot>()).Select(item => $"{item.ProductName} {item.MinRequiredQuantity}~{item.MaxRequiredQuantity}"))})")) : "없음";
    /// <summary>세트 구성을 '이름×수량'으로 적습니다.</summary>
    private static string Components(ProductCatalogItemSnapshot product) => (product.SetComponents ?? Array.Empty<ProductSetComponentSnapshot>()).Count == 0
        ? "없음" : string.Join(", ", product.SetComponents.Select(item => $"{item.ProductName}×{item.Quantity}"));
    /// <summary>긴 글을 한 줄로 만들고 정해진 길이까지만 보여 줍니다.</summary>
    private static string Short(string value, int max = 30) { var text = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim(); return text.Length == 0 ? "없음" : text.Length <= max ? text : text[..max] + "…"; }
    /// <summary>이전과 같은 값이면 행을 만들지 않습니다. raw 값이 있으면 그것으로 비교하고, 보이는 글과 다를 때만 행에 함께 넣습니다.</summary>
    private static void AddChangedRow(string label, string from, string to, ref SyncSummaryState s, string? fromRaw = null, string? toRaw = null)
    {
        // When raw values are given, they decide equality, so a shortened display that looks the
        // same still yields a row if the full text differs.
        if (string.Equals(fromRaw ?? from, toRaw ?? to, StringComparison.Ordinal)) return;
        // A raw value is attached only when it differs from the shown text; for example, a
        // 50-character description cut to 40 plus "…" carries its full text.
        var rawFrom = fromRaw is not null && !string.Equals(fromRaw, from, StringComparison.Ordinal) ? fromRaw : null;
        var rawTo = toRaw is not null && !string.Equals(toRaw, to, StringComparison.Ordinal) ? toRaw : null;
        s.rows.Add(s.before is null ? new MyRecipeSyncChange("set", label, string.Empty, to, null, rawTo) : new MyRecipeSyncChange("change", label, from, to, rawFrom, rawTo));
    }

    /// <summary>이전 상품이 있으면 고른 값을 캐노니컬 규칙으로 정리해 돌려주고, 없으면 빈 글을 돌려줍니다.</summary>
    private static string PreviousText(Func<ProductCatalogItemSnapshot, string> pick, int maxLength, ref SyncSummaryState s, bool lineBreaks = false)
        => s.before is null ? string.Empty : Canon(pick(s.before), maxLength, lineBreaks);

    /// <summary>앞뒤 공백과 대소문자를 무시하고 두 값을 비교합니다.</summary>
    internal static bool ValuesEqual(string? left, string? right) => string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>매장 ID와 레시피 ID로 늘 같은 상품 ID를 만듭니다.</summary>
    public static string CreatedProductId(string storeId, long recipeId)
    {
        // The store ID is trimmed and lower-cased first, so " Store1" and "store1" give the same
        // product ID for the same recipe.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"my-recipe|{(storeId ?? string.Empty).Trim().ToLowerInvariant()}|recipe:{recipeId}"));
        // The first 16 of the 32 SHA-256 bytes form a Guid, written as 32 hex digits without
        // dashes.
        return new Guid(bytes.AsSpan(0, 16)).ToString("N");
    }

    /// <summary>입력 글을 정리합니다. 상품 설명처럼 개행을 쓰는 값에 한해 개행을 유지합니다.</summary>
    private static string Text(string value, int maxLength, bool allowLineBreaks = false) => InputSecurity.NormalizePlainText(value, maxLength, allowLineBreaks);
    /// <summary>옵션 그룹의 선택 최대 수(0=제한 없음)를 0~99, 옵션 수 이하, 최소 수 이상으로 맞춥니다.</summary>
    private static int MaxSelectable(int requested, int minimum, int optionCount)
    {
        // Worked example: requested 150, minimum 2, 5 options gives 99, then 5, then stays 5.
        // Requested 3, minimum 4, 2 options gives 3, then 2, then 4, so the minimum wins over the
        // option count.
        var max = Math.Clamp(requested, 0, 99);
        // Zero means no limit and is returned as is, without the option-count or minimum
        // adjustments.
        if (max > 0)
        {
            if (optionCount > 0) max = Math.Min(max, optionCount);
            max = Math.Max(max, minimum);
        }
        return max;
    }

    /// <summary>이름 뒤에 붙일 목적격 조사를 고릅니다. 받침이 없는 한글 글자는 '를', 그 밖의 글자와 한글이 아닌 이름은 '을'입니다.</summary>
    private static string ObjectParticle(string name)
    {
        var value = (name ?? string.Empty).TrimEnd();
        if (value.Length == 0) return "을";
        var last = value[^1];
        // Hangul syllables run from U+AC00 to U+D7A3, and an offset divisible by 28 means no final
        // consonant. So '가' (offset 0) takes "를", while '각' (offset 1) and Latin letters take "을".
        return last is < '\uAC00' or > '\uD7A3' || (last - '\uAC00') % 28 != 0 ? "을" : "를";
    }

    public static Applied Apply(ProductCatalogSnapshot catalog, MyRecipeSyncJob job, string storeId, string? photoBase64)
    {
        // Every failure carries the job's lease token, status "failed" and an empty product ID.
        MyRecipeSyncResult Fail(string message = "", IReadOnlyList<MyRecipeSyncCandidate>? candidates = null)
            => new MyRecipeSyncResult(job.LeaseToken, "failed", string.Empty, message, candidates);

        // On this and every other failure path Catalog is null, so only Result carries meaning.
        if (job.Product is not { } product || string.IsNullOrWhiteSpace(product.ProductName))
            return new Applied(null!, Fail("연결된 상품이 없습니다."));

        // ToList copies the product list, so adding or replacing below leaves the caller's catalog
        // unchanged.
        var products = (catalog.Products ?? Array.Empty<ProductCatalogItemSnapshot>()).ToList();
        ProductCatalogItemSnapshot? existing;
        string productId;
        if (string.Equals(job.Mode, "create", StringComparison.Ordinal))
        {
            // 같은 가져오기를 다시 적용해도 같은 상품 ID를 씁니다.
            productId = CreatedProductId(storeId, job.RecipeId); existing = products.FirstOrDefault(item => string.Equals(item.ProductId, productId, StringComparison.OrdinalIgnoreCase));
            // Only a truly new product is blocked at the product cap; applying the same recipe
            // again finds its fixed ID and updates instead.
            if (existing is null && products.Count >= ProductCatalogDefaults.MaxProducts) return new Applied(null!, Fail($"상품이 이미 {ProductCatalogDefaults.MaxProducts}개라 새 상품을 만들 수 없습니다. 안 쓰는 상품을 지운 뒤 다시 가져와 주세요."));
        }
        else if (string.Equals(job.Mode, "update", StringComparison.Ordinal))
        {
            productId = (job.TargetProductId ?? string.Empty).Trim();
            existing = products.FirstOrDefault(item => string.Equals(item.ProductId, productId, StringComparison.OrdinalIgnoreCase));
            // An update whose target ID is not in the catalog fails with an empty message.
            if (existing is null) return new Applied(null!, Fail());
        }
        else return new Applied(null!, Fail());

        var kind = ProductCatalogProductKinds.Normalize(product.ProductKind);
        var productName = Text(product.ProductName, CommunityRecipeLimits.MaxProductNameLength);
        // 상품 설명은 줄바꿈을 그대로 둡니다.
        var description = Text(product.Description, CommunityRecipeLimits.MaxDescriptionLength, allowLineBreaks: true);
        if (productName.Length == 0) return new Applied(null!, Fail());

        // The target product is left out of the lookup pool, so it can never be chosen as its own
        // option or set component.
        var others = products.Where(item => !string.Equals(item.ProductId, productId, StringComparison.OrdinalIgnoreCase)).ToList();
        var unresolved = new List<MyRecipeSyncCandidate>();
        var options = new List<ProductOptionGroupSnapshot>();
        var optionEnabled = false;
        // Option-kind products get no option groups of their own; for them, options stays empty
        // and the menu stays off.
        if (!ProductCatalogProductKinds.IsOption(kind) && product.IsOptionMenuEnabled)
        {
            foreach (var group in product.OptionGroups ?? Array.Empty<CommunityRecipeOptionGroup>())
            {
                var items = new List<ProductOptionItemSnapshot>();
                foreach (var option in group.Options ?? Array.Empty<CommunityRecipeOptionItem>())
                {
                    // Option items may only point at option-kind products; any name that does not
                    // match exactly one such product is recorded in unresolved.
                    var optionProduct = ResolveProductForSync(option.ProductName, others, item => ProductCatalogProductKinds.IsOption(item.ProductKind), unresolved);
                    // The item's maximum is raised to at least 1 before clamping, so a zero or
                    // negative maximum becomes 1.
                    if (optionProduct is not null) items.Add(new ProductOptionItemSnapshot(optionProduct.ProductId, optionProduct.ProductName, Math.Clamp(option.MinRequiredQuantity, 0, CommunityRecipeLimits.MaxOptionQuantity), Math.Clamp(Math.Max(1, option.MaxRequiredQuantity), 0, CommunityRecipeLimits.MaxOptionQuantity), 0));
                }
                // Matching an old group by name, ignoring case and outer spaces, keeps its GroupId
                // and its enabled state.
                var existingGroup = (existing?.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>()).FirstOrDefault(item => ValuesEqual(item.GroupName, group.GroupName));
                var minimum = Math.Clamp(group.MinRequiredQuantity, 0, 99);
                options.Add(new ProductOptionGroupSnapshot(existingGroup?.GroupId ?? Guid.NewGuid().ToString("N"), Text(group.GroupName, 120), minimum, items, existingGroup?.IsEnabled ?? true, MaxSelectable(group.MaxSelectableQuantity, minimum, items.Count)));
            }
            // The option menu turns on when the recipe supplies at least one group, even if that
            // group ended up with no items.
            optionEnabled = options.Count > 0;
        }
        var removedGroups = new List<string>();
        // Old groups missing from the recipe are handled according to whether the options menu is
        // now in use.
        foreach (var previousGroup in existing?.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>())
        {
            if (options.Any(item => ValuesEqual(item.GroupName, previousGroup.GroupName))) continue;
            // 꺼 둔 그룹이나 옵션이 꺼진 상품의 이전 그룹은 그대로 두고, 사용 중인 그룹은 빠진 것으로 알립니다.
            if (!previousGroup.IsEnabled || !optionEnabled) options.Add(previousGroup); else removedGroups.Add(previousGroup.GroupName);
        }
        // Components stay empty for non-set products; the update below then keeps the old
        // components.
        var components = new List<ProductSetComponentSnapshot>();
        if (ProductCatalogProductKinds.IsSet(kind))
        {
            foreach (var component in product.SetComponents ?? Array.Empty<CommunityRecipeSetComponent>())
            {
                // Any product that is not a set may be a component, so sets cannot be nested.
                var resolved = ResolveProductForSync(component.ProductName, others, item => !ProductCatalogProductKinds.IsSet(item.ProductKind), unresolved);
                if (resolved is not null) components.Add(new ProductSetComponentSnapshot(resolved.ProductId, resolved.ProductName, Math.Clamp(component.Quantity, 1, CommunityRecipeLimits.MaxComponentQuantity)));
            }
        }
        // Kept old groups count toward this cap, which is why the message mentions disabled
        // groups.
        if (options.Count > MaxOptionGroups) return new Applied(null!, Fail($"옵션 그룹이 {MaxOptionGroups}개를 넘습니다(꺼 둔 그룹 포함). 매장 상품의 안 쓰는 옵션 그룹을 지운 뒤 다시 가져와 주세요."));
        // 구성 상품을 일부라도 찾지 못하면 저장하지 않습니다.
        if (unresolved.Count > 0) return new Applied(null!, Fail($"옵션·세트 구성 상품 {unresolved.Count}개를 매장에서 찾지 못했습니다(이름이 같은 상품이 하나여야 합니다). 매장 상품 이름을 맞추거나 웹에서 레시피의 구성 이름을 고친 뒤 다시 가져와 주세요.", unresolved));

        // Both lists are copies, so the caps below can fail partway without touching the input
        // catalog.
        var categories = (catalog.Categories ?? Array.Empty<string>()).ToList();
        var catalogTags = (catalog.FeatureTags ?? Array.Empty<string>()).ToList();
        var added = new List<string>();
        var category = Text(product.Category, CommunityRecipeLimits.MaxCategoryLength);
        // Categories are compared ignoring case and outer spaces, so "디저트 " does not add a second
        // "디저트".
        if (category.Length > 0 && !categories.Any(item => ValuesEqual(item, category)))
        {
            if (categories.Count >= MaxCategories) return new Applied(null!, Fail($"상품 분류가 이미 {MaxCategories}개라 '{category}' 분류를 더할 수 없습니다."));
            categories.Add(category); added.Add("분류 " + category);
        }
        // Recipe tags are normalized, with empties removed and duplicates ignoring case dropped,
        // then cut to the catalog cap.
        var tags = (product.FeatureTags ?? Array.Empty<string>()).Select(tag => Text(tag, CommunityRecipeLimits.MaxFeatureTagLength)).Where(tag => tag.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxCatalogFeatureTags).ToList();
        // 매장의 상품 특성이 가득 차 있으면 새 특성을 몰래 버리지 않고 멈춥니다.
        foreach (var tag in tags.Where(tag => !catalogTags.Any(item => ValuesEqual(item, tag))))
        {
            // The failure comes at the first new tag that would pass the cap; tags already in the
            // catalog never count.
            if (catalogTags.Count >= MaxCatalogFeatureTags) return new Applied(null!, Fail($"상품 특성이 이미 {MaxCatalogFeatureTags}개라 '{tag}' 특성을 더할 수 없습니다."));
            catalogTags.Add(tag); added.Add("특성 " + tag);
        }
        var distributorName = Text(product.DistributorName, CommunityRecipeLimits.MaxDistributorNameLength);
        var distributorSiteUrl = Text(product.DistributorSiteUrl, 300);
        // The old phone and memo start as defaults, so an update with an unknown distributor keeps
        // them.
        var distributorPhone = existing?.DistributorPhoneNumber ?? string.Empty; var distributorMemo = existing?.DistributorMemo ?? string.Empty;
        var distributor = (catalog.Distributors ?? Array.Empty<ProductDistributorSnapshot>()).FirstOrDefault(item => ValuesEqual(item.DistributorName, distributorName));
        // A known distributor supplies phone and memo, and its site URL wins only when it is not
        // blank.
        if (distributorName.Length > 0 && distributor is not null) { distributorSiteUrl = string.IsNullOrWhiteSpace(distributor.DistributorSiteUrl) ? distributorSiteUrl : distributor.DistributorSiteUrl; distributorPhone = distributor.DistributorPhoneNumber; distributorMemo = distributor.DistributorMemo; }
        else if (distributorName.Length > 0) added.Add("구매처 " + distributorName);
        // The display flags come from the tags: NEW, 베스트 or BEST, and 추천 or RECOMMENDED, all
        // compared ignoring case.
        var newTag = tags.Any(tag => ValuesEqual(tag, "NEW")); var bestTag = tags.Any(tag => ValuesEqual(tag, "베스트") || ValuesEqual(tag, "BEST")); var recommendedTag = tags.Any(tag => ValuesEqual(tag, "추천") || ValuesEqual(tag, "RECOMMENDED"));
        var documentXaml = job.RecipeDocument ?? string.Empty;
        // A blank photo leaves the current image untouched.
        var photoAdded = !string.IsNullOrWhiteSpace(photoBase64);

        ProductCatalogItemSnapshot item;
        if (existing is not null)
        {
            // Fields the recipe left empty keep their old values: category, set components for
            // non-sets, distributor phone and memo, image and recipe document. A new photo clears
            // ImagePath so the base64 image is used.
            item = existing with
            {
                Category = category.Length > 0 ? category : existing.Category,
                IsNew = newTag, IsBest = bestTag, IsRecommended = recommendedTag,
                ProductName = productName, SalePrice = Math.Max(0, product.SalePrice), DiscountPrice = Math.Max(0, product.DiscountPrice),
                Description = description, FeatureTags = tags, ProductKind = kind, IsOptionMenuEnabled = optionEnabled, OptionGroups = options,
                SetComponents = ProductCatalogProductKinds.IsSet(kind) ? components : existing.SetComponents,
                DistributorName = distributorName, DistributorSiteUrl = distributorSiteUrl,
                DistributorPhoneNumber = distributorName.Length > 0 ? distributorPhone : existing.DistributorPhoneNumber,
                DistributorMemo = distributorName.Length > 0 ? distributorMemo : existing.DistributorMemo,
                ImagePath = photoAdded ? string.Empty : existing.ImagePath, ImageFileName = photoAdded ? "my-recipe.jpg" : existing.ImageFileName,
                ImageBase64 = photoAdded ? photoBase64! : existing.ImageBase64,
                IsRecipeEnabled = documentXaml.Length > 0 || existing.IsRecipeEnabled, RecipeDocumentXaml = documentXaml.Length > 0 ? documentXaml : existing.RecipeDocumentXaml
            };
        }
        else
        {
            // Fields the recipe does not supply get fixed starting values. The recipe flag is on
            // only when a document arrived.
            item = new ProductCatalogItemSnapshot(productId, category, newTag, bestTag, recommendedTag, productName, Math.Max(0, product.SalePrice), Math.Max(0, product.DiscountPrice),
                description, string.Empty, true, true, false, job.SellImmediately, "00:00", "23:00", Array.Empty<string>(), 0, string.Empty,
                photoAdded ? "my-recipe.jpg" : string.Empty, photoAdded ? photoBase64! : string.Empty,
                false, 40, 0, 0, false,
                (documentXaml.Length > 0), documentXaml, string.Empty, string.Empty, string.Empty, tags, kind, optionEnabled, options, null, null,
                components, false, false, 0, 30, false, 0, 0, 30, 0, false, distributorName, distributorSiteUrl, distributorPhone, distributorMemo, null);
        }
        // A new product goes to the end; an update replaces the old record in place, keeping its
        // position.
        if (existing is null) products.Add(item);
        else products[products.IndexOf(existing)] = item;
        // Only products, categories and feature tags change in the returned catalog.
        var updated = catalog with { Products = products, Categories = categories, FeatureTags = catalogTags };
        var changes = Describe(existing, item, job, added, removedGroups);
        var message = existing is not null
            ? $"'{item.ProductName}' 상품에 적용했습니다."
            : $"'{item.ProductName}'{ObjectParticle(item.ProductName)} 새 상품으로 등록했습니다{(item.IsSaleEnabled ? string.Empty : "(판매 꺼 둠 — 상품 설정에서 켜 주세요)")}.";
        // At most six added items are named in the message, though every one becomes a change row.
        var detail = added.Count == 0 ? message : message + " 새로 더함: " + string.Join(", ", added.Take(6));
        return new Applied(updated, new MyRecipeSyncResult(job.LeaseToken, "applied", productId, detail), changes);
    }

    /// <summary>옵션/구성 항목 이름과 일치하는 매장 상품을 찾아 반환 — 못 찾았을 때 비슷한 이름 후보는 unresolved에 모아 사유 문구에 포함</summary>
    private static ProductCatalogItemSnapshot? ResolveProductForSync(string name, IReadOnlyList<ProductCatalogItemSnapshot> others,
        Func<ProductCatalogItemSnapshot, bool> allowed, List<MyRecipeSyncCandidate> unresolved)
    {
        // Matching is by whole name, ignoring case and outer spaces, among allowed products only.
        var matches = others.Where(item => allowed(item) && ValuesEqual(item.ProductName, name)).ToList();
        // Exactly one match is required; zero or several matches both leave the name unresolved.
        if (matches.Count == 1) return matches[0];
        var needle = (name ?? string.Empty).Trim();
        // With duplicates, the candidates are the duplicate names. Otherwise they are names that
        // contain the searched name or are contained in it, with at most 10 kept. An empty name
        // gives no candidates.
        var similar = (matches.Count > 1
            ? matches.Select(item => item.ProductName).ToList()
            : others.Where(item => allowed(item) && needle.Length > 0 && item.ProductName.Trim().Length > 0 &&
                (item.ProductName.Contains(needle, StringComparison.OrdinalIgnoreCase) || needle.Contains(item.ProductName.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Select(item => item.ProductName).Distinct(StringComparer.OrdinalIgnoreCase).ToList()).Take(10).ToList();
        if (unresolved.Count < 20) unresolved.Add(new MyRecipeSyncCandidate(needle, similar));
        return null;
    }

    /// <summary>변경 행을 모으는 동안 쓰는 상태 — 모은 행과 이전 상품.</summary>
    private struct SyncSummaryState
    {
        public List<MyRecipeSyncChange> rows;
        public ProductCatalogItemSnapshot? before;
    }

    private static List<MyRecipeSyncChange> Describe(ProductCatalogItemSnapshot? before, ProductCatalogItemSnapshot after, MyRecipeSyncJob job, IReadOnlyList<string> added, IReadOnlyList<string> removedGroups)
    {
        // The state is passed by ref to the helpers, so they all add to one list and share one
        // previous product.
        var s = new SyncSummaryState { rows = new(), before = before };
        // A new product starts with a single "new" row; after that every field row is a "set" row.
        if (before is null) s.rows.Add(new MyRecipeSyncChange("new", "새 상품", string.Empty, after.ProductName + " (" + KindLabel(after.ProductKind) + ")"));
        // Both sides go through Canon, so differences in normalization alone produce no row.
        var name = PreviousText(item => item.ProductName, CommunityRecipeLimits.MaxProductNameLength, ref s);
        var previousCategory = PreviousText(item => item.Category, CommunityRecipeLimits.MaxCategoryLength, ref s);
        var nextCategory = Canon(after.Category, CommunityRecipeLimits.MaxCategoryLength);
        var previousDescription = PreviousText(item => item.Description, CommunityRecipeLimits.MaxDescriptionLength, ref s, true);
        var description = Canon(after.Description, CommunityRecipeLimits.MaxDescriptionLength, true);
        var distributor = PreviousText(item => item.DistributorName, CommunityRecipeLimits.MaxDistributorNameLength, ref s);
        var nextDistributor = Canon(after.DistributorName, CommunityRecipeLimits.MaxDistributorNameLength);
        var link = PreviousText(item => item.DistributorSiteUrl, 300, ref s);
        var nextLink = Canon(after.DistributorSiteUrl, 300);
        AddChangedRow("상품 이름", name, Canon(after.ProductName, CommunityRecipeLimits.MaxProductNameLength), ref s);
        AddChangedRow("상품 구분", s.before is null ? string.Empty : KindLabel(s.before.ProductKind), KindLabel(after.ProductKind), ref s);
        AddChangedRow("분류", Short(previousCategory), Short(nextCategory), ref s, previousCategory, nextCategory);
        AddChangedRow("판매금액", s.before is null ? string.Empty : Won(s.before.SalePrice), Won(after.SalePrice), ref s);
        AddChangedRow("할인금액", s.before is null ? string.Empty : Won(s.before.DiscountPrice), Won(after.DiscountPrice), ref s);
        // Descriptions and links are shown shortened to MaxOptionGroups characters, while the full
        // text still decides whether they changed.
        AddChangedRow("상품 설명", Short(previousDescription, MaxOptionGroups), Short(description, MaxOptionGroups), ref s, previousDescription, description);
        // 상품 특성은 표시 글과 함께 TagKey로도 비교합니다.
        AddChangedRow("상품 특성", s.before is null ? string.Empty : Tags(s.before.FeatureTags), Tags(after.FeatureTags), ref s, s.before is null ? string.Empty : TagKey(s.before), TagKey(after));
        AddChangedRow("옵션", s.before is null ? string.Empty : Options(s.before), Options(after), ref s);
        // Removed groups are listed right after the options row.
        s.rows.AddRange(removedGroups.Select(name => new MyRecipeSyncChange("remove", "옵션 그룹 빠짐", string.Empty, name)));
        AddChangedRow("세트 구성", s.before is null ? string.Empty : Components(s.before), Components(after), ref s);
        AddChangedRow("구매처", Short(distributor), Short(nextDistributor), ref s, distributor, nextDistributor);
        AddChangedRow("구매 링크", Short(link, MaxOptionGroups), Short(nextLink, MaxOptionGroups), ref s, link, nextLink);
        // Only a new product gets a sale row, showing whether it sells at once.
        if (before is null) s.rows.Add(new MyRecipeSyncChange("set", "판매", string.Empty, after.IsSaleEnabled ? "바로 판매" : "꺼 둠"));
        // A photo row is added whenever the job had a photo, even if the image turns out the same.
        if (job.HasPhoto)
            s.rows.Add(before is null ? new MyRecipeSyncChange("set", "상품 사진", string.Empty, "레시피 사진")
                : new MyRecipeSyncChange("change", "상품 사진", !string.IsNullOrWhiteSpace(before.ImagePath) || !string.IsNullOrWhiteSpace(before.ImageBase64) ? "지금 사진" : "없음", "레시피 사진"));
        if (job.HasRecipeDocument || !string.IsNullOrEmpty(job.RecipeDocument))
            s.rows.Add(before is null ? new MyRecipeSyncChange("set", "조리 방법", string.Empty, "웹 레시피")
                : new MyRecipeSyncChange("change", "조리 방법", before.IsRecipeEnabled ? "지금 레시피" : "없음", "웹 레시피"));
        foreach (var entry in added)
        {
            // Splitting at the first space turns "분류 디저트" into label "분류" and value "디저트"; an
            // entry without a space becomes a label with no value.
            var split = entry.IndexOf(' '); // '특성 NEW' → ('특성','NEW'), '분류 디저트' → ('분류','디저트')
            s.rows.Add(new MyRecipeSyncChange("add", split > 0 ? entry[..split] : entry, string.Empty, split > 0 ? entry[(split + 1)..] : string.Empty));
        }
        // An update that changed nothing still returns one "none" row, so the list is never empty.
        if (before is not null && s.rows.Count == 0) s.rows.Add(new MyRecipeSyncChange("none", string.Empty, string.Empty, string.Empty));
        return s.rows;
    }
}

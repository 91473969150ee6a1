/*
 * Works out which catalog products an order draws stock from and by how much, and checks a line's
 * selected options against its product's option groups. TryCaptureInventoryComponents resolves
 * each line against a case-insensitive map built from catalog ids, names and barcodes. It records
 * the line's stock-bearing components (the product itself, a set's members, chosen options) on the
 * line and marks it captured. PreserveInventoryComponents carries those captured components onto
 * an edited order. CreateQuantityMap turns an order into per-product-id totals, using captured
 * components where a line has them and the current catalog where it does not. All quantity
 * arithmetic clamps negatives to zero and saturates at int.MaxValue.
 */
namespace ElbeDex;

public static class ProductOrderInventoryPolicy
{
    /// <summary>
    /// True only for a non-null order whose normalized kind is product, whose trimmed status is
    /// neither spelling of canceled, and which has at least one line with a positive quantity; a
    /// null item list counts as no lines.
    /// </summary>
    public static bool ShouldAffectInventory(ProductOrderRecordSnapshot order)
    {
        if (order is null)
        {
            return false;
        }

        var normalizedOrder = ProductOrderDefaults.NormalizeRecord(order);
        var status = (normalizedOrder.Status ?? string.Empty).Trim();
        return string.Equals(normalizedOrder.OrderKind, "product", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
            && (normalizedOrder.Items ?? Array.Empty<ProductOrderLineSnapshot>()).Any(item => item.Quantity > 0);
    }

    /// <summary>
    /// Throwing form of TryCaptureInventoryComponents: the error text from the try form becomes the
    /// InvalidOperationException message.
    /// </summary>
    public static ProductOrderRecordSnapshot CaptureInventoryComponents(
        ProductOrderRecordSnapshot order,
        IEnumerable<ProductCatalogItemSnapshot> products)
    {
        if (!TryCaptureInventoryComponents(order, products, out var capturedOrder, out var error))
        {
            throw new InvalidOperationException(error);
        }

        return capturedOrder;
    }

    /// <summary>
    /// Builds a copy of the normalized order in which every line carries its captured component
    /// list. Any unresolved line, standalone option product or failed option check stops the whole
    /// capture: capturedOrder is then the normalized order with no line changed, and the result is
    /// false.
    /// </summary>
    public static bool TryCaptureInventoryComponents(
        ProductOrderRecordSnapshot order,
        IEnumerable<ProductCatalogItemSnapshot> products,
        out ProductOrderRecordSnapshot capturedOrder,
        out string error)
    {
        var normalizedOrder = ProductOrderDefaults.NormalizeRecord(order);
        var productMap = CreateProductIdentityMap(products ?? Array.Empty<ProductCatalogItemSnapshot>());

        // With an empty catalog nothing can be resolved, so the call succeeds only for orders that
        // would not touch stock. error still holds a message even when the result is true.
        if (productMap.Count == 0)
        {
            capturedOrder = normalizedOrder;
            error = "상품 재고 정보를 찾을 수 없습니다.";
            return !ShouldAffectInventory(normalizedOrder);
        }

        var capturedLines = new List<ProductOrderLineSnapshot>();
        foreach (var line in normalizedOrder.Items ?? Array.Empty<ProductOrderLineSnapshot>())
        {
            // Lookup goes by line id first and then by line name, through the shared identity map.
            var product = ResolveProductFromOrderLine(productMap, line);
            if (product is null)
            {
                capturedOrder = normalizedOrder;
                error = $"{ResolveLineDisplayName(line)} 상품 정보를 찾을 수 없습니다.";
                return false;
            }

            // Option products may only be chosen inside another product's option groups, never
            // ordered as a line of their own.
            if (ProductCatalogProductKinds.IsOption(product.ProductKind))
            {
                capturedOrder = normalizedOrder;
                error = $"{ResolveLineDisplayName(line)} 옵션 상품은 단독 주문할 수 없습니다.";
                return false;
            }

            var components = new List<ProductOrderInventoryComponentSnapshot>();
            // A set draws stock through its members: each member found in the catalog is recorded
            // with at least quantity 1 and flagged by its own stock management. Members not found
            // are skipped without error.
            if (ProductCatalogProductKinds.IsSet(product.ProductKind))
            {
                foreach (var setComponent in product.SetComponents ?? Array.Empty<ProductSetComponentSnapshot>())
                {
                    if (TryResolveProduct(productMap, setComponent.ProductId, setComponent.ProductName, out var setProduct))
                    {
                        AddCapturedComponent(
                            components,
                            setProduct,
                            Math.Max(1, setComponent.Quantity),
                            "set-component",
                            setProduct.IsStockManaged);
                    }
                }
            }
            else
            {
                // A plain product is recorded once per unit of the line; the line quantity is
                // applied later in CreateQuantityMap.
                AddCapturedComponent(components, product, 1, "product", product.IsStockManaged);
            }

            // Appends option entries to the same list; on failure error already holds the reason
            // and the out order is left uncaptured.
            if (!TryCaptureSelectedOptions(product, line, productMap, components, out error))
            {
                capturedOrder = normalizedOrder;
                return false;
            }

            // The line's submitted option entries are replaced by the freshly built list, so the
            // snapshot holds only catalog-validated components.
            capturedLines.Add(line with
            {
                InventoryComponents = components,
                IsInventorySnapshotCaptured = true
            });
        }

        capturedOrder = normalizedOrder with { Items = capturedLines };
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Keeps the stock snapshot of unchanged lines across an edit, so a later catalog change does
    /// not alter what an existing line draws. The result has exactly the updated order's lines;
    /// previous lines with no counterpart are dropped.
    /// </summary>
    public static ProductOrderRecordSnapshot PreserveInventoryComponents(
        ProductOrderRecordSnapshot previousOrder,
        ProductOrderRecordSnapshot updatedOrder)
    {
        var normalizedPreviousOrder = ProductOrderDefaults.NormalizeRecord(previousOrder);
        var normalizedUpdatedOrder = ProductOrderDefaults.NormalizeRecord(updatedOrder);
        var previousLines = normalizedPreviousOrder.Items ?? Array.Empty<ProductOrderLineSnapshot>();
        // Flags previous lines already paired, so two identical updated lines match two distinct
        // previous lines instead of both reusing the first.
        var usedPreviousLines = new bool[previousLines.Count];
        var normalizedLines = new List<ProductOrderLineSnapshot>();

        foreach (var updatedLine in normalizedUpdatedOrder.Items ?? Array.Empty<ProductOrderLineSnapshot>())
        {
            // Matching uses product id, or name when either side lacks an id, plus the option
            // summary; quantity is not compared.
            var previousIndex = FindMatchingPreviousLine(previousLines, usedPreviousLines, updatedLine);
            if (previousIndex < 0)
            {
                normalizedLines.Add(updatedLine);
                continue;
            }

            usedPreviousLines[previousIndex] = true;
            var previousLine = previousLines[previousIndex];
            // A matched line that was never captured gives nothing to keep, so the updated line is
            // used unchanged.
            if (!previousLine.IsInventorySnapshotCaptured)
            {
                normalizedLines.Add(updatedLine);
                continue;
            }

            // ToList gives the updated record its own list instead of sharing the previous line's
            // instance.
            var preservedComponents = previousLine.InventoryComponents ?? Array.Empty<ProductOrderInventoryComponentSnapshot>();
            normalizedLines.Add(updatedLine with
            {
                InventoryComponents = preservedComponents.ToList(),
                IsInventorySnapshotCaptured = true
            });
        }

        return normalizedUpdatedOrder with { Items = normalizedLines };
    }

    /// <summary>
    /// Returns total units per catalog product id (case-insensitive) that the order removes from
    /// stock, or an empty map when ShouldAffectInventory is false. Example: line quantity 2 with
    /// captured entries product A ×1 and stock-managed option O ×3 gives A=2 and O=6.
    /// </summary>
    public static Dictionary<string, int> CreateQuantityMap(
        ProductOrderRecordSnapshot order,
        IEnumerable<ProductCatalogItemSnapshot> products)
    {
        var quantitiesByProductId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!ShouldAffectInventory(order))
        {
            return quantitiesByProductId;
        }

        // This map is only used to resolve names, options and set members; captured lines take
        // their ids from the snapshot.
        var productMap = CreateProductIdentityMap((products ?? Array.Empty<ProductCatalogItemSnapshot>()).ToList());

        foreach (var line in ProductOrderDefaults.NormalizeRecord(order).Items ?? Array.Empty<ProductOrderLineSnapshot>())
        {
            var lineQuantity = Math.Max(0, line.Quantity);
            if (lineQuantity <= 0)
            {
                continue;
            }

            var components = line.InventoryComponents ?? Array.Empty<ProductOrderInventoryComponentSnapshot>();
            // Captured lines use only their stored components, even if the catalog has since
            // changed; non-stock entries are dropped.
            if (line.IsInventorySnapshotCaptured)
            {
                AddCapturedQuantities(
                    quantitiesByProductId,
                    components.Where(component => component.AffectsInventory),
                    lineQuantity,
                    productMap);
                continue;
            }

            // Uncaptured lines fall back to the current catalog; lines that cannot be resolved or
            // that name an option product add nothing.
            var product = ResolveProductFromOrderLine(productMap, line);
            if (product is null || ProductCatalogProductKinds.IsOption(product.ProductKind))
            {
                continue;
            }

            // Set-member entries already present on an uncaptured line take precedence over the
            // catalog's current set definition.
            var setComponentSnapshots = components
                .Where(component => string.Equals(
                    ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind),
                    "set-component",
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (ProductCatalogProductKinds.IsSet(product.ProductKind))
            {
                if (setComponentSnapshots.Count > 0)
                {
                    AddCapturedQuantities(quantitiesByProductId, setComponentSnapshots, lineQuantity, productMap);
                }
                else
                {
                    // Catalog fallback: each set member adds line quantity × member quantity (at
                    // least 1), e.g. 3 sets of a member ×2 add 6. Members that are not
                    // stock-managed or lack an id are skipped in AddProductQuantity.
                    foreach (var setComponent in product.SetComponents ?? Array.Empty<ProductSetComponentSnapshot>())
                    {
                        if (TryResolveProduct(productMap, setComponent.ProductId, setComponent.ProductName, out var setProduct))
                        {
                            AddProductQuantity(
                                quantitiesByProductId,
                                setProduct,
                                MultiplyQuantity(lineQuantity, Math.Max(1, setComponent.Quantity)));
                        }
                    }
                }
            }
            else
            {
                // The product itself counts only if it is stock-managed and has an id.
                AddProductQuantity(quantitiesByProductId, product, lineQuantity);
            }

            // Option entries submitted on the uncaptured line are counted as they stand; those not
            // flagged as affecting stock are skipped inside AddCapturedQuantities.
            AddCapturedQuantities(
                quantitiesByProductId,
                components.Where(component => string.Equals(
                    ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind),
                    "option",
                    StringComparison.OrdinalIgnoreCase)),
                lineQuantity,
                productMap);
        }

        return quantitiesByProductId;
    }

    /// <summary>
    /// Order-independent comparison: entries are grouped by kind, identity and stock flag with
    /// summed quantities, so [A×1, A×1] equals [A×2] but differs from A×2 with another stock flag.
    /// </summary>
    public static bool SameInventoryComponents(
        IReadOnlyList<ProductOrderInventoryComponentSnapshot>? left,
        IReadOnlyList<ProductOrderInventoryComponentSnapshot>? right)
    {
        var leftMap = CreateComponentComparisonMap(left, true);
        var rightMap = CreateComponentComparisonMap(right, true);
        if (leftMap.Count != rightMap.Count)
        {
            return false;
        }

        foreach (var (key, quantity) in leftMap)
        {
            if (!rightMap.TryGetValue(key, out var rightQuantity) || quantity != rightQuantity)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compares only option entries and ignores the stock flag, so a change in whether an option
    /// affects stock does not count as a different selection.
    /// </summary>
    public static bool SameSelectedOptionComponents(
        IReadOnlyList<ProductOrderInventoryComponentSnapshot>? left,
        IReadOnlyList<ProductOrderInventoryComponentSnapshot>? right)
    {
        var leftOptions = CreateComponentComparisonMap(
            (left ?? Array.Empty<ProductOrderInventoryComponentSnapshot>()).Where(component => string.Equals(
                ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind),
                "option",
                StringComparison.OrdinalIgnoreCase)),
            includeInventoryFlag: false);
        var rightOptions = CreateComponentComparisonMap(
            (right ?? Array.Empty<ProductOrderInventoryComponentSnapshot>()).Where(component => string.Equals(
                ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind),
                "option",
                StringComparison.OrdinalIgnoreCase)),
            includeInventoryFlag: false);

        return HaveSameQuantities(leftOptions, rightOptions);
    }

    /// <summary>
    /// Key example: an option with id P1 that affects stock becomes option|id:P1|stock:True. Id is
    /// preferred over name, so two entries with the same id but different names share a key.
    /// </summary>
    private static Dictionary<string, int> CreateComponentComparisonMap(
        IEnumerable<ProductOrderInventoryComponentSnapshot>? components,
        bool includeInventoryFlag = true)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in components ?? Array.Empty<ProductOrderInventoryComponentSnapshot>())
        {
            var identity = !string.IsNullOrWhiteSpace(component.ProductId)
                ? $"id:{component.ProductId.Trim()}"
                : $"name:{(component.ProductName ?? string.Empty).Trim()}";
            var kind = ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind);
            var stockFlag = includeInventoryFlag ? $"|stock:{component.AffectsInventory}" : string.Empty;
            var key = kind + "|" + identity + stockFlag;
            // Repeated keys add up; negative quantities count as zero here, unlike capture where a
            // quantity is raised to at least 1.
            result.TryGetValue(key, out var quantity);
            result[key] = AddQuantity(quantity, Math.Max(0, component.Quantity));
        }

        return result;
    }

    private static bool HaveSameQuantities(
        IReadOnlyDictionary<string, int> left,
        IReadOnlyDictionary<string, int> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        foreach (var (key, quantity) in left)
        {
            if (!right.TryGetValue(key, out var rightQuantity) || quantity != rightQuantity)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds line quantity × component quantity per product id. Option entries that resolve to a set
    /// product are expanded through the set's members instead of being counted themselves.
    /// </summary>
    private static void AddCapturedQuantities(
        IDictionary<string, int> quantitiesByProductId,
        IEnumerable<ProductOrderInventoryComponentSnapshot> components,
        int lineQuantity,
        IReadOnlyDictionary<string, ProductCatalogItemSnapshot> productMap)
    {
        foreach (var component in components)
        {
            if (!component.AffectsInventory)
            {
                continue;
            }

            // Expansion example: line ×2, set option ×1 whose member M is ×3 adds 6 to M. If the
            // set's members cannot be resolved the entry adds nothing, since the continue runs
            // either way.
            if (ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind) == "option"
                && TryResolveProduct(productMap, component.ProductId, component.ProductName, out var optionProduct)
                && ProductCatalogProductKinds.IsSet(optionProduct.ProductKind))
            {
                if (ProductOptionStockPolicy.TryResolveSetComponents(
                    optionProduct,
                    productMap.Values,
                    out var optionComponents))
                {
                    foreach (var optionComponent in optionComponents)
                    {
                        AddProductQuantity(
                            quantitiesByProductId,
                            optionComponent.Product,
                            MultiplyQuantity(lineQuantity, MultiplyQuantity(component.Quantity, optionComponent.Quantity)));
                    }
                }

                continue;
            }

            // The stored id is used as is; the name is resolved through the catalog only when the
            // id is blank, and entries still lacking an id are skipped.
            var productId = (component.ProductId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(productId) && TryResolveProduct(productMap, component.ProductId, component.ProductName, out var resolvedProduct))
            {
                productId = (resolvedProduct.ProductId ?? string.Empty).Trim();
            }

            if (string.IsNullOrWhiteSpace(productId))
            {
                continue;
            }

            quantitiesByProductId.TryGetValue(productId, out var current);
            // A stored quantity of zero or less counts as 1 unit per line unit here.
            quantitiesByProductId[productId] = AddQuantity(
                current,
                MultiplyQuantity(lineQuantity, Math.Max(1, component.Quantity)));
        }
    }

    /// <summary>
    /// Ignores zero quantities, products that are not stock-managed and products without an id.
    /// </summary>
    private static void AddProductQuantity(
        IDictionary<string, int> quantitiesByProductId,
        ProductCatalogItemSnapshot product,
        int quantity)
    {
        var productId = (product.ProductId ?? string.Empty).Trim();
        if (quantity <= 0 || !product.IsStockManaged || string.IsNullOrWhiteSpace(productId))
        {
            return;
        }

        quantitiesByProductId.TryGetValue(productId, out var current);
        quantitiesByProductId[productId] = AddQuantity(current, quantity);
    }

    /// <summary>
    /// Saturating multiply: negatives become 0 and the long product is capped, so 50000 × 50000
    /// gives int.MaxValue instead of wrapping.
    /// </summary>
    private static int MultiplyQuantity(int left, int right)
    {
        return (int)Math.Min(int.MaxValue, (long)Math.Max(0, left) * Math.Max(0, right));
    }

    /// <summary>
    /// Saturating add with the same clamping as MultiplyQuantity.
    /// </summary>
    private static int AddQuantity(int left, int right)
    {
        return (int)Math.Min(int.MaxValue, (long)Math.Max(0, left) + Math.Max(0, right));
    }

    /// <summary>
    /// Adds or merges one component. An entry matching on id and normalized kind gets the
    /// quantities summed and the stock flag OR-ed, so one product reached twice yields a single
    /// entry. Products with neither id nor name are ignored and quantities below 1 become 1.
    /// </summary>
    private static void AddCapturedComponent(
        ICollection<ProductOrderInventoryComponentSnapshot> components,
        ProductCatalogItemSnapshot product,
        int quantity,
        string componentKind,
        bool affectsInventory)
    {
        var productId = (product.ProductId ?? string.Empty).Trim();
        var productName = (product.ProductName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(productId) && string.IsNullOrWhiteSpace(productName))
        {
            return;
        }

        var normalizedKind = ProductOrderInventoryComponentKinds.Normalize(componentKind);
        // The match is on id only, so components without an id never merge with one another.
        var existing = components.FirstOrDefault(component =>
            string.Equals(component.ProductId, productId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(component.ComponentKind, normalizedKind, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            components.Add(new ProductOrderInventoryComponentSnapshot(
                productId,
                productName,
                Math.Max(1, quantity),
                normalizedKind,
                affectsInventory));
            return;
        }

        // Merging replaces the record in place and needs list indexing; the lists built in this
        // file are List instances.
        if (components is List<ProductOrderInventoryComponentSnapshot> typedComponents)
        {
            var index = typedComponents.IndexOf(existing);
            typedComponents[index] = existing with
            {
                Quantity = AddQuantity(existing.Quantity, Math.Max(1, quantity)),
                AffectsInventory = existing.AffectsInventory || affectsInventory
            };
        }
    }

    /// <summary>
    /// Validates the line's chosen options against the product's enabled option groups and, on
    /// success, appends option and set-member entries to capturedComponents. Returns false with a
    /// display-ready error at the first rule broken.
    /// </summary>
    private static bool TryCaptureSelectedOptions(
        ProductCatalogItemSnapshot product,
        ProductOrderLineSnapshot line,
        IReadOnlyDictionary<string, ProductCatalogItemSnapshot> productMap,
        ICollection<ProductOrderInventoryComponentSnapshot> capturedComponents,
        out string error)
    {
        // Options come from the line's submitted option entries; other entry kinds on the incoming
        // line are ignored.
        var submittedOptions = (line.InventoryComponents ?? Array.Empty<ProductOrderInventoryComponentSnapshot>())
            .Where(component => string.Equals(
                ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind),
                "option",
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        // With the option menu disabled the product is treated as having no groups at all.
        var optionGroups = product.IsOptionMenuEnabled
            ? (product.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>())
                .Where(group => group.IsEnabled)
                .ToList()
            : [];
        // Keyed by trimmed catalog id. One option product may appear in several groups, so its
        // rules are collected in a list and all of them must hold.
        var allowedOptionProducts = new Dictionary<string, ProductCatalogItemSnapshot>(StringComparer.OrdinalIgnoreCase);
        var optionRulesByProductId = new Dictionary<string, List<ProductOptionItemSnapshot>>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in optionGroups)
        {
            foreach (var option in group.Options ?? Array.Empty<ProductOptionItemSnapshot>())
            {
                if (!TryResolveProduct(productMap, option.ProductId, option.ProductName, out var optionProduct)
                    || string.IsNullOrWhiteSpace(optionProduct.ProductId))
                {
                    continue;
                }

                var productId = optionProduct.ProductId.Trim();
                allowedOptionProducts.TryAdd(productId, optionProduct);
                if (!optionRulesByProductId.TryGetValue(productId, out var rules))
                {
                    rules = [];
                    optionRulesByProductId[productId] = rules;
                }

                rules.Add(option);
            }
        }

        var validatedQuantities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Lines without structured options but with a free-text summary are parsed from that
        // summary. A summary that cannot be parsed fails the line unless it starts with one of the
        // non-option prefixes.
        if (submittedOptions.Count == 0
            && optionGroups.Count > 0
            && !string.IsNullOrWhiteSpace(line.OptionSummary)
            && !IsNonOptionOrderSummary(line.OptionSummary)
            && !TryParseLegacyOptionSummary(line.OptionSummary, allowedOptionProducts.Values, out submittedOptions))
        {
            error = $"{ResolveLineDisplayName(line)} 옵션 선택 정보를 확인할 수 없습니다.";
            return false;
        }

        // Every submitted option must resolve in the catalog and belong to one of the enabled
        // groups. Repeats of the same product are summed, each counting at least 1.
        foreach (var component in submittedOptions)
        {
            if (!TryResolveProduct(productMap, component.ProductId, component.ProductName, out var option)
                || string.IsNullOrWhiteSpace(option.ProductId)
                || !allowedOptionProducts.ContainsKey(option.ProductId))
            {
                error = $"{ResolveLineDisplayName(line)}에 허용되지 않은 옵션이 포함되어 있습니다.";
                return false;
            }

            var productId = option.ProductId.Trim();
            validatedQuantities.TryGetValue(productId, out var current);
            validatedQuantities[productId] = AddQuantity(current, Math.Max(1, component.Quantity));
        }

        if (optionGroups.Count == 0 && validatedQuantities.Count > 0)
        {
            error = $"{ResolveLineDisplayName(line)}은(는) 옵션을 선택할 수 없는 상품입니다.";
            return false;
        }

        foreach (var (productId, quantity) in validatedQuantities)
        {
            var rules = optionRulesByProductId[productId];
            // The strictest rule wins: highest minimum and lowest maximum. A rule's maximum never
            // drops below its own minimum (or 1), so rules min 2 and max 0 allow exactly 2, and
            // min 0 and max 5 allow 1 to 5.
            var minimum = rules.Max(rule => Math.Max(0, rule.MinRequiredQuantity));
            var maximum = rules.Min(rule => Math.Max(Math.Max(1, rule.MinRequiredQuantity), rule.MaxRequiredQuantity));
            if (quantity < Math.Max(1, minimum) || quantity > maximum)
            {
                var minimumText = Math.Max(1, minimum);
                error = $"{allowedOptionProducts[productId].ProductName} 옵션 수량은 {minimumText:N0}~{maximum:N0}개만 선택할 수 있습니다.";
                return false;
            }

            var optionProduct = allowedOptionProducts[productId];
            // Passing the quantity check is not enough; the option product must also be on sale
            // and not sold out.
            if (!optionProduct.IsSaleEnabled || optionProduct.IsSoldOut)
            {
                error = $"{optionProduct.ProductName} 옵션은 현재 판매할 수 없습니다.";
                return false;
            }
        }

        // Counts selected option products per group. Any unselected option with a positive minimum
        // fails the line even if the group minimum is met.
        foreach (var group in optionGroups)
        {
            var selectedTypeCount = 0;
            foreach (var option in group.Options ?? Array.Empty<ProductOptionItemSnapshot>())
            {
                if (!TryResolveProduct(productMap, option.ProductId, option.ProductName, out var optionProduct))
                {
                    continue;
                }

                var selected = !string.IsNullOrWhiteSpace(optionProduct.ProductId)
                    && validatedQuantities.ContainsKey(optionProduct.ProductId.Trim());
                if (selected)
                {
                    selectedTypeCount++;
                }
                else if (option.MinRequiredQuantity > 0)
                {
                    error = $"{optionProduct.ProductName} 옵션을 {Math.Max(1, option.MinRequiredQuantity):N0}개 이상 선택해 주세요.";
                    return false;
                }
            }

            // The group minimum counts distinct selected options, not units.
            var groupMinimum = Math.Max(0, group.MinRequiredQuantity);
            if (selectedTypeCount < groupMinimum)
            {
                var groupName = string.IsNullOrWhiteSpace(group.GroupName) ? "필수 옵션" : group.GroupName.Trim();
                error = $"{ResolveLineDisplayName(line)}의 {groupName} 옵션을 {groupMinimum:N0}개 이상 선택해 주세요.";
                return false;
            }

            // A maximum of zero or less means the group has no upper limit.
            var maximumSelectable = Math.Max(0, group.MaxSelectableQuantity);
            if (maximumSelectable > 0 && selectedTypeCount > maximumSelectable)
            {
                var groupName = string.IsNullOrWhiteSpace(group.GroupName) ? "옵션" : group.GroupName.Trim();
                error = $"{ResolveLineDisplayName(line)}의 {groupName} 옵션은 최대 {maximumSelectable:N0}개 옵션만 선택 가능합니다.";
                return false;
            }
        }

        // Rejects a line that carries an option summary with groups present when no option ended
        // up validated.
        if (optionGroups.Count > 0
            && !string.IsNullOrWhiteSpace(line.OptionSummary)
            && !IsNonOptionOrderSummary(line.OptionSummary)
            && validatedQuantities.Count == 0)
        {
            error = $"{ResolveLineDisplayName(line)} 옵션 선택 정보를 확인할 수 없습니다.";
            return false;
        }

        // A set option draws stock through its members, each recorded as set-member entries at
        // option quantity × member quantity, e.g. option ×2 with member ×3 gives 6. All members
        // must be on sale and in stock.
        foreach (var (productId, quantity) in validatedQuantities)
        {
            var option = allowedOptionProducts[productId];
            var optionIsSet = ProductCatalogProductKinds.IsSet(option.ProductKind);
            if (optionIsSet)
            {
                if (!ProductOptionStockPolicy.TryResolveSetComponents(option, productMap.Values, out var optionComponents)
                    || optionComponents.Any(component => !component.Product.IsSaleEnabled || component.Product.IsSoldOut))
                {
                    error = $"{option.ProductName} 세트 옵션의 구성상품을 확인해 주세요.";
                    return false;
                }

                foreach (var optionComponent in optionComponents)
                {
                    AddCapturedComponent(
                        capturedComponents,
                        optionComponent.Product,
                        MultiplyQuantity(quantity, optionComponent.Quantity),
                        "set-component",
                        optionComponent.Product.IsStockManaged);
                }
            }

            // The option entry is always kept for the selection record, but a set option is
            // flagged as not affecting stock so its units are not counted on top of its members.
            AddCapturedComponent(
                capturedComponents,
                option,
                quantity,
                "option",
                !optionIsSet && option.IsStockManaged);
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Parses free text such as "Extra Shot x2, Syrup" into option entries: Extra Shot ×2 and Syrup
    /// ×1. Any segment that matches no allowed name, or has a non-positive quantity, fails the
    /// whole parse and leaves the list empty.
    /// </summary>
    private static bool TryParseLegacyOptionSummary(
        string optionSummary,
        IEnumerable<ProductCatalogItemSnapshot> allowedProducts,
        out List<ProductOrderInventoryComponentSnapshot> submittedOptions)
    {
        submittedOptions = [];
        // Longest names are tried first, so a name is checked before any shorter name that is its
        // prefix.
        var uniqueProducts = (allowedProducts ?? Array.Empty<ProductCatalogItemSnapshot>())
            .Where(product => !string.IsNullOrWhiteSpace(product.ProductId) && !string.IsNullOrWhiteSpace(product.ProductName))
            .DistinctBy(product => product.ProductId, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(product => product.ProductName.Trim().Length)
            .ToList();
        // Segments are split on commas, semicolons and line breaks, trimmed, and empty ones are
        // dropped.
        var segments = (optionSummary ?? string.Empty)
            .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length == 0 || uniqueProducts.Count == 0)
        {
            return false;
        }

        foreach (var segment in segments)
        {
            ProductCatalogItemSnapshot? matchedProduct = null;
            var quantity = 0;
            foreach (var product in uniqueProducts)
            {
                var productName = product.ProductName.Trim();
                if (!segment.StartsWith(productName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The rest of the segment after the name must be empty (quantity 1) or a
                // multiplication sign followed by an integer; anything else moves on to the next
                // candidate name.
                var suffix = segment[productName.Length..].Trim();
                if (suffix.Length == 0)
                {
                    matchedProduct = product;
                    quantity = 1;
                    break;
                }

                // The count is tried with invariant culture first and then with ko-KR, both
                // allowing thousands separators, so "x1,000" reads as 1000.
                if ((suffix[0] is 'x' or 'X' or '×') && int.TryParse(
                    suffix[1..].Trim(),
                    System.Globalization.NumberStyles.Integer | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsedQuantity)
                    || (suffix[0] is 'x' or 'X' or '×') && int.TryParse(
                        suffix[1..].Trim(),
                        System.Globalization.NumberStyles.Integer | System.Globalization.NumberStyles.AllowThousands,
                        System.Globalization.CultureInfo.GetCultureInfo("ko-KR"),
                        out parsedQuantity))
                {
                    matchedProduct = product;
                    quantity = parsedQuantity;
                    break;
                }
            }

            // A zero count such as "x0" fails the whole parse, not just that segment.
            if (matchedProduct is null || quantity <= 0)
            {
                submittedOptions = [];
                return false;
            }

            submittedOptions.Add(new ProductOrderInventoryComponentSnapshot(
                matchedProduct.ProductId,
                matchedProduct.ProductName,
                quantity,
                "option",
                true));
        }

        return submittedOptions.Count > 0;
    }

    /// <summary>
    /// Public entry to the summary parser: collects the catalog products behind the product's
    /// enabled option groups and parses the summary against them. Group limits and sale status are
    /// not checked here.
    /// </summary>
    public static bool TryResolveLegacyOptionSummary(
        ProductCatalogItemSnapshot product,
        string optionSummary,
        IEnumerable<ProductCatalogItemSnapshot> catalogProducts,
        out List<ProductOrderInventoryComponentSnapshot> submittedOptions)
    {
        submittedOptions = [];
        if (!product.IsOptionMenuEnabled
            || string.IsNullOrWhiteSpace(optionSummary)
            || IsNonOptionOrderSummary(optionSummary))
        {
            return false;
        }

        var productMap = CreateProductIdentityMap(catalogProducts ?? Array.Empty<ProductCatalogItemSnapshot>());
        var options = new List<ProductCatalogItemSnapshot>();
        foreach (var group in (product.OptionGroups ?? Array.Empty<ProductOptionGroupSnapshot>()).Where(group => group.IsEnabled))
        {
            foreach (var option in group.Options ?? Array.Empty<ProductOptionItemSnapshot>())
            {
                if (TryResolveProduct(productMap, option.ProductId, option.ProductName, out var optionProduct)
                    && !string.IsNullOrWhiteSpace(optionProduct.ProductId))
                {
                    options.Add(optionProduct);
                }
            }
        }

        // False when no option resolves to a catalog product with an id; the parser removes
        // duplicate products itself.
        return options.Count > 0 && TryParseLegacyOptionSummary(optionSummary, options, out submittedOptions);
    }

    /// <summary>
    /// Summaries starting with one of these two fixed prefixes (case-insensitive, after trimming)
    /// are order annotations, not option selections, and skip option parsing.
    /// </summary>
    private static bool IsNonOptionOrderSummary(string optionSummary)
    {
        var normalized = (optionSummary ?? string.Empty).Trim();
        return normalized.StartsWith("이벤트 쿠폰", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("gamecoupon:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One catalog lookup keyed by trimmed id, name and barcode, compared case-insensitively.
    /// </summary>
    private static Dictionary<string, ProductCatalogItemSnapshot> CreateProductIdentityMap(
        IEnumerable<ProductCatalogItemSnapshot> products)
    {
        var map = new Dictionary<string, ProductCatalogItemSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in products)
        {
            // TryAdd keeps the first product for a key, so if a later product's id equals an
            // earlier product's name or barcode, that key resolves to the earlier product.
            AddProductIdentity(map, product.ProductId, product);
            AddProductIdentity(map, product.ProductName, product);
            AddProductIdentity(map, product.Barcode, product);
        }

        return map;
    }

    private static void AddProductIdentity(
        IDictionary<string, ProductCatalogItemSnapshot> productMap,
        string? identity,
        ProductCatalogItemSnapshot product)
    {
        var normalizedIdentity = (identity ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(normalizedIdentity))
        {
            productMap.TryAdd(normalizedIdentity, product);
        }
    }

    /// <summary>
    /// Blank ids trim to an empty string that is never a key, so such lines resolve by name.
    /// </summary>
    private static ProductCatalogItemSnapshot? ResolveProductFromOrderLine(
        IReadOnlyDictionary<string, ProductCatalogItemSnapshot> productMap,
        ProductOrderLineSnapshot line)
    {
        return productMap.TryGetValue((line.ProductId ?? string.Empty).Trim(), out var product)
            ? product
            : productMap.GetValueOrDefault((line.ProductName ?? string.Empty).Trim());
    }

    /// <summary>
    /// Same id-then-name lookup as ResolveProductFromOrderLine, in try form; product is null when
    /// the result is false.
    /// </summary>
    private static bool TryResolveProduct(
        IReadOnlyDictionary<string, ProductCatalogItemSnapshot> productMap,
        string? productId,
        string? productName,
        out ProductCatalogItemSnapshot product)
    {
        if (productMap.TryGetValue((productId ?? string.Empty).Trim(), out product!))
        {
            return true;
        }

        return productMap.TryGetValue((productName ?? string.Empty).Trim(), out product!);
    }

    /// <summary>
    /// Returns the index of the first unused previous line for the same product with the same
    /// option summary, or -1.
    /// </summary>
    private static int FindMatchingPreviousLine(
        IReadOnlyList<ProductOrderLineSnapshot> previousLines,
        IReadOnlyList<bool> previousLineUsed,
        ProductOrderLineSnapshot updatedLine)
    {
        for (var i = 0; i < previousLines.Count; i++)
        {
            if (previousLineUsed[i])
            {
                continue;
            }

            var previousLine = previousLines[i];
            // Ids are compared only when both lines have one; otherwise names decide, so a line
            // that gained an id still matches its old form by name.
            var sameProduct = !string.IsNullOrWhiteSpace(previousLine.ProductId) && !string.IsNullOrWhiteSpace(updatedLine.ProductId)
                ? SameText(previousLine.ProductId, updatedLine.ProductId)
                : SameText(previousLine.ProductName, updatedLine.ProductName);
            if (sameProduct && SameText(previousLine.OptionSummary, updatedLine.OptionSummary))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Null and blank count as equal, and comparison ignores case and surrounding whitespace.
    /// </summary>
    private static bool SameText(string? left, string? right)
    {
        return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Error messages name the line by product name, then by id, then by a fixed fallback text.
    /// </summary>
    private static string ResolveLineDisplayName(ProductOrderLineSnapshot line)
    {
        var productName = (line.ProductName ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(productName))
        {
            return productName;
        }

        var productId = (line.ProductId ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(productId) ? productId : "주문 상품";
    }
}

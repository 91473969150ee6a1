/*
 * Validates and rebuilds edits made from a wireless device to unpaid product orders. BlockReason
 * decides whether an order may be edited at all. Catalog and Lines give the client the sellable
 * products and the order's current lines in matching shapes, and Apply checks a requested set of
 * lines against the catalog, prices it and returns a new order record. Revision and RequestHash
 * turn a record or a request into an uppercase SHA-256 hex string using the shared Json options.
 * PaymentLockAmount and IsRecentOperation check approval amounts and operation timestamps, and no
 * state is kept between calls.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElbeDex;

public static class WirelessOrderEditingPolicy
{
    /// <summary>
    /// Apply refuses requests with more lines than this, and also requests with none.
    /// </summary>
    public const int MaxLines = 80;
    /// <summary>
    /// Ceiling for both line quantities and option quantities in Apply; its error message quotes
    /// the 1–99 range, so keep the two in step.
    /// </summary>
    public const int MaxQuantity = 99;
    public const int OperationLifetimeDays = 7;
    public const int ReceiptRetentionDays = 8;

    /// <summary>
    /// Accepts timestamps from OperationLifetimeDays in the past up to five minutes in the future.
    /// Strings without an offset are read as UTC, and anything over 40 characters is refused before
    /// parsing.
    /// </summary>
    public static bool IsRecentOperation(string? requestedAtUtc, DateTime utcNow) =>
        !string.IsNullOrWhiteSpace(requestedAtUtc) && requestedAtUtc.Length <= 40 &&
        DateTimeOffset.TryParse(requestedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var requested) &&
        requested.UtcDateTime >= utcNow.AddDays(-OperationLifetimeDays) &&
        requested.UtcDateTime <= utcNow.AddMinutes(5);

    /// <summary>
    /// A requested amount of zero means the full order total. Since &amp;&amp; binds tighter than
    /// ||, only a "counter" device may approve less than the total; every other device must ask for
    /// exactly the total. Example: with a total of 10000 and a request of 4000, a counter gets 4000
    /// and any other kind throws.
    /// </summary>
    public static int PaymentLockAmount(string? deviceKind, int orderTotal, int requestedApprovalAmount)
    {
        if (orderTotal <= 0) throw new InvalidOperationException("결제금액이 있는 주문만 결제할 수 있습니다.");
        var amount = requestedApprovalAmount == 0 ? orderTotal : requestedApprovalAmount;
        if (amount <= 0 || amount > orderTotal || deviceKind != "counter" && amount != orderTotal)
            throw new InvalidOperationException("승인 요청 금액과 주문금액을 확인해 주세요.");
        return amount;
    }

    /// <summary>
    /// The record is normalized before hashing so that equivalent records give the same string;
    /// changing any serialized field or the Json options changes the result.
    /// </summary>
    public static string Revision(ProductOrderRecordSnapshot order) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(ProductOrderDefaults.NormalizeRecord(order), Json)));

    /// <summary>
    /// The request is hashed as given, without normalization, so reordered lines or selections give
    /// a different hash.
    /// </summary>
    public static string RequestHash(WirelessOrderEditRequest request) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, Json)));

    /// <summary>
    /// Returns the message of the first failing rule, or null when editing is allowed. Checks run
    /// in order: order kind, payment method, status, then any payment, settlement or cancellation
    /// trace.
    /// </summary>
    public static string? BlockReason(ProductOrderRecordSnapshot order, bool hasAuthorization)
    {
        // Case and spaces are removed so that spellings differing only in those still match the
        // card and cash values below.
        var method = (order.PaymentMethod ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        // A null OrderKind matches neither pattern, so it is blocked as well.
        if (order.OrderKind is not ("" or "product"))
            return "일반 상품 주문만 수정할 수 있습니다.";
        if (method != "카드" && method != "card" && method != "현금" && method != "cash")
            return "결제 전 카드·현금 주문만 수정할 수 있습니다.";
        if (order.Status is not ("ordered" or "selling")) return "이미 완료되었거나 취소된 주문은 수정할 수 없습니다.";
        // hasAuthorization comes from the caller. Any prepayment, time or mileage deduction,
        // granted bonus, cancellation, or completion, cancel, transfer or usage-end timestamp
        // blocks the edit.
        if (order.IsPrepaid || hasAuthorization || !string.IsNullOrWhiteSpace(order.CancellationType) || !string.IsNullOrWhiteSpace(order.CompletedAtUtc) || !string.IsNullOrWhiteSpace(order.CanceledAtUtc) || !string.IsNullOrWhiteSpace(order.BankTransferProcessedAtUtc) || order.TimePaymentDeductedAmount > 0 || order.TimePaymentDeductedMinutes > 0 || order.TimePaymentDeductedSeconds > 0 || order.MileageUsedAmount > 0 || order.ProductMileageUsedAmount > 0 || order.ProductBonusGranted || !string.IsNullOrWhiteSpace(order.UsageEndedAtUtc))
            return "결제 또는 정산 기록이 있는 주문은 수정할 수 없습니다.";
        return null;
    }

    public static IReadOnlyList<WirelessEditProduct> Catalog(
        ProductCatalogSnapshot catalog,
        DateTime now,
        IReadOnlyList<MemberProductDiscountSnapshot>? discounts = null,
        int gradePercent = 0)
    {
        // ToDictionary throws if two products share an id ignoring case. The map lets each option
        // entry resolve to its full catalog product.
        var map = catalog.Products.ToDictionary(p => p.ProductId, StringComparer.OrdinalIgnoreCase);
        // Option-kind products never appear as top-level entries, only nested under a parent.
        // Top-level availability includes the stock count, and group minimum and maximum are
        // clamped to zero or more.
        return catalog.Products.Where(p => !ProductCatalogProductKinds.IsOption(p.ProductKind)).Select(p =>
            new WirelessEditProduct(
                p.ProductId,
                p.ProductName,
                p.Category,
                Price(p, discounts, gradePercent),
                Available(p, now, checkStock: true),
                (p.IsOptionMenuEnabled ? p.OptionGroups ?? [] : []).Where(g => g.IsEnabled).Select(g =>
                    new WirelessEditOptionGroup(
                        g.GroupId,
                        g.GroupName,
                        Math.Max(0, g.MinRequiredQuantity),
                        Math.Max(0, g.MaxSelectableQuantity),
                        (g.Options ?? []).Where(o => map.ContainsKey(o.ProductId)).Select(o =>
                        {
                            // Options whose id is missing from the catalog were already dropped by
                            // the Where above. The maximum is raised to at least max(1, minimum),
                            // so min 2 with max 0 becomes max 2. Option availability uses the
                            // shared stock policy's sold-out result plus the schedule, not the
                            // option's own stock count.
                            var option = map[o.ProductId];
                            return new WirelessEditOption(
                                option.ProductId,
                                option.ProductName,
                                ProductOptionPricePolicy.ResolveUnitPrice(p, option),
                                Math.Max(0, o.MinRequiredQuantity),
                                Math.Max(Math.Max(1, o.MinRequiredQuantity), o.MaxRequiredQuantity),
                                !ProductOptionStockPolicy.Resolve(option, catalog.Products).IsSoldOut &&
                                    Available(option, now, checkStock: false));
                        }).ToList()))
                .ToList())
        ).ToList();
    }

    /// <summary>
    /// Turns the stored order back into edit lines so a client can show them and send them to Apply
    /// again.
    /// </summary>
    public static IReadOnlyList<WirelessOrderEditLine> Lines(ProductOrderRecordSnapshot order, ProductCatalogSnapshot catalog)
    {
        // Components are captured first so each item's option components reflect the current
        // catalog.
        var current = ProductOrderInventoryPolicy.CaptureInventoryComponents(order, catalog.Products);
        var map = catalog.Products.ToDictionary(p => p.ProductId, StringComparer.OrdinalIgnoreCase);
        return current.Items.Select(line =>
        {
            map.TryGetValue(line.ProductId, out var product);
            // Each option component is tied to the first enabled group that lists its id. If the
            // product has left the catalog or no group matches, the group id is empty, and Apply
            // then finds no group unless a group's id is itself empty.
            var options = (line.InventoryComponents ?? [])
                .Where(c => c.ComponentKind == "option")
                .Select(c => new WirelessOrderOptionSelection(
                    (product?.OptionGroups ?? []).FirstOrDefault(g => g.IsEnabled && g.Options.Any(o => string.Equals(o.ProductId, c.ProductId, StringComparison.OrdinalIgnoreCase)))?.GroupId ?? "",
                    c.ProductId,
                    c.Quantity))
                .ToList();
            return new WirelessOrderEditLine(line.ProductId, line.Quantity, options);
        }).ToList();
    }

    public static ProductOrderRecordSnapshot Apply(
        ProductOrderRecordSnapshot current,
        ProductCatalogSnapshot catalog,
        IReadOnlyList<WirelessOrderEditLine> requestedLines,
        DateTime now,
        IReadOnlyList<MemberProductDiscountSnapshot>? discounts = null,
        int gradePercent = 0)
    {
        // Null, empty or more than MaxLines lines are all refused with the same message.
        if (requestedLines is null || requestedLines.Count is < 1 or > MaxLines)
            throw new InvalidOperationException("상품을 1개 이상 담아 주세요. 빈 주문은 저장하거나 결제할 수 없습니다.");
        var map = catalog.Products.ToDictionary(p => p.ProductId, StringComparer.OrdinalIgnoreCase);
        var lines = new List<ProductOrderLineSnapshot>();
        long total = 0;
        foreach (var requested in requestedLines)
        {
            if (requested.Quantity is < 1 or > MaxQuantity) throw new InvalidOperationException("상품 수량은 1~99개만 가능합니다.");
            // Option-kind products cannot be ordered as lines of their own.
            if (!map.TryGetValue(requested.ProductId ?? "", out var product) || ProductCatalogProductKinds.IsOption(product.ProductKind))
                throw new InvalidOperationException("판매 상품을 찾을 수 없습니다. 상품 목록을 새로고침해 주세요.");
            // Checks the sale flag, sold-out flag and schedule, but not the stock count.
            if (!Available(product, now, checkStock: false)) throw new InvalidOperationException(product.ProductName + " 상품은 현재 판매할 수 없습니다.");
            // Only enabled groups are selectable, and only when the product's option menu is on;
            // group ids match ignoring case.
            var groups = (product.IsOptionMenuEnabled ? product.OptionGroups ?? [] : []).Where(g => g.IsEnabled)
                .ToDictionary(g => g.GroupId, StringComparer.OrdinalIgnoreCase);
            var components = new List<ProductOrderInventoryComponentSnapshot>();
            // Option ids are tracked per line, so an option cannot appear twice in one line, even
            // under two groups, but it may appear again on other lines.
            var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The unit price starts at the discounted product price, and each option then adds to
            // it.
            long unit = Price(product, discounts, gradePercent);
            var names = new List<string>();
            foreach (var selection in requested.Selections ?? [])
            {
                // A selection must name an enabled group, an option that group lists, and a
                // product present in the catalog.
                if (!groups.TryGetValue(selection.GroupId ?? "", out var group) || !group.Options.Any(o => string.Equals(o.ProductId, selection.ProductId, StringComparison.OrdinalIgnoreCase)) ||
                    !map.TryGetValue(selection.ProductId ?? "", out var option) || !selected.Add(option.ProductId))
                    throw new InvalidOperationException("허용되지 않거나 중복된 옵션이 있습니다.");
                if (selection.Quantity is < 1 or > MaxQuantity || !Available(option, now, checkStock: false)) throw new InvalidOperationException(option.ProductName + " 옵션을 선택할 수 없습니다.");
                // Example: a base of 3000 with an option priced 500 taken twice gives a unit of
                // 4000. checked makes overflow throw rather than wrap.
                unit = checked(unit + ProductOptionPricePolicy.ResolveUnitPrice(product, option) * (long)selection.Quantity);
                names.Add(selection.Quantity > 1 ? option.ProductName + " x" + selection.Quantity : option.ProductName);
                components.Add(new ProductOrderInventoryComponentSnapshot(option.ProductId, option.ProductName, selection.Quantity, "option", true));
            }
            // The (int) cast when the line is built needs the unit to fit.
            if (unit > int.MaxValue) throw new InvalidOperationException("상품 금액이 허용 범위를 초과했습니다.");
            // Continuing the example, a line quantity of 3 adds 12000 to the total.
            total = checked(total + unit * requested.Quantity);
            if (total > int.MaxValue) throw new InvalidOperationException("주문 금액이 허용 범위를 초과했습니다.");
            // Option names are joined with commas, with " xN" added when an option's quantity is
            // above one.
            lines.Add(new ProductOrderLineSnapshot(product.ProductId, product.ProductName, requested.Quantity, (int)unit, string.Join(", ", names), InventoryComponents: components));
        }
        // Reached when every chosen product and option resolves to a price of zero.
        if (total <= 0) throw new InvalidOperationException("결제금액은 0원보다 커야 합니다.");
        // The with-expression copies the current record and replaces only the items, total and
        // change. Change is cash received minus the new total; it may be negative, and it is null
        // when no cash amount is recorded.
        var draft = current with
        {
            Items = lines,
            TotalAmount = (int)total,
            ChangeAmount = current.CashReceivedAmount is int cash ? cash - (int)total : null
        };
        // Inventory components are recomputed on the draft so they match the new lines.
        return ProductOrderInventoryPolicy.CaptureInventoryComponents(draft, catalog.Products);
    }

    /// <summary>
    /// Example: sale 5000 with discount 800 passes 4200 on. A negative discount counts as zero, a
    /// discount above the sale price yields zero, and the grade percent is clamped to 0–100.
    /// </summary>
    public static int Price(
        ProductCatalogItemSnapshot p,
        IReadOnlyList<MemberProductDiscountSnapshot>? discounts = null,
        int gradePercent = 0) =>
        MemberProductDiscountDefaults.ResolveDiscountedPrice(
            Math.Max(0, p.SalePrice - Math.Max(0, p.DiscountPrice)),
            discounts,
            p.ProductId,
            Math.Clamp(gradePercent, 0, 100));

    /// <summary>
    /// With checkStock false, only the sale flag, sold-out flag and schedule decide.
    /// </summary>
    static bool Available(ProductCatalogItemSnapshot p, DateTime now, bool checkStock = true) =>
        p.IsSaleEnabled && !p.IsSoldOut && ProductSaleSchedule.IsAvailableNow(p.SaleDays, p.SaleStartTime, p.SaleEndTime, now) &&
        (!checkStock || !p.IsStockManaged || ProductStockPolicy.ResolveOrderableStockQuantity(p) > 0);
    /// <summary>
    /// Web defaults give camelCase names; both hashes depend on these options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

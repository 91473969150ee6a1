/*
 * Applies owner-app edits to a product catalog snapshot and builds the read views those edits are
 * checked against. An inventory save carries the warehouse, display and sold-out values the client
 * last saw, and any mismatch with the current resolved values throws 409. An unmanned schedule
 * save carries a revision, the SHA-256 hex that Unmanned returns, so a client must read before it
 * writes. Failures throw MobileOwnerManagementException, and successes return a new catalog built
 * with with-expressions.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
namespace ElbeDex;

public static class MobileOwnerManagementPolicy
{
    public static ProductCatalogSnapshot ApplyInventory(ProductCatalogSnapshot catalog, MobileOwnerInventoryUpdate request, DateTime utcNow)
    {
        // Each stock must be 0 to 1,000,000, and the note must be present, even if empty, with at
        // most 200 characters.
        if (request.WarehouseStock is < 0 or > 1_000_000 || request.DisplayStock is < 0 or > 1_000_000 || request.Note is null || request.Note.Length > 200)
            throw new MobileOwnerManagementException(400, "재고는 0~1,000,000개, 메모는 200자 이내로 입력해 주세요.");
        var product = catalog.Products.FirstOrDefault(p => p.ProductId == request.ProductId)
            ?? throw new MobileOwnerManagementException(404, "상품을 찾을 수 없습니다.");
        // Stocks are resolved through ProductStockPolicy, the same path Inventory uses, so the
        // expected values match what the client was shown.
        var current = InventoryItem(product);
        if (current.WarehouseStock != request.ExpectedWarehouseStock || current.DisplayStock != request.ExpectedDisplayStock || current.IsSoldOut != request.ExpectedIsSoldOut)
            throw new MobileOwnerManagementException(409, "다른 기기에서 재고가 변경되었습니다. 새로고침 후 다시 저장해 주세요.");
        // A product without stock management can change only its sold-out flag.
        if (!product.IsStockManaged && (current.WarehouseStock != request.WarehouseStock || current.DisplayStock != request.DisplayStock))
            throw new MobileOwnerManagementException(400, "재고관리 상품만 수량을 변경할 수 있습니다.");
        if (!product.IsDisplayStockEnabled && request.DisplayStock != 0)
            throw new MobileOwnerManagementException(400, "진열 재고를 사용하지 않는 상품입니다.");
        var total = request.WarehouseStock + request.DisplayStock;
        var updated = product with
        {
            WarehouseStockQuantity = request.WarehouseStock,
            DisplayStockQuantity = request.DisplayStock,
            StockQuantity = total,
            IsSoldOut = request.IsSoldOut
        };
        // An unchanged save returns the original catalog and writes no history entry, though the
        // validation above still runs first.
        if (current.WarehouseStock == request.WarehouseStock && current.DisplayStock == request.DisplayStock && current.IsSoldOut == request.IsSoldOut)
            return catalog;
        // The change is the new total minus the old total: warehouse 5 and display 3 moved to 10
        // and 2 records +4 with a total of 12.
        var history = new ProductInventoryHistorySnapshot(
            utcNow.ToString("O"),
            product.ProductName,
            "사장님앱 재고조정",
            total - current.WarehouseStock - current.DisplayStock,
            total,
            $"창고 {current.WarehouseStock}→{request.WarehouseStock}, 진열 {current.DisplayStock}→{request.DisplayStock}, 품절 {current.IsSoldOut}→{request.IsSoldOut}. {request.Note.Trim()}");
        return catalog with
        {
            Products = [.. catalog.Products.Select(p => p.ProductId == product.ProductId ? updated : p)],
            InventoryHistories = [history, .. catalog.InventoryHistories]
        };
    }

    public static ProductCatalogSnapshot ApplyUnmanned(ProductCatalogSnapshot catalog, MobileOwnerUnmannedUpdate request)
    {
        string[] days = ["월", "화", "수", "목", "금", "토", "일"];
        // Allows up to 40 schedules. Each needs an ID and a name of at most 80 characters, a
        // 24-hour HH:mm start and end, and at least one day that maps to a weekday name. IDs must
        // be distinct under exact, case-sensitive comparison.
        if (request.Schedules is null || request.Schedules.Count > 40 || request.Schedules.Any(s => s is null || string.IsNullOrWhiteSpace(s.ScheduleId) || s.ScheduleId.Length > 80 || string.IsNullOrWhiteSpace(s.Name) || s.Name.Length > 80 || !TimeOnly.TryParseExact(s.StartTime, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) || !TimeOnly.TryParseExact(s.EndTime, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) || s.Days is null || s.Days.Count == 0 || s.Days.Any(d => !days.Contains(ProductSaleSchedule.GetDayName(d)))) || request.Schedules.Select(s => s.ScheduleId).Distinct().Count() != request.Schedules.Count)
            throw new MobileOwnerManagementException(400, "일정 이름, 요일, 시작·종료 시각을 확인해 주세요. 최대 40개를 저장할 수 있습니다.");
        if (Unmanned(catalog).Revision != request.Revision)
            throw new MobileOwnerManagementException(409, "무인시간이 다른 기기에서 변경되었습니다. 새로고침 후 다시 설정해 주세요.");
        // The request list replaces the stored schedules as a whole.
        return catalog with { UnmannedProductSchedules = request.Schedules };
    }

    public static MobileOwnerInventoryItem InventoryItem(ProductCatalogItemSnapshot p)
    {
        var (warehouse, display) = ProductStockPolicy.ResolveInventoryStocks(
            p.StockQuantity,
            p.WarehouseStockQuantity,
            p.DisplayStockQuantity,
            p.IsDisplayStockEnabled);
        return new(p.ProductId, p.ProductName, p.Category, p.IsStockManaged, p.IsDisplayStockEnabled, warehouse, display, p.IsSoldOut);
    }

    public static MobileOwnerInventorySnapshot Inventory(ProductCatalogSnapshot catalog) =>
        new([.. catalog.Products.Select(InventoryItem)],
            [.. catalog.InventoryHistories.OrderByDescending(h => h.ChangedAtUtc).Take(100)]);

    public static MobileOwnerUnmannedSnapshot Unmanned(ProductCatalogSnapshot catalog)
    {
        // A missing list counts as empty, and the revision hashes its JSON, so any change to
        // content or order gives a new revision.
        var list = catalog.UnmannedProductSchedules ?? [];
        var revision = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(list)));
        return new(revision, list);
    }
}

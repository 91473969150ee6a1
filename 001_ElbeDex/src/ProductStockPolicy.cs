namespace ElbeDex;

/// <summary>
/// Stock of a managed product: StockQuantity is the total, split into warehouse and display stock
/// when display stock is on.
/// </summary>
public static class ProductStockPolicy
{
    /// <summary>
    /// Without display stock everything counts as warehouse stock. With it, a split that no longer
    /// adds up to the total is mended: sales come off the display shelf first, and a restock of the
    /// total lands in the warehouse.
    /// </summary>
    public static (int Warehouse, int Display) ResolveInventoryStocks(
        int stockQuantity,
        int warehouseStockQuantity,
        int displayStockQuantity,
        bool isDisplayStockEnabled)
    {
        var total = Math.Max(0, stockQuantity);
        if (!isDisplayStockEnabled)
        {
            return (total, 0);
        }

        var warehouse = Math.Max(0, warehouseStockQuantity);
        var display = Math.Max(0, displayStockQuantity);
        if ((long)warehouse + display > total)
        {
            display = Math.Max(0, total - warehouse);
        }

        return (total - display, display);
    }

    /// <summary>
    /// Units that can still be ordered: the whole stock, warehouse and display together.
    /// </summary>
    public static int ResolveOrderableStockQuantity(ProductCatalogItemSnapshot product)
    {
        var (warehouse, display) = ResolveInventoryStocks(
            product.StockQuantity,
            product.WarehouseStockQuantity,
            product.DisplayStockQuantity,
            product.IsDisplayStockEnabled);
        return warehouse + display;
    }
}

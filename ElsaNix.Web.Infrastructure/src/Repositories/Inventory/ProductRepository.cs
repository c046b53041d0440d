/*
 * Reads products for listing, labels, lookup and export, and moves per-branch stock with single
 * raw SQL batches that keep quantities and the weighted-average purchase cost in step. Entity
 * reads are untracked except GetByBarcodesForUpdateAsync, whose products are edited and then saved
 * by the unit of work. TryChangeStockAsync makes plain adjustments. ReceiveStockAsync,
 * ReturnStockAsync and SendBackStockAsync also recompute PurchasePriceAvg from the quantity held
 * across all branches, with the stock rows locked while they do. Available stock means Qty minus
 * ReservedOnlineQty throughout.
 */
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Inventory;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Inventory;

public class ProductRepository : RepositoryBase<Product>, IProductRepository, IStockRepository, IBarcodeRepository
{
    public ProductRepository(ApplicationDbContext context) : base(context) { }

    public async Task<PagedResult<Product>> GetPagedAsync(
        string? search, int page, int pageSize, CancellationToken ct = default)
    {
        // Lists only active products. The search matches substrings of the name or barcode, and a
        // null search returns them all. Ordering by name and then Id keeps pages stable when names
        // repeat.
        var query = DbContext.Products.AsNoTracking().Where(p => p.IsActive);
        if (search != null)
            query = query.Where(p => p.Name.Contains(search) || (p.Barcode != null && p.Barcode.Contains(search)));

        var total = await query.CountAsync(ct);
        var items = await query.Include(p => p.Category).OrderBy(p => p.Name).ThenBy(p => p.Id).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return new PagedResult<Product>(items, page, pageSize, total);
    }

    public Task<List<Product>> GetForLabelsAsync(int[]? ids, int? categoryId, CancellationToken ct)
    {
        var query = DbContext.Products.AsNoTracking().Where(p => p.IsActive);
        // A category, when given, takes precedence and the ids are ignored; otherwise the explicit
        // id list selects the products.
        query = categoryId.HasValue ? query.Where(p => p.CategoryId == categoryId) : query.Where(p => ids!.Contains(p.Id));
        return query.OrderBy(p => p.Name).ThenBy(p => p.Id).ToListAsync(ct);
    }

    /// <summary>
    /// Unlike the listing and label queries, the id and barcode lookups do not filter on IsActive,
    /// so inactive products come back as well.
    /// </summary>
    public Task<List<Product>> GetByIdsAsync(IEnumerable<int> ids, CancellationToken ct = default) =>
        DbContext.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToListAsync(ct);

    public Task<List<Product>> GetByBarcodesAsync(IEnumerable<string> barcodes, CancellationToken ct = default) =>
        DbContext.Products.AsNoTracking().Where(p => barcodes.Contains(p.Barcode!)).ToListAsync(ct);

    public Task<Product?> GetByBarcodeAsync(string barcode, CancellationToken ct = default) =>
        DbContext.Products.AsNoTracking().Include(p => p.Category).FirstOrDefaultAsync(p => p.Barcode == barcode, ct);

    /// <summary>
    /// Tracked on purpose: edits to these products are written by the next SaveChangeAsync.
    /// </summary>
    public Task<List<Product>> GetByBarcodesForUpdateAsync(IEnumerable<string> barcodes, CancellationToken ct = default) =>
        DbContext.Products.Where(p => barcodes.Contains(p.Barcode!)).ToListAsync(ct);

    public Task<List<Product>> GetAllForExportAsync(CancellationToken ct = default) =>
        DbContext.Products.AsNoTracking().Include(p => p.Category).OrderBy(p => p.Name).ThenBy(p => p.Id).ToListAsync(ct);

    public async Task<bool> TryChangeStockAsync(int productId, int branchId, int delta, CancellationToken ct = default)
    {
        // The UPDATE applies only when the resulting available quantity stays non-negative. With
        // Qty 5 and 2 reserved, a delta of -3 leaves 0 and succeeds, while -4 is refused. A
        // missing row is inserted only for a positive delta. A refused change, or a negative delta
        // on a missing row, affects no rows and returns false.
        return await DbContext.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE Inventory.Stocks WITH (UPDLOCK, SERIALIZABLE) SET Qty = Qty + {delta}
WHERE ProductId = {productId} AND BranchId = {branchId}
    AND (Qty + {delta}) - ReservedOnlineQty >= 0;
IF @@ROWCOUNT = 0 AND {delta} > 0
    AND NOT EXISTS (SELECT 1 FROM Inventory.Stocks WHERE ProductId = {productId} AND BranchId = {branchId})
    INSERT INTO Inventory.Stocks (ProductId, BranchId, Qty) VALUES ({productId}, {branchId}, {delta});", ct) > 0;
    }

    /// <summary>
    /// Example: 10 units held across all branches at an average cost of 4, receiving 5 at 7, gives
    /// (10×4 + 5×7) / 15 = 5. PurchasePrice always becomes the latest price. A deleted or unknown
    /// product matches no row, so stock stays unchanged and the result is false.
    /// </summary>
    public async Task<bool> ReceiveStockAsync(
        int productId, int branchId, int qty, decimal purchasePrice, CancellationToken ct = default)
    {
        // Atomic weighted-average purchase cost alongside the stock increase: only
        // a genuine batch arrival refreshes the Avg (transfers add stock through
        // TryChangeStockAsync without an invoice and never touch it). The stock
        // rows stay locked while averaging so two concurrent receipts don't both
        // average against the pre-update stock.
        return await DbContext.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE p SET
    PurchasePriceAvg = CASE WHEN t.Total + {qty} = 0 THEN 0
        ELSE ((t.Total * ISNULL(p.PurchasePriceAvg, 0)) + ({qty} * {purchasePrice})) / (t.Total + {qty}) END,
    PurchasePrice = {purchasePrice}
FROM Inventory.Products p
CROSS APPLY (SELECT ISNULL(SUM(s.Qty), 0) AS Total FROM Inventory.Stocks s WITH (UPDLOCK, HOLDLOCK) WHERE s.ProductId = p.Id) t
WHERE p.Id = {productId} AND p.IsDeleted = 0;
IF @@ROWCOUNT = 1
BEGIN
    UPDATE Inventory.Stocks WITH (UPDLOCK, SERIALIZABLE) SET Qty = Qty + {qty} WHERE ProductId = {productId} AND BranchId = {branchId};
    IF @@ROWCOUNT = 0
        INSERT INTO Inventory.Stocks (ProductId, BranchId, Qty) VALUES ({productId}, {branchId}, {qty});
END", ct) > 0;
    }

    /// <summary>
    /// Only the average moves here, not PurchasePrice. Example: 10 units at an average of 5,
    /// returning 2 at 8, gives (50 + 16) / 12 = 5.5. When the total after the return would be zero
    /// or less, the average becomes the line's cost outright. A deleted product updates nothing and
    /// returns false.
    /// </summary>
    public async Task<bool> ReturnStockAsync(
        int productId, int branchId, int qty, decimal unitCost, CancellationToken ct = default)
    {
        // Inventory re-entry at the line's actual per-unit cost; the average
        // only moves on a batch where cost was recorded, so a zero-cost line
        // can't drag it down.
        return await DbContext.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE p SET
    PurchasePriceAvg = CASE WHEN {unitCost} <= 0 THEN p.PurchasePriceAvg
        WHEN t.Total + {qty} <= 0 THEN {unitCost}
        ELSE ((t.Total * ISNULL(p.PurchasePriceAvg, 0)) + ({qty} * {unitCost})) / (t.Total + {qty}) END
FROM Inventory.Products p
CROSS APPLY (SELECT ISNULL(SUM(s.Qty), 0) AS Total FROM Inventory.Stocks s WITH (UPDLOCK, HOLDLOCK) WHERE s.ProductId = p.Id) t
WHERE p.Id = {productId} AND p.IsDeleted = 0;
IF @@ROWCOUNT = 1
BEGIN
    UPDATE Inventory.Stocks WITH (UPDLOCK, SERIALIZABLE) SET Qty = Qty + {qty} WHERE ProductId = {productId} AND BranchId = {branchId};
    IF @@ROWCOUNT = 0
        INSERT INTO Inventory.Stocks (ProductId, BranchId, Qty) VALUES ({productId}, {branchId}, {qty});
END", ct) > 0;
    }

    /// <summary>
    /// Example: 15 units at an average of 5, sending back 5 that cost 7, gives (75 − 35) / 10 = 4.
    /// The affected-row counts of both statements add up in the result, which is why it is tested
    /// against 1.
    /// </summary>
    public async Task<bool> SendBackStockAsync(
        int productId, int branchId, int qty, decimal unitCost, CancellationToken ct = default)
    {
        // Purchase cancellation: the mirror of ReceiveStockAsync. Nothing moves
        // unless the branch still holds enough unreserved stock, so a refused
        // cancellation leaves every cost figure untouched. A zero-cost line, or
        // removing the last unit (or the whole batch), leaves the average alone.
        // Success means both the product and the stock row were updated.
        return await DbContext.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE p SET
    PurchasePriceAvg = CASE WHEN {unitCost} <= 0 OR t.Total - {qty} <= 0
            OR t.Total * ISNULL(p.PurchasePriceAvg, 0) - {qty} * {unitCost} <= 0 THEN p.PurchasePriceAvg
        ELSE (t.Total * ISNULL(p.PurchasePriceAvg, 0) - {qty} * {unitCost}) / (t.Total - {qty}) END
FROM Inventory.Products p
CROSS APPLY (SELECT ISNULL(SUM(s.Qty), 0) AS Total FROM Inventory.Stocks s WITH (UPDLOCK, HOLDLOCK) WHERE s.ProductId = p.Id) t
WHERE p.Id = {productId}
    AND EXISTS (SELECT 1 FROM Inventory.Stocks s WHERE s.ProductId = p.Id AND s.BranchId = {branchId}
        AND s.Qty - s.ReservedOnlineQty >= {qty});
IF @@ROWCOUNT = 1
    UPDATE Inventory.Stocks SET Qty = Qty - {qty} WHERE ProductId = {productId} AND BranchId = {branchId};", ct) > 1;
    }

    /// <summary>
    /// Maps each product to its available quantity at the branch. Products with no stock row there
    /// are missing from the dictionary rather than mapped to 0.
    /// </summary>
    public Task<Dictionary<int, int>> GetBranchStockAsync(
        int branchId, IEnumerable<int> productIds, CancellationToken ct = default) =>
        DbContext.Stocks.AsNoTracking()
            .Where(s => s.BranchId == branchId && productIds.Contains(s.ProductId))
            .ToDictionaryAsync(s => s.ProductId, s => s.Qty - s.ReservedOnlineQty, ct);

    /// <summary>
    /// Sums raw Qty across every branch and ignores reservations. This is the same total the
    /// cost-averaging SQL uses.
    /// </summary>
    public Task<int> GetTotalStockAsync(int productId, CancellationToken ct = default) =>
        DbContext.Stocks.Where(s => s.ProductId == productId).SumAsync(s => s.Qty, ct);

    /// <summary>
    /// A null exceptId is compared against Id 0, so no product is excluded unless one has Id 0.
    /// When several products share the barcode, the lowest Id is returned.
    /// </summary>
    public Task<Product?> GetOtherByBarcodeAsync(string barcode, int? exceptId, CancellationToken ct = default) =>
        DbContext.Products.AsNoTracking()
            .Where(p => p.Barcode == barcode && p.Id != (exceptId ?? 0))
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync(ct);

    public Task<bool> CategoryExistsAsync(int categoryId, CancellationToken ct = default) =>
        DbContext.Categories.AnyAsync(c => c.Id == categoryId, ct);

    /// <summary>
    /// Does not filter on IsActive, and loads the category along with the product.
    /// </summary>
    public Task<Product?> GetDetailAsync(int id, CancellationToken ct = default) =>
        DbContext.Products.AsNoTracking().Include(p => p.Category).FirstOrDefaultAsync(p => p.Id == id, ct);
}

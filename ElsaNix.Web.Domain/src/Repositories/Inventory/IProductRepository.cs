using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Repositories.Inventory;

public interface IProductRepository : IRepositoryBase<Product>
{
    Task<PagedResult<Product>> GetPagedAsync(
        string? search, int page, int pageSize,
        CancellationToken ct = default);

    // ----- Barcode-sticker printing --------------------------

    /// <summary>Products for the barcode screen, picked by id
    /// or by category.</summary>
    Task<List<Product>> GetForLabelsAsync(
        int[]? ids, int? categoryId, CancellationToken ct);

    /// <summary>
    /// Where every id must exist, compare the result count with the count of distinct input ids.
    /// </summary>
    Task<List<Product>> GetByIdsAsync(
        IEnumerable<int> ids, CancellationToken ct = default);

    /// <summary>
    /// Use GetByBarcodesForUpdateAsync instead when results will be edited and saved, because that
    /// one returns tracked entities.
    /// </summary>
    Task<List<Product>> GetByBarcodesAsync(
        IEnumerable<string> barcodes, CancellationToken ct = default);

    /// <summary>
    /// Product with the given barcode, or <c>null</c>.
    /// </summary>
    Task<Product?> GetByBarcodeAsync(
        string barcode, CancellationToken ct = default);

    /// <summary>
    /// Products whose barcode is in the given collection — tracked,
    /// so the caller can edit and save in one pass. Only matched
    /// products are returned.
    /// </summary>
    Task<List<Product>> GetByBarcodesForUpdateAsync(
        IEnumerable<string> barcodes,
        CancellationToken ct = default);

    /// <summary>
    /// Every product, ordered by name — for export.
    /// Not paged on purpose: a user who asks for the whole catalog
    /// wants the whole catalog.
    /// </summary>
    Task<List<Product>> GetAllForExportAsync(
        CancellationToken ct = default);

    // ----- Stock ---------------------------------------------

    /// <summary>
    /// Adjusts the stock of one product at one branch, never letting it
    /// go below zero. Returns false when it would be.
    /// </summary>
    Task<bool> TryChangeStockAsync(
        int productId, int branchId, int delta,
        CancellationToken ct = default);

    // Stock movements from purchasing: receiving goods, and taking
    // them back out again at a branch.

    Task<bool> ReceiveStockAsync(int productId, int branchId, int qty,
        decimal purchasePrice, CancellationToken ct = default);

    /// <summary>
    /// Quantity is per product at one branch, and unitCost is per unit. For example, 3 units at 50
    /// make a line worth 150.
    /// </summary>
    Task<bool> ReturnStockAsync(int productId, int branchId, int qty,
        decimal unitCost, CancellationToken ct = default);

    Task<bool> SendBackStockAsync(int productId, int branchId, int qty,
        decimal unitCost, CancellationToken ct = default);

    /// <summary>
    /// Current stock for a collection of products at one branch, in one
    /// query. Products with no stock row map to 0. Used by the purchase
    /// screen to show "موجودی فعلی" in the same round trip as the search.
    /// </summary>
    Task<Dictionary<int, int>> GetBranchStockAsync(
        int branchId, IEnumerable<int> productIds,
        CancellationToken ct = default
    );

    /// <summary>
    /// Total stock for one product across the whole seller. Used by
    /// the product detail screen.
    /// </summary>
    Task<int> GetTotalStockAsync(int productId, CancellationToken ct = default);

    /// <summary>
    /// exceptId lets an edit check barcode uniqueness without matching the product being saved;
    /// pass null on create.
    /// </summary>
    Task<Product?> GetOtherByBarcodeAsync(string barcode, int? exceptId, CancellationToken ct = default);
    /// <summary>
    /// Lets a product write reject an unknown category id before saving.
    /// </summary>
    Task<bool> CategoryExistsAsync(int categoryId, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no product has this id.
    /// </summary>
    Task<Product?> GetDetailAsync(int id, CancellationToken ct = default);
}

/*
 * Product catalog operations: paged search, stock per branch, creation with an opening stock,
 * barcode lookups, and field updates. Only the stock read, creation and the full update take a
 * RequestScopeModel; the single-field setters and delete do not.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IProductService
{
    /// <summary>
    /// The page and pageSize values are passed through as given and return a PagedResult of
    /// Product.
    /// </summary>
    Task<PagedResult<Product>> GetPagedAsync(string search, int page, int pageSize, CancellationToken ct = default);

    /// <summary>موجودی کالاها به تفکیک شعبه — شعبه‌ای فقط شعبه خودش؛ شعبه غیرمجاز برای کاربر نادیده گرفته می‌شود</summary>
    Task<Dictionary<int, int>> GetBranchStockAsync(IEnumerable<int> productIds, RequestScopeModel scope, int? branchId, CancellationToken ct = default);

    /// <summary>
    /// Unlike the other members, the CancellationToken here has no default value, so callers must
    /// pass one.
    /// </summary>
    Task<int> CreateAsync(Product product, int initialStock, RequestScopeModel scope, CancellationToken cancellationToken);
    Task<List<Product>> GetByBarcodesAsync(IEnumerable<string> barcodes, CancellationToken ct = default);
    Task<Product> GetByBarcodeAsync(string barcode, CancellationToken ct = default);

    Task DeleteAsync(int id, CancellationToken ct = default);

    Task SetTaxExemptAsync(int id, bool taxExempt, CancellationToken ct = default);

    /// <summary>
    /// minStock is nullable, so null can be passed in place of a value.
    /// </summary>
    Task SetMinStockAsync(int id, int? minStock, CancellationToken ct = default);
    Task<Product> GetDetailAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// changes carries the new values, and the product is chosen by id alone.
    /// </summary>
    Task UpdateAsync(int id, Product changes, RequestScopeModel scope, CancellationToken ct = default);
}

/*
 * Declares product operations: paged search, creation, barcode lookup, detail, editing, deletion,
 * and the tax-exemption and minimum-stock settings. Paging and barcode lookup take a request scope
 * and an optional branch id. Delete, detail and the two setters take only the product id.
 */
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface IProductFacade
{
    /// <summary>
    /// Cancellation tokens in this interface have no default value, so every caller must pass one.
    /// </summary>
    Task<PagedResultDto<ProductResponseDto>> GetPagedAsync(string? search, int page, int pageSize,
        RequestScopeModel scope, int? branchId, CancellationToken cancellationToken);

    Task<int> CreateAsync(ProductRequestDto dto, RequestScopeModel scope, CancellationToken cancellationToken);
    Task<ProductResponseDto> GetByBarcodeAsync(string barcode, RequestScopeModel scope, int? branchId, CancellationToken cancellationToken);
    Task DeleteAsync(int id, CancellationToken cancellationToken);

    /// <summary>کالا را مشمول/غیرمشمول مالیات می‌کند.</summary>
    Task SetTaxExemptAsync(int id, bool taxExempt, CancellationToken cancellationToken);

    /// <summary>حد حداقل موجودی کالا را تنظیم می‌کند (null = تنظیم نشده).</summary>
    Task SetMinStockAsync(int id, int? minStock, CancellationToken cancellationToken);

    /// <summary>
    /// Detail is looked up by id alone, without a request scope or branch.
    /// </summary>
    Task<ProductDetailDto> GetDetailAsync(int id, CancellationToken cancellationToken);

    /// <summary>
    /// ویرایش کالا.
    /// </summary>
    Task UpdateAsync(int id, ProductUpdateDto dto, RequestScopeModel scope, CancellationToken cancellationToken);
}

/*
 * Maps product requests onto IProductService and adds per-branch stock figures to product reads.
 * The paged and barcode reads make two calls in order: first they fetch the products, then they
 * fetch stock for those product ids in one batch using the scope and optional branch. Stock is
 * then merged per product by id. The write calls convert DTOs to entities, and only creation and
 * update pass the request scope.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades
{
    public class ProductFacade : IProductFacade
    {
        private readonly IProductService _service;
        public ProductFacade(IProductService service) => _service = service;

        public async Task<PagedResultDto<ProductResponseDto>> GetPagedAsync(
            string search, int page, int pageSize, RequestScopeModel scope, int? branchId, CancellationToken cancellationToken)
        {
            var paged = await _service.GetPagedAsync(search, page, pageSize, cancellationToken);
            // One stock query covers the whole page. A product missing from the returned map gets
            // the value type's default from GetValueOrDefault.
            var stock = await _service.GetBranchStockAsync(paged.Items.Select(p => p.Id).ToList(), scope, branchId, cancellationToken);
            // Page, PageSize and Total come straight from the service result, so the item count
            // may be less than PageSize on the last page.
            return new PagedResultDto<ProductResponseDto>
            {
                Items = paged.Items.Select(p => p.ToDto(stock.GetValueOrDefault(p.Id))).ToList(),
                Page = paged.Page,
                PageSize = paged.PageSize,
                Total = paged.Total
            };
        }

        public async Task<int> CreateAsync(ProductRequestDto dto, RequestScopeModel scope, CancellationToken cancellationToken)
        {
            var entity = dto.ToEntity();
            // The opening inventory count is passed separately from the entity built from the same
            // DTO.
            return await _service.CreateAsync(entity, dto.InventoryCount, scope, cancellationToken);
        }

        public async Task<ProductResponseDto> GetByBarcodeAsync(string barcode, RequestScopeModel scope, int? branchId, CancellationToken cancellationToken)
        {
            var product = await _service.GetByBarcodeAsync(barcode, cancellationToken);
            // Stock is fetched for this single product id through the same batch method used by
            // the paged read.
            var stock = await _service.GetBranchStockAsync(new[] { product.Id }, scope, branchId, cancellationToken);
            return product.ToDto(stock.GetValueOrDefault(product.Id));
        }

        public Task DeleteAsync(int id, CancellationToken cancellationToken)
            => _service.DeleteAsync(id, cancellationToken);

        public Task SetTaxExemptAsync(int id, bool taxExempt, CancellationToken cancellationToken)
            => _service.SetTaxExemptAsync(id, taxExempt, cancellationToken);

        public Task SetMinStockAsync(int id, int? minStock, CancellationToken cancellationToken)
            => _service.SetMinStockAsync(id, minStock, cancellationToken);

        public async Task<ProductDetailDto> GetDetailAsync(int id, CancellationToken cancellationToken)
            => (await _service.GetDetailAsync(id, cancellationToken)).ToDetailDto();

        /// <summary>
        /// Update passes the request scope, while delete, tax-exempt and minimum-stock changes do
        /// not.
        /// </summary>
        public Task UpdateAsync(int id, ProductUpdateDto dto, RequestScopeModel scope, CancellationToken cancellationToken)
            => _service.UpdateAsync(id, dto.ToEntity(), scope, cancellationToken);
    }
}

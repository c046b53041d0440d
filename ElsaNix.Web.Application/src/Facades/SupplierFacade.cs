/*
 * Adapts supplier DTOs to ISupplierService calls: listing, create, update, delete, account read,
 * and recording payments to or from a supplier. Entities and models are built with mapping
 * extensions, and only the payment and receipt calls pass the request scope.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades
{
    public class SupplierFacade : ISupplierFacade
    {
        private readonly ISupplierService _service;
        public SupplierFacade(ISupplierService service) => _service = service;

        public async Task<System.Collections.Generic.List<SupplierResponseDto>> GetListAsync(
            CancellationToken ct = default)
            => (await _service.GetListAsync(ct)).Select(s => s.ToDto()).ToList();

        /// <summary>
        /// Create and update share one request DTO. Create returns the service's int result, while
        /// update returns nothing.
        /// </summary>
        public Task<int> CreateAsync(SupplierRequestDto dto, CancellationToken ct = default)
            => _service.CreateAsync(dto.ToEntity(), ct);

        public Task UpdateAsync(int id, SupplierRequestDto dto, CancellationToken ct = default)
            => _service.UpdateAsync(id, dto.ToEntity(), ct);

        public Task DeleteAsync(int id, CancellationToken ct = default)
            => _service.DeleteAsync(id, ct);

        public async Task<SupplierAccountDto> GetAccountAsync(int id, CancellationToken ct = default)
            => (await _service.GetAccountAsync(id, ct)).ToDto();

        /// <summary>
        /// Pay and Receive take the same transaction DTO from the sales namespace. They differ only
        /// in which service method records the transaction, and each returns that service's int
        /// result.
        /// </summary>
        public Task<int> PayAsync(int id, CustomerTransactionRequestDto dto, RequestScopeModel scope,
            CancellationToken ct = default) => _service.PayAsync(id, dto.ToModel(), scope, ct);

        public Task<int> ReceiveAsync(int id, CustomerTransactionRequestDto dto, RequestScopeModel scope,
            CancellationToken ct = default) => _service.ReceiveAsync(id, dto.ToModel(), scope, ct);
    }
}

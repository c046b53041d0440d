/*
 * Adapts purchase DTOs to purchase domain models and maps the results back. Every call forwards
 * the request scope to IPurchaseService, and the methods share no state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Purchasing;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades
{
    public class PurchaseFacade : IPurchaseFacade
    {
        private readonly IPurchaseService _service;
        public PurchaseFacade(IPurchaseService service) => _service = service;

        public Task<int> CreateAsync(PurchaseCreateRequestDto dto, RequestScopeModel scope,
            CancellationToken ct = default) => _service.CreateAsync(dto.ToModel(), scope, ct);

        public async Task<System.Collections.Generic.List<PurchaseResponseDto>> GetListAsync(DateTime? from,
            DateTime? to, int? supplierId, RequestScopeModel scope, CancellationToken ct = default)
        {
            // The optional dates and supplier id are combined into one filter model; null values
            // are passed through as null rather than replaced.
            var list = await _service.GetListAsync(
                new PurchaseFilterModel { From = from, To = to, SupplierId = supplierId }, scope, ct);
            // Each purchase is mapped to its response DTO in the order the service returned them.
            return list.Select(p => p.ToDto()).ToList();
        }

        public async Task<PurchaseResponseDto> GetByIdAsync(int id, RequestScopeModel scope,
            CancellationToken ct = default)
            => (await _service.GetByIdAsync(id, scope, ct)).ToDto();

        /// <summary>
        /// The purchase id comes from the caller, while the return details are mapped from the DTO.
        /// The service's int result is passed back.
        /// </summary>
        public Task<int> ReturnAsync(int id, PurchaseReturnRequestDto dto, RequestScopeModel scope,
            CancellationToken ct = default) => _service.ReturnAsync(id, dto.ToModel(), scope, ct);
    }
}

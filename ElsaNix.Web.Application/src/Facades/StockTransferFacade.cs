/*
 * Handles stock transfers and the branch list by mapping the request DTO to a domain model for the
 * transfer service, and each returned branch to a response DTO. Both calls forward the request
 * scope to the service.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Application.Mappings;

namespace ElsaNix.Web.Application.Facades
{
    public class StockTransferFacade : IStockTransferFacade
    {
        private readonly IStockTransferService _service;

        public StockTransferFacade(IStockTransferService service)
        {
            _service = service;
        }

        /// <summary>
        /// The service's task is returned directly, so any exception it raises reaches the caller
        /// when that task is awaited.
        /// </summary>
        public Task TransferAsync(StockTransferRequestDto dto, RequestScopeModel scope, CancellationToken ct = default)
            => _service.TransferAsync(dto.ToModel(), scope, ct);

        public async Task<List<BranchResponseDto>> GetBranchesAsync(RequestScopeModel scope, CancellationToken ct = default)
        {
            // The branch list comes from the service for the given scope, and each branch is
            // mapped to a response DTO.
            var branches = await _service.GetBranchesAsync(scope, ct);
            return branches.Select(b => b.ToResponseDto()).ToList();
        }
    }
}

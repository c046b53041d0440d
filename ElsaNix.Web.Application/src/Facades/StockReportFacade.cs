/*
 * Returns the low-stock report by forwarding the optional threshold and branch filter with the
 * request scope to the stock report service and mapping the result to a DTO.
 */
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Application.Mappings;

namespace ElsaNix.Web.Application.Facades
{
    public class StockReportFacade : IStockReportFacade
    {
        private readonly IStockReportService _service;

        public StockReportFacade(IStockReportService service)
        {
            _service = service;
        }

        /// <summary>
        /// Null threshold and branchId are passed through as null; their meaning is left to the
        /// service.
        /// </summary>
        public async Task<LowStockReportDto> GetLowStockAsync(int? threshold, int? branchId, RequestScopeModel scope, CancellationToken ct = default)
            => (await _service.GetLowStockAsync(threshold, branchId, scope, ct)).ToDto();
    }
}

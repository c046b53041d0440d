/*
 * Exposes sales reports by passing each request to the sale report service and mapping the
 * returned models to DTOs, with no logic of its own. The daily-breakdown and monthly methods
 * forward the persian flag untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Application.Mappings;

namespace ElsaNix.Web.Application.Facades
{
    public class SaleReportFacade : ISaleReportFacade
    {
        private readonly ISaleReportService _service;

        public SaleReportFacade(ISaleReportService service)
        {
            _service = service;
        }

        public async Task<SalesSummaryDto> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default)
            => (await _service.GetDailyAsync(day, scope, ct)).ToDto();

        /// <summary>
        /// The persian flag is forwarded after the token, matching the service signature.
        /// </summary>
        public async Task<SalesSummaryDto> GetMonthlyAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false)
            => (await _service.GetMonthlyAsync(year, month, scope, ct, persian)).ToDto();

        /// <summary>
        /// The facade takes take after scope, but the service expects it before scope. The
        /// arguments are reordered here, and take defaults to 10.
        /// </summary>
        public async Task<List<TopSaleProductDto>> GetTopProductsAsync(DateTime from, DateTime to, RequestScopeModel scope, int take = 10, CancellationToken ct = default)
            => (await _service.GetTopProductsAsync(from, to, take, scope, ct)).Select(x => x.ToDto()).ToList();

        public async Task<List<DailySalesRowDto>> GetDailyBreakdownAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false)
            => (await _service.GetDailyBreakdownAsync(year, month, scope, ct, persian)).Select(x => x.ToDto()).ToList();

        /// <summary>
        /// The sort and take values are passed through unchecked; any validation of them is left to
        /// the service.
        /// </summary>
        public async Task<ProductProfitReportDto> GetProductProfitAsync(DateTime from, DateTime to, string sort, int take, RequestScopeModel scope, CancellationToken ct = default)
            => (await _service.GetProductProfitAsync(from, to, sort, take, scope, ct)).ToDto();
    }
}

/*
 * Forwards daily, monthly and top-product purchase report requests with the request scope to
 * IPurchaseReportService and maps each result to its DTO. It holds only the service reference.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades
{
    public class PurchaseReportFacade : IPurchaseReportFacade
    {
        private readonly IPurchaseReportService _service;
        public PurchaseReportFacade(IPurchaseReportService service) => _service = service;

        public async Task<PurchaseSummaryDto> GetDailyAsync(DateTime day, RequestScopeModel scope,
            CancellationToken ct = default)
            => (await _service.GetDailyAsync(day, scope, ct)).ToDto();

        /// <summary>
        /// The persian flag defaults to false and is forwarded unchanged, so year and month are
        /// interpreted by the service according to that flag.
        /// </summary>
        public async Task<PurchaseSummaryDto> GetMonthlyAsync(int year, int month, RequestScopeModel scope,
            CancellationToken ct = default, bool persian = false)
            => (await _service.GetMonthlyAsync(year, month, scope, ct, persian)).ToDto();

        /// <summary>
        /// The take count defaults to 10 and is passed to the service before the scope, an argument
        /// order that differs from this method's own.
        /// </summary>
        public async Task<System.Collections.Generic.List<TopPurchasedProductDto>> GetTopProductsAsync(
            DateTime from, DateTime to, RequestScopeModel scope, int take = 10, CancellationToken ct = default)
            => (await _service.GetTopProductsAsync(from, to, take, scope, ct)).Select(x => x.ToDto()).ToList();
    }
}

/*
 * Declares purchase summaries for one day or one month, and the top purchased products in a date
 * range, all within the caller's request scope.
 */
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface IPurchaseReportFacade
{
    Task<PurchaseSummaryDto> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// The month is given as year and month numbers, and the persian flag defaults to false.
    /// </summary>
    Task<PurchaseSummaryDto> GetMonthlyAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false);
    Task<List<TopPurchasedProductDto>> GetTopProductsAsync(DateTime from, DateTime to, RequestScopeModel scope, int take = 10, CancellationToken ct = default);
}

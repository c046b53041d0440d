/*
 * Sales reports under a request scope: daily and monthly summaries, a top-product list, a per-day
 * breakdown of a month, and profit per product. The month-based methods take year and month ints
 * plus an optional persian flag placed after the token.
 */
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface ISaleReportService
{
    Task<SalesSummaryModel> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default);
    Task<SalesSummaryModel> GetMonthlyAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false);
    /// <summary>
    /// The range is given by from and to as DateTime values, and the list length is governed by
    /// take, as in the purchase report.
    /// </summary>
    Task<List<TopSaleProductModel>> GetTopProductsAsync(DateTime from, DateTime to, int take, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>جمع‌بست روزانهٔ یک ماه به ازای هر روز فروش</summary>
    Task<List<DailySalesRowModel>> GetDailyBreakdownAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false);

    /// <summary>سود به تفکیک کالا در بازه</summary>
    Task<ProductProfitReportModel> GetProductProfitAsync(DateTime from, DateTime to, string sort, int take, RequestScopeModel scope, CancellationToken ct = default);
}

/*
 * Purchase summaries per day and per month, plus the top purchased products over a from–to range
 * limited by take. A month is given as separate year and month ints, with an optional persian flag
 * after the token.
 */
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IPurchaseReportService
{
    Task<PurchaseSummaryModel> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default);
    Task<PurchaseSummaryModel> GetMonthlyAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false);
    Task<List<TopPurchasedProductModel>> GetTopProductsAsync(DateTime from, DateTime to, int take, RequestScopeModel scope, CancellationToken ct = default);
}

/*
 * Forwards daily, monthly and top-product purchase report requests unchanged, scope and
 * cancellation token included, to the report repository, which does all filtering and aggregation.
 */
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

public class PurchaseReportService(IPurchaseReportRepository repo) : IPurchaseReportService
{
    public Task<PurchaseSummaryModel> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default)
        => repo.GetDailySummaryAsync(day, scope, ct);

    /// <summary>
    /// The persian flag is passed on as is, and how it affects reading year and month is left to
    /// the repository.
    /// </summary>
    public Task<PurchaseSummaryModel> GetMonthlyAsync(int year, int month, RequestScopeModel scope,
        CancellationToken ct = default, bool persian = false)
        => repo.GetMonthlySummaryAsync(year, month, scope, ct, persian);

    public Task<List<TopPurchasedProductModel>> GetTopProductsAsync(DateTime from, DateTime to, int take,
        RequestScopeModel scope, CancellationToken ct = default)
        => repo.GetTopProductsAsync(from, to, take, scope, ct);
}

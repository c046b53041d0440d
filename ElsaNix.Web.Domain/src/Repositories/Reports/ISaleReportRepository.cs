using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;

namespace ElsaNix.Web.Domain.Repositories.Reports;

/// <summary>
/// Every method here excludes voided invoices, so its totals can differ from raw invoice sums. The
/// range methods treat both ends as inclusive: a range from the 1st to the 7th covers seven whole
/// days. The monthly summary reads its numeric month as Gregorian unless persian is set, in which
/// case the same numbers mean a Persian month.
/// </summary>
public interface ISaleReportRepository
{
    /// <summary>
    /// One day of this seller's sold invoices, summed per payment
    /// channel. Voided invoices excluded.
    /// </summary>
    Task<SalesSummaryModel> GetDailySummaryAsync(DateTime day,
        RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// One month of this seller's sold invoices, same channel
    /// breakdown as <see cref="GetDailySummaryAsync"/>. Voided
    /// invoices excluded. The month is numeric — <paramref name="year"/>
    /// and <paramref name="month"/> — so the caller says which
    /// calendar it means; <paramref name="persian"/> turns on the
    /// Persian calendar bounds.
    /// </summary>
    Task<SalesSummaryModel> GetMonthlySummaryAsync(int year, int
        month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false);

    /// <summary>
    /// Sold products over the inclusive date range (UTC), ranked
    /// by quantity sold. Voided invoices excluded.
    /// </summary>
    Task<List<TopSaleProductModel>> GetTopProductsAsync(
        DateTime from, DateTime to, int take,
        RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// One row per sold invoice over the inclusive date range,
    /// newest first. Voided invoices excluded.
    /// </summary>
    Task<List<DailySalesRowModel>> GetDailyBreakdownAsync(
        DateTime from, DateTime to,
        RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// Per-product sold/returned breakdown plus returned-invoice
    /// stats for the inclusive UTC range. Voided invoices excluded.
    /// </summary>
    Task<ProductProfitReportModel> GetProductProfitAsync(
        DateTime from, DateTime to,
        RequestScopeModel scope, CancellationToken ct = default);
}

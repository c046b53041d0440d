using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;

namespace ElsaNix.Web.Domain.Repositories.Reports;

/// <summary>
/// The monthly summary takes a numeric year and month so the caller chooses the calendar. With
/// persian set, month 1 means the first Persian month, not January. Leaving persian false gives
/// Gregorian bounds.
/// </summary>
public interface IPurchaseReportRepository
{
    /// <summary>One day of this seller's purchases, grouped by product.</summary>
    Task<PurchaseSummaryModel> GetDailySummaryAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>One month of this seller's purchases. <paramref name="year"/> and
    /// <paramref name="month"/> are the Persian calendar pair when <paramref name="persian"/>.</summary>
    Task<PurchaseSummaryModel> GetMonthlySummaryAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false);

    /// <summary>Purchased products ranked by quantity bought over the range.</summary>
    Task<List<TopPurchasedProductModel>> GetTopProductsAsync(DateTime from, DateTime to, int take, RequestScopeModel scope, CancellationToken ct = default);
}

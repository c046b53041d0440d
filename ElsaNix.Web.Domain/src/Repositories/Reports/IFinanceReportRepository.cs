/*
 * Profit and stock-value figures for reports, each under a request scope. It gives gross and net
 * profit by day or by month, and the current stock value.
 */
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Repositories.Reports;

public interface IFinanceReportRepository
{
    Task<decimal> GetDailyGrossProfitAsync(
        DateTime day, RequestScopeModel scope, CancellationToken ct);

    /// <summary>
    /// persian is optional but comes after the required token. A caller must therefore pass ct
    /// before it can set persian to true.
    /// </summary>
    Task<decimal> GetMonthlyGrossProfitAsync(
        DateTime month, RequestScopeModel scope, CancellationToken ct, bool persian = false);

    Task<decimal> GetDailyNetProfitAsync(
        DateTime day, RequestScopeModel scope, CancellationToken ct);

    Task<decimal> GetMonthlyNetProfitAsync(
        DateTime month, RequestScopeModel scope, CancellationToken ct, bool persian = false);

    Task<decimal> GetCurrentStockValueAsync(
        RequestScopeModel scope, CancellationToken ct);
}

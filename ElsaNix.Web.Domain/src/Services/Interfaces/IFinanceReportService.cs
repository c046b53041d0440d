/*
 * Daily and monthly finance reports and the current stock value, all under a request scope. Unlike
 * most contracts here, the CancellationToken has no default value, so every caller must pass one.
 */
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IFinanceReportService
{
    Task<FinanceReportModel> GetDailyReportAsync(DateTime day, RequestScopeModel scope, CancellationToken ct);
    Task<FinanceReportModel> GetMonthlyReportAsync(DateTime month, RequestScopeModel scope, CancellationToken ct, bool persian = false);
    Task<decimal> GetCurrentStockValueAsync(RequestScopeModel scope, CancellationToken ct);
}

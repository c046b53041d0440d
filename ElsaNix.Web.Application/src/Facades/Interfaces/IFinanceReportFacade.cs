/*
 * Declares daily and monthly finance reports, plus the current stock value, all within the
 * caller's request scope.
 */
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface IFinanceReportFacade
{
    Task<FinanceReportResponseDto> GetDailyReportAsync(DateTime day, RequestScopeModel scope, CancellationToken ct);
    /// <summary>
    /// The ct parameter has no default here, so callers must pass it before the optional persian
    /// flag, which defaults to false.
    /// </summary>
    Task<FinanceReportResponseDto> GetMonthlyReportAsync(DateTime month, RequestScopeModel scope, CancellationToken ct, bool persian = false);

    /// <summary>
    /// Current stock value.
    /// </summary>
    Task<decimal> GetCurrentStockValueAsync(RequestScopeModel scope, CancellationToken ct);
}

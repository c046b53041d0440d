/*
 * Declares a low-stock report with an optional threshold and an optional branch id, within the
 * caller's request scope.
 */
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface IStockReportFacade
{
    /// <summary>
    /// گزارش موجودی کم.
    /// </summary>
    Task<LowStockReportDto> GetLowStockAsync(int? threshold, int? branchId, RequestScopeModel scope, CancellationToken ct = default);
}
